/*
 * Runs a shell inside a Windows pseudo console, or hands every call to an AdministratorSession
 * when one is given, and exposes the shell's text through events. StartAsync or Start creates the
 * pipes, pseudo console and suspended child process, then starts ReadOutput, which raises Output
 * until the pipe ends. The process's Exited handler raises Exited and starts CompleteSessionAsync,
 * which waits for the session's processes, closes the pseudo console, waits for the reader and
 * raises Completed once. SendAsync and Resize act on the live console. Dispose cancels that wait,
 * kills the process tree and releases the handles, and it may run while these steps are still
 * under way.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace Terminal.App;

public sealed class ShellSession : IDisposable
{
    private readonly TerminalProfile profile;
    private readonly AdministratorSession administratorSession;
    /// <summary>
    /// Guards pseudoConsole, so Resize never uses a handle that TakePseudoConsole has already taken
    /// for closing.
    /// </summary>
    private readonly object consoleLock = new();
    /// <summary>
    /// Serializes SendAsync so the bytes of concurrent sends never interleave on the input pipe.
    /// </summary>
    private readonly SemaphoreSlim writeLock = new(1);
    /// <summary>
    /// Cancelled by Dispose to end the wait in CompleteSessionAsync.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private Task startTask;
    private nint pseudoConsole;
    private FileStream input;
    private FileStream output;
    private Process process;
    private bool disposed;
    /// <summary>
    /// Set to 1 through Interlocked.Exchange so that Completed is raised at most once.
    /// </summary>
    private int completed;
    private SessionProcesses processes;
    private Task outputTask;
    public bool IsAdministrator { get; }
    /// <summary>
    /// With administrator set, both the profile and the elevated session fall back to the
    /// PowerShell profile when none is given.
    /// </summary>
    public ShellSession(TerminalProfile profile = null, bool administrator = false)
        : this(profile ?? TerminalProfile.PowerShell,
               administrator ? new AdministratorSession(profile ?? TerminalProfile.PowerShell, true, null) : null)
    {
    }

    internal ShellSession(TerminalProfile profile, AdministratorSession administratorSession)
    {
        this.profile = profile;
        this.administratorSession = administratorSession;
        // True for an elevated session, and also when the host process itself is already elevated.
        IsAdministrator = administratorSession is not null || ShellHost.IsAdministrator;
        if (administratorSession is not null)
        {
            // Forwards the elevated session's events, so callers subscribe to this object
            // whichever mode it runs in.
            administratorSession.Output += text => Output?.Invoke(text);
            administratorSession.Exited += exitCode => Exited?.Invoke(exitCode);
            administratorSession.Completed += () => Completed?.Invoke();
        }
    }

    public string ProcessName { get; private set; }
    public event Action<string> Output;
    public event Action<int> Exited;
    public event Action Completed;
    public bool HasEnded => administratorSession?.HasEnded ?? Volatile.Read(ref completed) != 0;
    public int? ProcessId => administratorSession?.ProcessId ?? process?.Id;
    public bool IsRunning => !disposed && (administratorSession?.IsRunning ?? process is not null && !HasEnded);

    /// <summary>
    /// Caches the first task, so repeated calls share one start and see the same failure; later
    /// sizes are ignored.
    /// </summary>
    public Task StartAsync(int columns, int rows) => startTask ??= StartSessionAsync(columns, rows);

    private async Task StartSessionAsync(int columns, int rows)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (administratorSession is null)
        {
            Start(columns, rows);
        }
        else
        {
            await administratorSession.StartAsync(columns, rows);
            ProcessName = administratorSession.ProcessName;
        }
    }

    public void Start(int columns, int rows)
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(ShellSession));
        }

        if (administratorSession is not null)
        {
            // Elevated sessions start asynchronously through AdministratorSession, so this
            // synchronous path refuses them.
            throw new InvalidOperationException("Use StartAsync for Administrator sessions.");
        }

        if (process is not null)
        {
            // A second call on a started session does nothing.
            return;
        }

        var inputRead = default(SafeFileHandle);
        var inputWrite = default(SafeFileHandle);
        var outputRead = default(SafeFileHandle);
        var outputWrite = default(SafeFileHandle);
        var attributes = nint.Zero;
        var environment = nint.Zero;
        try
        {
            if (!CreatePipe(out inputRead, out inputWrite, 0, 0) ||
                !CreatePipe(out outputRead, out outputWrite, 0, 0))
            {
                throw new Win32Exception();
            }

            // Sizes are clamped before the cast to short, for example 1000 columns becomes 500 and
            // 0 rows becomes 2.
            Marshal.ThrowExceptionForHR(CreatePseudoConsole(new Coord((short)Math.Clamp(columns, 2, 500),
                                                                      (short)Math.Clamp(rows, 2, 300)),
                                                            inputRead,
                                                            outputWrite,
                                                            0,
                                                            out pseudoConsole));
            // The FileStreams now own these pipe ends; nulling the locals keeps the finally block
            // from closing them.
            input = new FileStream(inputWrite, FileAccess.Write);
            output = new FileStream(outputRead, FileAccess.Read);
            inputWrite = null;
            outputRead = null;

            var size = nuint.Zero;
            // The first call only reports the size the attribute list needs in size, so its return
            // value is ignored.
            InitializeProcThreadAttributeList(0, 1, 0, ref size);
            attributes = Marshal.AllocHGlobal((nint)size);
            if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref size)) throw new Win32Exception();
            // Attaches the pseudo console handle to the attribute list, which is how the child
            // gets the console as its terminal.
            if (!UpdateProcThreadAttribute(attributes, 0, 131094, pseudoConsole, (nuint)nint.Size, 0, 0))
            {
                throw new Win32Exception();
            }

            var startup = new StartupInfoEx
            {
                StartupInfo = new StartupInfo
                {
                    cb = Marshal.SizeOf<StartupInfoEx>(),
                    Flags = 0x100
                },
                AttributeList = attributes
            };
            var command = profile.ResolveCommand();
            // For example, a command of pwsh.exe gives pwsh, and that name decides whether shell
            // integration applies.
            ProcessName = Path.GetFileNameWithoutExtension(command);
            var arguments = profile.Arguments;
            bool powerShell = profile.ShellIntegration &&
                              ProcessName.ToLowerInvariant() is "powershell" or "pwsh";
            // Integration is skipped when the arguments already run a command or file, so the
            // user's own command is left alone.
            if (powerShell && !Regex.IsMatch(arguments, @"(?i)(?:^|\s)-(?:command|encodedcommand|file|commandwithargs|c|e|ec|f|cwa)(?:\s|$)"))
            {
                // -NoExit keeps the shell open after the setup command runs.
                if (!Regex.IsMatch(arguments, @"(?i)(?:^|\s)-noexit(?:\s|$)")) arguments += " -NoExit";
                // Wraps the prompt so that, from the second prompt on, it writes ESC ]133;D;code
                // BEL before the shell's own prompt. The code is 0 on success, else LASTEXITCODE,
                // else 1; a native command exiting with 3 gives ]133;D;3.
                const string setup =
                    "$global:__TerminalOriginalPrompt = (Get-Command prompt).ScriptBlock\r\n" +
                    "$global:__TerminalPromptSeen = $false\r\n" +
                    "function global:prompt {\r\n" +
                    "    $terminalSuccess = $?\r\n" +
                    "    $terminalNativeCode = $global:LASTEXITCODE\r\n" +
                    "    if ($global:__TerminalPromptSeen) {\r\n" +
                    "        $terminalCode = if ($terminalSuccess) { 0 } elseif ($terminalNativeCode) { $terminalNativeCode } else { 1 }\r\n" +
                    "        [Console]::Write(([char]27).ToString() + ']133;D;' + $terminalCode + [char]7)\r\n" +
                    "    }\r\n" +
                    "    $global:__TerminalPromptSeen = $true\r\n" +
                    // Sets $? back to the command's result, which the assignments above reset,
                    // for a prompt that shows it.
                    "    if (-not $terminalSuccess) { Write-Error 'failure' -ErrorAction Ignore }\r\n" +
                    "    & $global:__TerminalOriginalPrompt\r\n" +
                    "}";
                // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces.
                arguments += " -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(setup));
            }
            var commandLine = new StringBuilder($"\"{command}\" {arguments}");
            var workingDirectory = string.IsNullOrWhiteSpace(profile.WorkingDirectory)
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : Environment.ExpandEnvironmentVariables(profile.WorkingDirectory);
            // A missing directory stops the start here, before any process exists, and the catch
            // below disposes the session.
            if (!Directory.Exists(workingDirectory)) throw new DirectoryNotFoundException(Localization.Get("Profile working directory not found: {0}", workingDirectory));
            // Builds the child's environment from this process's, dropping PSModulePath and
            // replacing TERM with xterm-256color, sorted by name without regard to case.
            var environmentLines = Environment.GetEnvironmentVariables()
                                              .Cast<System.Collections.DictionaryEntry>()
                                              .Where(entry => !string.Equals((string)entry.Key, "PSModulePath", StringComparison.OrdinalIgnoreCase) &&
                                                             !string.Equals((string)entry.Key, "TERM", StringComparison.OrdinalIgnoreCase))
                                              .OrderBy(entry => (string)entry.Key, StringComparer.OrdinalIgnoreCase)
                                              .Select(entry => $"{entry.Key}={entry.Value}")
                                              .Append("TERM=xterm-256color");
            // The block is a run of NAME=value strings, each ending in a null, with one more null
            // at the end.
            environment = Marshal.StringToHGlobalUni(string.Join('\0', environmentLines) + "\0\0");
            // Created before the process, so Dispose can release it even if CreateProcess fails.
            processes = new SessionProcesses();
            if (!CreateProcess(command,
                               commandLine,
                               0,
                               0,
                               false,
                               0x80000 | 0x400 | 0x4,
                               environment,
                               workingDirectory,
                               ref startup,
                               out var info))
            {
                throw new Win32Exception();
            }

            try
            {
                process = Process.GetProcessById(info.ProcessId);
                // Hands the raw process handle to the tracker, and CompleteSessionAsync later
                // waits on it through WaitForExitAsync.
                processes.Add(info.Process);
                // Raises nothing once the session is disposed; ExitCode can throw
                // InvalidOperationException, which is swallowed.
                process.Exited += (_, _) =>
                {
                    try
                    {
                        if (!disposed)
                        {
                            Exited?.Invoke(process.ExitCode);
                            _ = Task.Run(CompleteSessionAsync);
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                };
                // The handler and the reader are set up before ResumeThread, so the shell cannot
                // exit or write before they are in place.
                process.EnableRaisingEvents = true;
                outputTask = Task.Run(ReadOutput);
                if (ResumeThread(info.Thread) == uint.MaxValue) throw new Win32Exception();
            }
            finally
            {
                // The raw handles from CreateProcess are closed on every path.
                CloseHandle(info.Process);
                CloseHandle(info.Thread);
            }
        }
        catch
        {
            // Failure disposes the session, so a failed start cannot be retried on the same
            // object.
            Dispose();
            throw;
        }
        finally
        {
            // The process's pipe ends and the attribute list are released whether the start
            // succeeds or fails.
            inputRead?.Dispose();
            inputWrite?.Dispose();
            outputRead?.Dispose();
            outputWrite?.Dispose();
            if (attributes != 0)
            {
                DeleteProcThreadAttributeList(attributes);
                Marshal.FreeHGlobal(attributes);
            }
            if (environment != 0)
            {
                Marshal.FreeHGlobal(environment);
            }
        }
    }

    /// <summary>
    /// Raises Output with decoded UTF-8 text until the output pipe ends, then writes a closing
    /// notice unless the session was disposed.
    /// </summary>
    private async Task ReadOutput()
    {
        try
        {
            using var reader = new StreamReader(output, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            var buffer = new char[4096];
            int count, kept = 0;
            while ((count = await reader.ReadAsync(buffer.AsMemory(kept))) > 0)
            {
                // kept chars from the last read already sit at buffer[0]. For example, with kept 1
                // and a read of 10, count is 11; a high surrogate at buffer[10] is held back and
                // 10 chars are sent.
                count += kept;
                // A read can end between the halves of a surrogate pair; the high half waits for
                // the next read, since a lone half would be sent on as U+FFFD.
                kept = char.IsHighSurrogate(buffer[count - 1]) ? 1 : 0;
                Output?.Invoke(new string(buffer, 0, count - kept));
                // Moves the last char to the front, where the next read appends after it when kept
                // is 1; when kept is 0 it is overwritten.
                buffer[0] = buffer[count - 1];
            }

            if (!disposed)
            {
                Output?.Invoke($"\r\n[{Localization.Get("Session ended")}]\r\n");
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            if (!disposed)
            {
                Output?.Invoke($"\r\n[{Localization.Get("Shell connection closed")}]\r\n");
            }
        }
    }

    private async Task CompleteSessionAsync()
    {
        try
        {
            // Waits for every tracked process, not only the shell; Dispose cancels the wait
            // through lifetime.
            await processes.WaitForExitAsync(lifetime.Token).ConfigureAwait(false);
            // Closing the pseudo console ends its output pipe, which lets the awaited read loop
            // finish so Completed follows the last Output.
            var console = TakePseudoConsole();
            if (console != 0) ClosePseudoConsole(console);
            if (outputTask is not null) await outputTask.ConfigureAwait(false);
            if (!disposed && Interlocked.Exchange(ref completed, 1) == 0) Completed?.Invoke();
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Text is sent to the shell as UTF-8. It is silently dropped when the session is disposed, not
    /// yet started or the pipe is broken.
    /// </summary>
    public async Task SendAsync(string text)
    {
        if (administratorSession is not null)
        {
            await administratorSession.SendAsync(text);
            return;
        }
        await writeLock.WaitAsync();
        try
        {
            if (disposed || input is null) return;
            var bytes = Encoding.UTF8.GetBytes(text);
            await input.WriteAsync(bytes);
            await input.FlushAsync();
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
        }
        finally
        {
            writeLock.Release();
        }
    }

    /// <summary>
    /// Ignored before start and after disposal; the elevated resize is not awaited.
    /// </summary>
    public void Resize(int columns, int rows)
    {
        if (administratorSession is not null)
        {
            _ = administratorSession.ResizeAsync(columns, rows);
            return;
        }
        lock (consoleLock)
        {
            if (disposed || pseudoConsole == 0) return;
            Marshal.ThrowExceptionForHR(ResizePseudoConsole(pseudoConsole, new Coord((short)Math.Clamp(columns, 2, 500), (short)Math.Clamp(rows, 2, 300))));
        }
    }

    /// <summary>
    /// Hands the handle to exactly one caller and leaves zero behind, so the pseudo console is
    /// closed once whether completion or Dispose gets it first.
    /// </summary>
    private nint TakePseudoConsole()
    {
        lock (consoleLock)
        {
            var handle = pseudoConsole;
            pseudoConsole = 0;
            return handle;
        }
    }

    /// <summary>
    /// Safe to call repeatedly; only the first call does work.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        lifetime.Cancel();
        administratorSession?.Dispose();
        try
        {
            // Kills the whole tree, which includes children of the shell; a process already gone
            // raises InvalidOperationException, which is swallowed.
            if (process is not null && !process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }
        processes?.Dispose();
        process?.Dispose();
        input?.Dispose();
        var handle = TakePseudoConsole();
        // The close runs on a background thread, and the output stream is disposed only after the
        // pseudo console is closed.
        _ = Task.Run(() =>
        {
            if (handle != 0) ClosePseudoConsole(handle);
            output?.Dispose();
        });
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct Coord(short X, short Y);
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInfo
    {
        public nint Process;
        public nint Thread;
        public int ProcessId;
        public int ThreadId;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public nint Reserved;
        public nint Desktop;
        public nint Title;
        public int X;
        public int Y;
        public int XSize;
        public int YSize;
        public int XCountChars;
        public int YCountChars;
        public int FillAttribute;
        public int Flags;
        public short ShowWindow;
        public short Reserved2;
        public nint Reserved2Ptr;
        public nint StdInput;
        public nint StdOutput;
        public nint StdError;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public nint AttributeList;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, nint attributes, int size);
    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size,
                                                 SafeFileHandle input,
                                                 SafeFileHandle output,
                                                 uint flags,
                                                 out nint console);
    [DllImport("kernel32.dll")] private static extern int ResizePseudoConsole(nint console, Coord size);
    [DllImport("kernel32.dll")] private static extern void ClosePseudoConsole(nint console);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nuint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(nint list,
                                                        uint flags,
                                                        nuint attribute,
                                                        nint value,
                                                        nuint size,
                                                        nint previous,
                                                        nint returned);
    [DllImport("kernel32.dll")] private static extern void DeleteProcThreadAttributeList(nint list);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcess(string application,
                                             StringBuilder command,
                                             nint processAttributes,
                                             nint threadAttributes,
                                             bool inherit,
                                             uint flags,
                                             nint environment,
                                             string directory,
                                             ref StartupInfoEx startup,
                                             out ProcessInfo info);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint ResumeThread(nint thread);
}
