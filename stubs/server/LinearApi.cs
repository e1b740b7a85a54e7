// Stand-in for Linear's GraphQL API, not the real service: checks the API key in the Authorization
// header against data/linear.json and answers the two queries the program sends (viewer, issue).
using System.Text.Json.Nodes;

/// <summary>
/// Linear route: POST /linear/graphql.
/// </summary>
static class LinearApi
{
    public static void Map(WebApplication app)
    {
        var data = Data.Load("linear.json");

        app.MapPost("/linear/graphql", async (HttpRequest request) =>
        {
            var key = request.Headers.Authorization.ToString();
            var user = data["users"]!.AsArray().FirstOrDefault(u => (string?)u!["apiKey"] == key);
            if (user == null)
                return Results.Json(new { errors = new[] { new { message = "Authentication required, not authenticated" } } }, statusCode: 401);

            var body = await JsonNode.ParseAsync(request.Body);
            var query = (string?)body?["query"] ?? "";
            if (query.Contains("viewer"))
                return Results.Json(new { data = new { viewer = new { name = (string?)user["name"] } } });
            if (!query.Contains("issue("))
                return Results.Json(new { errors = new[] { new { message = "Unsupported query" } } }, statusCode: 400);

            var id = (string?)body?["variables"]?["id"];
            var issue = data["issues"]!.AsArray().FirstOrDefault(i => string.Equals((string?)i!["identifier"], id, StringComparison.OrdinalIgnoreCase));
            if (issue == null)
                return Results.Json(new { data = new { issue = (object?)null }, errors = new[] { new { message = "Entity not found: Issue" } } }, statusCode: 404);
            return Results.Json(new
            {
                data = new
                {
                    issue = new
                    {
                        identifier = (string?)issue["identifier"],
                        title = (string?)issue["title"],
                        description = (string?)issue["description"],
                        state = new { name = (string?)issue["state"] }
                    }
                }
            });
        });
    }
}
