// Stand-in for the Slack Web API (not the real service): auth.test and search.messages, answered
// from data/slack.json and the request's user token.
using System.Text.Json.Nodes;

/// <summary>
/// Slack Web API stand-in under /slack/api; like Slack, errors come back as {"ok": false}.
/// </summary>
static class SlackApi
{
    public static void Map(WebApplication app)
    {
        var data = Data.Load("slack.json");

        JsonNode? User(HttpRequest request)
        {
            var token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
            return data["tokens"]!.AsArray().FirstOrDefault(t => (string?)t!["token"] == token);
        }

        app.MapGet("/slack/api/auth.test", (HttpRequest request) =>
        {
            var user = User(request);
            if (user == null) return Results.Json(new { ok = false, error = "invalid_auth" });
            return Results.Json(new { ok = true, user = (string?)user["user"], user_id = (string?)user["user_id"], team = (string?)user["team"] });
        });

        app.MapGet("/slack/api/search.messages", (HttpRequest request, string? query) =>
        {
            if (User(request) == null) return Results.Json(new { ok = false, error = "invalid_auth" });
            if (string.IsNullOrWhiteSpace(query)) return Results.Json(new { ok = false, error = "no_query" });
            var matches = data["messages"]!.AsArray()
                .Where(m => ((string)m!["text"]!).Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(m => new
                {
                    type = "message",
                    user = (string?)m!["user"],
                    username = (string?)m["username"],
                    ts = (string?)m["ts"],
                    text = (string?)m["text"],
                    channel = new { name = (string?)m["channel"] }
                }).ToList();
            return Results.Json(new { ok = true, query, messages = new { total = matches.Count, matches } });
        });
    }
}
