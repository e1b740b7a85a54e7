using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Placeholder until its issue lands.
/// </summary>
public class GitHubService
{
    public GitHubService(IxbenixDbContext db) { }
    public Task<List<string>> GetPRCommentsAsync(string repoPath) => throw new NotImplementedException();
}
