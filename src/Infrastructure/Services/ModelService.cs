using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Lists the models an AI provider offers; a failed request throws.
/// </summary>
public class ModelService
{
    private static readonly HttpClient Http = new();

    public Task<List<ModelInfo>> GetOpenAIModelsAsync(string apiKey) =>
        GetOpenAIStyleModelsAsync("https://api.openai.com/v1/models", apiKey);

    public Task<List<ModelInfo>> GetDeepSeekModelsAsync(string apiKey) =>
        GetOpenAIStyleModelsAsync("https://api.deepseek.com/models", apiKey);

    public Task<List<ModelInfo>> GetGroqModelsAsync(string apiKey) =>
        GetOpenAIStyleModelsAsync("https://api.groq.com/openai/v1/models", apiKey);

    public Task<List<ModelInfo>> GetOpenRouterModelsAsync() =>
        GetOpenAIStyleModelsAsync("https://openrouter.ai/api/v1/models", null);

    public async Task<List<ModelInfo>> GetOllamaModelsAsync(string url)
    {
        var json = await GetJsonAsync($"{url.TrimEnd('/')}/api/tags", null);
        return json["models"]!.AsArray()
            .Select(m => m!["name"]!.GetValue<string>())
            .Select(name => new ModelInfo { Id = name, Description = name })
            .ToList();
    }

    /// <summary>
    /// Reads `data[].id` of an OpenAI-style model list, sending the key as a bearer token.
    /// </summary>
    private static async Task<List<ModelInfo>> GetOpenAIStyleModelsAsync(string url, string? apiKey)
    {
        var json = await GetJsonAsync(url, apiKey);
        return json["data"]!.AsArray()
            .Select(m => m!["id"]!.GetValue<string>())
            .OrderBy(id => id)
            .Select(id => new ModelInfo { Id = id, Description = id })
            .ToList();
    }

    private static async Task<JsonNode> GetJsonAsync(string url, string? apiKey)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (apiKey != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }
}

/// <summary>
/// One model a provider offers: its id and the text the selection prompt shows.
/// </summary>
public class ModelInfo
{
    public string Id { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
