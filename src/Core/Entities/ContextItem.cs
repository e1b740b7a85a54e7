namespace Ixbenix.Core.Entities;

/// <summary>
/// One piece of context for a ticket: a mail, a chat message or a meeting snippet.
/// </summary>
public class ContextItem
{
    public int Id { get; set; }
    public int TicketId { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
