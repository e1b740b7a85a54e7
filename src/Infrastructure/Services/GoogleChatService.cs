using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Placeholder until its issue lands.
/// </summary>
public class GoogleChatService
{
    public GoogleChatService(IxbenixDbContext db) { }
    public Task<bool> TestConnectionAsync(string serviceAccountJson) => throw new NotImplementedException();
    public Task SaveConfigurationAsync(string serviceAccountJson, string? project) => throw new NotImplementedException();
    public Task<int> SyncMessagesForTicketAsync(Ticket ticket, string? project) => throw new NotImplementedException();
}
