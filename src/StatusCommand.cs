/*
 * Shows integration and license status as console tables. Without --project, it lists all projects
 * by name, then each known service with one row per stored config, global and project-scoped
 * alike. With --project, ProjectConfigService supplies the single config that applies to that
 * project, and the table marks whether it came from the project or the global scope. The AI model
 * row is built separately in both views, because which config counts depends on the
 * ai.active_provider setting. A license panel from LicenseService closes either view, and the exit
 * code is 1 only when the named project does not exist.
 */
using System.ComponentModel;
using System.Linq;
using Spectre.Console.Cli;
using Spectre.Console;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Services;

namespace Ixbenix.CLI.Commands;

public class StatusCommand : Command<StatusCommand.Settings>
{
    public override int Execute(CommandContext context, Settings settings, CancellationToken token)
    {
        using var db = new IxbenixDbContext();
        // Creates the database schema if it is absent, so the queries below work on a first run
        // before anything has been configured.
        db.Database.EnsureCreated();

        if (!string.IsNullOrWhiteSpace(settings.Project))
        {
            // For project-specific status, we want to show fallback status (project then global)
            AnsiConsole.MarkupLine($"[dim]Status for project: [blue]{Markup.Escape(settings.Project)}[/][/]\n");
        }
        else
        {
            // List available projects
            var projects = db.Projects.OrderBy(p => p.Name).ToList();
            if (projects.Any())
            {
                AnsiConsole.MarkupLine("[dim]Available projects:[/]");
                foreach (var p in projects) AnsiConsole.MarkupLine($"  [blue]• {p.Name}[/]");
                AnsiConsole.WriteLine();
            }
        }

        // Loaded once up front; the global view filters this in-memory list per service instead of
        // querying again.
        var configs = db.IntegrationConfigs.ToList();
        
        // If project specified, we want to show which provider configs are active for it
        if (!string.IsNullOrWhiteSpace(settings.Project))
        {
            // Matched by exact name; an unknown name prints a warning and returns 1 before the
            // license panel is shown.
            var project = db.Projects.FirstOrDefault(p => p.Name == settings.Project);
            if (project != null)
            {
                var configService = new ProjectConfigService(db);
                
                var table = new Table();
                table.Border(TableBorder.Rounded);
                table.AddColumn("Service");
                table.AddColumn("Status");
                table.AddColumn("Details");
                table.AddColumn("Scope");
                table.AddColumn("Last Updated");

                // Each call resolves at most one config per service for this project, so this
                // table has exactly one row per service, unlike the global view.
                AddRowWithFallback(table, configService, "Jira", settings.Project);
                AddRowWithFallback(table, configService, "Linear", settings.Project);
                AddRowWithFallback(table, configService, "Email", settings.Project);
                AddRowWithFallback(table, configService, "Slack", settings.Project);
                AddRowWithFallback(table, configService, "Teams", settings.Project);
                AddRowWithFallback(table, configService, "GoogleChat", settings.Project);
                AddRowWithFallback(table, configService, "GitHub", settings.Project);
                AddRowWithFallback(table, configService, "GitLab", settings.Project);
                AddRowWithFallback(table, configService, "BitBucket", settings.Project);
                
                // AI Model special handling
                var activeProvider = configService.GetAppSetting("ai.active_provider", settings.Project)?.Value ?? "";
                // Looks up the config stored under the provider name held in ai.active_provider,
                // resolved for this project like the rows above; ai.provider.display only supplies
                // the label and defaults to OpenAI Compatible.
                var effectiveAi = configService.GetIntegrationConfig(activeProvider, settings.Project);
                if (effectiveAi != null)
                {
                    var aiProvider = configService.GetAppSetting("ai.provider.display", settings.Project)?.Value ?? "OpenAI Compatible";
                    var scope = effectiveAi.ProjectId.HasValue ? "Project" : "Global";
                    table.AddRow("AI Model", "[green]Configured[/]", $"{aiProvider} ({effectiveAi.Username})", scope, effectiveAi.LastUpdated.ToString("g"));
                }
                else
                {
                    table.AddRow("AI Model", "[grey]Not Connected[/]", "-", "-", "-");
                }

                AnsiConsole.Write(table);
            }
            else
            {
                AnsiConsole.MarkupLine($"[yellow]Project '[blue]{Markup.Escape(settings.Project)}[/]' not found.[/]");
                return 1;
            }
        }
        else
        {
            var table = new Table();
            table.Border(TableBorder.Rounded);
            table.AddColumn("Service");
            table.AddColumn("Status");
            table.AddColumn("Details");
            table.AddColumn("Scope");
            table.AddColumn("Last Updated");

            // AddRow lists every stored config of a service, so a service configured globally and
            // in two projects gets three rows.
            AddRow(table, configs, "Jira");
            AddRow(table, configs, "Linear");
            AddRow(table, configs, "Email");
            AddRow(table, configs, "Slack");
            AddRow(table, configs, "Teams");
            AddRow(table, configs, "GoogleChat");
            AddRow(table, configs, "GitHub");
            AddRow(table, configs, "GitLab");
            AddRow(table, configs, "BitBucket");

            // Only the config of the active provider is shown, while the other providers show a
            // row per config.
            var activeProvider = db.AppSettings.FirstOrDefault(s => s.Key == "ai.active_provider")?.Value;
            var aiConfig = configs.FirstOrDefault(c => c.Provider == activeProvider);
            if (aiConfig != null)
            {
                var aiProvider = db.AppSettings.FirstOrDefault(s => s.Key == "ai.provider.display")?.Value ?? "OpenAI Compatible";
                // Unlike the project view, the scope here names the owning project; GetProjectName
                // falls back to an ID label when that project row is gone.
                var scope = aiConfig.ProjectId.HasValue ? $"Project: {GetProjectName(db, aiConfig.ProjectId.Value)}" : "Global";
                table.AddRow("AI Model", "[green]Configured[/]", $"{aiProvider} ({aiConfig.Username})", scope, aiConfig.LastUpdated.ToString("g"));
            }
            else
            {
                table.AddRow("AI Model", "[grey]Not Connected[/]", "-", "-", "-");
            }

            AnsiConsole.Write(table);
        }
        AnsiConsole.WriteLine();

        // License Status
        var licenseService = new LicenseService(db);
        var licenseStatus = licenseService.CheckLicenseStatus();
        
        Panel licensePanel;
        // Only IsLicensed is checked, so a license that does not cover this version still shows as
        // Licensed in this summary.
        if (licenseStatus.IsLicensed)
        {
            licensePanel = new Panel(new Markup($"[green]✓ Licensed[/] - {licenseStatus.Email}"))
            {
                Header = new PanelHeader("License Status"),
                Border = BoxBorder.Rounded
            };
        }
        else if (licenseStatus.IsTrialActive)
        {
            // Three days or fewer turns the trial line yellow: 3 shows yellow, 4 shows blue.
            var color = licenseStatus.DaysRemaining <= 3 ? "yellow" : "blue";
            licensePanel = new Panel(new Markup(
                $"[{color}]Trial Active[/] - {licenseStatus.DaysRemaining} days remaining\n" +
                $"[grey]Get your license at: https://license-portal.example[/]"))
            {
                Header = new PanelHeader("License Status"),
                Border = BoxBorder.Rounded
            };
        }
        else
        {
            licensePanel = new Panel(new Markup(
                $"[red]Trial Expired[/] - Please activate a license\n" +
                $"[yellow]Get your license at: https://license-portal.example[/]"))
            {
                Header = new PanelHeader("License Status"),
                Border = BoxBorder.Rounded
            };
        }
        
        licensePanel.Expand();
        AnsiConsole.Write(licensePanel);

        return 0;
    }

    /// <summary>
    /// Filters the preloaded configs by exact provider name and adds one row per match. When
    /// nothing matches, a single Not Connected row keeps the service visible in the table.
    /// </summary>
    private void AddRow(Table table, List<IntegrationConfig> configs, string providerName)
    {
        var providerConfigs = configs.Where(c => c.Provider == providerName).ToList();
        if (providerConfigs.Any())
        {
            foreach (var c in providerConfigs)
            {
                // This overload of GetProjectName opens its own database context for each
                // project-scoped row.
                var scope = c.ProjectId.HasValue ? $"Project: {GetProjectName(c.ProjectId.Value)}" : "Global";
                table.AddRow(
                    providerName, 
                    "[green]Configured[/]", 
                    c.Username, 
                    scope,
                    c.LastUpdated.ToString("g")
                );
            }
        }
        else
        {
            table.AddRow(providerName, "[grey]Not Connected[/]", "-", "-", "-");
        }
    }

    /// <summary>
    /// ProjectConfigService chooses between a project config and a global one; the scope column
    /// only reports which it returned, by whether ProjectId is set.
    /// </summary>
    private void AddRowWithFallback(Table table, ProjectConfigService configService, string providerName, string? projectName)
    {
        var config = configService.GetIntegrationConfig(providerName, projectName);
        
        if (config != null)
        {
            var scope = config.ProjectId.HasValue 
                ? "Project" 
                : "Global";
            table.AddRow(
                providerName, 
                "[green]Configured[/]", 
                config.Username, 
                scope,
                config.LastUpdated.ToString("g")
            );
        }
        else
        {
            table.AddRow(providerName, "[grey]Not Connected[/]", "-", "-", "-");
        }
    }

    /// <summary>
    /// Returns the project name, or a label such as "ID: 7" when no project has that id.
    /// </summary>
    private string GetProjectName(IxbenixDbContext db, int projectId)
    {
        var project = db.Projects.FirstOrDefault(p => p.Id == projectId);
        return project?.Name ?? $"ID: {projectId}";
    }

    /// <summary>
    /// Used by AddRow, which has no context parameter; the context opened here is disposed when the
    /// call returns.
    /// </summary>
    private string GetProjectName(int projectId)
    {
        using var db = new IxbenixDbContext();
        return GetProjectName(db, projectId);
    }

    public class Settings : CommandSettings
    {
        /// <summary>
        /// When omitted, Execute shows the global view with every stored config.
        /// </summary>
        [CommandOption("--project")]
        [Description("Optional: Show status for a specific project.")]
        public string? Project { get; set; }
    }
}
