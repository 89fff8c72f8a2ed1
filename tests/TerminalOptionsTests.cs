/*
 * Tests the options record and the shortcut parser: options save and load back, fall back to
 * defaults, and each validity check fails on one bad setting while the rest stay default.
 */
using System.IO;
using System.Windows.Input;
using Terminal.App;
using Xunit;

namespace Terminal.Tests;

public class TerminalOptionsTests
{
    [Fact]
    public void SavedOptionsLoadBackEqual()
    {
        // The file sits in a folder that does not exist yet, and the finally block removes that
        // whole folder.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "options.json");
        var options = new TerminalOptions(WidthPercent: 75, FontFamily: "Consolas", Background: "#000000", ToggleShortcut: "Ctrl+Alt+T",
            Profiles: [TerminalProfile.PowerShell, new("git", "Git Bash", @"C:\Git\bin\bash.exe", "--login -i", "%USERPROFILE%", false)],
            DefaultProfileId: "git", Language: "ru", BackgroundOpacity: 35, ScrollbackLines: 0, CloseTabOnExit: true);
        try
        {
            options.SaveTo(path);
            var loaded = TerminalOptions.LoadFrom(path);
            // Profiles are compared element by element here and blanked below, since record
            // equality compares an array member by reference and would fail for a loaded copy.
            Assert.Equal(options.Profiles, loaded.Profiles);
            Assert.Equal(options with { Profiles = null }, loaded with { Profiles = null });
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }

    [Fact]
    public void MissingOrDamagedFileGivesDefaults()
    {
        // A missing file and a truncated JSON text both load as plain defaults rather than
        // throwing.
        var options = TerminalOptions.LoadFrom(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "options.json"));
        Assert.Equal(new TerminalOptions(), options);
        var damaged = Path.GetTempFileName();
        try
        {
            File.WriteAllText(damaged, "{\"WidthPercent\": 7");
            Assert.Equal(new TerminalOptions(), TerminalOptions.LoadFrom(damaged));
        }
        finally { File.Delete(damaged); }
        Assert.Equal("powershell", options.EffectiveProfiles[0].Id);
        Assert.True(options.IsAppearanceValid && options.IsProfilesValid && options.IsShortcutsValid && options.IsScrollbackValid);
    }

    [Fact]
    public void AppearanceRulesRejectBadColorsAndSizes()
    {
        // Each option below breaks one rule: a three-digit color, a font size of 49, an unknown
        // cursor style and a negative scrollback.
        Assert.False(new TerminalOptions(Background: "#FFF").IsAppearanceValid);
        Assert.False(new TerminalOptions(FontSize: 49).IsAppearanceValid);
        Assert.False(new TerminalOptions(CursorStyle: "beam").IsAppearanceValid);
        Assert.False(new TerminalOptions(ScrollbackLines: -1).IsScrollbackValid);
    }

    [Fact]
    public void ProfileRulesNeedUniqueIdsAndTheDefault()
    {
        var other = new TerminalProfile("other", "Other", "cmd.exe", "", "", false);
        // Two profiles sharing an Id fail even with different names, a list without the default
        // profile fails, and a blank Command fails through TerminalProfile.IsValid.
        Assert.False(new TerminalOptions(Profiles: [TerminalProfile.PowerShell, TerminalProfile.PowerShell with { Name = "Copy" }]).IsProfilesValid);
        Assert.False(new TerminalOptions(Profiles: [other]).IsProfilesValid);
        Assert.False(new TerminalOptions(Profiles: [TerminalProfile.PowerShell, other with { Command = " " }]).IsProfilesValid);
    }

    [Fact]
    public void ShortcutRulesRejectBareKeysClashesAndEqualClickModifiers()
    {
        Assert.False(new TerminalOptions(OptionsShortcut: "O").IsShortcutsValid);
        Assert.False(new TerminalOptions(NextTabShortcut: "Ctrl+Shift+O").IsShortcutsValid);
        // Ctrl+Left parses as a shortcut, so it is the options rules that reject it.
        Assert.False(new TerminalOptions(ToggleShortcut: "Ctrl+Left").IsShortcutsValid);
        Assert.False(new TerminalOptions(AdministratorWindowClickModifiers: "Ctrl").IsShortcutsValid);
        // Ctrl+A fails because ParseModifiers finds no modifier named A.
        Assert.False(new TerminalOptions(AdministratorTabClickModifiers: "Ctrl+A").IsShortcutsValid);
    }
}

public class TerminalShortcutTests
{
    [Fact]
    public void ParsesTheOptionsWindowTexts()
    {
        // O and 1 reach Key through Enum.TryParse and Key.D0 + 1, and Win+Alt shows that modifier
        // order does not matter.
        Assert.Equal(new TerminalShortcut(Key.O, ModifierKeys.Control | ModifierKeys.Shift), TerminalShortcut.Parse("Ctrl+Shift+O"));
        Assert.Equal(new TerminalShortcut(Key.OemTilde, ModifierKeys.Control), TerminalShortcut.Parse("Ctrl+`"));
        Assert.Equal(new TerminalShortcut(Key.D1, ModifierKeys.Windows | ModifierKeys.Alt), TerminalShortcut.Parse("Win+Alt+1"));
        Assert.Equal(ModifierKeys.Control | ModifierKeys.Shift, TerminalShortcut.ParseClickModifiers("Ctrl+Shift"));
    }

    /// <summary>
    /// Foo is no Key, Ctrl repeats, Hyper is unknown, 12 is two digits rather than one, and the
    /// empty text leaves an empty key name.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Foo")]
    [InlineData("Ctrl+Ctrl+A")]
    [InlineData("Hyper+A")]
    [InlineData("Ctrl+12")]
    [InlineData("")]
    public void TextThatIsNoShortcutGivesNull(string text) => Assert.Null(TerminalShortcut.Parse(text));

    [Fact]
    public void ClickModifiersAreModifiersAlone()
    {
        Assert.Null(TerminalShortcut.ParseClickModifiers("Ctrl+A"));
        // The empty text splits into one empty name, which matches no modifier.
        Assert.Null(TerminalShortcut.ParseClickModifiers(""));
    }
}
