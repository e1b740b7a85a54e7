// Stand-in for the GitHub REST API (not the real service), under /github: the pull requests and
// comments of the repositories in data/github.json, for the token named there.
/// <summary>
/// Open pull requests by head ("owner:branch") and state, their review comments and their
/// conversation (issue) comments.
/// </summary>
static class GitHubApi
{
    public static void Map(WebApplication app)
    {
        var data = Data.Load("github.json");
        app.MapGet("/github/repos/{owner}/{repo}/pulls", (HttpRequest request, string owner, string repo, string? head, string? state) =>
            GitHosts.Answer(data, "repos", GitHosts.Bearer(request), $"{owner}/{repo}", r => GitHosts.Where(r["pulls"], p =>
                (head == null || (string?)p["head"]!["label"] == head) && (state == "all" || (string?)p["state"] == (state ?? "open")))));
        app.MapGet("/github/repos/{owner}/{repo}/pulls/{number:int}/comments", (HttpRequest request, string owner, string repo, int number) =>
            GitHosts.Answer(data, "repos", GitHosts.Bearer(request), $"{owner}/{repo}", r => GitHosts.Where(r["review_comments"], c => (int)c["pull_number"]! == number)));
        app.MapGet("/github/repos/{owner}/{repo}/issues/{number:int}/comments", (HttpRequest request, string owner, string repo, int number) =>
            GitHosts.Answer(data, "repos", GitHosts.Bearer(request), $"{owner}/{repo}", r => GitHosts.Where(r["issue_comments"], c => (int)c["issue_number"]! == number)));
    }
}
