using System.Windows.Input;

namespace QuickPen.App.Infrastructure;

/// <summary>
/// A key with its modifiers, saved and shown as text such as "Ctrl+Shift+P". Two chords are equal
/// when key and modifiers are.
/// </summary>
public sealed record ShortcutChord(Key Key, ModifierKeys Modifiers)
{
    /// <summary>
    /// A global hook shortcut needs Ctrl, Alt, Shift or Win, so plain typing never triggers it.
    /// </summary>
    public bool HasGlobalModifier => (Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift | ModifierKeys.Windows)) != 0;

    /// <summary>
    /// Modifiers come first in the order Win, Ctrl, Alt, Shift, then the key: "Win+Shift+S",
    /// "Ctrl+Alt+Delete", "Ctrl+Shift+Esc", "Ctrl+7", "Alt+Num4".
    /// </summary>
    public string ToDisplayString()
    {
        var parts = new List<string>(5);
        if (Modifiers.HasFlag(ModifierKeys.Windows))
        {
            parts.Add("Win");
        }

        if (Modifiers.HasFlag(ModifierKeys.Control))
        {
            parts.Add("Ctrl");
        }

        if (Modifiers.HasFlag(ModifierKeys.Alt))
        {
            parts.Add("Alt");
        }

        if (Modifiers.HasFlag(ModifierKeys.Shift))
        {
            parts.Add("Shift");
        }

        parts.Add(Key switch
        {
            Key.Escape => "Esc",
            Key.PrintScreen => "PrintScreen",
            >= Key.D0 and <= Key.D9 => ((int)Key - (int)Key.D0).ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => $"Num{(int)Key - (int)Key.NumPad0}",
            _ => Key.ToString()
        });
        return string.Join("+", parts);
    }

    /// <summary>
    /// Reads what ToDisplayString writes, modifiers in any order. Null or blank text is a valid
    /// "no chord" and gives null; text with no key, an unknown part or a modifier key alone fails.
    /// </summary>
    public static bool TryParse(string? text, out ShortcutChord? chord)
    {
        chord = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        var modifiers = ModifierKeys.None;
        foreach (var part in parts[..^1])
        {
            var modifier = part.ToLowerInvariant() switch
            {
                "ctrl" or "control" => ModifierKeys.Control,
                "alt" => ModifierKeys.Alt,
                "shift" => ModifierKeys.Shift,
                "win" or "windows" => ModifierKeys.Windows,
                _ => ModifierKeys.None
            };
            if (modifier == ModifierKeys.None)
            {
                return false;
            }

            modifiers |= modifier;
        }

        if (!TryParseKey(parts[^1], out var key))
        {
            return false;
        }

        chord = new ShortcutChord(key, modifiers);
        return true;
    }

    private static bool TryParseKey(string text, out Key key)
    {
        key = Key.None;
        if (text.Length == 1 && char.IsDigit(text[0]))
        {
            key = Key.D0 + (text[0] - '0');
            return true;
        }

        if (text.Length == 4 && text.StartsWith("Num", StringComparison.OrdinalIgnoreCase) && char.IsDigit(text[3]))
        {
            key = Key.NumPad0 + (text[3] - '0');
            return true;
        }

        if (string.Equals(text, "Esc", StringComparison.OrdinalIgnoreCase))
        {
            key = Key.Escape;
            return true;
        }

        // Names only: a number would parse to any enum value.
        return text.Length > 0 && char.IsLetter(text[0]) &&
               Enum.TryParse(text, ignoreCase: true, out key) &&
               key is not (Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System);
    }
}

/// <summary>
/// The local (QuickPen active) and global (always active) chord of one action; null is unbound.
/// </summary>
public sealed record ShortcutBinding(ShortcutChord? Local, ShortcutChord? Global);

/// <summary>
/// One row of the shortcut list: the action id, its shown name, description and group, its place
/// in the list, its icon and its default chords.
/// </summary>
public sealed record ShortcutActionDefinition(
    string ActionId,
    string Name,
    string? Description,
    string Group,
    int GroupOrder,
    int RowOrder,
    string? IconPath,
    ShortcutChord? DefaultLocal,
    ShortcutChord? DefaultGlobal);
