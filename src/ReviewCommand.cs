/*
 * Implements the review command. It works out the repository path and the git hosting provider,
 * fetches that repository's pull request comments from GitHub, GitLab or BitBucket, prints them
 * and passes them to BrainService's review agent. Exit code 1 means no provider was found or
 * fetching failed. Exit code 0 covers both an empty comment list, where the agent is not run, and
 * a completed agent run.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Infrastructure.Services;

namespace Ixbenix.CLI.Commands;

public class ReviewCommand : AsyncCommand<ReviewCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [Description("Optional: Use project-specific configuration.")]
        [CommandOption("--project")]
        public string? Project { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings, CancellationToken token)
    {
        using var db = new IxbenixDbContext();
        db.Database.EnsureCreated();

        var projectConfigService = new ProjectConfigService(db);
        // Uses the saved repo.path when that directory exists, otherwise the current directory.
        // Unlike the do command, this command never asks the user.
        string repoPath = Directory.GetCurrentDirectory();
        var savedRepoPath = projectConfigService.GetAppSetting("repo.path", settings.Project);
        if (savedRepoPath != null && Directory.Exists(savedRepoPath.Value))
        {
            repoPath = savedRepoPath.Value;
        }

        var gitHostingConfig = projectConfigService.GetAppSetting("git.hosting", settings.Project);
        // An explicit git.hosting setting takes precedence and is compared in lower case. Any
        // other non-empty value, such as "gitea", skips auto-detection and ends in the no-provider
        // error.
        string gitHosting = gitHostingConfig?.Value?.ToLower() ?? "";
        
        // Auto-detect based on configured integrations if not explicitly set
        if (string.IsNullOrEmpty(gitHosting))
        {
            var githubConfig = projectConfigService.GetIntegrationConfig("GitHub", settings.Project);
            var gitlabConfig = projectConfigService.GetIntegrationConfig("GitLab", settings.Project);
            var bitbucketConfig = projectConfigService.GetIntegrationConfig("BitBucket", settings.Project);
            
            // The first configured integration in this order wins, so a project with both GitHub
            // and GitLab set up is reviewed through GitHub.
            if (githubConfig != null) gitHosting = "github";
            else if (gitlabConfig != null) gitHosting = "gitlab";
            else if (bitbucketConfig != null) gitHosting = "bitbucket";
        }
        
        // gitHosting can still be empty here; the message then reads "using ..." and the else
        // branch below returns 1.
        Console.WriteLine($"Reviewing PR in {repoPath} using {gitHosting}...");

        List<string> comments = new List<string>();
        try
        {
            if (gitHosting == "github")
            {
                var gitHubService = new GitHubService(db);
                comments = await gitHubService.GetPRCommentsAsync(repoPath);
            }
            else if (gitHosting == "gitlab")
            {
                var gitLabService = new GitLabService(db);
                comments = await gitLabService.GetPRCommentsAsync(repoPath);
            }
            else if (gitHosting == "bitbucket")
            {
                var bitBucketService = new BitBucketService(db);
                comments = await bitBucketService.GetPRCommentsAsync(repoPath);
            }
            else
            {
                AnsiConsole.MarkupLine("[red]No git hosting provider configured.[/]");
                return 1;
            }
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Error fetching comments: {Markup.Escape(ex.Message)}[/]");
            return 1;
        }

        if (comments.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No comments found on the Pull Request.[/]");
            return 0;
        }

        AnsiConsole.MarkupLine($"[green]Found {comments.Count} comments.[/]");
        foreach (var comment in comments)
        {
            // WriteLine rather than MarkupLine, so square brackets in comment text are printed as
            // they are instead of being parsed as markup.
            AnsiConsole.WriteLine($"- {comment}");
        }

        var brainService = new BrainService(db);
        // Reached only when at least one comment was fetched. The agent receives the same repoPath
        // that was used to look up the comments.
        await brainService.RunReviewAgentAsync(repoPath, comments);

        return 0;
    }
}
