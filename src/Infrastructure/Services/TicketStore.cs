using Microsoft.EntityFrameworkCore;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Stores a synced ticket, updating the one of the same source and id when it was synced before
/// (with the context already stored for it). The ticket is returned untracked, so context a caller
/// adds to it only in memory (meeting snippets) is never stored.
/// </summary>
internal static class TicketStore
{
    public static async Task<Ticket> SaveAsync(IxbenixDbContext db, string source, string externalId,
        string? title, string? description, string? status)
    {
        var ticket = db.Tickets.Include(t => t.ContextItems).FirstOrDefault(t => t.Source == source && t.ExternalId == externalId);
        if (ticket == null)
        {
            ticket = new Ticket { Source = source, ExternalId = externalId };
            db.Tickets.Add(ticket);
        }
        ticket.Title = title ?? string.Empty;
        ticket.Description = description ?? string.Empty;
        ticket.Status = status ?? string.Empty;
        ticket.LastSyncedAt = DateTime.Now;
        await db.SaveChangesAsync();
        db.Entry(ticket).State = EntityState.Detached;
        return ticket;
    }
}
