using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Finds the meeting transcript segments that concern a ticket.
/// </summary>
public class ContextSearchService
{
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "with", "from", "into", "that", "this", "when", "not", "add", "fix",
        "make", "update", "should", "have", "some", "more", "all", "new", "use"
    };

    private readonly IxbenixDbContext _db;

    public ContextSearchService(IxbenixDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// The segments that name the ticket's ExternalId or a significant word of its title (three or
    /// more letters, not a stop word), as whole words in any case, as "Meeting" context items.
    /// </summary>
    public async Task<List<ContextItem>> FindRelevantMeetingContextAsync(Ticket ticket)
    {
        var terms = Regex.Matches(ticket.Title, @"\w+").Select(m => m.Value)
            .Where(w => w.Length >= 3 && !StopWords.Contains(w))
            .Append(ticket.ExternalId)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => $@"\b{Regex.Escape(t)}\b").ToList();
        if (terms.Count == 0) return new List<ContextItem>();
        var pattern = new Regex(string.Join("|", terms), RegexOptions.IgnoreCase);

        var segments = await _db.TranscriptSegments.AsNoTracking()
            .OrderBy(s => s.MeetingDate).ThenBy(s => s.Id).ToListAsync();
        return segments.Where(s => pattern.IsMatch(s.Text))
            .Select(s => new ContextItem
            {
                TicketId = ticket.Id,
                Source = "Meeting",
                Content = $"{s.MeetingName} ({s.MeetingDate:g}): {s.Text}"
            })
            .ToList();
    }
}
