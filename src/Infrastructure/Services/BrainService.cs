using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Placeholder until its issue lands.
/// </summary>
public class BrainService
{
    public BrainService(IxbenixDbContext db) { }
    public Task RunAgentLoopAsync(Ticket ticket, string repoPath, string? branchName) => throw new NotImplementedException();
    public Task RunReviewAgentAsync(string repoPath, List<string> comments) => throw new NotImplementedException();
}
