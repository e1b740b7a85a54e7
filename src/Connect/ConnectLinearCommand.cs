/*
 * Reads a Linear API key with masked input and tests it through LinearService. On success it saves
 * the key along with the name the test returned and the optional --project value. On failure it
 * only prints a message, and the exit code is 0 in both cases.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Infrastructure.Services;

namespace Ixbenix.CLI.Commands.Connect;

public class ConnectLinearCommand : AsyncCommand<ConnectLinearCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [Description("Optional: Configure for a specific project.")]
        [CommandOption("--project")]
        public string? Project { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings, CancellationToken token)
    {
        AnsiConsole.MarkupLine("[bold blue]Linear Setup[/]");
        if (!string.IsNullOrWhiteSpace(settings.Project))
        {
            AnsiConsole.MarkupLine($"[dim]Configuring for project: [blue]{settings.Project}[/][/]\n");
        }
        AnsiConsole.MarkupLine("Create API Key here: [link]https://linear.app/settings/api[/]");
        
        var apiKey = AnsiConsole.Prompt(
            new TextPrompt<string>("Enter your [green]Linear API Key[/]:")
                .Secret());

        await AnsiConsole.Status()
            .StartAsync("Testing connection...", async ctx =>
            {
                // The context lives only inside the callback and is disposed when the test and the
                // save are done.
                using var db = new IxbenixDbContext();
                var linearService = new LinearService(db);
                
                // The test returns a tuple of a success flag and a name; the name is both shown to
                // the user and stored with the key.
                var (success, name) = await linearService.TestConnectionAsync(apiKey);
                if (success)
                {
                    await linearService.SaveConfigurationAsync(apiKey, name, settings.Project);
                    AnsiConsole.MarkupLine($"[green]Connection successful as {name}![/]");
                    if (!string.IsNullOrWhiteSpace(settings.Project))
                    {
                        AnsiConsole.MarkupLine($"[grey]Configuration saved for project: [blue]{settings.Project}[/][/]");
                    }
                }
                else
                {
                    AnsiConsole.MarkupLine("[red]Connection failed! Please check your API Key.[/]");
                }
            });

        return 0;
    }
}
