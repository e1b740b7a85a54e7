/*
 * Tests for local storage: the SQLite file in HOME, the config set/list/delete commands by scope,
 * connecting and disconnecting token-based services, choosing the active AI model, and the license
 * and trial checks. Some tests go through the CLI. Others edit LicenseState or use
 * ProjectConfigService directly on a context from cli.Db(). Running `status` first creates the
 * database and the license row those direct edits need.
 */
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Services;
using Xunit;

namespace Ixbenix.Tests;

public class StorageTests
{
    [Fact]
    public void StatusShowsTablesAndTrialAndRefusesUnknownProject()
    {
        using var cli = new Cli();
        // The first command in an empty HOME creates .ixbenix/ixbenix.db and starts the trial.
        var (code, output) = cli.Run("status");
        Assert.Equal(0, code);
        Assert.Contains("Trial Active", output);
        Assert.True(File.Exists(Path.Combine(cli.Home, ".ixbenix", "ixbenix.db")));
        // Naming a project that does not exist fails rather than creating it.
        Assert.Equal(1, cli.Run("status --project Nope").Code);
    }

    [Fact]
    public void ConfigSetListDeleteByScope()
    {
        using var cli = new Cli();
        Assert.Equal(0, cli.Run($"config set repo.path {cli.Home} --project P").Code);
        // "TRUE" is stored as "true", which a later global list shows.
        Assert.Equal(0, cli.Run("config set access.approve TRUE").Code);
        Assert.Contains("Value: [a,b]", cli.Run("config set list.key [a,b]").Output);
        Assert.Equal(1, cli.Run("config set git.hosting svn").Code);
        // A missing directory brings up a prompt, and answering "n" rejects the setting with exit
        // 1.
        Assert.Equal(1, cli.Run("config set repo.path /no/such/dir", "n").Code);
        var (_, list) = cli.Run("config list --project P");
        Assert.Contains(cli.Home, list);
        // The global access.approve is not listed under project P.
        Assert.DoesNotContain("access.approve", list);
        Assert.Contains("true", cli.Run("config list").Output);
        // Only project P has a repo.path, so deleting it globally finds nothing and exits 1.
        Assert.Equal(1, cli.Run("config delete repo.path").Code);
        Assert.Equal(1, cli.Run("config list --project Q").Code);
        // Confirming with "y" deletes P's entry, and P then has no settings left.
        Assert.Equal(0, cli.Run("config delete repo.path --project P", "y").Code);
        Assert.Contains("No configuration settings found", cli.Run("config list --project P").Output);
    }

    [Fact]
    public void ConnectAndDisconnectTokenServices()
    {
        using var cli = new Cli();
        Assert.Equal(0, cli.Run("connect github", "ghp-1").Code);
        // GitLab asks a second question, which is answered with an empty line.
        Assert.Equal(0, cli.Run("connect gitlab", "glpat-1", "").Code);
        Assert.Equal(0, cli.Run("connect bitbucket", "bb-1").Code);
        Assert.Contains("GitLabUser", cli.Run("status").Output);
        Assert.Equal(1, cli.Run("disconnect svn").Code);
        // Creates project X, which has no GitHub config of its own.
        cli.Run("config set repo.path . --project X");
        // Disconnecting in X's scope does not touch the global GitHub config, so it fails.
        var (code, output) = cli.Run("disconnect github --project X", "y");
        Assert.Equal(1, code);
        Assert.Contains("Failed to disconnect", output);
        Assert.Contains("cancelled", cli.Run("disconnect gitlab", "n").Output);
        // The global config is removed here, so the next disconnect finds nothing to remove.
        Assert.Equal(0, cli.Run("disconnect github", "y").Code);
        Assert.Equal(1, cli.Run("disconnect github").Code);
    }

    [Fact]
    public void ModelUseOffersOnlyAiProvidersAndStatusShowsTheActiveOne()
    {
        using var cli = new Cli();
        cli.Run("connect github", "ghp-1");
        // With only GitHub connected there is no AI provider to choose, so the output points to
        // `ixbenix model add`.
        Assert.Contains("ixbenix model add", cli.Run("model use").Output);
        using (var db = cli.Db())
        {
            db.IntegrationConfigs.Add(new IntegrationConfig { Provider = "Groq", Username = "llama-x", BaseUrl = "http://localhost:1/v1" });
            db.IntegrationConfigs.Add(new IntegrationConfig { Provider = "CustomAI", Username = "my-model", BaseUrl = "http://localhost:2/v1" });
            db.SaveChanges();
        }
        // GitHub is refused because it is not an AI provider; the next line shows names match
        // regardless of case.
        Assert.Equal(1, cli.Run("model use github").Code);
        Assert.Contains("my-model", cli.Run("model use customai").Output);
        Assert.Contains("(my-model)", cli.Run("status").Output);
        // A bare Enter picks Groq from the offered list.
        Assert.Contains("Switched to: Groq", cli.Run("model use", "").Output);
        // Creates project P through an unrelated setting; P has no model of its own, so status
        // shows the global Groq model.
        cli.Run("config set x y --project P");
        Assert.Contains("(llama-x)", cli.Run("status --project P").Output);
    }

    [Fact]
    public void LicenseKeysAreRefused()
    {
        using var cli = new Cli();
        // Any key is refused, and the trial stays in place.
        var (code, output) = cli.Run("license activate ABC-123");
        Assert.Equal(1, code);
        Assert.Contains("Invalid license key", output);
        Assert.Contains("Trial Period", cli.Run("license status").Output);
    }

    [Fact]
    public void TrialGateWarnsThenBlocksEveryCommandButLicenseAndStatus()
    {
        using var cli = new Cli();
        // `status` creates the single LicenseState row that SetLicense edits.
        cli.Run("status");
        // 2.5 of the 14 trial days remain, and the warning shows 3 days while the command still
        // runs.
        SetLicense(cli, s => s.TrialStartedAt = DateTime.Now.AddDays(-11.5));
        var (code, output) = cli.Run("config list");
        Assert.Equal(0, code);
        Assert.Contains("Trial expires in 3 days", output);

        // Exactly 14 days in, the trial has run out and `config list` is blocked.
        SetLicense(cli, s => s.TrialStartedAt = DateTime.Now.AddDays(-14));
        (code, output) = cli.Run("config list");
        Assert.Equal(1, code);
        Assert.Contains("Trial Period Expired", output);
        Assert.Equal(0, cli.Run("status").Code);
        Assert.Contains("Trial Expired", cli.Run("license status").Output);

        // A purchase more than a year before VersionReleaseDate does not cover this version.
        SetLicense(cli, s => { s.Email = "a@example.com"; s.PurchaseDate = LicenseService.VersionReleaseDate.AddYears(-1).AddDays(-1); });
        (code, output) = cli.Run("config list");
        Assert.Equal(1, code);
        Assert.Contains("License Does Not Cover This Version", output);
    }

    [Fact]
    public void ProjectEntriesWinOverGlobalOnesAndDeleteTouchesOnlyItsScope()
    {
        using var cli = new Cli();
        // `status` creates the database before the service is used directly.
        cli.Run("status");
        using var db = cli.Db();
        var service = new ProjectConfigService(db);
        service.SaveAppSetting("k", "global", null);
        service.SaveAppSetting("k", "p", "P");
        // A second save for the same key and project replaces the value, so "p2" wins.
        service.SaveAppSetting("k", "p2", "P");
        Assert.Equal("p2", service.GetAppSetting("k", "P")!.Value);
        // An unknown project name or a whitespace-only one falls back to the global entry.
        Assert.Equal("global", service.GetAppSetting("k", "Other")!.Value);
        Assert.Equal("global", service.GetAppSetting("k", " ")!.Value);
        // Only the save for P created a project; lookups do not add one.
        Assert.Single(db.Projects);

        // Adds a global Jira config and sets a field on it before saving.
        service.GetOrAddIntegrationConfig("Jira", null).Username = "g";
        db.SaveChanges();
        // P has no Jira config of its own, so deleting in P's scope removes nothing, and P still
        // sees the global one.
        Assert.False(service.DeleteIntegrationConfig("Jira", "P"));
        Assert.Equal("g", service.GetIntegrationConfig("Jira", "P")!.Username);
        // An empty project name deletes the global entry, which then no longer shows through for
        // P.
        Assert.True(service.DeleteIntegrationConfig("Jira", ""));
        Assert.Null(service.GetIntegrationConfig("Jira", "P"));
    }

    /// <summary>
    /// Applies the change to the single license row and saves it.
    /// </summary>
    private static void SetLicense(Cli cli, Action<LicenseState> change)
    {
        using var db = cli.Db();
        change(db.LicenseStates.Single());
        db.SaveChanges();
    }
}
