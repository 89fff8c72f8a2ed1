using System.IO;
using System.Text.Json.Serialization;

namespace Terminal.App;

public sealed record TerminalProfile(string Id, string Name, string Command, string Arguments, string WorkingDirectory, bool ShellIntegration)
{
    public static TerminalProfile PowerShell { get; } = new("powershell", "Windows PowerShell", "powershell.exe", "-NoLogo", "", true);

    /// <summary>
    /// A new array on each read, so an options record never shares its profile list with another.
    /// </summary>
    public static TerminalProfile[] Defaults =>
    [
        PowerShell,
        new("cmd", "Command Prompt", "cmd.exe", "", "", false),
        new("wsl", "Bash (WSL)", "wsl.exe", "", "", false),
    ];

    [JsonIgnore]
    public bool IsValid => !string.IsNullOrWhiteSpace(Id) && !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Command);

    /// <summary>
    /// CreateProcess takes its application name as a full path, so a bare command is looked up in
    /// the PATH folders, .exe first; a command that is not found is returned as typed.
    /// </summary>
    public string ResolveCommand()
    {
        var command = Environment.ExpandEnvironmentVariables(Command.Trim());
        if (Path.IsPathRooted(command)) return command;
        string[] endings = Path.HasExtension(command) ? [""] :
            [.. (".exe;" + (Environment.GetEnvironmentVariable("PATHEXT") ?? ".com;.bat;.cmd")).ToLowerInvariant()
                .Split(';', StringSplitOptions.RemoveEmptyEntries).Distinct()];
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var ending in endings)
            {
                var candidate = Path.Combine(folder.Trim('"'), command + ending);
                if (File.Exists(candidate)) return candidate;
            }
        return Command;
    }
}
