/*
 * Removes one stored configuration entry after the user confirms. The key argument and the
 * optional project name become a lookup for a single AppSettings row. With a project, the row must
 * carry that project's Id; without one, the row must have no project. So a global entry and a
 * project entry with the same key are separate. An unknown project or key returns 1, and
 * cancelling at the prompt returns 0 with the database unchanged.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.CLI.Commands.Config;

public class ConfigDeleteCommand : Command<ConfigDeleteCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [CommandArgument(0, "<KEY>")]
        [Description("The configuration key to delete (e.g. repo.path)")]
        public string Key { get; set; } = string.Empty;

        [CommandOption("--project")]
        [Description("Optional: Delete configuration for a specific project.")]
        public string? Project { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings, CancellationToken cancelToken)
    {
        using var db = new IxbenixDbContext();

        // Null stands for the global scope. It stays null when --project is absent or blank, so
        // the lookup below then matches only rows that have no project.
        int? projectId = null;

        if (!string.IsNullOrWhiteSpace(settings.Project))
        {
            var project = db.Projects.FirstOrDefault(p => p.Name == settings.Project);
            if (project == null)
            {
                AnsiConsole.MarkupLine($"[yellow]Project '[blue]{settings.Project}[/]' not found.[/]");
                return 1;
            }
            projectId = project.Id;
            AnsiConsole.MarkupLine($"[dim]Deleting configuration for project: [blue]{settings.Project}[/][/]");
        }

        // Filtering on ProjectId as well as Key keeps the scopes apart. For example, deleting
        // repo.path with --project alpha leaves a global repo.path row untouched.
        var setting = db.AppSettings
            .FirstOrDefault(s => s.Key == settings.Key && s.ProjectId == projectId);

        if (setting == null)
        {
            var scopeInfo = projectId.HasValue ? $" for project '{settings.Project}'" : " (global)";
            AnsiConsole.MarkupLine($"[yellow]Configuration key '[blue]{settings.Key}[/]'{scopeInfo} not found.[/]");
            return 1;
        }

        var confirm = AnsiConsole.Confirm($"Are you sure you want to delete the configuration key '[blue]{setting.Key}[/]'{(projectId.HasValue ? $" for project '{settings.Project}'" : " (global)")}?");
        if (!confirm)
        {
            AnsiConsole.MarkupLine("[yellow]Deletion cancelled.[/]");
            return 0;
        }

        // Remove only marks the tracked row for deletion; the row leaves the database when
        // SaveChanges runs.
        db.AppSettings.Remove(setting);
        db.SaveChanges();

        AnsiConsole.MarkupLine($"[green]Configuration deleted:[/]");
        AnsiConsole.MarkupLine($"Key: [blue]{setting.Key}[/]");
        if (projectId.HasValue)
        {
            AnsiConsole.MarkupLine($"Project: [blue]{settings.Project}[/]");
        }

        return 0;
    }
}
