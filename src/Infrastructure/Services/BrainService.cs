/*
 * Drives a coding agent against a local git repository. RunAgentLoopAsync and RunReviewAgentAsync
 * look up the model named by the ai.active_provider setting and build a plain-text task, either
 * from the ticket, its description and context items or from review comments; the ticket path
 * first checks out a branch through the git command line. RunLoopAsync posts the whole
 * conversation to the model's /chat/completions endpoint each turn, appends the reply, runs every
 * requested tool through RunTool and appends the results. It stops on a reply without tool calls,
 * on an HTTP error, or after MaxTurns turns.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Spectre.Console;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Runs the coding agent: sends the task to the active AI model (OpenAI-compatible chat
/// completions) and carries out the file tools it calls, inside the repository only.
/// </summary>
public class BrainService
{
    /// <summary>
    /// Each turn is one request to the model; after 20 turns the loop ends even if the model still
    /// asks for tools.
    /// </summary>
    private const int MaxTurns = 20;
    /// <summary>
    /// One client is shared by all instances; the ten-minute timeout leaves room for slow
    /// completions.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly IxbenixDbContext _db;

    /// <summary>
    /// The instruction to finish without calling a tool matches the stop condition RunLoopAsync
    /// checks for.
    /// </summary>
    private const string SystemPrompt =
        "You are a coding agent working in a git repository. Use the tools list_files, read_file and " +
        "write_file (paths relative to the repository root) to carry out the task. When you are done, " +
        "answer with a short summary of what you changed and call no tool.";

    public BrainService(IxbenixDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Switches to (or creates) the ticket's branch, then lets the agent work on the ticket.
    /// </summary>
    public async Task RunAgentLoopAsync(Ticket ticket, string repoPath, string? branchName)
    {
        var model = GetActiveModel();
        if (model == null) return;

        // Example: a ticket with ExternalId PROJ-12 and a blank or null branch name gets the
        // branch feature/PROJ-12.
        var branch = string.IsNullOrWhiteSpace(branchName) ? $"feature/{ticket.ExternalId}" : branchName;
        // A failed switch is only printed, so the agent then works on whatever branch is checked
        // out.
        SwitchBranch(repoPath, branch);

        var task = new StringBuilder();
        task.AppendLine($"Work on ticket {ticket.ExternalId}: {ticket.Title}");
        task.AppendLine();
        task.AppendLine("Description:");
        task.AppendLine(string.IsNullOrWhiteSpace(ticket.Description) ? "(none)" : ticket.Description);
        // Only the items already in ticket.ContextItems are used; none are loaded here, and an
        // empty list leaves out the Context section.
        if (ticket.ContextItems.Count > 0)
        {
            task.AppendLine();
            task.AppendLine("Context:");
            foreach (var item in ticket.ContextItems) task.AppendLine($"- [{item.Source}] {item.Content}");
        }

        await RunLoopAsync(model, repoPath, task.ToString());
    }

    /// <summary>
    /// Lets the agent address pull request review comments on the current branch.
    /// </summary>
    public async Task RunReviewAgentAsync(string repoPath, List<string> comments)
    {
        var model = GetActiveModel();
        if (model == null) return;

        // Each comment becomes one bullet line; an empty list still starts the agent with only the
        // heading.
        var task = new StringBuilder("Address these review comments on the pull request:\n");
        foreach (var comment in comments) task.AppendLine($"- {comment}");
        await RunLoopAsync(model, repoPath, task.ToString());
    }

    /// <summary>
    /// The config named by ai.active_provider, or null after telling the user to add a model.
    /// </summary>
    private IntegrationConfig? GetActiveModel()
    {
        var configService = new ProjectConfigService(_db);
        // The setting's value is the Provider name of an IntegrationConfig; both lookups pass a
        // null project, so only global entries are used.
        var provider = configService.GetAppSetting("ai.active_provider", null)?.Value;
        var config = provider == null ? null : configService.GetIntegrationConfig(provider, null);
        if (config == null)
        {
            AnsiConsole.MarkupLine("[red]No AI model configured.[/] Run [green]ixbenix model add[/] first.");
        }
        return config;
    }

    private static void SwitchBranch(string repoPath, string branch)
    {
        // The folder is checked first because git is started with it as its working directory;
        // rev-parse --is-inside-work-tree exits non-zero outside a work tree.
        if (!Directory.Exists(repoPath) || Git(repoPath, "rev-parse", "--is-inside-work-tree").Code != 0)
        {
            AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(repoPath)} is not a git repository; working without a branch.[/]");
            return;
        }

        // Verifying the full refs/heads name exits 0 only for an existing local branch, so
        // checkout -b is used just for new ones.
        var exists = Git(repoPath, "rev-parse", "--verify", "--quiet", $"refs/heads/{branch}").Code == 0;
        var (code, output) = exists ? Git(repoPath, "checkout", branch) : Git(repoPath, "checkout", "-b", branch);
        if (code == 0)
        {
            AnsiConsole.MarkupLine($"[green]{(exists ? "Switched to" : "Created")} branch[/] [blue]{Markup.Escape(branch)}[/]");
        }
        else
        {
            AnsiConsole.MarkupLine($"[red]Could not switch to branch {Markup.Escape(branch)}:[/] {Markup.Escape(output.Trim())}");
        }
    }

    private static (int Code, string Output) Git(string repoPath, params string[] args)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = repoPath, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Standard output is read asynchronously while standard error is read to its end, so
        // neither pipe can fill up and stall git while the other is drained.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Both streams are joined so callers see git's message whichever stream it was written to.
        return (process.ExitCode, output.Result + error);
    }

    /// <summary>
    /// Sends the conversation to the model and runs each tool call it asks for, until it answers
    /// without tool calls or the turn limit is reached.
    /// </summary>
    private async Task RunLoopAsync(IntegrationConfig model, string repoPath, string task)
    {
        // Only the exact value "true" turns on automatic approval; any other value or a missing
        // setting makes every write ask first.
        var autoApprove = new ProjectConfigService(_db).GetAppSetting("access.approve", null)?.Value == "true";
        // The history grows through the loop: each assistant reply and each tool result are
        // appended, and the full list is resent every turn.
        var messages = new JsonArray
        {
            new JsonObject { ["role"] = "system", ["content"] = SystemPrompt },
            new JsonObject { ["role"] = "user", ["content"] = task }
        };
        AnsiConsole.MarkupLine($"[blue]Agent working with {Markup.Escape(model.Username)}...[/]");

        for (var turn = 0; turn < MaxTurns; turn++)
        {
            // A JsonNode can have only one parent, so the history is cloned; attaching messages
            // itself would tie it to this turn's body and fail on the next.
            var body = new JsonObject { ["model"] = model.Username, ["messages"] = messages.DeepClone(), ["tools"] = Tools() };
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{model.BaseUrl.TrimEnd('/')}/chat/completions")
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", model.ApiKey);

            string text;
            try
            {
                using var response = await Http.SendAsync(request);
                text = await response.Content.ReadAsStringAsync();
                // A non-success status ends the whole run after printing the status code and
                // response body.
                if (!response.IsSuccessStatusCode)
                {
                    AnsiConsole.MarkupLine($"[red]The model answered {(int)response.StatusCode}:[/] {Markup.Escape(text)}");
                    return;
                }
            }
            catch (HttpRequestException ex)
            {
                AnsiConsole.MarkupLine($"[red]Could not reach the model at {Markup.Escape(model.BaseUrl)}:[/] {Markup.Escape(ex.Message)}");
                return;
            }

            // Only the first choice is used; a reply lacking choices or message throws here.
            var message = JsonNode.Parse(text)!["choices"]![0]!["message"]!;
            // The assistant message, tool_calls included, goes back into the history so the tool
            // messages that follow can refer to its call ids.
            messages.Add(message.DeepClone());
            var toolCalls = message["tool_calls"]?.AsArray();
            if (toolCalls == null || toolCalls.Count == 0)
            {
                AnsiConsole.MarkupLine("[green]Agent:[/]");
                AnsiConsole.WriteLine(message["content"]?.GetValue<string>() ?? "");
                return;
            }

            foreach (var call in toolCalls)
            {
                var name = call!["function"]!["name"]!.GetValue<string>();
                // Arguments arrive as a JSON string; missing arguments count as an empty object,
                // so path falls back to "." and the repository root.
                var args = JsonNode.Parse(call["function"]!["arguments"]?.GetValue<string>() ?? "{}") ?? new JsonObject();
                var path = args["path"]?.GetValue<string>() ?? ".";
                AnsiConsole.MarkupLine($"[grey]Tool:[/] {Markup.Escape(name)}({Markup.Escape(path)})");
                var result = RunTool(repoPath, name, path, args["content"]?.GetValue<string>(), autoApprove);
                // tool_call_id links each result to the call that asked for it.
                messages.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = call["id"]?.GetValue<string>(), ["content"] = result });
            }
        }

        AnsiConsole.MarkupLine($"[yellow]The agent stopped after {MaxTurns} turns without a final answer.[/]");
    }

    /// <summary>
    /// Runs one tool on a path inside the repository; anything else is answered with an error.
    /// </summary>
    private static string RunTool(string repoPath, string name, string path, string? content, bool autoApprove)
    {
        // Both paths are made absolute and normalized, so ".." segments are resolved before the
        // check. Example: with root /repo, path ../etc/x becomes /etc/x, fails the prefix test and
        // is refused.
        var root = Path.GetFullPath(repoPath);
        var full = Path.GetFullPath(Path.Combine(root, path));
        // Adding the separator keeps a sibling such as /repo2 from passing as inside /repo, while
        // the root itself is still allowed.
        if (full != root && !full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
        {
            AnsiConsole.MarkupLine($"[red]Refused: {Markup.Escape(path)} is outside the repository.[/]");
            return $"Error: {path} is outside the repository; only paths inside it are allowed.";
        }

        try
        {
            switch (name)
            {
                case "list_files":
                    // Lists recursively from the given directory but reports paths relative to the
                    // root, sorted, leaving out anything under a top-level .git folder.
                    var files = Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories)
                        .Select(f => Path.GetRelativePath(root, f))
                        .Where(f => !f.StartsWith(".git" + Path.DirectorySeparatorChar))
                        .Order();
                    return string.Join("\n", files);
                case "read_file":
                    return File.ReadAllText(full);
                case "write_file":
                    // Without auto-approval each write needs the user's consent; a refusal goes
                    // back to the model as the tool result instead of ending the loop.
                    if (!autoApprove && !AnsiConsole.Confirm($"Allow the agent to write [blue]{Markup.Escape(path)}[/]?"))
                    {
                        AnsiConsole.MarkupLine("[yellow]Write declined.[/]");
                        return $"The user declined writing {path}; nothing was written.";
                    }
                    // Creating the parent folders lets the model add files in directories that do
                    // not exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                    // A missing content argument writes an empty file.
                    File.WriteAllText(full, content ?? "");
                    return $"Wrote {path}.";
                default:
                    return $"Error: unknown tool {name}.";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become tool results the model can react to; any other
            // exception leaves the loop.
            return $"Error: {ex.Message}";
        }
    }

    private static JsonArray Tools() => new()
    {
        Tool("list_files", "List the files under a directory of the repository (default: its root).", false),
        Tool("read_file", "Read a file of the repository.", false),
        Tool("write_file", "Write (create or replace) a file of the repository with the given content.", true)
    };

    /// <summary>
    /// Every tool takes a required path string; when withContent is true, a required content string
    /// is added to the schema, which only write_file uses.
    /// </summary>
    private static JsonObject Tool(string name, string description, bool withContent)
    {
        var properties = new JsonObject { ["path"] = new JsonObject { ["type"] = "string", ["description"] = "Path relative to the repository root" } };
        var required = new JsonArray("path");
        if (withContent)
        {
            properties["content"] = new JsonObject { ["type"] = "string" };
            required.Add("content");
        }
        return new JsonObject
        {
            ["type"] = "function",
            ["function"] = new JsonObject
            {
                ["name"] = name,
                ["description"] = description,
                ["parameters"] = new JsonObject { ["type"] = "object", ["properties"] = properties, ["required"] = required }
            }
        };
    }
}
