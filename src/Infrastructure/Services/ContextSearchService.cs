using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Placeholder until its issue lands.
/// </summary>
public class ContextSearchService
{
    public ContextSearchService(IxbenixDbContext db) { }
    public Task<List<ContextItem>> FindRelevantMeetingContextAsync(Ticket ticket) => throw new NotImplementedException();
}
