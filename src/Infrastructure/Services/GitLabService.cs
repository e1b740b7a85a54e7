using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Placeholder until its issue lands.
/// </summary>
public class GitLabService
{
    public GitLabService(IxbenixDbContext db) { }
    public Task<List<string>> GetPRCommentsAsync(string repoPath) => throw new NotImplementedException();
}
