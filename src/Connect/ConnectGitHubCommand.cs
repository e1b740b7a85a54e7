/*
 * Saves a GitHub personal access token into the one IntegrationConfig row with Provider "GitHub".
 * The row is created on first use, and later runs overwrite the token. Nothing is sent to GitHub
 * to check the token first.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.CLI.Commands.Connect;

public class ConnectGitHubCommand : AsyncCommand<ConnectGitHubCommand.Settings>
{
    public class Settings : CommandSettings { }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings, CancellationToken cancelToken)
    {
        AnsiConsole.MarkupLine("[bold blue]GitHub Setup[/]");
        AnsiConsole.MarkupLine("Create a Personal Access Token (Classic) with 'repo' scope.");
        AnsiConsole.MarkupLine("[link]https://github.com/settings/tokens[/]");

        var token = AnsiConsole.Prompt(
            new TextPrompt<string>("Enter GitHub PAT:")
                .Secret());

        using var db = new IxbenixDbContext();
        var config = db.IntegrationConfigs.FirstOrDefault(c => c.Provider == "GitHub");
        
        if (config == null)
        {
            config = new IntegrationConfig { Provider = "GitHub" };
            db.IntegrationConfigs.Add(config);
        }

        // Unlike the BitBucket and GitLab commands, this one leaves BaseUrl untouched, so an
        // existing row keeps whatever value it already had.
        config.ApiKey = token;
        config.Username = "GitHubUser";
        config.LastUpdated = DateTime.Now;

        await db.SaveChangesAsync();
        AnsiConsole.MarkupLine("[green]GitHub Token saved![/]");
        return 0;
    }
}
