/*
 * Keeps a fixed catalogue of actions that can take a keyboard shortcut and the current local and
 * global key chords bound to each one, and finds which action a key press triggers. The
 * constructor builds the catalogue once and seeds every binding from its defaults. Import resets
 * to those defaults and then applies saved snapshot entries, and Export turns the bindings back
 * into display strings. TrySetLocal and TrySetGlobal share one validation path that rejects
 * unknown actions, unsuitable global chords and chords already held by another action. Both
 * dictionaries ignore case in action ids, and names, descriptions and groups are localized each
 * time they are read, falling back to the built-in English text.
 */
using System.Windows.Input;
using QuickPen.App.Localization;

namespace QuickPen.App.Infrastructure;

public sealed class ShortcutManager
{
    /// <summary>
    /// These English labels are stored on each definition and are also the cases LocalizeGroup
    /// switches on, so renaming one changes both the fallback text and the match.
    /// </summary>
    private const string GroupGlobal = "Global shortcuts";
    private const string GroupDrawing = "Drawing tools";
    private const string GroupShapes = "Shapes";
    private const string GroupCapture = "Capture tools";
    private const string GroupTimers = "Timers";
    private const string GroupOverlay = "Overlay / Minimal mode";
    /// <summary>
    /// The catalogue, keyed by action id with case ignored; nothing changes it after construction.
    /// </summary>
    private readonly Dictionary<string, ShortcutActionDefinition> _definitions;
    /// <summary>
    /// Holds one binding per catalogued action, because Import and TrySet check _definitions before
    /// writing, so no other keys are ever added.
    /// </summary>
    private readonly Dictionary<string, ShortcutBinding> _bindings;

    public ShortcutManager()
    {
        _definitions = BuildDefinitions();
        // This does the same seeding as ResetToDefaults; the case-insensitive comparer lets
        // GetBinding("toolid.pen") find "ToolId.Pen".
        _bindings = _definitions.Values.ToDictionary(item => item.ActionId, item => new ShortcutBinding(item.DefaultLocal, item.DefaultGlobal), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A new localized list is built on every read, so a language change shows on the next access.
    /// Rows are sorted by group number and then by row, so "App.Redo" (0, 3) comes before
    /// "ToolId.Move" (1, 1).
    /// </summary>
    public IReadOnlyList<ShortcutActionDefinition> Definitions =>
        _definitions.Values
            .Select(LocalizeDefinition)
            .OrderBy(item => item.GroupOrder)
            .ThenBy(item => item.RowOrder)
            .ToList();

    public ShortcutBinding GetBinding(string actionId)
    {
        // An unknown id gets an empty binding instead of an exception, so from this result alone
        // it looks the same as an action with nothing bound.
        return _bindings.TryGetValue(actionId, out var binding) ? binding : new ShortcutBinding(null, null);
    }

    public void ResetToDefaults()
    {
        // Any chords set through TrySet or Import are discarded; Clear keeps the dictionary's
        // case-insensitive comparer.
        _bindings.Clear();
        foreach (var item in _definitions.Values)
        {
            _bindings[item.ActionId] = new ShortcutBinding(item.DefaultLocal, item.DefaultGlobal);
        }
    }

    public void Import(IReadOnlyDictionary<string, Domain.ShortcutBindingSnapshot>? saved)
    {
        // Resetting first means actions missing from the snapshot keep their defaults, and a null
        // snapshot leaves every action at its default.
        ResetToDefaults();
        if (saved is null)
        {
            return;
        }

        foreach (var entry in saved)
        {
            // Entries saved under "Tool.ToggleDashedForActiveFamily" are applied to
            // "Tool.ToggleDashedMode", the id in the catalogue; if the snapshot holds both keys,
            // whichever is enumerated later wins.
            var actionId = string.Equals(entry.Key, "Tool.ToggleDashedForActiveFamily", StringComparison.OrdinalIgnoreCase)
                ? "Tool.ToggleDashedMode"
                : entry.Key;

            // Ids that are not in the catalogue and null snapshot values are skipped, so those
            // actions keep their defaults.
            if (!_definitions.ContainsKey(actionId) || entry.Value is null)
            {
                continue;
            }

            // A string that fails to parse falls back to that side's default chord, not to
            // unbound. Import runs none of TrySet's modifier, reserved or conflict checks, so the
            // saved data decides what ends up bound.
            var local = ShortcutChord.TryParse(entry.Value.Local, out var parsedLocal) ? parsedLocal : _definitions[actionId].DefaultLocal;
            var global = ShortcutChord.TryParse(entry.Value.Global, out var parsedGlobal) ? parsedGlobal : _definitions[actionId].DefaultGlobal;
            _bindings[actionId] = new ShortcutBinding(local, global);
        }
    }

    /// <summary>
    /// Writes one entry per binding, with an unbound side stored as null; chords are written
    /// through ToDisplayString, which Import reads back through ShortcutChord.TryParse.
    /// </summary>
    public Dictionary<string, Domain.ShortcutBindingSnapshot> Export()
    {
        var output = new Dictionary<string, Domain.ShortcutBindingSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _bindings)
        {
            output[item.Key] = new Domain.ShortcutBindingSnapshot
            {
                Local = item.Value.Local?.ToDisplayString(),
                Global = item.Value.Global?.ToDisplayString()
            };
        }

        return output;
    }

    /// <summary>
    /// Passing null clears the local chord; a null chord passes every check in TrySet, so clearing
    /// a catalogued action always succeeds.
    /// </summary>
    public bool TrySetLocal(string actionId, ShortcutChord? chord, out string? error)
    {
        return TrySet(actionId, chord, isGlobal: false, out error);
    }

    public bool TrySetGlobal(string actionId, ShortcutChord? chord, out string? error)
    {
        return TrySet(actionId, chord, isGlobal: true, out error);
    }

    /// <summary>
    /// The checks run in a fixed order: unknown id, then for global chords the modifier rule and
    /// the reserved list, then the conflict scan. Only the modifier error is localized; the others
    /// are fixed English text. Nothing is changed unless every check passes.
    /// </summary>
    private bool TrySet(string actionId, ShortcutChord? chord, bool isGlobal, out string? error)
    {
        error = null;
        if (!_definitions.ContainsKey(actionId))
        {
            error = "Unknown action.";
            return false;
        }

        // The rule comes from ShortcutChord.HasGlobalModifier; a local chord is never tested
        // against it.
        if (isGlobal && chord is not null && !chord.HasGlobalModifier)
        {
            error = AppLocalization.Current.Get("shortcut.error.global_modifier_required");
            return false;
        }

        // Only global chords are checked against the reserved list, so a local binding of Ctrl+C
        // is accepted here.
        if (isGlobal && chord is not null && IsReservedGlobal(chord))
        {
            error = "Reserved global shortcut.";
            return false;
        }

        // Only the same scope is compared, so a global chord may equal another action's local
        // chord. The action itself is skipped, so setting its current chord again succeeds.
        foreach (var pair in _bindings)
        {
            if (pair.Key.Equals(actionId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var candidate = isGlobal ? pair.Value.Global : pair.Value.Local;
            if (candidate is null || chord is null || !candidate.Equals(chord))
            {
                continue;
            }

            // The message names the first conflicting action found in dictionary order, using its
            // localized name.
            error = $"Conflict with: {LocalizeDefinition(_definitions[pair.Key]).Name}";
            return false;
        }

        // Only the requested side is replaced; the other side of the existing binding is carried
        // over unchanged.
        var current = GetBinding(actionId);
        _bindings[actionId] = isGlobal
            ? new ShortcutBinding(current.Local, chord)
            : new ShortcutBinding(chord, current.Global);
        return true;
    }

    /// <summary>
    /// Returns the first binding in dictionary enumeration order whose chord matches, or null.
    /// Numpad digits are normalized first, so Key.NumPad1 with no modifiers matches the default D1
    /// chord of "ToolId.TimerOneSecond". In global mode with includeLocalFallback, local chords are
    /// also tried, using localFallbackModifiers when given and otherwise the same modifiers.
    /// </summary>
    public string? TryMatchActionId(Key key, ModifierKeys modifiers, bool isGlobal = false, bool includeLocalFallback = false, ModifierKeys? localFallbackModifiers = null)
    {
        var normalizedKey = NormalizeDigitKey(key);
        foreach (var pair in _bindings)
        {
            // Within one action the global chord is tested before the local fallback, but across
            // actions an earlier action's local fallback wins over a later action's global match.
            if (MatchesChord(isGlobal ? pair.Value.Global : pair.Value.Local, normalizedKey, modifiers) ||
                (isGlobal && includeLocalFallback && MatchesChord(pair.Value.Local, normalizedKey, localFallbackModifiers ?? modifiers)))
            {
                return pair.Key;
            }
        }

        return null;
    }

    private static bool MatchesChord(ShortcutChord? chord, Key normalizedKey, ModifierKeys modifiers)
    {
        // Both sides are normalized, so a chord stored with a numpad digit matches a digit-row
        // press and the reverse. Modifiers must be equal, so Ctrl+Shift+Z does not match Ctrl+Z.
        return chord is not null && NormalizeDigitKey(chord.Key) == normalizedKey && chord.Modifiers == modifiers;
    }

    /// <summary>
    /// Replaces the '+' separators of the display string with spaces for search matching; a null
    /// chord yields an empty string.
    /// </summary>
    public static string FormatForSearch(ShortcutChord? chord) => chord?.ToDisplayString().Replace('+', ' ') ?? string.Empty;
    /// <summary>
    /// Modifiers always come out in the order Ctrl, Shift, Alt, Win, followed by the key label, so
    /// Key.B with Shift gives ["Shift", "B"]. A null chord gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> Tokenize(ShortcutChord? chord)
    {
        if (chord is null)
        {
            return [];
        }

        var tokens = new List<string>();
        if (chord.Modifiers.HasFlag(ModifierKeys.Control))
        {
            tokens.Add("Ctrl");
        }

        if (chord.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            tokens.Add("Shift");
        }

        if (chord.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            tokens.Add("Alt");
        }

        if (chord.Modifiers.HasFlag(ModifierKeys.Windows))
        {
            tokens.Add("Win");
        }

        tokens.Add(ToKeyLabel(chord.Key));
        return tokens;
    }

    /// <summary>
    /// The comparison is made on display text with case ignored, so a chord counts as reserved only
    /// when ToDisplayString spells it exactly as one of these strings.
    /// </summary>
    private static bool IsReservedGlobal(ShortcutChord chord)
    {
        var display = chord.ToDisplayString();
        return display.Equals("Alt+Tab", StringComparison.OrdinalIgnoreCase) ||
               display.Equals("Ctrl+Alt+Delete", StringComparison.OrdinalIgnoreCase) ||
               display.Equals("Ctrl+Shift+Esc", StringComparison.OrdinalIgnoreCase) ||
               display.Equals("Win+D", StringComparison.OrdinalIgnoreCase) ||
               display.Equals("Win+L", StringComparison.OrdinalIgnoreCase) ||
               display.Equals("Win+Shift+S", StringComparison.OrdinalIgnoreCase) ||
               display.Equals("Ctrl+C", StringComparison.OrdinalIgnoreCase) ||
               display.Equals("Ctrl+V", StringComparison.OrdinalIgnoreCase) ||
               display.Equals("Ctrl+X", StringComparison.OrdinalIgnoreCase) ||
               display.Equals("Ctrl+Z", StringComparison.OrdinalIgnoreCase);
    }

    private static Dictionary<string, ShortcutActionDefinition> BuildDefinitions()
    {
        // ToDictionary throws on a duplicate id, with case ignored, so each new entry needs a
        // unique id. Arguments are id, name, description, group, group number, row, icon, local
        // default and global default, and the group number must match its group for the sorting in
        // Definitions to keep groups together. These defaults do not go through TrySet, so clashes
        // between them are not checked.
        return new ShortcutActionDefinition[]
        {
            Def("App.OpenRadialMenu", "Open Radial Menu", "Double-Ctrl gesture shortcut", GroupGlobal, 0, 0, "assets/icons/settings.svg", null, null),
            Def("App.OpenPinnedRadialMenu", "Open Pinned Radial Menu", "Equivalent to clicking the overlay icon", GroupGlobal, 0, 1, "assets/icons/pin.svg", null, Chord(Key.P, ModifierKeys.Control | ModifierKeys.Shift)),
            Def("App.Undo", "Undo", "Undo last change", GroupGlobal, 0, 2, null, Chord(Key.Z, ModifierKeys.Control), null),
            Def("App.Redo", "Redo", "Redo last change", GroupGlobal, 0, 3, null, Chord(Key.Y, ModifierKeys.Control), null),
            Def("App.PasteAsFocusSnapshot", "Paste as Focus Snapshot", "Paste clipboard image as Focus Snapshot", GroupGlobal, 0, 4, "assets/icons/focus_snapshot.svg", Chord(Key.V, ModifierKeys.Control), null),
            Def("App.ConfirmContextAction", "Confirm Context Action", "Confirm context flows", GroupGlobal, 0, 5, null, Chord(Key.Enter, ModifierKeys.None), null),
            Def("App.GlobalCancel", "Global Cancel / Return to Idle", "Cancel and return to idle when applicable", GroupGlobal, 0, 6, null, Chord(Key.Escape, ModifierKeys.None), null),
            Def("App.DeleteSelection", "Delete Selection", "Delete selected drawable/text/focus/counter", GroupGlobal, 0, 7, null, Chord(Key.Delete, ModifierKeys.None), null),
            Def("App.DuplicateSelection", "Duplicate Selection", "Duplicate selected object(s)", GroupGlobal, 0, 8, null, Chord(Key.D, ModifierKeys.Control), null),
            Def("App.CopySelection", "Copy Selection", "Copy selected object(s)", GroupGlobal, 0, 9, null, Chord(Key.C, ModifierKeys.Control), null),
            Def("App.RemoveLastFocusVertex", "Remove Last Focus Vertex", "Remove last vertex while creating focus polygon", GroupGlobal, 0, 10, "assets/icons/focus.svg", Chord(Key.Back, ModifierKeys.None), null),

            Def("ToolId.Pointer", "Pointer", null, GroupDrawing, 1, 0, "assets/icons/pointer.svg", null, null),
            Def("ToolId.Move", "Move", null, GroupDrawing, 1, 1, "assets/icons/move.svg", Chord(Key.M, ModifierKeys.None), null),
            Def("ToolId.Pen", "Pen", null, GroupDrawing, 1, 2, "assets/icons/pen.svg", Chord(Key.B, ModifierKeys.None), null),
            Def("ToolId.ArrowPen", "Arrow Pen", null, GroupDrawing, 1, 3, "assets/icons/arrow_pen.svg", Chord(Key.B, ModifierKeys.Shift), null),
            Def("ToolId.Highlighter", "Highlighter", null, GroupDrawing, 1, 4, "assets/icons/highlighter.svg", Chord(Key.H, ModifierKeys.None), null),
            Def("ToolId.HighlighterMultiPoint", "Highlighter MultiPoint", null, GroupDrawing, 1, 5, "assets/icons/highlighter_multipoint.svg", Chord(Key.H, ModifierKeys.Shift), null),
            Def("Tool.ToggleDashedMode", "Toggle Dashed Mode", "Toggle global solid/dashed stroke style", GroupDrawing, 1, 6, "assets/icons/dashed_brush.svg", Chord(Key.OemMinus, ModifierKeys.None), null),
            Def("ToolId.Eraser", "Eraser", null, GroupDrawing, 1, 7, "assets/icons/eraser.svg", Chord(Key.E, ModifierKeys.None), null),
            Def("ToolId.Text", "Text", null, GroupDrawing, 1, 8, "assets/icons/text.svg", Chord(Key.T, ModifierKeys.None), null),
            Def("ToolId.LabelText", "Label Text", null, GroupDrawing, 1, 9, "assets/icons/label_text.svg", Chord(Key.L, ModifierKeys.None), null),
            Def("ToolId.PostIt", "Post-It", null, GroupDrawing, 1, 10, "assets/icons/post_it.svg", Chord(Key.P, ModifierKeys.None), null),
            Def("ToolId.Counter", "Counter", null, GroupDrawing, 1, 11, "assets/icons/counter.svg", Chord(Key.I, ModifierKeys.None), null),
            Def("ToolId.FocusBlur", "Focus Blur", null, GroupDrawing, 1, 12, "assets/icons/focus_blur.svg", null, null),
            Def("ToolId.FocusSpotlight", "Focus Spotlight", null, GroupDrawing, 1, 13, "assets/icons/focus_spotlight.svg", null, null),
            Def("ToolId.FocusMask", "Focus Mask", null, GroupDrawing, 1, 14, "assets/icons/focus_mask.svg", null, null),
            Def("ToolId.FocusSnapshot", "Focus Snapshot", null, GroupDrawing, 1, 15, "assets/icons/focus_snapshot.svg", null, null),
            Def("ToolId.Zoom", "Zoom", null, GroupDrawing, 1, 16, "assets/icons/zoom.svg", null, null),
            Def("ToolId.ScreenFreezeLocked", "Lock / Freeze Screen", null, GroupDrawing, 1, 17, "assets/icons/lock_locked.svg", null, null),
            Def("ToolId.ScreenFreezeUnlocked", "Unlock Screen Freeze", null, GroupDrawing, 1, 18, "assets/icons/lock_unlocked.svg", null, null),
            Def("ToolId.BackgroundSolid", "Background Solid", null, GroupDrawing, 1, 19, "assets/icons/background_solid.svg", null, null),
            Def("ToolId.BackgroundPattern", "Background Pattern", null, GroupDrawing, 1, 20, "assets/icons/background_pattern.svg", null, null),
            Def("ToolId.BackgroundBlackCanvas", "Background Black Canvas", null, GroupDrawing, 1, 21, "assets/icons/background_pattern_black.svg", null, null),

            Def("ToolId.ShapeArrow", "Shape Arrow", null, GroupShapes, 2, 0, "assets/icons/shape_arrow.svg", Chord(Key.A, ModifierKeys.None), null),
            Def("ToolId.ShapeLine", "Shape Line", null, GroupShapes, 2, 1, "assets/icons/shape_line.svg", null, null),
            Def("ToolId.ShapeCircle", "Shape Circle", null, GroupShapes, 2, 2, "assets/icons/shape_circle.svg", Chord(Key.C, ModifierKeys.None), null),
            Def("ToolId.ShapeCircleFilled", "Shape Circle Filled", null, GroupShapes, 2, 3, "assets/icons/shape_circle_filled.svg", Chord(Key.C, ModifierKeys.Shift), null),
            Def("ToolId.ShapeRectangle", "Shape Rectangle", null, GroupShapes, 2, 4, "assets/icons/shape_rectangle.svg", Chord(Key.R, ModifierKeys.None), null),
            Def("ToolId.ShapeRectangleFilled", "Shape Rectangle Filled", null, GroupShapes, 2, 5, "assets/icons/shape_rectangle_filled.svg", Chord(Key.R, ModifierKeys.Shift), null),
            Def("ToolId.ShapeMultiPoint", "Shape MultiPoint", null, GroupShapes, 2, 6, "assets/icons/shape_multipoint.svg", null, null),
            Def("ToolId.ShapeMultiPointFilled", "Shape MultiPoint Filled", null, GroupShapes, 2, 7, "assets/icons/shape_multipoint_filled.svg", null, null),

            Def("ToolId.ScreenshotPrintscreen", "PNG Capture", null, GroupCapture, 3, 0, "assets/icons/screenshot_printscreen.svg", null, null),
            Def("ToolId.ScreenshotVideo", "MP4 Recording", null, GroupCapture, 3, 1, "assets/icons/screenshot_video.svg", null, null),
            Def("ToolId.ScreenshotGif", "GIF Recording", null, GroupCapture, 3, 2, "assets/icons/screenshot_gif.svg", null, null),
            Def("ToolId.ScreenshotOcr", "OCR Capture", null, GroupCapture, 3, 3, "assets/icons/screenshot_ocr.svg", null, null),
            Def("ToolId.ScreenshotInputLabel", "Input Label", null, GroupCapture, 3, 4, "assets/icons/input-shortcut-label.svg", null, null),
            Def("ToolId.ScreenshotCopyToClipboard", "Copy Last Screenshot", null, GroupCapture, 3, 5, "assets/icons/screenshot_clipboard.svg", null, null),
            Def("ToolId.ScreenshotOpenFolder", "Open Screenshot Folder", null, GroupCapture, 3, 6, "assets/icons/screenshot_folder.svg", null, null),
            Def("ToolId.ScreenshotLock", "Screenshot Lock", null, GroupCapture, 3, 7, "assets/icons/lock_unlocked.svg", null, null),
            Def("ToolId.Slot1", "Slot 1", null, GroupCapture, 3, 8, "assets/icons/slot_1.svg", null, null),
            Def("ToolId.Slot2", "Slot 2", null, GroupCapture, 3, 9, "assets/icons/slot_2.svg", null, null),
            Def("ToolId.Slot3", "Slot 3", null, GroupCapture, 3, 10, "assets/icons/slot_3.svg", null, null),
            Def("ToolId.Slot4", "Slot 4", null, GroupCapture, 3, 11, "assets/icons/slot_4.svg", null, null),
            Def("ToolId.Slot5", "Slot 5", null, GroupCapture, 3, 12, "assets/icons/slot_5.svg", null, null),
            Def("ToolId.Slot6", "Slot 6", null, GroupCapture, 3, 13, "assets/icons/slot_6.svg", null, null),
            Def("ToolId.Slot7", "Slot 7", null, GroupCapture, 3, 14, "assets/icons/slot_7.svg", null, null),
            Def("ToolId.Slot8", "Slot 8", null, GroupCapture, 3, 15, "assets/icons/slot_8.svg", null, null),
            Def("ToolId.Slot9", "Slot 9", null, GroupCapture, 3, 16, "assets/icons/slot_9.svg", null, null),

            Def("ToolId.TimerDisabled", "Timer Disabled", null, GroupTimers, 4, 0, "assets/icons/timer_off.svg", Chord(Key.D0, ModifierKeys.None), null),
            Def("ToolId.TimerOneSecond", "Timer 1s", null, GroupTimers, 4, 1, "assets/icons/timer_1.svg", Chord(Key.D1, ModifierKeys.None), null),
            Def("ToolId.TimerTwoSeconds", "Timer 2s", null, GroupTimers, 4, 2, "assets/icons/timer_2.svg", Chord(Key.D2, ModifierKeys.None), null),
            Def("ToolId.TimerThreeSeconds", "Timer 3s", null, GroupTimers, 4, 3, "assets/icons/timer_3.svg", Chord(Key.D3, ModifierKeys.None), null),
            Def("ToolId.TimerFourSeconds", "Timer 4s", null, GroupTimers, 4, 4, "assets/icons/timer_4.svg", Chord(Key.D4, ModifierKeys.None), null),
            Def("ToolId.TimerFiveSeconds", "Timer 5s", null, GroupTimers, 4, 5, "assets/icons/timer_5.svg", Chord(Key.D5, ModifierKeys.None), null),

            Def("Overlay.ShowMainWindow", "Show Main Window", "Open settings window", GroupOverlay, 5, 0, "assets/icons/settings.svg", null, null),
            Def("ToolId.SettingsIcon", "Toggle Settings Icon", null, GroupOverlay, 5, 1, "assets/icons/settings_icon.svg", null, null),
            Def("ToolId.RecordingPause", "Recording Pause", null, GroupOverlay, 5, 2, "assets/icons/pause-recording.svg", null, null),
            Def("ToolId.RecordingStop", "Recording Stop", null, GroupOverlay, 5, 3, "assets/icons/stop-recording.svg", null, null),
            Def("ToolId.BackgroundRemove", "Clear Background", null, GroupOverlay, 5, 4, "assets/icons/background_remove.svg", null, null),
            Def("ToolId.PostItToggleVisibility", "Toggle Post-It Visibility", null, GroupOverlay, 5, 5, "assets/icons/post_it_visibility.svg", null, null),
            Def("ToolId.PostItRemoveAll", "Clear Post-Its", null, GroupOverlay, 5, 6, "assets/icons/post_it_remove_all.svg", null, null),
            Def("Tool.ToggleCanvasVisibility", "Canvas Visibility", "Show or hide all canvas elements", GroupOverlay, 5, 7, "assets/icons/show.svg", null, null),
            Def("Tool.ClearAll", "Clear All", "Clear all drawings and overlay items", GroupOverlay, 5, 8, "assets/icons/clear_all.svg", null, null)
        }.ToDictionary(item => item.ActionId, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Localization keys are built from the id, so "ToolId.Pen" looks up "shortcut.name.ToolId_Pen"
    /// and falls back to "Pen". A blank description on a "ToolId." action uses the generic template
    /// filled with the localized name; other blank descriptions are left as they are.
    /// </summary>
    private static ShortcutActionDefinition LocalizeDefinition(ShortcutActionDefinition definition)
    {
        var normalized = NormalizeForKey(definition.ActionId);
        var name = GetOrFallback($"shortcut.name.{normalized}", definition.Name);
        var description = !string.IsNullOrWhiteSpace(definition.Description)
            ? GetOrFallback($"shortcut.desc.{normalized}", definition.Description!)
            : definition.ActionId.StartsWith("ToolId.", StringComparison.OrdinalIgnoreCase)
                ? GetOrFallback($"shortcut.desc.{normalized}", AppLocalization.Current.Format("shortcut.desc.tool.generic", name))
                : definition.Description;
        // The record copy leaves the stored definition in English, so each later read localizes
        // again from the original text; the id, order numbers, icon and default chords are copied
        // unchanged.
        return definition with
        {
            Name = name,
            Description = description,
            Group = LocalizeGroup(definition.Group)
        };
    }

    /// <summary>
    /// A group string outside the six constants is returned unchanged.
    /// </summary>
    private static string LocalizeGroup(string group)
    {
        return group switch
        {
            GroupGlobal => GetOrFallback("shortcut.group.global", group),
            GroupDrawing => GetOrFallback("shortcut.group.drawing", group),
            GroupShapes => GetOrFallback("shortcut.group.shapes", group),
            GroupCapture => GetOrFallback("shortcut.group.capture", group),
            GroupTimers => GetOrFallback("shortcut.group.timers", group),
            GroupOverlay => GetOrFallback("shortcut.group.overlay", group),
            _ => group
        };
    }

    /// <summary>
    /// For example "Overlay.ShowMainWindow" becomes "Overlay_ShowMainWindow"; case is kept, so keys
    /// in the localization tables must match it exactly.
    /// </summary>
    private static string NormalizeForKey(string value)
    {
        return value.Replace('.', '_').Replace('/', '_').Replace('-', '_');
    }

    /// <summary>
    /// When the key is missing, the built-in English text is shown.
    /// </summary>
    private static string GetOrFallback(string key, string fallback)
    {
        return AppLocalization.Current.TryGet(key, out var localized) ? localized : fallback;
    }

    private static ShortcutActionDefinition Def(
        string id,
        string name,
        string? description,
        string group,
        int groupOrder,
        int rowOrder,
        string? iconPath,
        ShortcutChord? local,
        ShortcutChord? global)
    {
        return new ShortcutActionDefinition(id, name, description, group, groupOrder, rowOrder, iconPath, local, global);
    }

    private static ShortcutChord Chord(Key key, ModifierKeys modifiers)
    {
        return new ShortcutChord(key, modifiers);
    }

    /// <summary>
    /// Relies on the Key enum values for D0 to D9 and for NumPad0 to NumPad9 being consecutive:
    /// Key.D5 gives "5" and Key.NumPad7 gives "Num7". Any other key uses its enum name, such as
    /// "OemMinus".
    /// </summary>
    private static string ToKeyLabel(Key key)
    {
        if (key == Key.PrintScreen)
        {
            return "PrintScreen";
        }

        if (key is >= Key.D0 and <= Key.D9)
        {
            return ((int)key - (int)Key.D0).ToString();
        }

        if (key is >= Key.NumPad0 and <= Key.NumPad9)
        {
            return $"Num{(int)key - (int)Key.NumPad0}";
        }

        return key.ToString();
    }

    /// <summary>
    /// Maps by offset, so NumPad4 becomes D4; other keys pass through. It is used only when
    /// matching, and stored chords keep their original key.
    /// </summary>
    private static Key NormalizeDigitKey(Key key)
    {
        if (key is >= Key.NumPad0 and <= Key.NumPad9)
        {
            return Key.D0 + ((int)key - (int)Key.NumPad0);
        }

        return key;
    }
}
