using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// What the git hosting services share: the repository's origin path and current branch read with
/// git, the host's JSON answers, and the one-line form of a comment.
/// </summary>
internal static class GitRemote
{
    /// <summary>
    /// Returns origin's repository path (e.g. "acme/webapp") and the current branch. webBase is the
    /// path of a host served under a sub-path, left out of http(s) origins.
    /// </summary>
    public static (string Path, string Branch) Read(string repoPath, string webBase = "")
    {
        var branch = Git(repoPath, "branch", "--show-current")
            ?? throw new InvalidOperationException($"{repoPath} is not a git repository.");
        if (branch == "") throw new InvalidOperationException("The repository is not on a branch.");
        var url = Git(repoPath, "remote", "get-url", "origin")
            ?? throw new InvalidOperationException("The repository has no origin remote.");
        var path = PathOf(url);
        var prefix = webBase.Trim('/') + "/";
        if (url.StartsWith("http") && prefix != "/" && path.StartsWith(prefix)) path = path[prefix.Length..];
        return (path, branch);
    }

    /// <summary>
    /// The repository path of a remote URL: https://host/acme/webapp.git, ssh://git@host:22/acme/webapp
    /// and git@host:acme/webapp.git all give acme/webapp (a sub-path before it is kept).
    /// </summary>
    public static string PathOf(string url)
    {
        var path = url.Contains("://") ? Uri.UnescapeDataString(new Uri(url).AbsolutePath) : url[(url.IndexOf(':') + 1)..];
        path = path.Trim('/');
        return path.EndsWith(".git") ? path[..^4] : path;
    }

    /// <summary>
    /// Splits a repository path into owner (or workspace) and repository: its last two segments.
    /// </summary>
    public static (string Owner, string Repo) OwnerAndRepo(string path)
    {
        var parts = path.Split('/');
        if (parts.Length < 2) throw new InvalidOperationException($"Cannot read owner and repository from origin path '{path}'.");
        return (parts[^2], parts[^1]);
    }

    /// <summary>
    /// GETs url and parses the JSON; any answer other than success throws with the host's status.
    /// </summary>
    public static async Task<JsonNode> GetJsonAsync(HttpClient http, string url, string host)
    {
        using var response = await http.GetAsync(url);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"{host} answered {(int)response.StatusCode} {response.ReasonPhrase} for {url}");
        }
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    /// <summary>
    /// One comment as a line: "author (file:line): text", or "author: text" without a file.
    /// </summary>
    public static string Line(JsonNode? author, JsonNode? body, JsonNode? file = null, JsonNode? line = null)
    {
        var where = file == null ? "" : line == null ? $" ({file})" : $" ({file}:{line})";
        return $"{author}{where}: {body}";
    }

    private static string? Git(string repoPath, params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = repoPath, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var git = Process.Start(start)!;
        var output = git.StandardOutput.ReadToEnd();
        git.WaitForExit();
        return git.ExitCode == 0 ? output.Trim() : null;
    }
}
