/*
 * Tests for meeting transcripts: importing a text file into TranscriptSegments, recording from a
 * microphone, and picking the segments that relate to a ticket. The import test traces how blank
 * lines split a file into segments. The recording test swaps Console.In for a reader that plays
 * speech through a script before answering Enter. The `do` test checks that each snippet reaches
 * the agent's NOTES.md exactly once. The last test calls ContextSearchService directly to show
 * which texts count as relevant.
 */
using System.Diagnostics;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Services;
using Xunit;

namespace Ixbenix.Tests;

public class MeetingTests
{
    [Fact]
    public void ImportSplitsAtBlankLinesAndRejectsEmptyOrMissingFiles()
    {
        using var cli = new Cli();
        var notes = Path.Combine(cli.Home, "notes.txt");
        // The leading CRLF, the whitespace-only " \t" line and each run of blank LF lines act as
        // separators. That leaves "First point\r\nstill first", "Second" and "Third": 3 segments,
        // with the inner CRLF kept.
        File.WriteAllText(notes, "\r\nFirst point\r\nstill first\r\n \t\r\nSecond\n\n\n\nThird\n\n");
        var (code, output) = cli.Run(new[] { "meeting", "import", notes });
        Assert.Equal(0, code);
        Assert.Contains("Successfully imported 3 transcript segment(s)", output);
        using (var db = cli.Db())
        {
            var first = db.TranscriptSegments.OrderBy(s => s.Id).First();
            // The meeting name is the file name without its extension.
            Assert.Equal(("notes", "First point\r\nstill first"), (first.MeetingName, first.Text));
        }

        var empty = Path.Combine(cli.Home, "empty.txt");
        // Every line here is blank or whitespace, so no segment results and the command exits 1.
        File.WriteAllText(empty, " \n\n\t\n");
        (code, output) = cli.Run(new[] { "meeting", "import", empty });
        Assert.Equal(1, code);
        Assert.Contains("No content was imported", output);

        // A missing file fails validation before the import starts ("File not found" is printed by
        // Spectre.Console.Cli, only into the first TestConsole of the process).
        (code, output) = cli.Run(new[] { "meeting", "import", Path.Combine(cli.Home, "gone.txt") });
        Assert.Equal(-1, code);
        Assert.DoesNotContain("Importing", output);
    }

    [Fact]
    public void StartRecordsTheStandInMicrophoneAndStoresTheRecognisedText()
    {
        // The microphone script is run once on its own before the Cli, and SpeakThenEnter later
        // runs it again with the words to speak.
        var script = Path.Combine(Cli.RepoRoot, "stubs", "start-microphone.sh");
        Process.Start("bash", script)!.WaitForExit();
        using var cli = new Cli();
        var stdin = Console.In;
        // `meeting start` waits for a line from Console.In to stop. This reader first speaks the
        // sentence, so the recording has speech in it.
        Console.SetIn(new SpeakThenEnter(script, "Good morning. We should fix the login timeout this week."));
        try
        {
            var (code, output) = cli.Run("meeting start");
            Assert.Equal(0, code);
            Assert.Contains("Microphone: 0: standin_mic.monitor", output);
            Assert.Contains("Meeting saved & finished.", output);
        }
        finally
        {
            // Restores the real stdin even when an assert fails, so later tests do not read from
            // the replacement reader.
            Console.SetIn(stdin);
        }
        using var db = cli.Db();
        // ToList moves the filter into memory. Only non-empty recognised text is required, not the
        // exact words.
        Assert.NotEmpty(db.TranscriptSegments.Where(s => s.MeetingName.StartsWith("Meeting ")).ToList()
            .Where(s => s.Text.Trim().Length > 0));
    }

    [Fact]
    public void DoFindsMeetingSnippetsForTheTicket()
    {
        // MeetingTests has no constructor that starts the server, so this test does it itself.
        Cli.EnsureStubServer();
        using var cli = new Cli();
        cli.Run("connect jira", "http://localhost:11434/jira", "dev@example.com", "jira-token");
        var notes = Path.Combine(cli.Home, "standup.txt");
        // The blank line makes two segments, and only the first names PROJ-1, so exactly 1 snippet
        // is expected.
        File.WriteAllText(notes, "PROJ-1 needs a retry.\n\nLunch is at noon.");
        cli.Run(new[] { "meeting", "import", notes });

        var (code, output) = cli.Run("do PROJ-1", "n");
        Assert.Equal(0, code);
        Assert.Contains("Relevant meeting snippets: 1", output);

        // Saving the path must not store the snippets with the ticket: each reaches the agent once.
        AgentTests.AddOllama(cli);
        cli.Run("config set access.approve true");
        var repo = AgentTests.Repo(cli);
        var notesFile = Path.Combine(repo, "NOTES.md");
        // The first run answers the repository prompt with the repo path. The second run answers
        // with an empty line and relies on the path kept from the first run.
        foreach (var answers in new[] { new[] { "y", repo, "y" }, new[] { "y", "" } })
        {
            // Deleting NOTES.md makes each run's file show only what that run wrote.
            File.Delete(notesFile);
            Assert.Equal(0, cli.Run("do PROJ-1", answers).Code);
            // Splitting on the snippet and skipping the first piece leaves one piece per
            // occurrence, so Single means exactly one copy.
            Assert.Single(File.ReadAllText(notesFile).Split("PROJ-1 needs a retry.").Skip(1));
        }
        using var db = cli.Db();
        Assert.DoesNotContain(db.ContextItems, c => c.Source == "Meeting");
    }

    [Fact]
    public async Task RelevantSegmentsNameTheTicketIdOrASignificantTitleWord()
    {
        using var cli = new Cli();
        using var db = cli.Db();
        await db.Database.EnsureCreatedAsync();
        // For PROJ-1 / "Fix login timeout": "proj-1" matches the id regardless of case. "PROJ-12"
        // and "PROJ-10" do not, because the id must stand alone. "LOGIN" matches a title word.
        // "fix" and "logins" do not count, and "Lunch" matches nothing.
        foreach (var text in new[] { "proj-1 is done", "PROJ-12 and PROJ-10 slipped", "The LOGIN page hangs",
                     "We fix things and add stuff", "logins are fine", "Lunch" })
        {
            db.TranscriptSegments.Add(new TranscriptSegment { MeetingName = "m", Text = text });
        }
        await db.SaveChangesAsync();

        var items = await new ContextSearchService(db).FindRelevantMeetingContextAsync(
            new Ticket { Id = 7, ExternalId = "PROJ-1", Title = "Fix login timeout" });

        // The two hits come back in the order they were inserted, each tagged Meeting and carrying
        // the ticket's Id 7.
        Assert.Equal(2, items.Count);
        Assert.All(items, i => Assert.Equal(("Meeting", 7), (i.Source, i.TicketId)));
        Assert.Contains("proj-1 is done", items[0].Content);
        Assert.Contains("The LOGIN page hangs", items[1].Content);
    }

    /// <summary>
    /// Only ReadLine is overridden. Each call plays the words through the script, waits for it to
    /// finish, then returns an empty line as if Enter were pressed.
    /// </summary>
    private sealed class SpeakThenEnter(string script, string words) : StringReader("")
    {
        public override string? ReadLine()
        {
            Process.Start("bash", new[] { script, words })!.WaitForExit();
            return "";
        }
    }
}
