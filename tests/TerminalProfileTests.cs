/*
 * Tests PATH lookup in ResolveCommand and the scrollback memory estimate.
 */
using System.IO;
using Terminal.App;
using Xunit;

namespace Terminal.Tests;

public class TerminalProfileTests
{
    [Fact]
    public void ResolveCommandFindsTheCommandThroughPath()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            File.WriteAllText(Path.Combine(folder, "shell.exe"), "");
            // The first PATH entry does not exist and is passed over; "shell" has no extension, so
            // .exe is tried first and shell.exe in the second folder is found.
            Environment.SetEnvironmentVariable("PATH", "/nowhere" + Path.PathSeparator + folder);
            Assert.Equal(Path.Combine(folder, "shell.exe"), new TerminalProfile("s", "S", "shell", "", "", false).ResolveCommand());
            // A command found nowhere comes back unchanged.
            Assert.Equal("missing", new TerminalProfile("m", "M", "missing", "", "", false).ResolveCommand());
        }
        finally
        {
            // PATH is process-wide, so it is put back for other tests.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ScrollbackEstimateMatchesItsExample()
    {
        // 10000 history, 120 columns, 30 rows: 13.8 MiB base, 16.2–32.4 MiB typical.
        var estimate = ScrollbackMemory.Estimate(10000, 120, 30);
        // The last argument compares to one decimal place.
        Assert.Equal(13.8, estimate.BaseMiB, 1);
        Assert.Equal(16.2, estimate.TypicalLowMiB, 1);
        Assert.Equal(32.4, estimate.TypicalHighMiB, 1);
    }
}
