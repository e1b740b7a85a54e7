/*
 * Prints stored configuration entries as a table sorted by key. Without --project every row is
 * listed, global and project rows alike. With it, only rows tied to that project's Id are shown,
 * which leaves global rows out. An unknown project name returns 1, and an empty result prints a
 * notice and returns 0.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.CLI.Commands.Config;

public class ConfigListCommand : Command<ConfigListCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [CommandOption("--project")]
        [Description("Optional: Show configuration for a specific project.")]
        public string? Project { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings, CancellationToken cancelToken)
    {
        using var db = new IxbenixDbContext();
        // Creates the database and its tables if they do not exist yet, so a first run can query
        // AppSettings.
        db.Database.EnsureCreated();

        var query = db.AppSettings.AsQueryable();

        if (!string.IsNullOrWhiteSpace(settings.Project))
        {
            var project = db.Projects.FirstOrDefault(p => p.Name == settings.Project);
            if (project == null)
            {
                AnsiConsole.MarkupLine($"[yellow]Project '[blue]{settings.Project}[/]' not found.[/]");
                return 1;
            }
            query = query.Where(s => s.ProjectId == project.Id);
            AnsiConsole.MarkupLine($"[dim]Configuration for project: [blue]{settings.Project}[/][/]\n");
        }
        else
        {
            AnsiConsole.MarkupLine($"[dim]All configurations (global and project-specific)[/]\n");
        }

        // Rows that share a key stay together, and ThenBy orders them by project Id within that
        // key.
        var settingsList = query.OrderBy(s => s.Key).ThenBy(s => s.ProjectId).ToList();

        if (!settingsList.Any())
        {
            AnsiConsole.MarkupLine("[yellow]No configuration settings found.[/]");
            return 0;
        }

        var table = new Table();
        table.AddColumn("Key");
        table.AddColumn("Value");
        table.AddColumn("Scope");
        table.AddColumn("Last Updated");

        foreach (var s in settingsList)
        {
            string scopeStr = "Global";
            if (s.ProjectId.HasValue)
            {
                // Each project-scoped row triggers its own project lookup. If the project row no
                // longer exists, the raw Id is shown instead of a name.
                var p = db.Projects.FirstOrDefault(p => p.Id == s.ProjectId.Value);
                scopeStr = p != null ? $"Project: {p.Name}" : $"Project ID: {s.ProjectId}";
            }

            table.AddRow(
                $"[blue]{s.Key}[/]",
                Markup.Escape(s.Value),
                s.ProjectId.HasValue ? $"[yellow]{scopeStr}[/]" : $"[grey]{scopeStr}[/]",
                $"[grey]{s.LastUpdated:g}[/]"
            );
        }

        AnsiConsole.Write(table);
        return 0;
    }
}
