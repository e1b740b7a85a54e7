/*
 * Tests for the `review` command, which reads the pull-request comments for the current branch
 * from GitHub, GitLab or Bitbucket and then runs the agent. Connect stores a host token and points
 * the GitHub and Bitbucket API URLs at the local server. Repo creates a git repository with an
 * origin remote and a branch and saves it as repo.path. Together these cover how different remote
 * URL forms are parsed, the failures for a missing host, a rejected token or a missing repository,
 * and project-scoped settings.
 */
using System.Diagnostics;
using Ixbenix.Core.Entities;
using Xunit;

namespace Ixbenix.Tests;

public class ReviewTests
{
    const string Stub = "http://localhost:11434";

    /// <summary>
    /// The comment counts differ per host because each host's API is served separately.
    /// </summary>
    [Theory]
    [InlineData("github", Stub + "/github/acme/webapp.git", 3)]
    [InlineData("gitlab", Stub + "/gitlab/acme/webapp.git", 2)]
    [InlineData("bitbucket", "git@bitbucket.org:acme/webapp.git", 2)]
    public void ReviewListsCommentsThenRunsTheAgent(string host, string origin, int count)
    {
        // The token is chosen per host. Connect also types the GitLab URL as a second answer,
        // which only the GitLab prompt asks for.
        using var cli = Connect(new Cli(), host, host == "gitlab" ? "glpat-test" : host == "github" ? "ghp-test" : "bb-test");
        // GitHub works without git.hosting being set, so only the other hosts set it.
        if (host != "github") cli.Run($"config set git.hosting {host}");
        using (var db = cli.Db())
        {
            // An Ollama provider on the local server is added straight to the database, because
            // the review goes on to run the agent.
            db.IntegrationConfigs.Add(new IntegrationConfig { Provider = "Ollama", BaseUrl = Stub + "/v1" });
            db.SaveChanges();
        }
        cli.Run("config set ai.active_provider Ollama");
        cli.Run("config set access.approve true");
        Repo(cli, origin, "feature/login-fix");
        var (code, output) = cli.Run("review");
        Assert.Contains($"Found {count} comments.", output);
        // The output must include the comment's file and line together with the ticket id.
        Assert.Contains("(src/Auth/LoginService.cs:42): PROJ-1", output);
        Assert.Equal(0, code);
    }

    /// <summary>
    /// Every form here, whether https, scp-like or ssh with a port, with or without .git, must
    /// resolve to acme/webapp. Branch main has no pull request there.
    /// </summary>
    [Theory]
    [InlineData(Stub + "/github/acme/webapp.git")]
    [InlineData("https://github.com/acme/webapp")]
    [InlineData("git@github.com:acme/webapp.git")]
    [InlineData("git@github.com:acme/webapp")]
    [InlineData("ssh://git@github.com:22/acme/webapp.git")]
    public void BranchWithoutPullRequestHasNoComments(string origin)
    {
        using var cli = Connect(new Cli(), "github", "ghp-test");
        Repo(cli, origin, "main");
        var (code, output) = cli.Run("review");
        Assert.Contains("No comments found on the Pull Request.", output);
        Assert.Equal(0, code);
    }

    [Fact]
    public void NoHostWrongTokenOrNoRepositoryFails()
    {
        using var cli = new Cli();
        Repo(cli, Stub + "/github/acme/webapp.git", "feature/login-fix");
        var (code, output) = cli.Run("review");
        // Comparing a tuple reports both the code and whether the message matched in one failure.
        Assert.Equal((1, true), (code, output.Contains("No git hosting provider configured.")));
        // A wrong token gets a 401 from the server, and the error text carries that status.
        Connect(cli, "github", "wrong");
        (code, output) = cli.Run("review");
        Assert.Equal((1, true), (code, output.Contains("Error fetching comments: GitHub answered 401")));
        // The test home exists but holds no .git, so this check fails next.
        cli.Run($"config set repo.path {cli.Home}");
        (code, output) = cli.Run("review");
        Assert.Equal((1, true), (code, output.Contains("is not a git repository.")));
    }

    [Fact]
    public void ProjectUsesItsRepoPathAndHosting()
    {
        // The global GitHub token is wrong, so the review can only pass if project P's GitLab
        // hosting and repo path are used instead.
        using var cli = Connect(new Cli(), "github", "wrong");
        Connect(cli, "gitlab", "glpat-test");
        // The trailing space in "--project P " keeps the interpolated command well formed, as in
        // `config set --project P repo.path …`.
        Repo(cli, Stub + "/gitlab/acme/webapp.git", "main", "--project P ");
        cli.Run("config set --project P git.hosting gitlab");
        var (code, output) = cli.Run("review --project P");
        Assert.Contains("No comments found on the Pull Request.", output);
        Assert.Equal(0, code);
    }

    /// <summary>
    /// Returns the same Cli so it can be used in a using declaration.
    /// </summary>
    static Cli Connect(Cli cli, string host, string token)
    {
        Cli.EnsureStubServer();
        cli.Run($"connect {host}", token, Stub + "/gitlab");
        cli.Run($"config set github.api_url {Stub}/github");
        cli.Run($"config set bitbucket.api_url {Stub}/bitbucket/2.0");
        return cli;
    }

    /// <summary>
    /// A git repository in the test's home on branch, with origin, saved as repo.path.
    /// </summary>
    static void Repo(Cli cli, string origin, string branch, string project = "")
    {
        var dir = Path.Combine(cli.Home, "repo");
        // Creates an empty repository with no commits whose initial branch is the given name; only
        // the branch and the remote matter to `review`.
        Process.Start("git", ["init", "-q", "-b", branch, dir]).WaitForExit();
        Process.Start("git", ["-C", dir, "remote", "add", "origin", origin]).WaitForExit();
        cli.Run($"config set {project}repo.path {dir}");
    }
}
