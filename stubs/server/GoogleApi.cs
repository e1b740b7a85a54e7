// Stand-in for Google's OAuth token endpoint and the Google Chat API (not the real services): it
// checks a service account's signed JWT against the public key held in data/google.json, then
// lists the spaces the account belongs to and their messages.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// Token endpoint at /google/token, Chat under /google/chat; Chat takes only tokens issued here.
/// </summary>
static class GoogleApi
{
    public static void Map(WebApplication app)
    {
        var data = Data.Load("google.json");
        // Tokens issued here stay valid until the process ends, despite the expires_in 3599 in the
        // reply; Google's access tokens stop working after about an hour.
        var tokens = new ConcurrentDictionary<string, string>();

        app.MapPost("/google/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer")
                return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            var parts = form["assertion"].ToString().Split('.');
            if (parts.Length != 3) return Results.Json(new { error = "invalid_grant", error_description = "Invalid JWT." }, statusCode: 400);
            var header = JsonNode.Parse(Base64Url(parts[0]));
            var claims = JsonNode.Parse(Base64Url(parts[1]));
            var account = data["service_accounts"]!.AsArray().FirstOrDefault(a => (string?)a!["client_email"] == (string?)claims?["iss"]);
            if (account == null || (string?)header?["alg"] != "RS256")
                return Results.Json(new { error = "invalid_grant", error_description = "Invalid JWT: unknown issuer." }, statusCode: 400);
            using var rsa = RSA.Create();
            rsa.ImportFromPem((string)account["public_key"]!);
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"), Base64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return Results.Json(new { error = "invalid_grant", error_description = "Invalid JWT Signature." }, statusCode: 400);
            // Only an exp already past is rejected here; Google also refuses an exp more than an
            // hour after iat.
            if ((long?)claims!["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return Results.Json(new { error = "invalid_grant", error_description = "Invalid JWT: Token must be a short-lived token." }, statusCode: 400);
            // The library signs for Google's token URL whatever token_uri it posts to, as Google expects.
            if ((string?)claims["aud"] != "https://oauth2.googleapis.com/token")
                return Results.Json(new { error = "invalid_grant", error_description = $"Invalid JWT audience {claims["aud"]}." }, statusCode: 400);
            var token = "ya29." + Guid.NewGuid().ToString("N");
            tokens[token] = (string)claims["iss"]!;
            return Results.Json(new { access_token = token, expires_in = 3599, token_type = "Bearer" });
        });

        // The spaces of the account the request's token was issued to, or null for a bad token.
        IEnumerable<JsonNode>? Spaces(HttpRequest request) =>
            tokens.TryGetValue(request.Headers.Authorization.ToString().Replace("Bearer ", ""), out var email)
                ? data["spaces"]!.AsArray().Where(s => s!["members"]!.AsArray().Any(m => (string?)m == email)).Select(s => s!)
                : null;

        app.MapGet("/google/chat/v1/spaces", (HttpRequest request) =>
        {
            var spaces = Spaces(request);
            if (spaces == null) return Results.Json(new { error = new { code = 401, status = "UNAUTHENTICATED" } }, statusCode: 401);
            // Every space is reported as spaceType SPACE, all in one page, unlike the Chat API,
            // which also has direct messages and pages its results.
            return Results.Json(new { spaces = spaces.Select(s => new { name = (string?)s["name"], displayName = (string?)s["displayName"], spaceType = "SPACE" }) });
        });

        app.MapGet("/google/chat/v1/spaces/{id}/messages", (string id, HttpRequest request) =>
        {
            var spaces = Spaces(request);
            if (spaces == null) return Results.Json(new { error = new { code = 401, status = "UNAUTHENTICATED" } }, statusCode: 401);
            var space = spaces.FirstOrDefault(s => (string?)s["name"] == $"spaces/{id}");
            if (space == null) return Results.Json(new { error = new { code = 404, status = "NOT_FOUND" } }, statusCode: 404);
            return Results.Json(new
            {
                messages = space["messages"]!.AsArray().Select(m => new
                {
                    name = $"spaces/{id}/messages/{m!["id"]}",
                    sender = new { name = $"users/{m["sender"]}", displayName = (string?)m["sender"], type = "HUMAN" },
                    text = (string?)m["text"]
                })
            });
        });
    }

    private static byte[] Base64Url(string part) =>
        Convert.FromBase64String(part.Replace('-', '+').Replace('_', '/').PadRight(part.Length + (4 - part.Length % 4) % 4, '='));
}
