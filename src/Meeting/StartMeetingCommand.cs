/*
 * Sets up and runs a live meeting recording. It picks a microphone, and on Windows also an output
 * device whose audio is captured, then loads the AI model and records until Enter is pressed.
 * Device choices become integer indexes passed to MeetingService.StartMeetingAsync. The model is
 * prepared first so that loading happens under its own spinner. StopMeeting follows the blocking
 * read, and one service and database context serve the whole session.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Ixbenix.Infrastructure.Services;
using Ixbenix.Infrastructure.Persistence;
using System.Linq;

namespace Ixbenix.CLI.Commands.Meeting;

public class StartMeetingCommand : AsyncCommand<StartMeetingCommand.Settings>
{
    public class Settings : CommandSettings
    {
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings, CancellationToken cancelToken)
    {
        AnsiConsole.MarkupLine("[bold red]Meeting Recorder Setup[/]");
        
        var availableMics = AudioService.GetAvailableMicrophones();
        // Stays 0 when there is only one microphone, so it is used without prompting; 0 is also
        // passed on when none were found.
        var selectedMicIndex = 0;
        if (availableMics.Any())
        {
            if (availableMics.Count > 1)
            {
                var selectedMic = AnsiConsole.Prompt(
                    new SelectionPrompt<string>()
                        .Title("Select [green]Microphone[/] (Input):")
                        .UseConverter(Markup.Escape)
                        .AddChoices(availableMics));
                
                // The index is taken from the text before the first colon of the chosen entry,
                // e.g. "2: Headset" gives 2; an entry without a numeric prefix makes int.Parse
                // throw.
                selectedMicIndex = int.Parse(selectedMic.Split(':')[0]);
            }
            // The parsed index is also used to pick the list entry shown as the current
            // microphone.
            AnsiConsole.MarkupLine($"Microphone: [green]{Markup.Escape(availableMics[selectedMicIndex])}[/]");
        }
        else
        {
            AnsiConsole.MarkupLine("[red]No Microphone found![/]");
        }

        var selectedSpeakerIndex = 0;
        // Speakers are only listed on Windows; elsewhere selectedSpeakerIndex stays 0 and is still
        // passed to StartMeetingAsync.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var availableSpeakers = AudioService.GetAvailableSpeakers();
            if (availableSpeakers.Any())
            {
                if (availableSpeakers.Count > 1)
                {
                    var selectedSpeaker = AnsiConsole.Prompt(
                        new SelectionPrompt<string>()
                            .Title("Select [green]Speakers[/] to capture (Output):")
                            .UseConverter(Markup.Escape)
                            .AddChoices(availableSpeakers));

                    selectedSpeakerIndex = int.Parse(selectedSpeaker.Split(':')[0]);
                }
                AnsiConsole.MarkupLine($"System Audio: [green]{Markup.Escape(availableSpeakers[selectedSpeakerIndex])}[/]");
            }
            else
            {
                AnsiConsole.MarkupLine("[yellow]No Speakers found (System audio capture disabled).[/]");
            }
        }
        else
        {
            AnsiConsole.MarkupLine("[yellow]System audio capture is only available on Windows. Microphone only mode enabled.[/]");
        }
        
        using var db = new IxbenixDbContext();
        var meetingService = new MeetingService(db);

        // Pre-load the model with spinner
        await AnsiConsole.Status()
            .StartAsync("Loading AI Model...", async ctx =>
            {
                await meetingService.PrepareModelAsync();
            });

        await meetingService.StartMeetingAsync(selectedMicIndex, selectedSpeakerIndex);
        
        // Block until Enter is pressed
        Console.ReadLine(); 
        
        // Console.ReadLine above blocks until Enter, so StopMeeting runs only once the user ends
        // the meeting.
        meetingService.StopMeeting();
        AnsiConsole.MarkupLine("[green]Meeting saved & finished.[/]");
        return 0;
    }
}
