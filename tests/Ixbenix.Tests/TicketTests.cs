/*
 * Tests for fetching tickets from Jira and Linear through the local server. Connect commands save
 * a config only after a successful test call. `do` tries Jira first and then Linear.
 * SyncTicketAsync stores a ticket, updates it on a repeat sync and returns null for ids the
 * service does not know.
 */
using Ixbenix.Infrastructure.Services;
using Xunit;

namespace Ixbenix.Tests;

public class TicketTests
{
    private const string JiraUrl = "http://localhost:11434/jira";

    /// <summary>
    /// Runs before every test, since xUnit builds a new instance for each.
    /// </summary>
    public TicketTests() => Cli.EnsureStubServer();

    [Fact]
    public void ConnectJiraSavesOnlyAfterASuccessfulTestAndOnlyForItsProject()
    {
        using var cli = new Cli();
        Assert.Contains("Connection failed!", cli.Run("connect jira", JiraUrl, "dev@example.com", "wrong").Output);
        // The URL with a trailing slash still works, and the failed attempt before it saved
        // nothing.
        Assert.Contains("Connection successful!", cli.Run("connect jira --project P", JiraUrl + "/", "dev@example.com", "jira-token").Output);
        using (var db = cli.Db())
        {
            var config = Assert.Single(db.IntegrationConfigs);
            Assert.Equal(("dev@example.com", "jira-token"), (config.Username, config.ApiKey));
        }
        // Jira is configured only for P, so `do` without the project cannot find the ticket.
        Assert.Equal(1, cli.Run("do PROJ-1", "n").Code);
        Assert.Contains("Fix login timeout", cli.Run("do PROJ-1 --project P", "n").Output);
    }

    [Fact]
    public void ConnectLinearStoresTheViewerName()
    {
        using var cli = new Cli();
        cli.Run("config set linear.api_url http://localhost:11434/linear/graphql");
        Assert.Contains("Connection failed!", cli.Run("connect linear", "lin_bad").Output);
        // The name shown and stored comes from the Linear API, not from the token.
        Assert.Contains("Connection successful as Dev Tester!", cli.Run("connect linear", "lin_api_test").Output);
        using var db = cli.Db();
        Assert.Equal("Dev Tester", Assert.Single(db.IntegrationConfigs).Username);
    }

    [Fact]
    public void DoTriesJiraThenLinearAndFailsForUnknownIds()
    {
        using var cli = new Cli();
        // No ticket id, or an unknown `--prompt` option, is rejected before the command runs, with
        // -1 instead of 1.
        Assert.Equal(-1, cli.Run("do").Code);
        Assert.Equal(-1, cli.Run("do PROJ-1 --prompt x").Code);
        ConnectBoth(cli);
        var (code, output) = cli.Run("do PROJ-1", "n");
        Assert.Equal(0, code);
        Assert.Contains("Source: Jira", output);
        Assert.Contains("Status: In Progress", output);
        // Jira does not have eng-1, so Linear is tried and finds it even in lower case.
        Assert.Contains("Source: Linear", cli.Run("do eng-1", "n").Output);
        (code, output) = cli.Run("do NOPE-9");
        Assert.Equal(1, code);
        Assert.Contains("Ticket NOPE-9 not found in any configured service.", output);
    }

    [Fact]
    public async Task SyncMapsMissingDescriptionToEmptyUpdatesOnResyncAndReturnsNullForUnknown()
    {
        using var cli = new Cli();
        ConnectBoth(cli);
        using var db = cli.Db();
        var jira = new JiraService(db);
        var linear = new LinearService(db);
        // Neither ticket has a description, and both come back with "" instead of null.
        var ticket = (await jira.SyncTicketAsync("PROJ-2", null))!;
        Assert.Equal("", ticket.Description);
        Assert.Equal("", (await linear.SyncTicketAsync("ENG-3", null))!.Description);
        // The status is changed locally, then the resync must restore "To Do" without adding a
        // row: 2 tickets in all, one per service.
        ticket.Status = "stale";
        db.SaveChanges();
        await jira.SyncTicketAsync("PROJ-2", null);
        Assert.Equal(2, db.Tickets.Count());
        Assert.Equal("To Do", db.Tickets.Single(t => t.Source == "Jira").Status);
        // Each service returns null for an id that belongs to the other one.
        Assert.Null(await jira.SyncTicketAsync("ENG-3", null));
        Assert.Null(await linear.SyncTicketAsync("PROJ-1", null));
    }

    private static void ConnectBoth(Cli cli)
    {
        cli.Run("connect jira", JiraUrl, "dev@example.com", "jira-token");
        cli.Run("config set linear.api_url http://localhost:11434/linear/graphql");
        cli.Run("connect linear", "lin_api_test");
    }
}
