using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Google.Apis.Auth.OAuth2;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Google Chat with a service account (Google.Apis.Auth signs the token request sent to the key
/// file's token_uri): lists spaces and keeps the messages naming a ticket.
/// </summary>
public class GoogleChatService
{
    private readonly IxbenixDbContext _db;

    public GoogleChatService(IxbenixDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// True when a token is granted and the spaces can be listed.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string serviceAccountJson)
    {
        try
        {
            using var http = await ClientAsync(serviceAccountJson);
            await ListSpacesAsync(http, null);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Stores the key file's JSON, named by its client_email.
    /// </summary>
    public async Task SaveConfigurationAsync(string serviceAccountJson, string? project)
    {
        var config = new ProjectConfigService(_db).GetOrAddIntegrationConfig("GoogleChat", project);
        config.Username = JsonNode.Parse(serviceAccountJson)?["client_email"]?.GetValue<string>() ?? "";
        config.ApiKey = serviceAccountJson;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Reads every space's messages and stores those whose text names the ticket's id.
    /// </summary>
    public async Task<int> SyncMessagesForTicketAsync(Ticket ticket, string? project)
    {
        var config = new ProjectConfigService(_db).GetIntegrationConfig("GoogleChat", project)
            ?? throw new InvalidOperationException("Google Chat is not connected.");
        using var http = await ClientAsync(config.ApiKey);
        var contents = new List<string>();
        foreach (var space in await ListSpacesAsync(http, project))
        {
            var messages = await GetAsync(http, $"v1/{space}/messages?pageSize=1000", project);
            contents.AddRange(messages?["messages"]?.AsArray()
                .Where(m => m?["text"]?.GetValue<string>().Contains(ticket.ExternalId, StringComparison.OrdinalIgnoreCase) == true)
                .Select(m => $"{m!["sender"]?["displayName"]}: {m["text"]}") ?? []);
        }
        return await TicketContextStore.StoreAsync(_db, ticket, "GoogleChat", contents);
    }

    private static async Task<HttpClient> ClientAsync(string serviceAccountJson)
    {
        var credential = CredentialFactory.FromJson<ServiceAccountCredential>(serviceAccountJson)
            .ToGoogleCredential()
            .CreateScoped("https://www.googleapis.com/auth/chat.bot");
        var token = await credential.UnderlyingCredential.GetAccessTokenForRequestAsync();
        var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http;
    }

    private async Task<List<string>> ListSpacesAsync(HttpClient http, string? project) =>
        (await GetAsync(http, "v1/spaces", project))?["spaces"]?.AsArray()
            .Select(s => s!["name"]!.GetValue<string>()).ToList() ?? new();

    private async Task<JsonNode?> GetAsync(HttpClient http, string path, string? project)
    {
        var api = TicketContextStore.Url(_db, "googlechat.api_url", project, "https://chat.googleapis.com");
        return JsonNode.Parse(await http.GetStringAsync($"{api}/{path}"));
    }
}
