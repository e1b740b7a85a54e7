/*
 * Removes a stored integration. The service argument is mapped case-insensitively to a provider
 * name, and ProjectConfigService looks up the matching config, optionally for a --project. After a
 * yes/no confirmation, the config is deleted. Exit code 1 means an unknown service, no existing
 * config or a failed delete, and 0 means the config was deleted or the user declined.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Infrastructure.Services;

namespace Ixbenix.CLI.Commands.Disconnect;

public class DisconnectCommand : Command<DisconnectCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [Description("The service to disconnect (e.g. jira, linear, email, slack, teams, googlechat, github, gitlab, bitbucket)")]
        [CommandArgument(0, "<SERVICE>")]
        public string Service { get; set; } = string.Empty;
        
        [Description("Optional: Disconnect configuration for a specific project.")]
        [CommandOption("--project")]
        public string? Project { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings, CancellationToken cancelToken)
    {
        using var db = new IxbenixDbContext();
        // An unrecognised name comes back as an empty string, which the check below turns into an
        // error that lists the accepted names.
        var providerName = NormalizeProviderName(settings.Service);
        
        if (string.IsNullOrEmpty(providerName))
        {
            AnsiConsole.MarkupLine($"[red]Unknown service '[yellow]{settings.Service}[/]'.[/]");
            AnsiConsole.MarkupLine("[yellow]Available services: jira, linear, email, slack, teams, googlechat, github, gitlab, bitbucket[/]");
            return 1;
        }

        if (!string.IsNullOrWhiteSpace(settings.Project))
        {
            AnsiConsole.MarkupLine($"[dim]Disconnecting for project: [blue]{settings.Project}[/][/]");
        }

        var configService = new ProjectConfigService(db);
        var existingConfig = configService.GetIntegrationConfig(providerName, settings.Project);

        // A missing config stops the command here with exit code 1, before the confirmation prompt
        // is shown.
        if (existingConfig == null)
        {
            var projectText = !string.IsNullOrWhiteSpace(settings.Project) ? $" for project '{settings.Project}'" : "";
            AnsiConsole.MarkupLine($"[yellow]Service '[blue]{providerName}[/]'{projectText} is not connected.[/]");
            return 1;
        }

        var projectSuffix = !string.IsNullOrWhiteSpace(settings.Project) ? $" for project '{settings.Project}'" : "";
        // The default answer is yes, so pressing Enter goes ahead with the disconnect.
        if (!AnsiConsole.Confirm($"Are you sure you want to disconnect [blue]{providerName}[/]{projectSuffix}?", true))
        {
            AnsiConsole.MarkupLine("[yellow]Disconnection cancelled.[/]");
            return 0;
        }

        // Remove the integration config
        bool removed = configService.DeleteIntegrationConfig(providerName, settings.Project);
        
        if (removed)
        {
            AnsiConsole.MarkupLine($"[green]Successfully disconnected {providerName}![/]");
            // The username comes from the config that was fetched before the delete.
            AnsiConsole.MarkupLine($"Account: [dim]{existingConfig.Username}[/]");
            if (!string.IsNullOrWhiteSpace(settings.Project))
            {
                AnsiConsole.MarkupLine($"Project: [blue]{settings.Project}[/]");
            }
        }
        else
        {
            AnsiConsole.MarkupLine($"[red]Failed to disconnect {providerName}.[/]");
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Lowercases the input and maps it to the provider spelling, matching the Provider values that
    /// the GitHub, GitLab and BitBucket connect commands store. For example, "GITHUB" and "GitHub"
    /// both become "GitHub", while "bb" gives an empty string.
    /// </summary>
    private string NormalizeProviderName(string service)
    {
        return service.ToLowerInvariant() switch
        {
            "jira" => "Jira",
            "linear" => "Linear",
            "email" => "Email",
            "slack" => "Slack",
            "teams" => "Teams",
            "googlechat" => "GoogleChat",
            "github" => "GitHub",
            "gitlab" => "GitLab",
            "bitbucket" => "BitBucket",
            _ => string.Empty
        };
    }
}
