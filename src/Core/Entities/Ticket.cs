namespace Ixbenix.Core.Entities;

/// <summary>
/// A ticket synced from Jira or Linear (or built from a prompt), with the context gathered for it.
/// </summary>
public class Ticket
{
    public int Id { get; set; }
    public string ExternalId { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime LastSyncedAt { get; set; }
    public List<ContextItem> ContextItems { get; set; } = new();
}
