using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace Terminal.App;

/// <summary>
/// The elevated side of an Administrator tab: this app, started again with Argument and a pipe
/// name, runs the tab's shell in a local ShellSession and relays it over the pipe.
/// </summary>
internal static class ShellHost
{
    internal const string Argument = "--shell-host";

    /// <summary>
    /// True only when elevated: UAC leaves the Administrators group out of a non-elevated token.
    /// </summary>
    public static bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    internal static void Run(string pipeName) => RunAsync(pipeName).GetAwaiter().GetResult();

    private static async Task RunAsync(string pipeName)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // The tab may have been closed while the UAC prompt was open; its pipe is gone then.
        try { await pipe.ConnectAsync(10_000); } catch (TimeoutException) { return; }
        var messages = new PipeMessages(pipe);
        if (await messages.ReceiveAsync() is not { } start) return;
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        ShellSession session;
        try
        {
            session = new ShellSession(start.GetProperty("profile").Deserialize<TerminalProfile>()!);
            // Subscribed before Start so nothing the shell writes or an early exit is lost.
            session.Output += text => _ = messages.SendAsync(new { type = "output", data = text });
            session.Exited += code => _ = messages.SendAsync(new { type = "exited", code });
            session.Completed += () => ended.TrySetResult();
            session.Start(start.GetProperty("columns").GetInt32(), start.GetProperty("rows").GetInt32());
        }
        catch (Exception exception)
        {
            // The tab shows this as its start failure, such as a missing working directory.
            await messages.SendAsync(new { type = "error", message = exception.Message });
            return;
        }
        using (session)
        {
            await messages.SendAsync(new { type = "started", processId = session.ProcessId, processName = session.ProcessName });
            // Ends with the session or when the tab closes the pipe; disposing the session then
            // closes its job, which ends the shell.
            if (await Task.WhenAny(RelayInputAsync(messages, session), ended.Task) == ended.Task)
            {
                await messages.SendAsync(new { type = "completed" });
            }
        }
    }

    private static async Task RelayInputAsync(PipeMessages messages, ShellSession session)
    {
        while (await messages.ReceiveAsync() is { } message)
        {
            switch (message.GetProperty("type").GetString())
            {
                case "input":
                    await session.SendAsync(message.GetProperty("data").GetString()!);
                    break;
                case "resize":
                    session.Resize(message.GetProperty("columns").GetInt32(), message.GetProperty("rows").GetInt32());
                    break;
            }
        }
    }
}

/// <summary>
/// One JSON object a line in each direction of an Administrator tab's pipe. A closed or broken
/// pipe reads as the end, and writes to it are dropped, since each side then ends.
/// </summary>
internal sealed class PipeMessages(Stream pipe)
{
    private readonly StreamReader reader = new(pipe);
    private readonly StreamWriter writer = new(pipe) { AutoFlush = true };
    // Output, exit codes and input come from different threads; one writer at a time keeps lines
    // whole, and waiters are served in order, so output keeps its order.
    private readonly SemaphoreSlim writeLock = new(1);

    public async Task<JsonElement?> ReceiveAsync()
    {
        try
        {
            return await reader.ReadLineAsync() is { } line ? JsonSerializer.Deserialize<JsonElement>(line) : null;
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
        {
            return null;
        }
    }

    public async Task SendAsync(object message)
    {
        await writeLock.WaitAsync();
        try
        {
            await writer.WriteLineAsync(JsonSerializer.Serialize(message));
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
        }
        finally
        {
            writeLock.Release();
        }
    }
}
