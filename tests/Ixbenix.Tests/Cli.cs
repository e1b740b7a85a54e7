using System.Diagnostics;
using System.Net.Sockets;
using Ixbenix.Infrastructure.Persistence;
using Spectre.Console;
using Spectre.Console.Testing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixbenix.Tests;

/// <summary>
/// Runs the real program through its entry point, with HOME set to the test's own folder and
/// prompts answered from a TestConsole.
/// </summary>
public sealed class Cli : IDisposable
{
    private static readonly string? OriginalHome;

    /// <summary>
    /// Runs before the first Cli changes HOME, so the stub server is built with the user's own.
    /// </summary>
    static Cli() => OriginalHome = Environment.GetEnvironmentVariable("HOME");

    public string Home { get; } = Directory.CreateTempSubdirectory("ixbenix-home-").FullName;

    public Cli()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
    }

    /// <summary>
    /// Runs `ixbenix args`, typing each answer followed by Enter; returns the exit code and output.
    /// </summary>
    public (int Code, string Output) Run(string[] args, params string[] answers)
    {
        var console = new TestConsole().Interactive().Width(200);
        foreach (var answer in answers) console.Input.PushTextWithEnter(answer);
        AnsiConsole.Console = console;
        Environment.SetEnvironmentVariable("HOME", Home);
        var entry = typeof(IxbenixDbContext).Assembly.EntryPoint!;
        var code = (int)entry.Invoke(null, new object[] { args })!;
        return (code, console.Output);
    }

    public (int Code, string Output) Run(string commandLine, params string[] answers) =>
        Run(commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries), answers);

    public IxbenixDbContext Db()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        return new IxbenixDbContext();
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Home, true);
    }

    /// <summary>
    /// Starts the stand-in API server (stubs/start-server.sh) unless it already listens.
    /// </summary>
    public static void EnsureStubServer()
    {
        if (Listening(11434)) return;
        var script = Path.Combine(RepoRoot, "stubs", "start-server.sh");
        var info = new ProcessStartInfo("bash", script);
        info.Environment["HOME"] = OriginalHome;
        using var start = Process.Start(info)!;
        start.WaitForExit();
        if (!Listening(11434)) throw new InvalidOperationException("The stub server did not start.");
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    private static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
