namespace Ixbenix.Core.Entities;

/// <summary>
/// A named scope for settings and integrations; created the first time a setting names it.
/// </summary>
public class Project
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
