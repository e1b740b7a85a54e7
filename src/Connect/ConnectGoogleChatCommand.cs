/*
 * Connects Google Chat through a service account. After printing setup steps, it asks for the path
 * to a JSON key file, reads the whole file as text and passes that text to GoogleChatService for a
 * connection test. The same JSON is saved only when the test passes, with null as the second
 * argument. The exit code reflects the outcome: 0 on success, and 1 when the file can't be read or
 * the test fails.
 */
using System.IO;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Infrastructure.Services;

namespace Ixbenix.CLI.Commands.Connect;

public class ConnectGoogleChatCommand : AsyncCommand<ConnectGoogleChatCommand.Settings>
{
    public class Settings : CommandSettings { }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings, CancellationToken cancelToken)
    {
        AnsiConsole.MarkupLine("[bold blue]Google Chat Setup[/]");
        AnsiConsole.MarkupLine("To search messages, you need a [bold]Service Account[/] with Google Chat API access.");
        AnsiConsole.MarkupLine("");
        AnsiConsole.MarkupLine("[yellow]Setup Instructions:[/]");
        AnsiConsole.MarkupLine("1. Visit the setup guide: [link]https://setup-guide.example/google-chat-integration[/]");
        AnsiConsole.MarkupLine("2. Create a Service Account with Google Chat API enabled");
        AnsiConsole.MarkupLine("3. Download the JSON key file");
        AnsiConsole.MarkupLine("4. Grant the service account access to your Google Chat spaces");
        AnsiConsole.WriteLine();

        // Prompt for the path to the service account JSON file
        var jsonPath = AnsiConsole.Prompt(
            new TextPrompt<string>("Enter the [green]path to your Service Account JSON file[/]:")
                .Validate(path => File.Exists(path) ? ValidationResult.Success() : ValidationResult.Error("[red]File not found![/]")));

        // The validator has already re-prompted until File.Exists returned true, but reading can
        // still fail, for example if the file is removed or unreadable in the meantime, so the
        // read is guarded.
        string serviceAccountJson;
        try
        {
            serviceAccountJson = await File.ReadAllTextAsync(jsonPath);
        }
        catch (Exception ex)
        {
            // Markup.Escape stops brackets in the exception text from being parsed as Spectre
            // markup.
            AnsiConsole.MarkupLine($"[red]Error reading file: {Markup.Escape(ex.Message)}[/]");
            return 1;
        }

        // The status callback sets this flag, and it is read after the callback finishes to choose
        // the exit code.
        var success = false;
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("Testing Google Chat connection...", async ctx =>
            {
                using var db = new IxbenixDbContext();
                var googleChatService = new GoogleChatService(db);

                success = await googleChatService.TestConnectionAsync(serviceAccountJson);
                if (success)
                {
                    await googleChatService.SaveConfigurationAsync(serviceAccountJson, null);
                    AnsiConsole.MarkupLine("[green]Google Chat connection successful! Configuration saved.[/]");
                }
                else
                {
                    AnsiConsole.MarkupLine("[red]Connection failed! Check your service account configuration.[/]");
                    AnsiConsole.MarkupLine("[yellow]Make sure:[/]");
                    AnsiConsole.MarkupLine("  - Google Chat API is enabled in your GCP project");
                    AnsiConsole.MarkupLine("  - Service account has proper permissions");
                    AnsiConsole.MarkupLine("  - The JSON file is valid and complete");
                }
            });

        return success ? 0 : 1;
    }
}
