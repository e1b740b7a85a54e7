/*
 * Walks the user through IMAP setup, first choosing a host and port from a provider choice and
 * then asking for the mailbox address and password. EmailService tests the connection, and the
 * settings are saved only if that test passes. The optional --project value is passed unchanged to
 * the save call. The exit code is 0 whether or not the test succeeded.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Infrastructure.Services;

namespace Ixbenix.CLI.Commands.Connect;

public class ConnectEmailCommand : AsyncCommand<ConnectEmailCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [Description("Optional: Configure for a specific project.")]
        [CommandOption("--project")]
        public string? Project { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings, CancellationToken token)
    {
        AnsiConsole.MarkupLine("[bold blue]Email (IMAP) Setup[/]");
        if (!string.IsNullOrWhiteSpace(settings.Project))
        {
            AnsiConsole.MarkupLine($"[dim]Configuring for project: [blue]{settings.Project}[/][/]\n");
        }
        
        var provider = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("Select your provider:")
                .AddChoices(new[] { "Gmail", "Outlook / Office365", "Custom IMAP" })
        );

        string host = "";
        // 993 is kept for the two preset providers; only the Custom IMAP branch asks for a
        // different port.
        int port = 993;

        // The switch has a case for every choice the selection prompt offers, so host is always
        // assigned before it is used.
        switch (provider)
        {
            case "Gmail":
                host = "imap.gmail.com";
                break;
            case "Outlook / Office365":
                host = "outlook.office365.com";
                break;
            case "Custom IMAP":
                host = AnsiConsole.Ask<string>("IMAP Host:");
                // The label shows 993, but no default is passed to Ask, so the user must type a
                // port number.
                port = AnsiConsole.Ask<int>("IMAP Port (993):");
                break;
        }

        var email = AnsiConsole.Ask<string>("Email Address:");
        var password = AnsiConsole.Prompt(
            new TextPrompt<string>("Password (or App Password):")
                .Secret());

        await AnsiConsole.Status().StartAsync("Testing IMAP...", async ctx =>
        {
            // The context is created inside the status callback and disposed when the callback
            // ends, so it lives only for the test and the save.
            using var db = new IxbenixDbContext();
            var service = new EmailService(db);
            
            if (await service.TestConnectionAsync(host, port, email, password))
            {
                await service.SaveConfigurationAsync(host, port, email, password, settings.Project);
                AnsiConsole.MarkupLine("[green]IMAP Connection successful![/]");
                if (!string.IsNullOrWhiteSpace(settings.Project))
                {
                    AnsiConsole.MarkupLine($"[grey]Configuration saved for project: [blue]{settings.Project}[/][/]");
                }
            }
            else
            {
                AnsiConsole.MarkupLine("[red]Connection failed![/]");
            }
        });

        return 0;
    }
}
