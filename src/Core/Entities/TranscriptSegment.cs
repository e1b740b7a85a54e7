namespace Ixbenix.Core.Entities;

/// <summary>
/// One passage of a meeting transcript, imported from a file or transcribed from a recording.
/// </summary>
public class TranscriptSegment
{
    public int Id { get; set; }
    public string MeetingName { get; set; } = string.Empty;
    public DateTime MeetingDate { get; set; }
    public string Text { get; set; } = string.Empty;
}
