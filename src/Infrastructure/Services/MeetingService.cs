using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Placeholder until its issue lands.
/// </summary>
public class MeetingService
{
    public MeetingService(IxbenixDbContext db) { }
    public Task<int> ImportTranscriptAsync(string filePath) => throw new NotImplementedException();
    public Task PrepareModelAsync() => throw new NotImplementedException();
    public Task StartMeetingAsync(int micIndex, int speakerIndex) => throw new NotImplementedException();
    public void StopMeeting() => throw new NotImplementedException();
}
