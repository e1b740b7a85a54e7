using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Placeholder until its issue lands.
/// </summary>
public class EmailService
{
    public EmailService(IxbenixDbContext db) { }
    public Task<bool> TestConnectionAsync(string host, int port, string email, string password) => throw new NotImplementedException();
    public Task SaveConfigurationAsync(string host, int port, string email, string password, string? project) => throw new NotImplementedException();
    public Task<int> SyncEmailsForTicketAsync(Ticket ticket, string? project) => throw new NotImplementedException();
}
