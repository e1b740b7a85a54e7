/*
 * Imports a transcript file through MeetingService and reports how many transcript segments were
 * stored. Settings validation checks the path before execution, and the import runs under a
 * spinner. A count of zero is reported as a failure with exit code 1.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Infrastructure.Services;

namespace Ixbenix.CLI.Commands.Meeting;

public class ImportMeetingCommand : AsyncCommand<ImportMeetingCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [Description("Path to the transcript file to import")]
        [CommandArgument(0, "<FILE_PATH>")]
        public string FilePath { get; set; } = string.Empty;

        /// <summary>
        /// Spectre.Console.Cli runs this before ExecuteAsync, so an empty path or a missing file
        /// stops the command with this error text and ImportTranscriptAsync is never called.
        /// </summary>
        public override ValidationResult Validate()
        {
            if (string.IsNullOrWhiteSpace(FilePath))
            {
                return ValidationResult.Error("File path is required.");
            }

            if (!File.Exists(FilePath))
            {
                return ValidationResult.Error($"File not found: {FilePath}");
            }

            return ValidationResult.Success();
        }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings, CancellationToken token)
    {
        using var db = new IxbenixDbContext();
        var meetingService = new MeetingService(db);

        // Set inside the spinner callback and read only after StartAsync is awaited, so the count
        // is final when it is tested.
        var importedCount = 0;
        
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("Importing meeting transcript...", async ctx =>
            {
                importedCount = await meetingService.ImportTranscriptAsync(settings.FilePath);
            });

        if (importedCount > 0)
        {
            // The file name is escaped because a name containing square brackets would otherwise
            // be parsed as markup tags.
            var panel = new Panel(
                new Markup(
                    $"[green]Successfully imported {importedCount} transcript segment(s) from:[/]\n" +
                    $"[blue]{Markup.Escape(Path.GetFileName(settings.FilePath))}[/]\n\n" +
                    $"[grey]The transcript segments are now available for context search.[/]"))
            {
                Header = new PanelHeader("Import Complete"),
                Border = BoxBorder.Rounded
            };
            
            panel.Expand();
            AnsiConsole.Write(panel);
            return 0;
        }
        else
        {
            // Any count of zero or below lands here and exits with 1.
            AnsiConsole.MarkupLine("[yellow]No content was imported. The file may be empty or contain only whitespace.[/]");
            return 1;
        }
    }
}
