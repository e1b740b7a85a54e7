/*
 * Entry point of the ixbenix CLI: it prints a banner, applies any pending EF Core migrations and
 * checks the license or trial state. It then registers the commands and branches with
 * Spectre.Console.Cli and runs the one the arguments name. Each of the first two phases opens its
 * own short-lived IxbenixDbContext, disposed before any command runs; the do and review commands
 * open their own. The license gate returns exit code 1 before the command app is built, so a
 * blocked run never reaches a command.
 */
using Microsoft.EntityFrameworkCore;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.CLI.Commands;
using Ixbenix.CLI.Commands.Connect;
using Ixbenix.CLI.Commands.Disconnect;
using Ixbenix.CLI.Commands.Meeting;
using Ixbenix.Infrastructure.Persistence;


namespace Ixbenix.CLI;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        AnsiConsole.Write(new FigletText("IXBENIX").LeftJustified().Color(Color.Green));

        // Brings the schema up to date before any command touches the database; Migrate is called
        // only when at least one migration is pending.
        using (var db = new IxbenixDbContext())
        {
            if (db.Database.GetPendingMigrations().Any())
            {
                db.Database.Migrate();
            }
        }

        // License check (skip for license and status commands)
        if (args.Length > 0)
        {
            // Compared in lower case, so "LICENSE activate" is also exempt. Exempting license
            // keeps activation reachable after a trial has ended; the exemption also covers the
            // top-level status command. With no arguments at all, the check is skipped.
            var firstArg = args[0].ToLower();
            if (firstArg != "license" && firstArg != "status")
            {
                using (var db = new IxbenixDbContext())
                {
                    var licenseService = new Infrastructure.Services.LicenseService(db);
                    var licenseStatus = licenseService.CheckLicenseStatus();
                    // Checked in order. Neither licensed nor in trial stops with exit 1. Licensed
                    // but not covering this version also stops with exit 1. A trial with 3 or
                    // fewer days left only prints a warning. A covering license or a longer trial
                    // continues with no message.
                    if (!licenseStatus.IsLicensed && !licenseStatus.IsTrialActive)
                    {
                        var panel = new Panel(new Markup("[bold red]Trial Period Expired[/]\n\n" +
                            "Your 14-day trial has ended. Please activate a license to continue using IXBENIX.\n\n" +
                            "[yellow]Get your license at: https://licensing.example[/]\n\n" +
                            "To activate, use: [blue]ixbenix license activate YOUR_KEY[/]"))
                        {
                            Header = new PanelHeader("License Required"),
                            Border = BoxBorder.Rounded
                        };
                        panel.Expand();
                        AnsiConsole.Write(panel);
                        return 1;
                    }
                    else if (licenseStatus.IsLicensed && !licenseStatus.IsVersionCovered)
                    {
                        // PurchaseDate and CoverageEndDate come from CheckLicenseStatus and are
                        // printed as year-month-day.
                        var panel = new Panel(new Markup("[bold yellow]License Does Not Cover This Version[/]\n\n" +
                            $"Your license (purchased {licenseStatus.PurchaseDate:yyyy-MM-dd}) does not cover this version.\n" +
                            $"License coverage ended on {licenseStatus.CoverageEndDate:yyyy-MM-dd}.\n\n" +
                            $"[yellow]To use this version, please renew your license at: https://licensing.example[/]\n\n" +
                            $"You can still use older versions of IXBENIX released before {licenseStatus.CoverageEndDate:yyyy-MM-dd}."))
                        {
                            Header = new PanelHeader("License Renewal Required"),
                            Border = BoxBorder.Rounded
                        };
                        panel.Expand();
                        AnsiConsole.Write(panel);
                        return 1;
                    }
                    else if (licenseStatus.IsTrialActive && licenseStatus.DaysRemaining <= 3)
                    {
                        // Shown for DaysRemaining values up to 3, followed by a blank line. The
                        // requested command then runs normally.
                        AnsiConsole.MarkupLine($"[yellow]Trial expires in {licenseStatus.DaysRemaining} days. Get your license at https://licensing.example[/]");
                        AnsiConsole.WriteLine();
                    }
                }
            }
        }

        // app.RunAsync matches the arguments only against names registered here, so a new command
        // has to be added in this block to be reachable.
        var app = new CommandApp();
        app.Configure(config =>
        {
            config.SetApplicationName("ixbenix");
            config.AddCommand<StatusCommand>("status")
                .WithDescription("Show connection status of all services");
            config.AddCommand<DoCommand>("do")
                .WithDescription("Sync ticket and gather context (e.g. 'ixbenix do PROJ-123')");
            config.AddCommand<ReviewCommand>("review")
                .WithDescription("Check current branch PR comments and apply changes");
            
            // Branches give two-word commands, e.g. "ixbenix meeting import"; the command types are
            // resolved by the framework when matched.
            config.AddBranch("meeting", meeting => 
            {
                meeting.SetDescription("Manage meeting transcripts");
                meeting.AddCommand<ImportMeetingCommand>("import")
                    .WithDescription("Import a meeting transcript from a file");
                meeting.AddCommand<StartMeetingCommand>("start")
                    .WithDescription("Record a meeting from the microphone and transcribe it");
            });

            // Connect commands
            config.AddBranch("connect", connect =>
            {
                // Each service is reached as "ixbenix connect <name>", using the lowercase names
                // registered below.
                connect.SetDescription("Connect external services");
                connect.AddCommand<ConnectJiraCommand>("jira")
                    .WithDescription("Connect to Jira Cloud");
                connect.AddCommand<ConnectLinearCommand>("linear")
                    .WithDescription("Connect to Linear.app");
                connect.AddCommand<ConnectEmailCommand>("email")
                    .WithDescription("Connect to Email via IMAP");
                connect.AddCommand<ConnectSlackCommand>("slack")
                    .WithDescription("Connect to Slack Workspace (requires search:read scope)");
                connect.AddCommand<ConnectTeamsCommand>("teams")
                    .WithDescription("Connect to Microsoft Teams (requires Azure AD app registration)");
                connect.AddCommand<ConnectGoogleChatCommand>("googlechat")
                    .WithDescription("Connect to Google Chat (requires service account)");
                connect.AddCommand<ConnectGitHubCommand>("github")
                    .WithDescription("Connect to GitHub");
                connect.AddCommand<ConnectGitLabCommand>("gitlab")
                    .WithDescription("Connect to GitLab");
                connect.AddCommand<ConnectBitBucketCommand>("bitbucket")
                    .WithDescription("Connect to BitBucket");
            });

            // Disconnect commands
            config.AddCommand<DisconnectCommand>("disconnect")
                .WithDescription("Disconnect a service (e.g. 'ixbenix disconnect jira')");

            // Model commands
            config.AddBranch("model", model =>
            {
                model.SetDescription("Manage AI models");
                model.AddCommand<ModelAddCommand>("add")
                    .WithDescription("Add/Connect a new AI provider configuration");
                model.AddCommand<ModelUseCommand>("use")
                    .WithDescription("Switch the active AI provider");
            });

            // Config commands
            config.AddBranch("config", cfg =>
            {
                cfg.SetDescription("Manage application settings");
                cfg.AddCommand<Ixbenix.CLI.Commands.Config.ConfigListCommand>("list")
                    .WithDescription("List all configuration values");
                cfg.AddCommand<Ixbenix.CLI.Commands.Config.ConfigSetCommand>("set")
                    .WithDescription("Set a configuration value (e.g. 'ixbenix config set repo.path /src/code')");
                cfg.AddCommand<Ixbenix.CLI.Commands.Config.ConfigDeleteCommand>("delete")
                    .WithDescription("Delete a configuration value (e.g. 'ixbenix config delete repo.path')");
            });

            // License commands
            config.AddBranch("license", license =>
            {
                license.SetDescription("Manage license activation");
                // Commands.License resolves within the Ixbenix.CLI namespace. Both commands in
                // this branch start with "license", so they run even when the license check above
                // would block.
                license.AddCommand<Commands.License.ActivateLicenseCommand>("activate")
                    .WithDescription("Activate a license key");
                license.AddCommand<Commands.License.LicenseStatusCommand>("status")
                    .WithDescription("Show current license status");
            });
        });

        // The matched command's return value becomes the process exit code.
        return await app.RunAsync(args);
    }
}
