/*
 * Holds the terminal's user settings as an immutable record whose constructor defaults are the
 * values used when no options file exists, plus checks a caller can consult before accepting
 * edited settings. Load reads JSON from a per-user file under local application data, falling back
 * to defaults when the file is missing or is not valid JSON, and Save writes indented JSON back to
 * the same place. The properties marked JsonIgnore are recalculated from the stored fields on each
 * read and are not written to the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace Terminal.App;

public sealed partial record TerminalOptions(
    double WidthPercent = 90, double HeightPercent = 50,
    bool Animate = true, double SlideDownMilliseconds = 240, double SlideUpMilliseconds = 240,
    string FontFamily = "Cascadia Mono", double FontSize = 14,
    string Background = "#11151D", string Foreground = "#DFE6F0",
    string CursorColor = "#DFE6F0", string SelectionColor = "#405573",
    string CursorStyle = "block", bool CursorBlink = true, double LineHeight = 1,
    string FontWeight = "normal",
    bool HideOnFocusLoss = false, string ToggleShortcut = "Ctrl+`",
    string OptionsShortcut = "Ctrl+Shift+O",
    string PreviousTabShortcut = "Ctrl+Left",
    string NextTabShortcut = "Ctrl+Right",
    string MoveTabLeftShortcut = "Ctrl+Shift+Left",
    string MoveTabRightShortcut = "Ctrl+Shift+Right",
    TerminalProfile[]? Profiles = null,
    string DefaultProfileId = "powershell",
    bool AttentionSound = false,
    string StartupMode = "Dropdown",
    bool WindowsNotifications = false,
    bool NotifyOnStart = false,
    bool ShowHelpOnStart = false,
    bool ShowProcessNameInTab = true,
    bool ShowAttentionIcon = true,
    string NewAdministratorTabShortcut = "Ctrl+Shift+T",
    string NewAdministratorWindowShortcut = "Ctrl+Shift+N",
    string AdministratorTabClickModifiers = "Ctrl",
    string AdministratorWindowClickModifiers = "Ctrl+Shift",
    string Language = "system",
    double BackgroundOpacity = 100,
    int ScrollbackLines = 5000,
    bool CloseTabOnExit = false)
{
    /// <summary>
    /// Inclusive upper bound checked by IsScrollbackValid; zero is also accepted.
    /// </summary>
    public const int MaximumScrollbackLines = 1_000_000;

    [JsonIgnore]
    public bool IsScrollbackValid =>
        ScrollbackLines is >= 0 and <= MaximumScrollbackLines;

    [JsonIgnore]
    public TerminalProfile[] EffectiveProfiles => Profiles ?? TerminalProfile.Defaults;

    /// <summary>
    /// Fails on an empty list, a null or invalid entry, duplicate Ids, or a DefaultProfileId
    /// matching no profile. The null check comes first so that &amp;&amp; stops before p.Id is read
    /// on a null entry. Example: two profiles both with Id "cmd" give one distinct Id against a
    /// length of two, so the result is false.
    /// </summary>
    [JsonIgnore]
    public bool IsProfilesValid =>
        EffectiveProfiles.Length > 0 &&
        EffectiveProfiles.All(static p => p is not null && p.IsValid) &&
        EffectiveProfiles.Select(static p => p.Id).Distinct().Count() == EffectiveProfiles.Length &&
        EffectiveProfiles.Any(p => p.Id == DefaultProfileId);

    [JsonIgnore]
    public Dictionary<string, string> AppShortcuts => new Dictionary<string, string>
    {
        ["options"] = OptionsShortcut,
        ["previous"] = PreviousTabShortcut,
        ["next"] = NextTabShortcut,
        ["moveLeft"] = MoveTabLeftShortcut,
        ["moveRight"] = MoveTabRightShortcut,
        ["newAdministrator"] = NewAdministratorTabShortcut,
        ["newAdministratorWindow"] = NewAdministratorWindowShortcut,
    };

    [JsonIgnore]
    public bool IsShortcutsValid
    {
        get
        {
            // Both click modes must be recognisable, and different from each
            // other (otherwise one tile could not tell the two actions apart).
            var tabMode = TerminalShortcut.ParseClickModifiers(AdministratorTabClickModifiers);
            var windowMode = TerminalShortcut.ParseClickModifiers(AdministratorWindowClickModifiers);
            if (tabMode is null || windowMode is null || tabMode == windowMode)
            {
                return false;
            }

            // Every app shortcut must parse and carry at least one modifier, so a bare key such as
            // "F5" makes the whole set invalid.
            var gestures = AppShortcuts.Values
                .Select(TerminalShortcut.Parse)
                .ToArray();
            if (gestures.Any(g => g is null || g.Modifiers == ModifierKeys.None))
            {
                return false;
            }

            var all = gestures
                .Select(g => (g!.Key, g.Modifiers))
                .ToList();
            // While the toggle still equals the default string, its gesture is added directly as
            // Control with OemTilde without calling Parse; any other string must parse and have a
            // modifier.
            if (ToggleShortcut != "Ctrl+`")
            {
                var toggle = TerminalShortcut.Parse(ToggleShortcut);
                if (toggle is null || toggle.Modifiers == ModifierKeys.None)
                {
                    return false;
                }

                all.Add((toggle.Key, toggle.Modifiers));
            }
            else
            {
                all.Add((Key.OemTilde, ModifierKeys.Control));
            }

            // Gestures are compared by key and modifiers together, so the seven app shortcuts plus
            // the toggle make eight entries. Using "Ctrl+Left" for both previous and toggle leaves
            // seven distinct entries, and the check fails.
            return all.Distinct().Count() == all.Count;
        }
    }

    /// <summary>
    /// Only '#' followed by exactly six hex digits passes, so "#FFF" and eight-digit forms are
    /// rejected.
    /// </summary>
    public static bool IsColor(string? value) =>
        value is not null && Regex.IsMatch(value, "^#[0-9a-fA-F]{6}$");

    /// <summary>
    /// All ranges are inclusive: a FontSize of 8 or 48 passes, and a LineHeight of 2 passes while
    /// 2.1 fails.
    /// </summary>
    public bool IsAppearanceValid =>
        !string.IsNullOrWhiteSpace(FontFamily) && FontFamily.Length <= 100 &&
        FontSize is >= 8 and <= 48 &&
        LineHeight is >= 1 and <= 2 &&
        BackgroundOpacity is >= 0 and <= 100 &&
        IsColor(Background) && IsColor(Foreground) &&
        IsColor(CursorColor) && IsColor(SelectionColor) &&
        CursorStyle is "block" or "bar" or "underline" &&
        FontWeight is "normal" or "bold";

    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Terminal", "options.json");

    public static TerminalOptions Load() => LoadFrom(FilePath);

    public void Save() => SaveTo(FilePath);

    /// <summary>
    /// Before the first save there is no file, and the defaults apply; so they do for a file that
    /// is no longer JSON, such as one cut short by a save that never finished.
    /// </summary>
    internal static TerminalOptions LoadFrom(string path)
    {
        // A file containing the JSON literal null deserializes to null and is replaced by
        // defaults. Only JsonException is caught, so read errors such as a locked file still
        // propagate.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<TerminalOptions>(File.ReadAllText(path)) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }

    internal void SaveTo(string path)
    {
        // Creates the parent folder if it is absent, so the first save succeeds; WriteAllText then
        // replaces the whole file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(
            this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
