// Stand-in for the GitLab REST API v4 (not the real service), under /gitlab: the merge requests
// and notes of the projects in data/gitlab.json, for the PRIVATE-TOKEN named there.
/// <summary>
/// Merge requests of a project (id = URL-encoded path) by source branch and state, and their notes.
/// </summary>
static class GitLabApi
{
    public static void Map(WebApplication app)
    {
        var data = Data.Load("gitlab.json");
        app.MapGet("/gitlab/api/v4/projects/{id}/merge_requests", (HttpRequest request, string id, string? source_branch, string? state) =>
            GitHosts.Answer(data, "projects", request.Headers["PRIVATE-TOKEN"], Uri.UnescapeDataString(id), p => GitHosts.Where(p["merge_requests"], m =>
                (source_branch == null || (string?)m["source_branch"] == source_branch) && (state == null || state == "all" || (string?)m["state"] == state))));
        app.MapGet("/gitlab/api/v4/projects/{id}/merge_requests/{iid:int}/notes", (HttpRequest request, string id, int iid) =>
            GitHosts.Answer(data, "projects", request.Headers["PRIVATE-TOKEN"], Uri.UnescapeDataString(id), p => GitHosts.Where(p["notes"], n => (int)n["noteable_iid"]! == iid)));
    }
}
