/*
 * Integration tests for connecting email and chat accounts and for the `do` command, which
 * collects matching mail and chat messages for a ticket into ContextItems. Before each test the
 * constructor makes sure the local HTTP server and the local IMAP listener are up. Each test gets
 * a fresh Cli home and points the chat API URLs at the local server through `config set`. It then
 * runs `connect` commands with scripted answers and checks both the console output and what was
 * saved in the database. ConnectEmail drives the provider list with arrow keys, because Cli.Run
 * can only type lines of text.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Ixbenix.Infrastructure.Persistence;
using Spectre.Console;
using Spectre.Console.Testing;
using Xunit;

namespace Ixbenix.Tests;

public class ContextTests
{
    /// <summary>
    /// The service-account file is used as it stands for the working Google Chat login, and as a
    /// template for a key the server refuses.
    /// </summary>
    private static readonly string KeyFile = Path.Combine(Cli.RepoRoot, "tests", "Ixbenix.Tests", "data", "service-account.json");

    public ContextTests()
    {
        // xUnit builds a new instance for every test, so these checks run before each one. The
        // TcpClient constructor connects at once and throws SocketException when nothing listens,
        // and only then is the IMAP start script run.
        Cli.EnsureStubServer();
        try { using var imap = new TcpClient("127.0.0.1", 10143); }
        catch (SocketException) { Process.Start("bash", Path.Combine(Cli.RepoRoot, "stubs", "start-dovecot.sh")).WaitForExit(); }
    }

    [Fact]
    public void ConnectEmailSavesOnlyAfterALogin()
    {
        using var cli = new Cli();
        // A failed login must leave IntegrationConfigs empty, which the next line checks.
        Assert.Contains("Connection failed!", ConnectEmail(cli, "connect email", "wrong"));
        using (var db = cli.Db()) Assert.Empty(db.IntegrationConfigs);
        // The same login with `--project P` succeeds, and the saved config must point at a
        // Projects row named P.
        Assert.Contains("IMAP Connection successful!", ConnectEmail(cli, "connect email --project P", "mail-pass"));
        using (var db = cli.Db())
        {
            var config = Assert.Single(db.IntegrationConfigs);
            Assert.Equal(("Email", "dev@example.com", "P"), (config.Provider, config.Username, db.Projects.Single(p => p.Id == config.ProjectId).Name));
        }
    }

    [Fact]
    public void ConnectChatsSavesOnlyWorkingCredentials()
    {
        using var cli = new Cli();
        // Copies the valid key JSON but swaps in a freshly generated 2048-bit RSA private key. The
        // file still parses, yet `connect googlechat` with it is expected to report "Connection
        // failed!".
        var otherKey = JsonNode.Parse(File.ReadAllText(KeyFile))!;
        otherKey["private_key"] = RSA.Create(2048).ExportPkcs8PrivateKeyPem();
        var otherKeyFile = Path.Combine(cli.Home, "other.json");
        File.WriteAllText(otherKeyFile, otherKey.ToJsonString());
        // The URLs must be set before any connect, so that every credential check reaches the
        // local server.
        SetUrls(cli);
        Assert.Contains("Connection failed!", cli.Run("connect slack", "xoxp-bad").Output);
        // "s2" differs from the "s1" secret that ConnectChats uses successfully, so this Teams
        // attempt fails.
        Assert.Contains("Connection failed!", cli.Run("connect teams", "t1", "c1", "s2").Output);
        // The first answer is a missing path, so the prompt reports "File not found!" and asks
        // again; the second answer is the key with the refused private key.
        var google = cli.Run("connect googlechat", "/no/key.json", otherKeyFile).Output;
        Assert.Contains("File not found!", google);
        Assert.Contains("Connection failed!", google);
        using (var db = cli.Db()) Assert.Empty(db.IntegrationConfigs);

        // Each of the three outputs, for Slack, Teams and Google Chat in that order, must report
        // success.
        Assert.All(ConnectChats(cli), output => Assert.Contains("connection successful! Configuration saved.", output));
        using (var db = cli.Db())
        {
            // Ordering by Provider gives GoogleChat, Slack, Teams. For Teams the stored username
            // is the client id "c1" typed at the prompt.
            Assert.Equal(
                "GoogleChat bot@test-project.iam.gserviceaccount.com,Slack dev.tester,Teams c1",
                string.Join(",", db.IntegrationConfigs.OrderBy(c => c.Provider).Select(c => $"{c.Provider} {c.Username}")));
        }
    }

    [Fact]
    public void DoGathersMailAndChatOnceAndGoesOnWhenOneFails()
    {
        using var cli = new Cli();
        // Jira is connected so that `do PROJ-1` can find the ticket that the mail and chat
        // searches refer to.
        cli.Run("connect jira", "http://localhost:11434/jira", "dev@example.com", "jira-token");
        ConnectEmail(cli, "connect email", "mail-pass");
        ConnectChats(cli);
        // The first run syncs the messages; the second run must still report 2 of each, and the
        // table must hold 8 items (2 emails plus 2 from each of three chats), not 16.
        cli.Run("do PROJ-1", "n");
        var (code, output) = cli.Run("do PROJ-1", "n");
        Assert.Equal(0, code);
        foreach (var line in new[] { "Emails: 2", "Slack messages: 2", "Teams messages: 2", "Google Chat messages: 2" })
            Assert.Contains(line, output);
        using (var db = cli.Db())
        {
            var items = db.ContextItems.ToList();
            Assert.Equal(8, items.Count);
            Assert.Contains(items, i => i.Source == "Email" && i.Content.Contains("Bob Jones") && i.Content.Contains("release notes", StringComparison.OrdinalIgnoreCase));
            Assert.Contains(items, i => i.Source == "GoogleChat" && i.Content.StartsWith("Erin Green: "));
            // Messages naming another ticket or only small talk in the same mailbox or channels
            // must not be stored.
            Assert.DoesNotContain(items, i => i.Content.Contains("PROJ-2") || i.Content.Contains("Lunch"));
        }

        // Nothing listens on port 1, so the Slack fetch fails; the run must warn, count 0 Slack
        // messages, still gather Google Chat and exit 0.
        cli.Run("config set slack.api_url http://localhost:1/slack");
        (code, output) = cli.Run("do PROJ-1", "n");
        Assert.Equal(0, code);
        Assert.Contains("Slack sync warning", output);
        Assert.Contains("Slack messages: 0", output);
        Assert.Contains("Google Chat messages: 2", output);
    }

    /// <summary>
    /// Writes global settings, since no `--project` is given.
    /// </summary>
    private static void SetUrls(Cli cli)
    {
        cli.Run("config set slack.api_url http://localhost:11434/slack/api");
        cli.Run("config set teams.login_url http://localhost:11434/microsoft/login");
        cli.Run("config set teams.graph_url http://localhost:11434/microsoft/graph");
        cli.Run("config set googlechat.api_url http://localhost:11434/google/chat");
    }

    /// <summary>
    /// Returns the three connect outputs in the order Slack, Teams, Google Chat.
    /// </summary>
    private static string[] ConnectChats(Cli cli)
    {
        SetUrls(cli);
        return new[]
        {
            cli.Run("connect slack", "xoxp-test").Output,
            // The prompt refuses the empty answer, so "t1" is the tenant.
            cli.Run("connect teams", "", "t1", "c1", "s1").Output,
            cli.Run("connect googlechat", KeyFile).Output
        };
    }

    /// <summary>
    /// Like Cli.Run, but picks "Custom IMAP" (third choice) with the arrow keys first.
    /// </summary>
    private static string ConnectEmail(Cli cli, string args, string password)
    {
        // Repeats Cli.Run by hand because the provider choice needs key presses, not text; the
        // exit code is discarded.
        var console = new TestConsole().Interactive().Width(200);
        // Two Down presses and Enter select the third entry of the provider list.
        console.Input.PushKey(ConsoleKey.DownArrow);
        console.Input.PushKey(ConsoleKey.DownArrow);
        console.Input.PushKey(ConsoleKey.Enter);
        // Answers the host, port, username and password prompts in that order.
        foreach (var answer in new[] { "127.0.0.1", "10143", "dev@example.com", password }) console.Input.PushTextWithEnter(answer);
        AnsiConsole.Console = console;
        // HOME is set again because another Cli created since may have pointed it at its own
        // folder.
        Environment.SetEnvironmentVariable("HOME", cli.Home);
        typeof(IxbenixDbContext).Assembly.EntryPoint!.Invoke(null, new object[] { args.Split(' ') });
        return console.Output;
    }
}
