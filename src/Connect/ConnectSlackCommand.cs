/*
 * Guides the user to create a Slack app and copy a user OAuth token, then reads that token with
 * masked input and lets SlackService test it. The token is saved only when the test passes, with
 * null as the second argument, because this command has no --project option. The exit code is 0
 * either way.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Infrastructure.Services;

namespace Ixbenix.CLI.Commands.Connect;

public class ConnectSlackCommand : AsyncCommand<ConnectSlackCommand.Settings>
{
    public class Settings : CommandSettings { }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings, CancellationToken cancelToken)
    {
        AnsiConsole.MarkupLine("[bold blue]Slack Setup[/]");
        AnsiConsole.MarkupLine("To search messages, you need a [bold]User OAuth Token[/].");
        AnsiConsole.MarkupLine("1. Create an App at [link]https://api.slack.com/apps[/]");
        AnsiConsole.MarkupLine("2. Go to 'OAuth & Permissions'");
        AnsiConsole.MarkupLine("3. Add [green]User Token Scopes[/]: [bold]search:read[/] (Essential!), channels:read");
        AnsiConsole.MarkupLine("4. Install App to Workspace and copy the 'User OAuth Token' (starts with xoxp-...)");
        AnsiConsole.WriteLine();

        // The prompt mentions the xoxp- prefix, but no format check is applied; any text is
        // accepted and left to the connection test.
        var token = AnsiConsole.Prompt(
            new TextPrompt<string>("Enter your [green]Slack User Token (xoxp-...)[/]:")
                .Secret());

        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("Testing Slack connection...", async ctx =>
            {
                // The context is scoped to the callback and disposed once testing and saving end.
                using var db = new IxbenixDbContext();
                var slackService = new SlackService(db);

                if (await slackService.TestConnectionAsync(token))
                {
                    await slackService.SaveConfigurationAsync(token, null);
                    AnsiConsole.MarkupLine("[green]Slack connection successful! Configuration saved.[/]");
                }
                else
                {
                    AnsiConsole.MarkupLine("[red]Connection failed! Check token validity.[/]");
                }
            });

        return 0;
    }
}
