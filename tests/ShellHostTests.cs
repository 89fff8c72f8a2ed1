using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using Terminal.App;
using Xunit;

namespace Terminal.Tests;

public class ShellHostTests
{
    [Fact]
    public async Task StartThatFailsComesBackAsAnErrorLineAndEndsTheHost()
    {
        // The missing working directory fails the start on Windows; here the Windows-only session
        // does. Either way the helper must answer on the pipe and end, which is what this checks.
        var name = "Terminal-" + Guid.NewGuid();
        await using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var host = Task.Run(() => ShellHost.Run(name));
        await pipe.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var writer = new StreamWriter(pipe) { AutoFlush = true };
        var profile = TerminalProfile.PowerShell with { WorkingDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) };
        await writer.WriteLineAsync(JsonSerializer.Serialize(new { type = "start", profile, columns = 80, rows = 25 }));

        var reply = JsonDocument.Parse((await new StreamReader(pipe).ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)))!).RootElement;
        Assert.Equal("error", reply.GetProperty("type").GetString());
        Assert.False(string.IsNullOrEmpty(reply.GetProperty("message").GetString()));
        await host.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
