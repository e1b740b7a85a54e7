/*
 * Walks the user through connecting Microsoft Teams. It prints setup steps, then prompts for a
 * tenant ID, client ID and client secret, tests them, and stores them only if the test passes. All
 * three prompts reject empty or whitespace-only input, and the secret prompt masks what is typed.
 * The test and the save run inside one status spinner on a single database context. The success
 * flag set in that callback becomes the exit code: 0 on success, 1 otherwise.
 */
using Microsoft.EntityFrameworkCore;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Infrastructure.Services;

namespace Ixbenix.CLI.Commands.Connect;

public class ConnectTeamsCommand : AsyncCommand<ConnectTeamsCommand.Settings>
{
    /// <summary>
    /// Takes no options, since every value is gathered interactively.
    /// </summary>
    public class Settings : CommandSettings
    {
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings, CancellationToken cancelToken)
    {
        AnsiConsole.MarkupLine("[bold blue]Microsoft Teams Setup[/]");
        AnsiConsole.MarkupLine("To search messages, you need to [bold]register an Azure AD application[/].");
        AnsiConsole.MarkupLine("");
        AnsiConsole.MarkupLine("[yellow]Quick Start:[/]");
        AnsiConsole.MarkupLine("1. See the setup guide at: [link]https://docs.example/ms-teams-integration[/]");
        AnsiConsole.MarkupLine("2. Register an app in Azure Portal");
        AnsiConsole.MarkupLine("3. Grant Microsoft Graph API permissions");
        AnsiConsole.MarkupLine("4. Get your Tenant ID, Client ID, and Client Secret");
        AnsiConsole.WriteLine();

        var tenantId = AnsiConsole.Prompt(
            new TextPrompt<string>("Enter your [green]Azure Tenant ID[/]:")
                .Validate(id => !string.IsNullOrWhiteSpace(id) ? ValidationResult.Success() : ValidationResult.Error("[red]Tenant ID cannot be empty![/]")));

        var clientId = AnsiConsole.Prompt(
            new TextPrompt<string>("Enter your [green]Application (Client) ID[/]:")
                .Validate(id => !string.IsNullOrWhiteSpace(id) ? ValidationResult.Success() : ValidationResult.Error("[red]Client ID cannot be empty![/]")));

        var clientSecret = AnsiConsole.Prompt(
            new TextPrompt<string>("Enter your [green]Client Secret[/]:")
                .Secret()
                .Validate(secret => !string.IsNullOrWhiteSpace(secret) ? ValidationResult.Success() : ValidationResult.Error("[red]Client Secret cannot be empty![/]")));

        // Declared outside the lambda so that the value set inside the async callback is still
        // readable after StartAsync completes.
        var success = false;
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("Testing Microsoft Teams connection...", async ctx =>
            {
                // The context is disposed when the callback ends, so it serves only the test and
                // the save below.
                using var db = new IxbenixDbContext();
                var teamsService = new TeamsService(db);
                success = await teamsService.TestConnectionAsync(tenantId, clientId, clientSecret);

                if (success)
                {
                    // Saving is reached only after a passing test, so credentials that failed are
                    // not written by this command.
                    await teamsService.SaveConfigurationAsync(tenantId, clientId, clientSecret);
                    AnsiConsole.MarkupLine("[green]Microsoft Teams connection successful! Configuration saved.[/]");
                }
                else
                {
                    AnsiConsole.MarkupLine("[red]Connection failed! Check your credentials.[/]");
                    AnsiConsole.MarkupLine("[yellow]Make sure:[/]");
                    AnsiConsole.MarkupLine("  - Your Tenant ID, Client ID, and Client Secret are correct");
                    AnsiConsole.MarkupLine("  - Your app has the required Microsoft Graph API permissions");
                    AnsiConsole.MarkupLine("  - Admin consent has been granted for the permissions");
                }
            });

        // The exit code mirrors the test result, so a failed connection returns 1 even though no
        // exception was raised.
        return success ? 0 : 1;
    }
}
