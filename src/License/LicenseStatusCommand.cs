/*
 * Prints the current license state as one panel, chosen from the status LicenseService computes
 * from the database. The branches are tested in order: licensed and covering this version, a
 * purchase on record that does not cover this version, an active trial, and finally an expired
 * trial. The command only reads and reports, and it exits with 0 whichever panel is shown.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Infrastructure.Services;

namespace Ixbenix.CLI.Commands.License;

public class LicenseStatusCommand : Command<LicenseStatusCommand.Settings>
{
    /// <summary>
    /// No options or arguments; the command takes no input.
    /// </summary>
    public class Settings : CommandSettings
    {
    }

    public override int Execute(CommandContext context, Settings settings, CancellationToken token)
    {
        using var db = new IxbenixDbContext();
        var licenseService = new LicenseService(db);
        var status = licenseService.CheckLicenseStatus();

        // Both flags are needed here. For example, a status with IsLicensed true, IsVersionCovered
        // false and a purchase date shows the renewal panel next; with no purchase date, the trial
        // flag decides between the last two panels.
        if (status.IsLicensed && status.IsVersionCovered)
        {
            // License is active and covers current version
            var panel = new Panel(
                new Markup(
                    $"[bold]Status:[/] [green]Licensed & Active[/]\n" +
                    $"[bold]Email:[/] {status.Email}\n" +
                    $"[bold]Purchase Date:[/] {status.PurchaseDate:yyyy-MM-dd}\n" +
                    $"[bold]Coverage Period:[/] Until {status.CoverageEndDate:yyyy-MM-dd}\n\n" +
                    $"[grey]This license covers all versions released within one year of purchase.[/]"))
            {
                Header = new PanelHeader("License Information"),
                Border = BoxBorder.Rounded
            };
            
            panel.Expand();
            AnsiConsole.Write(panel);
        }
        else if (!status.IsVersionCovered && status.PurchaseDate.HasValue)
        {
            // License exists but doesn't cover current version
            var panel = new Panel(
                new Markup(
                    $"[bold]Status:[/] [yellow]License Expired for This Version[/]\n" +
                    $"[bold]Email:[/] {status.Email}\n" +
                    $"[bold]Purchase Date:[/] {status.PurchaseDate:yyyy-MM-dd}\n" +
                    $"[bold]Coverage Period:[/] Until {status.CoverageEndDate:yyyy-MM-dd}\n\n" +
                    $"[yellow]Your license does not cover this version of the software.[/]\n" +
                    $"[yellow]It is valid for versions released before {status.CoverageEndDate:yyyy-MM-dd}.[/]\n\n" +
                    $"[grey]To use this version, please renew your license at: https://license-portal.example[/]"))
            {
                Header = new PanelHeader("License Information"),
                Border = BoxBorder.Rounded
            };
            
            panel.Expand();
            AnsiConsole.Write(panel);
        }
        else if (status.IsTrialActive)
        {
            // Trial is active
            var panel = new Panel(
                new Markup(
                    $"[bold]Status:[/] [yellow]Trial Period[/]\n" +
                    $"[bold]Days Remaining:[/] {status.DaysRemaining} of {LicenseService.TrialDays}\n\n" +
                    $"[grey]Get your license at: https://license-portal.example[/]"))
            {
                Header = new PanelHeader("License Information"),
                Border = BoxBorder.Rounded
            };
            
            // The remaining days are shown against LicenseService.TrialDays, the full trial
            // length, for example 5 of that total.
            panel.Expand();
            AnsiConsole.Write(panel);
        }
        else
        {
            // Trial expired and not licensed
            var panel = new Panel(
                new Markup(
                    "[bold]Status:[/] [red]Trial Expired[/]\n" +
                    "[bold]Days Remaining:[/] 0\n\n" +
                    "[yellow]Please activate a license to continue using IXBENIX.[/]\n" +
                    "Get your license at: [link]https://license-portal.example[/]"))
            {
                Header = new PanelHeader("License Information"),
                Border = BoxBorder.Rounded
            };
            
            // Reached when none of the earlier conditions hold and no trial is active, so the
            // remaining days are printed as a fixed 0 rather than read from the status.
            panel.Expand();
            AnsiConsole.Write(panel);
        }

        // Every branch ends here, so the exit code never signals an expired trial or an uncovered
        // version.
        return 0;
    }
}
