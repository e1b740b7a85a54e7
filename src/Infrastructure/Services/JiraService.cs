using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Jira Cloud through its REST API (v2), basic auth with the account email and an API token.
/// </summary>
public class JiraService
{
    private readonly IxbenixDbContext _db;

    public JiraService(IxbenixDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// True when /rest/api/2/myself answers 200 to these credentials.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string url, string email, string token)
    {
        try
        {
            using var response = await GetAsync(url, email, token, "myself");
            return response.StatusCode == HttpStatusCode.OK;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stores the credentials in exactly the given scope (global when no project).
    /// </summary>
    public async Task SaveConfigurationAsync(string url, string email, string token, string? project)
    {
        var config = new ProjectConfigService(_db).GetOrAddIntegrationConfig("Jira", project);
        config.BaseUrl = url;
        config.Username = email;
        config.ApiKey = token;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Fetches the issue with the config that applies to the project and stores it as a ticket;
    /// null when there is no config or Jira does not know the issue.
    /// </summary>
    public async Task<Ticket?> SyncTicketAsync(string ticketId, string? project)
    {
        var config = new ProjectConfigService(_db).GetIntegrationConfig("Jira", project);
        if (config == null) return null;

        using var response = await GetAsync(config.BaseUrl, config.Username, config.ApiKey, $"issue/{Uri.EscapeDataString(ticketId)}");
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();

        var issue = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        var fields = issue["fields"]!;
        return await TicketStore.SaveAsync(_db, "Jira", (string?)issue["key"] ?? ticketId,
            (string?)fields["summary"], (string?)fields["description"], (string?)fields["status"]?["name"]);
    }

    private static async Task<HttpResponseMessage> GetAsync(string url, string email, string token, string path)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var request = new HttpRequestMessage(HttpMethod.Get, $"{url.TrimEnd('/')}/rest/api/2/{path}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{email}:{token}")));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return await http.SendAsync(request);
    }
}
