// Stand-in for the BitBucket Cloud REST API 2.0 (not the real service), under /bitbucket/2.0: the
// pull requests and comments of the repositories in data/bitbucket.json, for the token named there.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Pull requests by state and a `source.branch.name="…"` query, and their comments, in pages of
/// the form {"values": […]}.
/// </summary>
static class BitBucketApi
{
    public static void Map(WebApplication app)
    {
        var data = Data.Load("bitbucket.json");
        app.MapGet("/bitbucket/2.0/repositories/{workspace}/{slug}/pullrequests", (HttpRequest request, string workspace, string slug, string? q, string? state) =>
        {
            var branch = Regex.Match(q ?? "", "source\\.branch\\.name\\s*=\\s*\"([^\"]*)\"");
            return GitHosts.Answer(data, "repositories", GitHosts.Bearer(request), $"{workspace}/{slug}", r => Page(GitHosts.Where(r["pullrequests"], p =>
                (!branch.Success || (string?)p["source"]!["branch"]!["name"] == branch.Groups[1].Value) && (string?)p["state"] == (state ?? "OPEN"))));
        });
        app.MapGet("/bitbucket/2.0/repositories/{workspace}/{slug}/pullrequests/{id:int}/comments", (HttpRequest request, string workspace, string slug, int id) =>
            GitHosts.Answer(data, "repositories", GitHosts.Bearer(request), $"{workspace}/{slug}", r => Page(GitHosts.Where(r["comments"], c => (int)c["pullrequest"]!["id"]! == id))));
    }

    private static JsonNode Page(JsonArray values) => new JsonObject { ["pagelen"] = values.Count, ["size"] = values.Count, ["page"] = 1, ["values"] = values };
}
