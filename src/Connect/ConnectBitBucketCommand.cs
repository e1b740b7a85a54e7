/*
 * Stores a BitBucket repository access token as the single IntegrationConfig row whose Provider is
 * "BitBucket". It prints setup hints and reads the token with masked input, then creates or
 * updates that row and saves it. No connection test is made before saving.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.CLI.Commands.Connect;

public class ConnectBitBucketCommand : AsyncCommand<ConnectBitBucketCommand.Settings>
{
    public class Settings : CommandSettings { }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings, CancellationToken cancelToken)
    {
        AnsiConsole.MarkupLine("[bold blue]BitBucket Setup[/]");
        AnsiConsole.MarkupLine("Create a Repository Access Token with 'Pull requests: Read and Write' permission.");
        AnsiConsole.MarkupLine("[link]https://bitbucket.org/account/settings/access-tokens/[/]");
        AnsiConsole.WriteLine();

        var token = AnsiConsole.Prompt(
            new TextPrompt<string>("Enter Repository Access Token:")
                .Secret());

        using var db = new IxbenixDbContext();
        // Looking the row up by provider name means re-running the command overwrites the token in
        // place instead of adding a second BitBucket row.
        var config = db.IntegrationConfigs.FirstOrDefault(c => c.Provider == "BitBucket");
        
        if (config == null)
        {
            config = new IntegrationConfig { Provider = "BitBucket" };
            db.IntegrationConfigs.Add(config);
        }

        config.Username = "BitBucketUser"; // Placeholder
        config.ApiKey = token; 
        config.BaseUrl = "https://api.bitbucket.org/2.0";
        config.LastUpdated = DateTime.Now;

        // One save call persists either the insert of a new row or the updates to an existing one.
        await db.SaveChangesAsync();
        AnsiConsole.MarkupLine("[green]BitBucket API Token saved![/]");
        return 0;
    }
}
