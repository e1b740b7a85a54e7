using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Placeholder until its issue lands.
/// </summary>
public class ModelService
{

    public Task<List<ModelInfo>> GetOpenAIModelsAsync(string apiKey) => throw new NotImplementedException();
    public Task<List<ModelInfo>> GetDeepSeekModelsAsync(string apiKey) => throw new NotImplementedException();
    public Task<List<ModelInfo>> GetGroqModelsAsync(string apiKey) => throw new NotImplementedException();
    public Task<List<ModelInfo>> GetOpenRouterModelsAsync() => throw new NotImplementedException();
    public Task<List<ModelInfo>> GetOllamaModelsAsync(string url) => throw new NotImplementedException();
}

public class ModelInfo
{
    public string Id { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
