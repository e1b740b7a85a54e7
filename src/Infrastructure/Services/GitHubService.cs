using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Reads the comments of the open GitHub pull request of the repository's current branch.
/// </summary>
public class GitHubService
{
    private readonly IxbenixDbContext _db;

    public GitHubService(IxbenixDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Review comments (with file and line) then conversation comments, one line each; an empty
    /// list when the branch has no open pull request.
    /// </summary>
    public async Task<List<string>> GetPRCommentsAsync(string repoPath)
    {
        var configService = new ProjectConfigService(_db);
        var config = configService.GetIntegrationConfig("GitHub", null)
            ?? throw new InvalidOperationException("GitHub is not connected.");
        var api = (configService.GetAppSetting("github.api_url", null)?.Value ?? "https://api.github.com").TrimEnd('/');
        var (path, branch) = GitRemote.Read(repoPath);
        var (owner, repo) = GitRemote.OwnerAndRepo(path);

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", config.ApiKey);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ixbenix");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        var repoUrl = $"{api}/repos/{owner}/{repo}";
        var pulls = await GitRemote.GetJsonAsync(http, $"{repoUrl}/pulls?head={Uri.EscapeDataString($"{owner}:{branch}")}&state=open", "GitHub");
        var number = pulls.AsArray().FirstOrDefault()?["number"];
        if (number == null) return new List<string>();

        var comments = new List<string>();
        foreach (var c in (await GitRemote.GetJsonAsync(http, $"{repoUrl}/pulls/{number}/comments?per_page=100", "GitHub")).AsArray())
        {
            comments.Add(GitRemote.Line(c!["user"]?["login"], c["body"], c["path"], c["line"] ?? c["original_line"]));
        }
        foreach (var c in (await GitRemote.GetJsonAsync(http, $"{repoUrl}/issues/{number}/comments?per_page=100", "GitHub")).AsArray())
        {
            comments.Add(GitRemote.Line(c!["user"]?["login"], c["body"]));
        }
        return comments;
    }
}
