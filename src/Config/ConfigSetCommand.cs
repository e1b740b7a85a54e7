/*
 * Handles a CLI command that stores one configuration key/value pair, optionally scoped to a
 * project through --project. Execute opens a database context and checks the value for three known
 * keys. It then hands the possibly normalized value to ProjectConfigService.SaveAppSetting and
 * echoes what was saved. It returns 0 after saving and 1 when validation fails or the user
 * declines; other keys are saved unchecked.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Infrastructure.Services;

namespace Ixbenix.CLI.Commands.Config;

public class ConfigSetCommand : Command<ConfigSetCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [Description("Optional: Use project-specific configuration.")]
        [CommandOption("--project")]
        public string? Project { get; set; }

        [Description("The configuration key (e.g. repo.path)")]
            [CommandArgument(0, "<KEY>")]
        public string Key { get; set; } = string.Empty;

        [Description("The value to set")]
            [CommandArgument(1, "<VALUE>")]
        public string Value { get; set; } = string.Empty;
    }

    public override int Execute(CommandContext context, Settings settings, CancellationToken cancelToken)
    {
        // The context is disposed when Execute returns, so the service built on it is only usable
        // inside this method.
        using var db = new IxbenixDbContext();
        var configService = new ProjectConfigService(db);
        
        if (!string.IsNullOrWhiteSpace(settings.Project))
        {
            AnsiConsole.MarkupLine($"[dim]Setting configuration for project: [blue]{settings.Project}[/][/]");
        }

        // Key matches are exact and case-sensitive, so "Repo.Path" skips this check. Confirm
        // defaults to yes, so pressing Enter saves a missing path, while declining returns 1
        // without saving.
        if (settings.Key == "repo.path" && !System.IO.Directory.Exists(settings.Value))
        {
            AnsiConsole.MarkupLine($"[red]Warning: The directory '{Markup.Escape(settings.Value)}' does not exist locally.[/]");
            if (!AnsiConsole.Confirm("Do you want to save it anyway?", true))
            {
                return 1;
            }
        }

        if (settings.Key == "git.hosting")
        {
            var validValues = new[] { "github", "gitlab", "bitbucket" };
            // Matching ignores case: "GitHub" passes as "github", and that lowercase form replaces
            // Value so it is what gets stored.
            var normalized = settings.Value.ToLower();
            if (!validValues.Contains(normalized))
            {
                AnsiConsole.MarkupLine($"[red]Error: Invalid git hosting provider '{Markup.Escape(settings.Value)}'.[/]");
                AnsiConsole.MarkupLine("[yellow]Valid values are: github, gitlab, bitbucket[/]");
                return 1;
            }
            settings.Value = normalized;
        }

        if (settings.Key == "access.approve")
        {
            var validBool = new[] { "true", "false" };
            // "TRUE" is stored as "true", but values such as "yes" or "1" are rejected.
            var normalized = settings.Value.ToLower();
            if (!validBool.Contains(normalized))
            {
                AnsiConsole.MarkupLine($"[red]Error: Invalid value '{Markup.Escape(settings.Value)}' for access.approve.[/]");
                AnsiConsole.MarkupLine("[yellow]Valid values are: true, false[/]");
                return 1;
            }
            settings.Value = normalized;
        }

        // Project is null when --project is omitted and is passed through as-is.
        configService.SaveAppSetting(settings.Key, settings.Value, settings.Project);
        AnsiConsole.MarkupLine("[green]Configuration saved:[/]");
        AnsiConsole.MarkupLine($"Key: [blue]{settings.Key}[/]");
        // Value is escaped because it is user text that may contain markup brackets.
        AnsiConsole.MarkupLine($"Value: {Markup.Escape(settings.Value)}");
        if (!string.IsNullOrWhiteSpace(settings.Project))
        {
            AnsiConsole.MarkupLine($"Project: [blue]{settings.Project}[/]");
        }
        
        return 0;
    }
}
