/*
 * Tests AppModeStore's per-tool opacity and brightness and its preference snapshot round trip,
 * including version-1 migration and clamping. Also tests ToolLayoutService's merge with defaults,
 * SlotsRepository persistence, ToolSelectionState with hierarchy icons, and two routing policies.
 * xUnit builds a new instance per test, so each test gets its own temporary folder.
 */
using System.Drawing;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Overlay;
using QuickPen.App.RadialMenu;

namespace QuickPen.App.Tests;

public sealed class AppStateTests : IDisposable
{
    /// <summary>
    /// A GUID-named folder keeps files from different tests apart.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"quickpen-state-{Guid.NewGuid():N}");

    public AppStateTests() => Directory.CreateDirectory(_folder);

    /// <summary>
    /// The recursive delete also removes any files the test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void OpacityIsRememberedPerStyleOwnerAndQueuedFromStylelessTools()
    {
        var store = new AppModeStore();
        store.SetTool(DrawingTool.Pen);
        store.SetOpacity(0.4);
        store.SetTool(DrawingTool.Highlighter);
        // Highlighter keeps its own opacity, starting at 1 and unaffected by Pen's 0.4.
        Assert.Equal(1, store.State.CurrentOpacity);
        store.SetOpacity(0.7);

        store.SetTool(DrawingTool.ArrowPen);
        // ArrowPen reads Pen's 0.4, so the assertion expects the two to share a style owner.
        Assert.Equal(0.4, store.State.CurrentOpacity);

        // Eraser has no style of its own, and the brightness set while it is active is expected on
        // the next tool.
        store.SetTool(DrawingTool.Eraser);
        store.SetBrightness(0.5);
        store.SetTool(DrawingTool.Highlighter);
        // The test expects 0.4 here, not the 0.7 set earlier under Highlighter.
        Assert.Equal(0.4, store.State.CurrentOpacity);
        Assert.Equal(0.5, store.State.CurrentBrightness);
    }

    [Fact]
    public void PreferencesRoundTripAndVersionOneDashFlagsLoadAsDashed()
    {
        var store = new AppModeStore();
        store.SetTool(DrawingTool.Pen);
        store.SetColor(Color.FromArgb(10, 20, 30));
        store.SetOpacity(0.25);
        // A size of 500 is clamped to MaxToolSize while TrySetToolSize still returns true.
        // ShapeLine's size reappears as ShapeBrushSize.
        Assert.True(store.TrySetToolSize(DrawingTool.ShapeLine, 500, out var clamped));
        Assert.Equal(AppModeStore.MaxToolSize, clamped);
        // The id's surrounding spaces are expected to be gone after the round trip.
        store.SetLayoutItemHidden(" tool.zoom ", true);
        store.SetSubToolSelection(DrawingTool.Pen, "arrow_pen");

        var restored = new AppModeStore();
        // The snapshot is exported and imported into a fresh store.
        restored.ImportPreferencesSnapshot(store.ExportPreferencesSnapshot());
        Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), restored.State.CurrentColor.ToArgb());
        Assert.Equal(0.25, restored.State.CurrentOpacity);
        Assert.Equal(AppModeStore.MaxToolSize, restored.State.ShapeBrushSize);
        Assert.Contains("tool.zoom", restored.GetHiddenLayoutItems());
        Assert.Equal("arrow_pen", restored.State.SubToolSelections[DrawingTool.Pen]);

        // For version 1, the dashed flag becomes StrokeStyle.Dashed, -5 is clamped to MinToolSize
        // and 400 to MaxFocusBlurPercent.
        var legacy = new AppPreferencesSnapshot { Version = 1, ShapeDashedEnabled = true, BrushSize = -5, FocusBlurPercent = 400 };
        // An opacity of 2 is expected to load as 1.
        legacy.StyleByTool["Pen"] = new ToolStylePreferenceSnapshot { R = 1, G = 2, B = 3, Opacity = 2 };
        restored.ImportPreferencesSnapshot(legacy);
        Assert.Equal(StrokeStyle.Dashed, restored.State.StrokeStyle);
        Assert.Equal(AppModeStore.MinToolSize, restored.State.BrushSize);
        Assert.Equal(AppModeStore.MaxFocusBlurPercent, restored.State.FocusBlurPercent);
        Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), restored.State.CurrentColor.ToArgb());
        Assert.Equal(1, restored.State.CurrentOpacity);
    }

    [Fact]
    public void ToolLayoutFallsBackToDefaultsAndKeepsSavedOrderAndVisibility()
    {
        var assets = new RadialAssetCatalog();
        var hierarchy = ToolHierarchyDefinition.CreateDefault(assets);
        var submenus = RadialMenuSubmenuModel.Build(assets);
        var sectors = new[] { RadialMenuSector.Pen, RadialMenuSector.Shapes, RadialMenuSector.Zoom };
        var path = Path.Combine(_folder, "tool-layout.json");
        var service = new ToolLayoutService(path);

        // Without a file, the defaults come back in the given sector order.
        var defaults = service.LoadOrDefault(sectors, submenus, hierarchy);
        Assert.Equal(new[] { "tool.pen", "tool.shapes", "tool.zoom" }, defaults.Tools.Select(tool => tool.Id));
        Assert.Equal(submenus[RadialMenuSector.Pen].Select(option => option.Id), defaults.Tools[0].Subtools.Select(subtool => subtool.Id));

        // Malformed JSON is logged and the defaults are returned.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(3, service.LoadOrDefault(sectors, submenus, hierarchy).Tools.Count);

        // Order -1 sorts Zoom first, and the unknown tool checks that unmatched ids are dropped.
        defaults.Tools[2].Order = -1;
        defaults.Tools[0].Subtools[1].IsVisible = false;
        defaults.Tools.Add(new ToolLayoutItem { Id = "tool.unknown", Order = 9 });
        service.Save(defaults);

        var loaded = service.LoadOrDefault(sectors, submenus, hierarchy);
        // Zoom (-1) comes before Pen (0) and Shapes (1), then the tools are renumbered 0, 1 and 2.
        Assert.Equal(new[] { "tool.zoom", "tool.pen", "tool.shapes" }, loaded.Tools.Select(tool => tool.Id));
        Assert.Equal(new[] { 0, 1, 2 }, loaded.Tools.Select(tool => tool.Order));
        // Pen is now at index 1, and its hidden subtool stays hidden.
        Assert.False(loaded.Tools[1].Subtools[1].IsVisible);
    }

    [Fact]
    public void SlotsArePersistedAndAnUnreadableFileLoadsEmptySlots()
    {
        var path = Path.Combine(_folder, "slots.json");
        var repository = new SlotsRepository(path);
        var state = repository.Load();
        // Without a file, the assertion expects nine slots.
        Assert.Equal(9, state.Slots.Count);

        state.SelectedSlot = 4;
        state.Slots["4"].StrokeIsfBytes = new byte[] { 1, 2, 3 };
        repository.Save(state);

        var loaded = new SlotsRepository(path).Load();
        Assert.Equal(4, loaded.SelectedSlot);
        Assert.Equal(new byte[] { 1, 2, 3 }, loaded.Slots["4"].StrokeIsfBytes);

        File.WriteAllText(path, "[1,2");
        // An unreadable file is expected to fall back to SelectedSlot 1.
        Assert.Equal(1, new SlotsRepository(path).Load().SelectedSlot);
    }

    [Fact]
    public void ParentSectorShowsItsActiveChildAndOnlyActivatingChangesTheTool()
    {
        var assets = new RadialAssetCatalog();
        var hierarchy = ToolHierarchyDefinition.CreateDefault(assets);
        var selection = new ToolSelectionState();

        // Pointer stays active, yet the Shapes icon already shows ShapeArrow's.
        selection.SetActiveChildWithoutActivating(ToolId.Shapes, ToolId.ShapeArrow);
        Assert.Equal(ToolId.Pointer, selection.ActiveTool);
        Assert.Equal(hierarchy.Get(ToolId.ShapeArrow).IconPath, hierarchy.ResolveMainIconPath(RadialMenuSector.Shapes, selection, true));

        selection.SetActiveChild(ToolId.Shapes, ToolId.ShapeLine);
        Assert.Equal(ToolId.ShapeLine, selection.ActiveTool);
        Assert.True(selection.TryGetActiveChild(ToolId.Shapes, out var child));
        Assert.Equal(ToolId.ShapeLine, child);
        Assert.False(selection.TryGetActiveChild(ToolId.Pen, out _));
        // Pen has no remembered child, so its sector shows Pen's own icon.
        Assert.Equal(hierarchy.Get(ToolId.Pen).IconPath, hierarchy.ResolveMainIconPath(RadialMenuSector.Pen, selection, true));
    }

    [Theory]
    [InlineData(DrawingTool.FocusBlur, true)]
    [InlineData(DrawingTool.FocusSnapshot, true)]
    [InlineData(DrawingTool.Pen, false)]
    public void UndoGoesToFocusHistoryWhileAFocusToolIsActive(DrawingTool tool, bool expected)
    {
        Assert.Equal(expected, UndoRedoRoutingPolicy.ShouldPrioritizeFocusHistory(tool));
    }

    /// <summary>
    /// Pen and ArrowPen use native ink only while the radial is hidden, and Highlighter does not in
    /// either case.
    /// </summary>
    [Theory]
    [InlineData(DrawingTool.Pen, false, true)]
    [InlineData(DrawingTool.ArrowPen, false, true)]
    [InlineData(DrawingTool.Pen, true, false)]
    [InlineData(DrawingTool.Highlighter, false, false)]
    public void NativeInkIsUsedForPensWhileTheRadialIsHidden(DrawingTool tool, bool radialVisible, bool expected)
    {
        Assert.Equal(expected, FreehandInputModePolicy.ShouldUseNativeInk(tool, radialVisible));
    }
}
