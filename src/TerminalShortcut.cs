using System.Windows.Input;

namespace Terminal.App;

/// <summary>
/// A key with its modifiers, read from the text the Options window shows, such as "Ctrl+Shift+O".
/// </summary>
public sealed record TerminalShortcut(Key Key, ModifierKeys Modifiers)
{
    public static TerminalShortcut? Parse(string? text)
    {
        var parts = (text ?? "").Split('+');
        if (ParseModifiers(parts[..^1]) is not { } modifiers) return null;
        var name = parts[^1].Trim();
        Key? key = name switch
        {
            "`" => Key.OemTilde,
            [>= '0' and <= '9'] => Key.D0 + (name[0] - '0'),
            // Only names that start with a letter, so numbers and lists are not read as keys.
            [var first, ..] when char.IsLetter(first) && !name.Contains(',') && Enum.TryParse(name, true, out Key named) => named,
            _ => null
        };
        return key is null or Key.None ? null : new(key.Value, modifiers);
    }

    /// <summary>
    /// Click modifiers are modifier names alone, such as "Ctrl+Shift"; at least one is needed.
    /// </summary>
    public static ModifierKeys? ParseClickModifiers(string? text) =>
        ParseModifiers((text ?? "").Split('+')) is { } modifiers && modifiers != ModifierKeys.None ? modifiers : null;

    private static ModifierKeys? ParseModifiers(string[] names)
    {
        var modifiers = ModifierKeys.None;
        foreach (var name in names)
        {
            ModifierKeys? modifier = name.Trim().ToLowerInvariant() switch
            {
                "ctrl" or "control" => ModifierKeys.Control,
                "alt" => ModifierKeys.Alt,
                "shift" => ModifierKeys.Shift,
                "win" or "windows" => ModifierKeys.Windows,
                _ => null
            };
            // An unknown or repeated modifier makes the whole text invalid.
            if (modifier is null || modifiers.HasFlag(modifier.Value)) return null;
            modifiers |= modifier.Value;
        }
        return modifiers;
    }
}
