using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Terminal.App;

/// <summary>
/// The tab's side of an Administrator tab: the shell runs in a ShellHost, a second copy of this app
/// started through UAC, and everything passes over a named pipe, so the tab itself stays
/// non-elevated. Elevate asks for the UAC prompt; a null executable means this app's own.
/// </summary>
internal sealed class AdministratorSession(TerminalProfile profile, bool elevate, string? executable) : IDisposable
{
    private readonly TaskCompletionSource started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private NamedPipeServerStream? pipe;
    private PipeMessages? messages;
    private bool disposed;
    public event Action<string>? Output;
    public event Action<int>? Exited;
    public event Action? Completed;
    public bool HasEnded { get; private set; }
    public int? ProcessId { get; private set; }
    public string? ProcessName { get; private set; }
    public bool IsRunning => ProcessId is not null && !HasEnded;

    public async Task StartAsync(int columns, int rows)
    {
        var name = "Terminal-" + Guid.NewGuid();
        // Only this user and an elevated administrator, who may be another account approving the
        // prompt, may open the pipe; by default every user could take its one connection.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        pipe = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        try
        {
            // Run off the calling thread because the shell start returns only once the UAC prompt is
            // answered, and the tab's waiting notice must show meanwhile.
            await Task.Run(() => Process.Start(new ProcessStartInfo(executable ?? Environment.ProcessPath!, $"{ShellHost.Argument} {name}")
            {
                UseShellExecute = true,
                Verb = elevate ? "runas" : ""
            })?.Dispose());
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // 1223 is ERROR_CANCELLED: the user declined the prompt.
            throw new OperationCanceledException(Localization.Get("Administrator approval was declined."));
        }
        await pipe.WaitForConnectionAsync();
        messages = new PipeMessages(pipe);
        // Reading starts before the start message, because output can arrive ahead of "started".
        _ = ReceiveAsync(messages);
        await messages.SendAsync(new { type = "start", profile, columns, rows });
        await started.Task;
    }

    private async Task ReceiveAsync(PipeMessages messages)
    {
        while (await messages.ReceiveAsync() is { } message)
        {
            switch (message.GetProperty("type").GetString())
            {
                case "started":
                    ProcessId = message.GetProperty("processId").GetInt32();
                    ProcessName = message.GetProperty("processName").GetString();
                    started.TrySetResult();
                    break;
                case "error":
                    started.TrySetException(new InvalidOperationException(message.GetProperty("message").GetString()));
                    break;
                case "output":
                    Output?.Invoke(message.GetProperty("data").GetString()!);
                    break;
                case "exited":
                    Exited?.Invoke(message.GetProperty("code").GetInt32());
                    break;
                case "completed":
                    HasEnded = true;
                    Completed?.Invoke();
                    break;
            }
        }
        // A pipe that closes before the session completed means the helper ended unexpectedly.
        if (!started.Task.IsCompletedSuccessfully) started.TrySetException(new IOException(Localization.Get("Shell connection closed")));
        else if (!HasEnded && !disposed) Output?.Invoke($"\r\n[{Localization.Get("Shell connection closed")}]\r\n");
    }

    public Task SendAsync(string text) => messages?.SendAsync(new { type = "input", data = text }) ?? Task.CompletedTask;

    public Task ResizeAsync(int columns, int rows) => messages?.SendAsync(new { type = "resize", columns, rows }) ?? Task.CompletedTask;

    public void Dispose()
    {
        disposed = true;
        // The helper reads the closed pipe as its end and disposes its session, which ends the shell.
        pipe?.Dispose();
    }
}
