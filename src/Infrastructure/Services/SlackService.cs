using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Placeholder until its issue lands.
/// </summary>
public class SlackService
{
    public SlackService(IxbenixDbContext db) { }
    public Task<bool> TestConnectionAsync(string token) => throw new NotImplementedException();
    public Task SaveConfigurationAsync(string token, string? project) => throw new NotImplementedException();
    public Task<int> SyncMessagesForTicketAsync(Ticket ticket, string? project) => throw new NotImplementedException();
}
