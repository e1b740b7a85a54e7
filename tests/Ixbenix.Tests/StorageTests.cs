using Xunit;

namespace Ixbenix.Tests;

public class StorageTests
{
    [Fact]
    public void StatusRunsOnAFreshHome()
    {
        using var cli = new Cli();
        var (code, output) = cli.Run("status");
        Assert.Equal(0, code);
        Assert.Contains("Trial Active", output);
        Assert.True(File.Exists(Path.Combine(cli.Home, ".ixbenix", "ixbenix.db")));
    }
}
