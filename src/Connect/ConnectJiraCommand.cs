/*
 * Collects a Jira site URL, account email and API token, asks JiraService to test them, and saves
 * them only when the test succeeds. An optional --project value is echoed at the start and again
 * after saving, and it is handed to the save call as given. The command returns 0 even when the
 * test fails, so only the printed message tells the two outcomes apart.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Infrastructure.Services;

using System.ComponentModel;

namespace Ixbenix.CLI.Commands.Connect;

public class ConnectJiraCommand : AsyncCommand<ConnectJiraCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [Description("Optional: Configure for a specific project.")]
        [CommandOption("--project")]
        public string? Project { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings, CancellationToken cancelToken)
    {
        AnsiConsole.MarkupLine("[bold blue]Jira Setup[/]");
        if (!string.IsNullOrWhiteSpace(settings.Project))
        {
            AnsiConsole.MarkupLine($"[dim]Configuring for project: [blue]{settings.Project}[/][/]\n");
        }
        AnsiConsole.MarkupLine("To connect Jira, you need an API Token.");
        AnsiConsole.MarkupLine("Create one here: [link]https://id.atlassian.com/manage-profile/security/api-tokens[/]");
        AnsiConsole.WriteLine();

        // The URL is passed to the service exactly as typed; unlike the GitLab command, this one
        // does no trimming or slash handling.
        var url = AnsiConsole.Ask<string>("Enter your [green]Jira URL[/] (e.g., https://company.atlassian.net):");
        var email = AnsiConsole.Ask<string>("Enter your [green]Jira Email Address[/]:");
        var token = AnsiConsole.Prompt(
            new TextPrompt<string>("Enter your [green]Jira API Token[/]:")
                .Secret());

        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("Testing connection...", async ctx =>
            {
                // The database context and the service are created inside the spinner callback, so
                // they are disposed as soon as testing and saving finish.
                using var db = new IxbenixDbContext();
                var jiraService = new JiraService(db);
                
                if (await jiraService.TestConnectionAsync(url, email, token))
                {
                    await jiraService.SaveConfigurationAsync(url, email, token, settings.Project);
                    AnsiConsole.MarkupLine("[green]Connection successful! Credentials saved.[/]");
                    if (!string.IsNullOrWhiteSpace(settings.Project))
                    {
                        AnsiConsole.MarkupLine($"[grey]Configuration saved for project: [blue]{settings.Project}[/][/]");
                    }
                }
                else
                {
                    AnsiConsole.MarkupLine("[red]Connection failed! Please check your URL, Email, and Token.[/]");
                }
            });

        return 0;
    }
}
