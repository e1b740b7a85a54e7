// Part of the stand-in server (not a real service): what the GitHub, GitLab and BitBucket
// stand-ins share.
using System.Text.Json.Nodes;

/// <summary>
/// Token check, repository lookup and filtering over a git host's data file.
/// </summary>
static class GitHosts
{
    /// <summary>
    /// Answers from the repository `name` of data[reposKey]: 401 unless token is the data file's
    /// token, 404 for an unknown repository, else the JSON that answer builds.
    /// </summary>
    public static IResult Answer(JsonNode data, string reposKey, string? token, string name, Func<JsonNode, JsonNode> answer)
    {
        if (token != (string?)data["token"]) return Results.Json(new { message = "401 Unauthorized" }, statusCode: 401);
        var repo = data[reposKey]?[name];
        if (repo == null) return Results.Json(new { message = "404 Not Found" }, statusCode: 404);
        return Results.Text(answer(repo).ToJsonString(), "application/json");
    }

    /// <summary>
    /// Copies of the items of a list that match.
    /// </summary>
    public static JsonArray Where(JsonNode? list, Func<JsonNode, bool> match) =>
        new(list!.AsArray().Where(n => match(n!)).Select(n => n!.DeepClone()).ToArray());

    /// <summary>
    /// The token of a "Bearer x" (or GitHub's "token x") Authorization header.
    /// </summary>
    public static string? Bearer(HttpRequest request)
    {
        var auth = request.Headers.Authorization.ToString();
        var space = auth.IndexOf(' ');
        return space < 0 ? null : auth[(space + 1)..];
    }
}
