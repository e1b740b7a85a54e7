using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Stores context found for a ticket (mail, chat), skipping items it already holds.
/// </summary>
internal static class TicketContextStore
{
    /// <summary>
    /// Adds each content not yet stored for the ticket and source; returns how many were found.
    /// </summary>
    public static async Task<int> StoreAsync(IxbenixDbContext db, Ticket ticket, string source, List<string> contents)
    {
        foreach (var content in contents.Distinct())
        {
            if (db.ContextItems.Any(c => c.TicketId == ticket.Id && c.Source == source && c.Content == content)) continue;
            var item = new ContextItem { TicketId = ticket.Id, Source = source, Content = content };
            db.ContextItems.Add(item);
            if (!ticket.ContextItems.Contains(item)) ticket.ContextItems.Add(item);
        }
        await db.SaveChangesAsync();
        return contents.Count;
    }

    /// <summary>
    /// Reads an app setting (project, then global) or falls back to the given default.
    /// </summary>
    public static string Url(IxbenixDbContext db, string key, string? project, string fallback) =>
        (new ProjectConfigService(db).GetAppSetting(key, project)?.Value ?? fallback).TrimEnd('/');
}
