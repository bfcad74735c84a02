/*
 * Tests shortcut chord parsing and display, and ShortcutManager's defaults, validation messages,
 * export/import and reset. It also checks the policy deciding when local shortcuts are captured
 * globally. The constructor installs a LocalizationService from translations.json as
 * AppLocalization.Current, so refusal messages and action names appear in their default English
 * text.
 */
using System.Windows.Input;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Localization;

namespace QuickPen.App.Tests;

public class ShortcutTests
{
    public ShortcutTests()
    {
        AppLocalization.Current = new LocalizationService(Path.Combine(AppContext.BaseDirectory, "Localization", "translations.json"));
    }

    [Theory]
    [InlineData("Win+Shift+S", "Win+Shift+S")]
    [InlineData("shift + ctrl + esc", "Ctrl+Shift+Esc")]
    [InlineData("Alt+Num4", "Alt+Num4")]
    [InlineData("Ctrl+7", "Ctrl+7")]
    [InlineData("PrintScreen", "PrintScreen")]
    public void ChordParsesAndDisplaysTheSameWay(string text, string display)
    {
        // Parsing ignores case and spaces around "+" and puts modifiers in a fixed order. The
        // display string parses back to an equal chord.
        Assert.True(ShortcutChord.TryParse(text, out var chord));
        Assert.Equal(display, chord!.ToDisplayString());
        Assert.True(ShortcutChord.TryParse(display, out var again));
        Assert.Equal(chord, again);
    }

    [Theory]
    [InlineData("Ctrl+")]
    [InlineData("Hyper+A")]
    [InlineData("Ctrl+Shift")]
    [InlineData("Ctrl+42")]
    public void MalformedChordsAreRefused(string text)
    {
        // Refused cases: a trailing "+", an unknown modifier, modifiers with no key, and a
        // two-digit key.
        Assert.False(ShortcutChord.TryParse(text, out var chord));
        Assert.Null(chord);
    }

    [Fact]
    public void BlankTextIsNoChord()
    {
        // Blank text parses successfully but yields no chord, the form used to clear a binding.
        Assert.True(ShortcutChord.TryParse("  ", out var chord));
        Assert.Null(chord);
    }

    [Fact]
    public void DefaultsMatchAndAChangedBindingSurvivesExportImport()
    {
        var manager = new ShortcutManager();
        Assert.Equal("App.Undo", manager.TryMatchActionId(Key.Z, ModifierKeys.Control));
        Assert.Equal("App.OpenPinnedRadialMenu", manager.TryMatchActionId(Key.P, ModifierKeys.Control | ModifierKeys.Shift, isGlobal: true));
        // Matching needs the exact modifier set, so Ctrl+Shift+Z does not trigger Ctrl+Z's action.
        Assert.Null(manager.TryMatchActionId(Key.Z, ModifierKeys.Control | ModifierKeys.Shift));
        Assert.Equal("ToolId.TimerFiveSeconds", manager.TryMatchActionId(Key.NumPad5, ModifierKeys.None));

        Assert.True(manager.TrySetLocal("ToolId.Pen", new ShortcutChord(Key.Q, ModifierKeys.Alt), out _));
        // Passing null unbinds the local shortcut.
        Assert.True(manager.TrySetLocal("ToolId.Move", null, out _));
        var saved = manager.Export();

        var restored = new ShortcutManager();
        // A fresh manager that imports the exported snapshot gets the changed and the cleared
        // bindings back.
        restored.Import(saved);
        Assert.Equal("ToolId.Pen", restored.TryMatchActionId(Key.Q, ModifierKeys.Alt));
        Assert.Null(restored.GetBinding("ToolId.Move").Local);

        // Reset restores the default local B for Pen.
        restored.ResetToDefaults();
        Assert.Equal(new ShortcutChord(Key.B, ModifierKeys.None), restored.GetBinding("ToolId.Pen").Local);
    }

    [Fact]
    public void ConflictsReservedAndModifierlessGlobalsAreRefused()
    {
        var manager = new ShortcutManager();

        // E is already Eraser's local key; the message names the other action by its display name.
        Assert.False(manager.TrySetLocal("ToolId.Pen", new ShortcutChord(Key.E, ModifierKeys.None), out var conflict));
        Assert.Equal("Conflict with: Eraser", conflict);
        Assert.False(manager.TrySetGlobal("ToolId.Pen", new ShortcutChord(Key.S, ModifierKeys.Windows | ModifierKeys.Shift), out var reserved));
        Assert.Equal("Reserved global shortcut.", reserved);
        Assert.False(manager.TrySetGlobal("ToolId.Pen", new ShortcutChord(Key.Q, ModifierKeys.None), out var modifier));
        Assert.Equal("Global shortcuts must contain Ctrl, Alt, Shift, or Win.", modifier);
        Assert.False(manager.TrySetLocal("No.Such.Action", null, out var unknown));
        Assert.Equal("Unknown action.", unknown);

        // A global binding is checked apart from local ones: Ctrl+E is accepted although E is
        // Eraser's local key, and Pen's local B is unchanged.
        Assert.True(manager.TrySetGlobal("ToolId.Pen", new ShortcutChord(Key.E, ModifierKeys.Control), out _));
        Assert.Equal(new ShortcutChord(Key.B, ModifierKeys.None), manager.GetBinding("ToolId.Pen").Local);
    }

    [Fact]
    public void ImportKeepsDefaultsForUnparsableAndRenamesTheOldDashedId()
    {
        var manager = new ShortcutManager();
        manager.Import(new Dictionary<string, ShortcutBindingSnapshot>
        {
            ["ToolId.Pen"] = new() { Local = "Hyper+Q", Global = "Ctrl+Alt+Q" },
            ["Tool.ToggleDashedForActiveFamily"] = new() { Local = "Ctrl+9" },
            ["No.Such.Action"] = new() { Local = "Ctrl+8" },
        });

        // The unparsable local chord keeps its default while the valid global chord from the same
        // entry is applied.
        Assert.Equal(new ShortcutChord(Key.B, ModifierKeys.None), manager.GetBinding("ToolId.Pen").Local);
        Assert.Equal(new ShortcutChord(Key.Q, ModifierKeys.Control | ModifierKeys.Alt), manager.GetBinding("ToolId.Pen").Global);
        // The old dashed-toggle id is imported under its new action id. Entries for unknown
        // actions are ignored, so Ctrl+8 matches nothing.
        Assert.Equal("Tool.ToggleDashedMode", manager.TryMatchActionId(Key.D9, ModifierKeys.Control));
        Assert.Null(manager.TryMatchActionId(Key.D8, ModifierKeys.Control));
    }

    [Theory]
    [InlineData(DrawingTool.Pen, false, false, false, false, true)]
    [InlineData(DrawingTool.Idle, false, true, false, false, true)]
    [InlineData(DrawingTool.Idle, false, true, false, true, false)]
    [InlineData(DrawingTool.Pointer, true, false, false, true, true)]
    [InlineData(DrawingTool.Pen, true, true, true, false, false)]
    public void LocalShortcutsAreCapturedGloballyOnlyWhileTheOverlayWantsKeys(DrawingTool tool, bool radial, bool screenshot, bool textEditing, bool recording, bool expected)
    {
        // Arguments are tool, radial open, screenshot active, text editing and recording. In these
        // cases, capture happens with Pen alone, Idle in a screenshot, and Pointer with radial and
        // recording. It is refused for Idle in a screenshot while recording, and while editing
        // text.
        Assert.Equal(expected, ShortcutCapturePolicy.ShouldCaptureLocalShortcutsGlobally(tool, radial, screenshot, textEditing, recording));
    }
}
