using System.Diagnostics;
using Ixbenix.Infrastructure.Persistence;
using Spectre.Console;
using Spectre.Console.Testing;
using Xunit;

namespace Ixbenix.Tests;

/// <summary>
/// These tests drive the CLI end to end, with a local stub server standing in for Ollama and Jira.
/// </summary>
public class AgentTests
{
    [Fact]
    public void ModelAddListsOllamaModelsAndStoresTheChoice()
    {
        using var cli = new Cli();
        var (code, output) = AddOllama(cli);
        Assert.Equal(0, code);
        Assert.Contains("Active Model: llama3.2:3b", output);
        Assert.Contains("(llama3.2:3b)", cli.Run("status").Output);
        using var db = cli.Db();
        Assert.Equal("http://localhost:11434/v1", db.IntegrationConfigs.Single().BaseUrl);
    }

    [Fact]
    public void DoPromptWorksOnItsBranchAndOffersTheSavedPath()
    {
        using var cli = new Cli();
        AddOllama(cli);
        cli.Run("config set access.approve true");
        var repo = Repo(cli);
        // The three answers confirm the run, give the repository path and then confirm once more.
        var (code, output) = cli.Run(["do", "--prompt", "Add a login retry"], "y", repo, "y");
        Assert.Equal(0, code);
        Assert.StartsWith("feature/PROMPT-", Git(repo, "branch --show-current"));
        Assert.Contains("Add a login retry", File.ReadAllText(Path.Combine(repo, "NOTES.md")));
        Assert.Contains("Finished: the notes go to NOTES.md", output);
        // The repository path was saved by the run before, so the prompt offers it in parentheses
        // and an empty answer accepts it.
        Assert.Contains($"({repo})", cli.Run("do --prompt again", "y", "").Output);
    }

    [Fact]
    public void DoTicketUsesTheGivenBranchAndSendsTheTitle()
    {
        using var cli = new Cli();
        AddOllama(cli);
        cli.Run("config set access.approve true");
        cli.Run("connect jira", "http://localhost:11434/jira", "dev@example.com", "jira-token");
        var repo = Repo(cli);
        Assert.Equal(0, cli.Run("do PROJ-1 -b fix/login", "y", repo, "n").Code);
        Assert.Equal("fix/login", Git(repo, "branch --show-current"));
        Assert.Contains("Fix login timeout", File.ReadAllText(Path.Combine(repo, "NOTES.md")));
    }

    [Fact]
    public void AgentNeedsAModelAsksBeforeWritingAndStaysInTheRepository()
    {
        using var cli = new Cli();
        var repo = Repo(cli);
        // With no model configured, the run ends with code 0 and points to `model add` without
        // touching the repository.
        var (code, output) = cli.Run(["do", "--prompt", "x"], "y", repo, "y");
        Assert.Equal(0, code);
        Assert.Contains("ixbenix model add", output);

        AddOllama(cli);
        // access.approve is not set yet, so the agent asks before writing, and "n" must leave
        // NOTES.md uncreated.
        Assert.Contains("declined", cli.Run("do --prompt x", "y", "", "n").Output);
        Assert.False(File.Exists(Path.Combine(repo, "NOTES.md")));

        cli.Run("config set access.approve true");
        // The prompt names a path that climbs out of the repository, so nothing may be created
        // beside it.
        Assert.Contains("outside the repository", cli.Run(["do", "--prompt", "Use ../repo2/n.md"], "y", "").Output);
        Assert.False(Directory.Exists(repo + "2"));
    }

    /// <summary>
    /// Runs `model add` the way Cli.Run does, picking Ollama and its second listed model with the
    /// arrow keys and keeping the default base URL.
    /// </summary>
    internal static (int Code, string Output) AddOllama(Cli cli)
    {
        Cli.EnsureStubServer();
        var console = new TestConsole().Interactive().Width(200);
        var (down, enter) = (ConsoleKey.DownArrow, ConsoleKey.Enter);
        // The presses must follow the prompt order: four downs and Enter for the provider, then a
        // down and Enter for the model, then Enter for the base URL.
        foreach (var key in new[] { down, down, down, down, enter, down, enter, enter }) console.Input.PushKey(key);
        AnsiConsole.Console = console;
        // The console and HOME are process-wide, so both are set just before the entry point is
        // invoked.
        Environment.SetEnvironmentVariable("HOME", cli.Home);
        var code = (int)typeof(IxbenixDbContext).Assembly.EntryPoint!.Invoke(null, [new[] { "model", "add" }])!;
        return (code, console.Output);
    }

    /// <summary>
    /// A new git repository (no commits yet) inside the test's home.
    /// </summary>
    internal static string Repo(Cli cli)
    {
        var repo = Directory.CreateDirectory(Path.Combine(cli.Home, "repo")).FullName;
        // "-b main" fixes the name of the unborn branch whatever git's default is.
        Git(repo, "init -q -b main");
        return repo;
    }

    private static string Git(string repo, string args)
    {
        using var git = Process.Start(new ProcessStartInfo("git", args) { WorkingDirectory = repo, RedirectStandardOutput = true })!;
        // Read to the end before waiting, so a full output pipe cannot block the exit.
        var output = git.StandardOutput.ReadToEnd().Trim();
        git.WaitForExit();
        return output;
    }
}
