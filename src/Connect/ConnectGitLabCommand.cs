/*
 * Saves a GitLab token together with the instance URL in the IntegrationConfig row for provider
 * "GitLab", inserting that row only when none exists. No request is made to verify the token.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.CLI.Commands.Connect;

public class ConnectGitLabCommand : AsyncCommand<ConnectGitLabCommand.Settings>
{
    public class Settings : CommandSettings { }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings, CancellationToken cancelToken)
    {
        AnsiConsole.MarkupLine("[bold blue]GitLab Setup[/]");
        AnsiConsole.MarkupLine("Create a Personal Access Token with 'api' scope.");
        AnsiConsole.MarkupLine("[link]https://gitlab.com/-/profile/personal_access_tokens[/]");
        AnsiConsole.WriteLine();

        var token = AnsiConsole.Prompt(
            new TextPrompt<string>("Enter GitLab Personal Access Token:")
                .Secret());
                
        // Pressing Enter accepts the public gitlab.com address as the default, while a self-hosted
        // instance address can be typed instead.
        var url = AnsiConsole.Ask<string>("Enter GitLab URL (press Enter for gitlab.com):", "https://gitlab.com");

        using var db = new IxbenixDbContext();
        var config = db.IntegrationConfigs.FirstOrDefault(c => c.Provider == "GitLab");
        
        if (config == null)
        {
            config = new IntegrationConfig { Provider = "GitLab" };
            db.IntegrationConfigs.Add(config);
        }

        config.ApiKey = token;
        config.BaseUrl = url.Trim().TrimEnd('/');
        config.Username = "GitLabUser";
        config.LastUpdated = DateTime.Now;

        await db.SaveChangesAsync();
        AnsiConsole.MarkupLine("[green]GitLab Token saved![/]");
        return 0;
    }
}
