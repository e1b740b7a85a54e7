/*
 * Activates a license key from the command line. The key comes from an optional argument, or from
 * a prompt when it is missing. After a short pause under a spinner, the key goes to
 * LicenseService.ActivateLicense, and the stored status is read back for the report. One database
 * context is opened per run and handed to the service, so activation and the status check use the
 * same store. The exit code is 0 only when the key is accepted and the status says the current
 * version is covered; an accepted key outside coverage and a rejected key both return 1.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Infrastructure.Services;

namespace Ixbenix.CLI.Commands.License;

public class ActivateLicenseCommand : Command<ActivateLicenseCommand.Settings>
{
    public class Settings : CommandSettings
    {
        /// <summary>
        /// Position 0 in square brackets makes the key optional, so a null value here leads to the
        /// interactive prompt in Execute.
        /// </summary>
        [CommandArgument(0, "[LICENSE_KEY]")]
        [Description("The license key to activate")]
        public string? LicenseKey { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings, CancellationToken token)
    {
        using var db = new IxbenixDbContext();
        var licenseService = new LicenseService(db);

        // Null becomes an empty string so one whitespace check covers both a missing and a blank
        // argument; the prompt's validator then keeps asking until a non-blank key is typed.
        var licenseKey = settings.LicenseKey ?? string.Empty;
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            licenseKey = AnsiConsole.Prompt(
                new TextPrompt<string>("Enter your [green]license key[/]:")
                    .ValidationErrorMessage("[red]License key cannot be empty[/]")
                    .Validate(key => !string.IsNullOrWhiteSpace(key))
                    .PromptStyle("yellow"));
        }

        // Show activation progress
        AnsiConsole.Status()
            .Start("Validating license...", ctx =>
             {
                  // The status block only waits half a second; the activation itself runs
                  // afterwards, in ActivateLicense.
                  System.Threading.Thread.Sleep(500);
             });

        if (licenseService.ActivateLicense(licenseKey))
        {
             // ActivateLicense yields only a bool, so the status is read again to get the coverage
             // flag, email and dates shown below.
             var status = licenseService.CheckLicenseStatus();
             
             if (status.IsVersionCovered)
             {
                 // License is valid for current version
                 var panel = new Panel(
                     new Markup(
                         $"[bold green]✓ License activated successfully![/]\n\n" +
                         $"[bold]Email:[/] {status.Email}\n" +
                         $"[bold]Status:[/] [green]Active[/]\n" +
                         $"[bold]Purchase Date:[/] {status.PurchaseDate:yyyy-MM-dd}\n" +
                         $"[bold]Coverage Period:[/] Until {status.CoverageEndDate:yyyy-MM-dd}\n\n" +
                         $"[grey]This license covers all versions released within one year of purchase.[/]"))
                 {
                     Header = new PanelHeader("License Information"),
                     Border = BoxBorder.Rounded
                 };
                 
                 panel.Expand();
                 AnsiConsole.Write(panel);
                 return 0;
             }
             else
             {
                 // License is valid but version is outdated
                 var panel = new Panel(
                     new Markup(
                         $"[bold yellow]⚠ License activated but version not covered[/]\n\n" +
                         $"[bold]Email:[/] {status.Email}\n" +
                         $"[bold]Purchase Date:[/] {status.PurchaseDate:yyyy-MM-dd}\n" +
                         $"[bold]Coverage Period:[/] Until {status.CoverageEndDate:yyyy-MM-dd}\n\n" +
                         $"[yellow]This license does not cover the current version of the software.[/]\n" +
                         $"[yellow]It is valid for versions released before {status.CoverageEndDate:yyyy-MM-dd}.[/]\n\n" +
                         $"[grey]To use this version, please renew your license at: https://license-portal.example[/]"))
                 {
                     Header = new PanelHeader("License Information"),
                     Border = BoxBorder.Rounded
                 };
                 
                 panel.Expand();
                 AnsiConsole.Write(panel);
                 // Activation succeeded, yet the exit code is 1, so a caller checking it sees an
                 // uncovered version the same way as a rejected key.
                 return 1;
             }
        }
        else
        {
            AnsiConsole.MarkupLine("[red]✗ Invalid license key. Please check and try again.[/]");
            AnsiConsole.MarkupLine("[yellow]Get your license at: https://license-portal.example[/]");
            return 1;
        }
    }
}
