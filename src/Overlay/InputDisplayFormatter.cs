/*
 * Turns a set of pressed Windows virtual-key codes into a readable shortcut label such as "Ctrl +
 * Shift + A". FormatKeyboard sorts each code into one of three groups: a modifier, an alphanumeric
 * key or a named special key. It then joins the modifiers in a fixed order, the special keys
 * alphabetically, and one alphanumeric key last. Codes that match none of these groups are
 * dropped, and the placeholder text is returned when nothing worth showing remains.
 */
namespace QuickPen.App.Overlay;

internal static class InputDisplayFormatter
{
    /// <summary>
    /// Returned for empty input and for input that holds only alphanumeric or unrecognized keys.
    /// </summary>
    public const string DefaultDisplayText = "<...>";

    private const int VkControl = 0x11;
    private const int VkLControl = 0xA2;
    private const int VkRControl = 0xA3;
    private const int VkShift = 0x10;
    private const int VkLShift = 0xA0;
    private const int VkRShift = 0xA1;
    private const int VkAlt = 0x12;
    private const int VkLAlt = 0xA4;
    private const int VkRAlt = 0xA5;
    private const int VkLWin = 0x5B;
    private const int VkRWin = 0x5C;

    /// <summary>
    /// Holds both the generic and the left/right codes, so every modifier variant is skipped when
    /// scanning for the other keys.
    /// </summary>
    private static readonly HashSet<int> ModifierVirtualKeys =
    [
        VkControl,
        VkLControl,
        VkRControl,
        VkShift,
        VkLShift,
        VkRShift,
        VkAlt,
        VkLAlt,
        VkRAlt,
        VkLWin,
        VkRWin
    ];

    public static string FormatKeyboard(IReadOnlyCollection<int> pressedVirtualKeys)
    {
        if (pressedVirtualKeys.Count == 0)
        {
            return DefaultDisplayText;
        }

        var normalized = pressedVirtualKeys.Distinct().ToHashSet();
        var hasControl = ContainsAny(normalized, VkControl, VkLControl, VkRControl);
        var hasShift = ContainsAny(normalized, VkShift, VkLShift, VkRShift);
        var hasAlt = ContainsAny(normalized, VkAlt, VkLAlt, VkRAlt);
        var hasWin = ContainsAny(normalized, VkLWin, VkRWin);
        string? primary = null;
        var specialKeys = new List<string>();

        // Ascending order makes the choice of primary deterministic: each alphanumeric key
        // overwrites the one before, so with 0x41 and 0x42 held the label ends in B.
        foreach (var key in normalized.OrderBy(static value => value))
        {
            if (ModifierVirtualKeys.Contains(key))
            {
                continue;
            }

            if (TryGetAlphaNumericKeyName(key, out var name))
            {
                primary = name;
                continue;
            }

            if (TryGetFriendlySpecialName(key, out var friendlyName))
            {
                specialKeys.Add(friendlyName);
            }
        }

        // A lone letter or digit with no modifier or special key is not shown; for example, input
        // {0x41} returns the placeholder.
        if (!hasControl && !hasShift && !hasAlt && !hasWin && specialKeys.Count == 0)
        {
            return DefaultDisplayText;
        }

        var parts = new List<string>(8);
        if (hasControl)
        {
            parts.Add("Ctrl");
        }

        if (hasShift)
        {
            parts.Add("Shift");
        }

        if (hasAlt)
        {
            parts.Add("Alt");
        }

        if (hasWin)
        {
            parts.Add("Win");
        }

        // An ordinal case-insensitive sort puts F1 before F10, so Shift with 0x70 and 0x79 held
        // gives "Shift + F1 + F10".
        parts.AddRange(specialKeys.OrderBy(static name => name, StringComparer.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(primary))
        {
            parts.Add(primary);
        }

        return parts.Count > 0 ? string.Join(" + ", parts) : DefaultDisplayText;
    }

    private static bool ContainsAny(IReadOnlySet<int> pressed, params int[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (pressed.Contains(candidate))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Digit and letter codes equal their ASCII characters, so the cast yields "0" to "9" and "A"
    /// to "Z"; numeric-pad codes become "Num 0" to "Num 9".
    /// </summary>
    private static bool TryGetAlphaNumericKeyName(int virtualKey, out string name)
    {
        if (virtualKey is >= 0x30 and <= 0x39)
        {
            name = ((char)virtualKey).ToString();
            return true;
        }

        if (virtualKey is >= 0x41 and <= 0x5A)
        {
            name = ((char)virtualKey).ToString();
            return true;
        }

        if (virtualKey is >= 0x60 and <= 0x69)
        {
            name = $"Num {virtualKey - 0x60}";
            return true;
        }

        name = string.Empty;
        return false;
    }

    /// <summary>
    /// Function keys are numbered from the 0x6F offset, so 0x70 gives F1 and 0x87 gives F24;
    /// unlisted codes map to empty and return false.
    /// </summary>
    private static bool TryGetFriendlySpecialName(int virtualKey, out string name)
    {
        name = virtualKey switch
        {
            0x70 or 0x71 or 0x72 or 0x73 or 0x74 or 0x75 or 0x76 or 0x77 or 0x78 or 0x79 or 0x7A or 0x7B or
                0x7C or 0x7D or 0x7E or 0x7F or 0x80 or 0x81 or 0x82 or 0x83 or 0x84 or 0x85 or 0x86 or 0x87 =>
                $"F{virtualKey - 0x6F}",
            0x08 => "Backspace",
            0x09 => "Tab",
            0x0D => "Enter",
            0x1B => "Esc",
            0x20 => "Space",
            0x21 => "Page Up",
            0x22 => "Page Down",
            0x23 => "End",
            0x24 => "Home",
            0x25 => "Left",
            0x26 => "Up",
            0x27 => "Right",
            0x28 => "Down",
            0x2D => "Insert",
            0x2E => "Delete",
            _ => string.Empty
        };

        return !string.IsNullOrWhiteSpace(name);
    }
}
