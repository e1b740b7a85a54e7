using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Placeholder until its issue lands.
/// </summary>
public class JiraService
{
    public JiraService(IxbenixDbContext db) { }
    public Task<bool> TestConnectionAsync(string url, string email, string token) => throw new NotImplementedException();
    public Task SaveConfigurationAsync(string url, string email, string token, string? project) => throw new NotImplementedException();
    public Task<Ticket?> SyncTicketAsync(string ticketId, string? project) => throw new NotImplementedException();
}
