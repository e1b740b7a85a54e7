using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Linear through its GraphQL API, the API key in the Authorization header. The address is
/// https://api.linear.app/graphql unless app setting linear.api_url names another.
/// </summary>
public class LinearService
{
    private const string DefaultApiUrl = "https://api.linear.app/graphql";

    private readonly IxbenixDbContext _db;

    public LinearService(IxbenixDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// (true, viewer name) when the key is accepted, else (false, "").
    /// </summary>
    public async Task<(bool, string)> TestConnectionAsync(string apiKey)
    {
        try
        {
            using var response = await QueryAsync(null, apiKey, "{ viewer { name } }", null);
            if (!response.IsSuccessStatusCode) return (false, "");
            var name = (string?)JsonNode.Parse(await response.Content.ReadAsStringAsync())?["data"]?["viewer"]?["name"];
            return name == null ? (false, "") : (true, name);
        }
        catch (HttpRequestException)
        {
            return (false, "");
        }
    }

    /// <summary>
    /// Stores the key and account name in exactly the given scope (global when no project).
    /// </summary>
    public async Task SaveConfigurationAsync(string apiKey, string name, string? project)
    {
        var config = new ProjectConfigService(_db).GetOrAddIntegrationConfig("Linear", project);
        config.ApiKey = apiKey;
        config.Username = name;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Fetches the issue by its identifier (e.g. ENG-1) with the config that applies to the project
    /// and stores it as a ticket; null when there is no config or Linear does not know the issue.
    /// </summary>
    public async Task<Ticket?> SyncTicketAsync(string ticketId, string? project)
    {
        var config = new ProjectConfigService(_db).GetIntegrationConfig("Linear", project);
        if (config == null) return null;

        using var response = await QueryAsync(project, config.ApiKey,
            "query($id: String!) { issue(id: $id) { identifier title description state { name } } }",
            new JsonObject { ["id"] = ticketId });
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();

        var issue = JsonNode.Parse(await response.Content.ReadAsStringAsync())?["data"]?["issue"];
        if (issue == null) return null;
        return await TicketStore.SaveAsync(_db, "Linear", (string?)issue["identifier"] ?? ticketId,
            (string?)issue["title"], (string?)issue["description"], (string?)issue["state"]?["name"]);
    }

    private async Task<HttpResponseMessage> QueryAsync(string? project, string apiKey, string query, JsonObject? variables)
    {
        var url = new ProjectConfigService(_db).GetAppSetting("linear.api_url", project)?.Value ?? DefaultApiUrl;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new JsonObject { ["query"] = query, ["variables"] = variables })
        };
        request.Headers.TryAddWithoutValidation("Authorization", apiKey);
        return await http.SendAsync(request);
    }
}
