namespace Ixbenix.Core.Entities;

/// <summary>
/// A key/value setting, global when ProjectId is null.
/// </summary>
public class AppSetting
{
    public int Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public int? ProjectId { get; set; }
    public DateTime LastUpdated { get; set; } = DateTime.Now;
}
