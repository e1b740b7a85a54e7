using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Reads and writes settings and integration configs by scope: a project's own entry wins over the
/// global one; a null or blank project name means global.
/// </summary>
public class ProjectConfigService
{
    private readonly IxbenixDbContext _db;

    public ProjectConfigService(IxbenixDbContext db)
    {
        _db = db;
    }

    public AppSetting? GetAppSetting(string key, string? projectName)
    {
        var projectId = FindProjectId(projectName);
        return (projectId.HasValue ? _db.AppSettings.FirstOrDefault(s => s.Key == key && s.ProjectId == projectId) : null)
            ?? _db.AppSettings.FirstOrDefault(s => s.Key == key && s.ProjectId == null);
    }

    public IntegrationConfig? GetIntegrationConfig(string provider, string? projectName)
    {
        var projectId = FindProjectId(projectName);
        return (projectId.HasValue ? _db.IntegrationConfigs.FirstOrDefault(c => c.Provider == provider && c.ProjectId == projectId) : null)
            ?? _db.IntegrationConfigs.FirstOrDefault(c => c.Provider == provider && c.ProjectId == null);
    }

    /// <summary>
    /// Inserts or updates the setting in exactly the given scope; an unknown project is created.
    /// </summary>
    public void SaveAppSetting(string key, string value, string? projectName)
    {
        var projectId = GetOrCreateProjectId(projectName);
        var setting = _db.AppSettings.FirstOrDefault(s => s.Key == key && s.ProjectId == projectId);
        if (setting == null)
        {
            setting = new AppSetting { Key = key, ProjectId = projectId };
            _db.AppSettings.Add(setting);
        }
        setting.Value = value;
        setting.LastUpdated = DateTime.Now;
        _db.SaveChanges();
    }

    /// <summary>
    /// Returns the config of exactly the given scope, creating it (and the project) when absent; the
    /// caller fills it in and saves.
    /// </summary>
    public IntegrationConfig GetOrAddIntegrationConfig(string provider, string? projectName)
    {
        var projectId = GetOrCreateProjectId(projectName);
        var config = _db.IntegrationConfigs.FirstOrDefault(c => c.Provider == provider && c.ProjectId == projectId);
        if (config == null)
        {
            config = new IntegrationConfig { Provider = provider, ProjectId = projectId };
            _db.IntegrationConfigs.Add(config);
        }
        config.LastUpdated = DateTime.Now;
        return config;
    }

    /// <summary>
    /// Deletes only the entry of exactly the given scope; returns false when there was none.
    /// </summary>
    public bool DeleteIntegrationConfig(string provider, string? projectName)
    {
        var projectId = FindProjectId(projectName);
        if (!string.IsNullOrWhiteSpace(projectName) && projectId == null) return false;
        var config = _db.IntegrationConfigs.FirstOrDefault(c => c.Provider == provider && c.ProjectId == projectId);
        if (config == null) return false;
        _db.IntegrationConfigs.Remove(config);
        _db.SaveChanges();
        return true;
    }

    private int? FindProjectId(string? projectName)
    {
        if (string.IsNullOrWhiteSpace(projectName)) return null;
        return _db.Projects.FirstOrDefault(p => p.Name == projectName)?.Id;
    }

    private int? GetOrCreateProjectId(string? projectName)
    {
        if (string.IsNullOrWhiteSpace(projectName)) return null;
        var project = _db.Projects.FirstOrDefault(p => p.Name == projectName);
        if (project == null)
        {
            project = new Project { Name = projectName };
            _db.Projects.Add(project);
            _db.SaveChanges();
        }
        return project.Id;
    }
}
