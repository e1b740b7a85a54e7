using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Placeholder until its issue lands.
/// </summary>
public class LinearService
{
    public LinearService(IxbenixDbContext db) { }
    public Task<(bool, string)> TestConnectionAsync(string apiKey) => throw new NotImplementedException();
    public Task SaveConfigurationAsync(string apiKey, string name, string? project) => throw new NotImplementedException();
    public Task<Ticket?> SyncTicketAsync(string ticketId, string? project) => throw new NotImplementedException();
}
