namespace Ixbenix.Core.Entities;

/// <summary>
/// Credentials of one connected service (or AI provider), global when ProjectId is null.
/// </summary>
public class IntegrationConfig
{
    public int Id { get; set; }
    public string Provider { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public int? ProjectId { get; set; }
    public DateTime LastUpdated { get; set; } = DateTime.Now;
}
