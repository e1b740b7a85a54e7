using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Reads the comments of the open BitBucket pull request of the repository's current branch.
/// </summary>
public class BitBucketService
{
    private readonly IxbenixDbContext _db;

    public BitBucketService(IxbenixDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// The pull request's comments (inline ones with file and line), deleted ones left out, one
    /// line each; an empty list when the branch has no open pull request.
    /// </summary>
    public async Task<List<string>> GetPRCommentsAsync(string repoPath)
    {
        var configService = new ProjectConfigService(_db);
        var config = configService.GetIntegrationConfig("BitBucket", null)
            ?? throw new InvalidOperationException("BitBucket is not connected.");
        var api = (configService.GetAppSetting("bitbucket.api_url", null)?.Value ?? config.BaseUrl).TrimEnd('/');
        var (path, branch) = GitRemote.Read(repoPath);
        var (workspace, slug) = GitRemote.OwnerAndRepo(path);

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", config.ApiKey);
        var pullsUrl = $"{api}/repositories/{workspace}/{slug}/pullrequests";
        var query = Uri.EscapeDataString($"source.branch.name=\"{branch}\"");
        var pulls = await GitRemote.GetJsonAsync(http, $"{pullsUrl}?q={query}&state=OPEN", "BitBucket");
        var id = pulls["values"]?.AsArray().FirstOrDefault()?["id"];
        if (id == null) return new List<string>();

        var comments = new List<string>();
        foreach (var c in (await GitRemote.GetJsonAsync(http, $"{pullsUrl}/{id}/comments?pagelen=100", "BitBucket"))["values"]!.AsArray())
        {
            if (c!["deleted"]?.GetValue<bool>() == true) continue;
            var inline = c["inline"];
            comments.Add(GitRemote.Line(c["user"]?["display_name"], c["content"]?["raw"], inline?["path"], inline?["to"] ?? inline?["from"]));
        }
        return comments;
    }
}
