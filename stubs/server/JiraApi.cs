// Stand-in for the Jira Cloud REST API (v2), not the real service: checks basic auth against the
// users in data/jira.json and answers from its issues.
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// Jira routes under /jira: the signed-in user and one issue by key.
/// </summary>
static class JiraApi
{
    public static void Map(WebApplication app)
    {
        var data = Data.Load("jira.json");

        app.MapGet("/jira/rest/api/2/myself", (HttpRequest request) =>
        {
            var user = User(data, request);
            return user == null
                ? Results.Unauthorized()
                : Results.Json(new { emailAddress = (string?)user["email"], displayName = (string?)user["displayName"], active = true });
        });

        app.MapGet("/jira/rest/api/2/issue/{key}", (string key, HttpRequest request) =>
        {
            if (User(data, request) == null) return Results.Unauthorized();
            var issue = data["issues"]!.AsArray().FirstOrDefault(i => string.Equals((string?)i!["key"], key, StringComparison.OrdinalIgnoreCase));
            if (issue == null)
                return Results.Json(new { errorMessages = new[] { "Issue does not exist or you do not have permission to see it." } }, statusCode: 404);
            return Results.Json(new
            {
                key = (string?)issue["key"],
                fields = new
                {
                    summary = (string?)issue["summary"],
                    description = (string?)issue["description"],
                    status = new { name = (string?)issue["status"] }
                }
            });
        });
    }

    /// <summary>
    /// The user whose email and token the basic auth header carries, or null.
    /// </summary>
    private static JsonNode? User(JsonNode data, HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ")) return null;
        string credentials;
        try { credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])); }
        catch (FormatException) { return null; }
        return data["users"]!.AsArray().FirstOrDefault(u => $"{u!["email"]}:{u["token"]}" == credentials);
    }
}
