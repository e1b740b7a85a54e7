using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Reads the notes of the open GitLab merge request of the repository's current branch.
/// </summary>
public class GitLabService
{
    private readonly IxbenixDbContext _db;

    public GitLabService(IxbenixDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// The merge request's notes (diff notes with file and line), system notes left out, one line
    /// each; an empty list when the branch has no open merge request.
    /// </summary>
    public async Task<List<string>> GetPRCommentsAsync(string repoPath)
    {
        var config = new ProjectConfigService(_db).GetIntegrationConfig("GitLab", null)
            ?? throw new InvalidOperationException("GitLab is not connected.");
        var url = config.BaseUrl.TrimEnd('/');
        var (path, branch) = GitRemote.Read(repoPath, new Uri(url).AbsolutePath);

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("PRIVATE-TOKEN", config.ApiKey);
        var project = $"{url}/api/v4/projects/{Uri.EscapeDataString(path)}";
        var requests = await GitRemote.GetJsonAsync(http, $"{project}/merge_requests?source_branch={Uri.EscapeDataString(branch)}&state=opened", "GitLab");
        var iid = requests.AsArray().FirstOrDefault()?["iid"];
        if (iid == null) return new List<string>();

        var comments = new List<string>();
        foreach (var note in (await GitRemote.GetJsonAsync(http, $"{project}/merge_requests/{iid}/notes?per_page=100", "GitLab")).AsArray())
        {
            if (note!["system"]?.GetValue<bool>() == true) continue;
            var position = note["position"];
            comments.Add(GitRemote.Line(note["author"]?["username"], note["body"], position?["new_path"], position?["new_line"]));
        }
        return comments;
    }
}
