using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Slack Web API with a user token: checks the token and searches messages naming a ticket.
/// </summary>
public class SlackService
{
    private readonly IxbenixDbContext _db;

    public SlackService(IxbenixDbContext db)
    {
        _db = db;
    }

    public async Task<bool> TestConnectionAsync(string token)
    {
        try
        {
            return (await AuthTestAsync(token))?["ok"]?.GetValue<bool>() == true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stores the token with the user name auth.test gives for it.
    /// </summary>
    public async Task SaveConfigurationAsync(string token, string? project)
    {
        var user = (await AuthTestAsync(token, project))?["user"]?.GetValue<string>() ?? "";
        var config = new ProjectConfigService(_db).GetOrAddIntegrationConfig("Slack", project);
        config.ApiKey = token;
        config.Username = user;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Runs search.messages for the ticket's id and stores each match with its sender.
    /// </summary>
    public async Task<int> SyncMessagesForTicketAsync(Ticket ticket, string? project)
    {
        var config = new ProjectConfigService(_db).GetIntegrationConfig("Slack", project)
            ?? throw new InvalidOperationException("Slack is not connected.");
        var result = await GetAsync($"search.messages?query={Uri.EscapeDataString(ticket.ExternalId)}&count=100", config.ApiKey, project);
        if (result?["ok"]?.GetValue<bool>() != true)
            throw new InvalidOperationException($"Slack search failed: {result?["error"]}");
        var contents = result["messages"]?["matches"]?.AsArray()
            .Select(m => $"{m!["username"] ?? m["user"]}: {m["text"]}").ToList() ?? new();
        return await TicketContextStore.StoreAsync(_db, ticket, "Slack", contents);
    }

    private Task<JsonNode?> AuthTestAsync(string token, string? project = null) => GetAsync("auth.test", token, project);

    private async Task<JsonNode?> GetAsync(string method, string token, string? project)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var url = TicketContextStore.Url(_db, "slack.api_url", project, "https://slack.com/api");
        return JsonNode.Parse(await http.GetStringAsync($"{url}/{method}"));
    }
}
