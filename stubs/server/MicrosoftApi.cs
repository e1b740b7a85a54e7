// Stand-in for the Microsoft identity platform and Microsoft Graph (not the real services): the
// client-credentials token endpoint and chat message search, answered from data/microsoft.json.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

/// <summary>
/// Login under /microsoft/login, Graph under /microsoft/graph; Graph takes only tokens issued here.
/// </summary>
static class MicrosoftApi
{
    public static void Map(WebApplication app)
    {
        var data = Data.Load("microsoft.json");
        var tokens = new ConcurrentDictionary<string, string>();

        app.MapPost("/microsoft/login/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var apps = data["apps"]!.AsArray().Where(a => (string?)a!["tenant"] == tenant).ToList();
            if (apps.Count == 0)
                return Results.Json(new { error = "invalid_request", error_description = $"Tenant '{tenant}' not found." }, statusCode: 400);
            if (form["grant_type"] != "client_credentials" || form["scope"] != "https://graph.microsoft.com/.default")
                return Results.Json(new { error = "invalid_request", error_description = "Expected client_credentials for Graph." }, statusCode: 400);
            if (!apps.Any(a => (string?)a!["client_id"] == form["client_id"] && (string?)a["client_secret"] == form["client_secret"]))
                return Results.Json(new { error = "invalid_client", error_description = "Invalid client secret provided." }, statusCode: 401);
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = tenant;
            return Results.Json(new { token_type = "Bearer", expires_in = 3599, access_token = token });
        });

        app.MapPost("/microsoft/graph/v1.0/search/query", async (HttpRequest request) =>
        {
            if (!tokens.ContainsKey(request.Headers.Authorization.ToString().Replace("Bearer ", "")))
                return Results.Json(new { error = new { code = "InvalidAuthenticationToken" } }, statusCode: 401);
            var body = await JsonNode.ParseAsync(request.Body);
            var value = body?["requests"]?.AsArray().Select(r =>
            {
                if (r!["entityTypes"]?.AsArray().Any(t => (string?)t == "chatMessage") != true)
                    return new JsonObject { ["hitsContainers"] = new JsonArray() };
                var query = ((string?)r["query"]?["queryString"] ?? "").Trim('"');
                var hits = data["messages"]!.AsArray()
                    .Where(m => ((string)m!["body"]!).Contains(query, StringComparison.OrdinalIgnoreCase))
                    .Select(m => (JsonNode)new JsonObject
                    {
                        ["hitId"] = (string?)m!["id"],
                        ["resource"] = new JsonObject
                        {
                            ["@odata.type"] = "#microsoft.graph.chatMessage",
                            ["id"] = (string?)m["id"],
                            ["chatId"] = (string?)m["chatId"],
                            ["from"] = new JsonObject { ["user"] = new JsonObject { ["displayName"] = (string?)m["from"] } },
                            ["body"] = new JsonObject { ["contentType"] = "html", ["content"] = (string?)m["body"] }
                        }
                    }).ToArray();
                return new JsonObject
                {
                    ["hitsContainers"] = new JsonArray(new JsonObject
                    {
                        ["hits"] = new JsonArray(hits),
                        ["total"] = hits.Length,
                        ["moreResultsAvailable"] = false
                    })
                };
            }).ToArray() ?? [];
            return Results.Json(new { value });
        });
    }
}
