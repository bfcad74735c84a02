/*
 * Converts between the live overlay state and a serialisable SlotDocument.
 * CaptureCurrentSlotDocument takes a move-tool snapshot, encodes its strokes as ISF bytes and
 * replaces each timed stroke's object reference with that stroke's position in the list.
 * BuildSnapshotFromDocument reverses this: it decodes the ISF, reads shape metadata back from the
 * decoded strokes and turns positions back into references to those same stroke objects.
 * ApplySlotDocument restores the rebuilt snapshot and the background, then optionally clears undo
 * histories and selection. The position mapping works because strokes are written in snapshot
 * order and read back as a list in the same order.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using QuickPen.App.Domain;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow
{
    /// <summary>
    /// Copies each tool's items field by field into slot snapshot types and turns System.Drawing
    /// colours into ARGB ints with ToArgb, so the document holds no live objects apart from the
    /// cloned background.
    /// </summary>
    private SlotDocument CaptureCurrentSlotDocument()
    {
        var snapshot = CaptureMoveToolSnapshot();
        // Position in snapshot.Strokes equals position in the ISF stream, because
        // SerializeStrokesToIsf adds strokes in list order; if a reference repeated, the indexer
        // assignment would keep its last index.
        var strokeIndexByReference = new Dictionary<Stroke, int>();
        for (var index = 0; index < snapshot.Strokes.Count; index++)
        {
            strokeIndexByReference[snapshot.Strokes[index].Stroke] = index;
        }

        // SelectedTextId is the id of the first selected text item, or null when none is selected.
        // The ContainsKey filter skips any timed stroke not in the captured list instead of
        // throwing on the lookup.
        return new SlotDocument
        {
            StrokeIsfBytes = SerializeStrokesToIsf(snapshot.Strokes),
            TimedStrokes = snapshot.TimedStrokes
                .Select(element => new SlotTimedStrokeElementSnapshot
                {
                    Strokes = element.Strokes
                        .Where(stroke => strokeIndexByReference.ContainsKey(stroke.Stroke))
                        .Select(stroke => new SlotTimedStrokeSnapshot
                        {
                            StrokeIndex = strokeIndexByReference[stroke.Stroke],
                            BaseAlpha = stroke.BaseAlpha
                        })
                        .ToList(),
                    CommittedAtUtc = element.CommittedAtUtc,
                    Lifetime = element.Lifetime,
                    FadeDuration = element.FadeDuration,
                    IsExpiring = element.IsExpiring,
                    DirectionalWipe = element.DirectionalWipe
                })
                .ToList(),
            TimedTexts = snapshot.TimedTexts
                .Select(item => new SlotTimedTextSnapshot
                {
                    ElementId = item.ElementId,
                    ExpiresAtUtc = item.ExpiresAtUtc
                })
                .ToList(),
            TextItems = snapshot.TextState.Items
                .Select(item => new SlotTextSnapshot
                {
                    Id = item.Id,
                    AnchorX = item.AnchorX,
                    AnchorY = item.AnchorY,
                    RotationAngleDegrees = item.RotationAngleDegrees,
                    Text = item.Text,
                    Alignment = item.Alignment,
                    FontSize = item.FontSize,
                    ColorArgb = item.Color.ToArgb(),
                    Style = item.Style,
                    FontId = item.FontId,
                    Bold = item.Bold,
                    Italic = item.Italic,
                    Underline = item.Underline,
                    InputMouseIcon = item.InputMouseIcon,
                    BackgroundOffsetX = item.BackgroundOffsetX,
                    BackgroundOffsetY = item.BackgroundOffsetY,
                    BackgroundWidth = item.BackgroundWidth,
                    BackgroundHeight = item.BackgroundHeight,
                    HasCustomBackgroundBounds = item.HasCustomBackgroundBounds,
                    IsSelected = item.IsSelected
                })
                .ToList(),
            SelectedTextId = snapshot.TextState.Items.FirstOrDefault(item => item.IsSelected)?.Id,
            PostItItems = snapshot.PostItState.Items
                .Select(item => new SlotPostItSnapshot
                {
                    Id = item.Id,
                    X = item.X,
                    Y = item.Y,
                    Width = item.Width,
                    Height = item.Height,
                    RotationAngleDegrees = item.RotationAngleDegrees,
                    ColorArgb = item.Color.ToArgb(),
                    Alpha = item.Alpha,
                    Brightness = item.Brightness,
                    Title = item.Title,
                    Body = item.Body,
                    TitleFontSize = item.TitleFontSize,
                    BodyFontSize = item.BodyFontSize,
                    TextColorMode = item.TextColorMode,
                    IsVisible = item.IsVisible,
                    IsSelected = item.IsSelected
                })
                .ToList(),
            SelectedPostItId = snapshot.PostItState.SelectedId,
            CounterItems = snapshot.CounterState.Items
                .Select(item => new SlotCounterSnapshot
                {
                    Id = item.Id,
                    Number = item.Number,
                    UserText = item.UserText,
                    ColorArgb = item.Color.ToArgb(),
                    BodyX = item.BodyX,
                    BodyY = item.BodyY,
                    BodyRadius = item.BodyRadius,
                    LabelOffsetX = item.LabelOffsetX,
                    LabelOffsetY = item.LabelOffsetY,
                    HasCustomLabelOffset = item.HasCustomLabelOffset,
                    FontId = item.FontId,
                    Bold = item.Bold,
                    Italic = item.Italic,
                    Underline = item.Underline,
                    Arrows = item.Arrows
                        .Select(arrow => new SlotCounterArrowSnapshot
                        {
                            Id = arrow.Id,
                            TipX = arrow.TipX,
                            TipY = arrow.TipY,
                            ControlX = arrow.ControlX,
                            ControlY = arrow.ControlY
                        })
                        .ToList(),
                    IsSelected = item.IsSelected
                })
                .ToList(),
            SelectedCounterId = snapshot.CounterState.SelectedMarkerId,
            CounterPreviewNumber = snapshot.CounterState.PreviewNumber,
            CounterPreviewNumberOverridden = snapshot.CounterState.PreviewNumberOverridden,
            CounterNextBodyRadius = snapshot.CounterState.NextMarkerRadius,
            FocusRegions = snapshot.FocusState.Regions
                .Select(ConvertFocusRegionToSlotSnapshot)
                .ToList(),
            SelectedFocusRegionId = snapshot.FocusState.SelectedRegionId,
            FocusNextZOrder = snapshot.FocusState.NextZOrder,
            Background = CloneBackground(_activeBackground)
        };
    }

    /// <summary>
    /// Builds the complete snapshot from the document before touching live state, then restores
    /// strokes and tools, then the normalised background. clearSelection only takes effect when
    /// clearHistory is true, because the early return skips the selection reset.
    /// </summary>
    private void ApplySlotDocument(SlotDocument document, bool clearSelection, bool clearHistory)
    {
        var snapshot = BuildSnapshotFromDocument(document);
        RestoreMoveToolSnapshot(snapshot);
        ApplyBackground(NormalizeBackground(document.Background));

        if (!clearHistory)
        {
            return;
        }

        // Empties the main history, the text, counter, focus, move-tool and background histories
        // and the global undo/redo stack, so none of them still holds entries from before the
        // load.
        _history.ClearHistory();
        _textTool.ClearHistory();
        _counterTool.ClearHistory();
        _focusTool.ClearHistory();
        ClearMoveToolHistory();
        ClearBackgroundHistory();
        ClearGlobalUndoRedoHistory();

        if (clearSelection)
        {
            ClearDrawableInteractionSelection();
            ClearMoveToolSelectionState();
        }
    }

    /// <summary>
    /// Rebuilds a MoveToolSnapshot from a document. Stroke states are built first so that timed
    /// strokes can resolve their stored indices to the very Stroke objects placed in the snapshot.
    /// </summary>
    private MoveToolSnapshot BuildSnapshotFromDocument(SlotDocument document)
    {
        var strokes = DeserializeStrokesFromIsf(document.StrokeIsfBytes);
        var strokeStates = strokes
            .Select(stroke => new MoveToolStrokeState(
                stroke,
                stroke.StylusPoints.Clone(),
                stroke.DrawingAttributes.Clone(),
                DrawableStrokeMetadata.TryGetShapeTextColorArgb(stroke, out var color) ? color : null,
                DrawableStrokeMetadata.HasBasePath(stroke)
                    ? DrawableStrokeMetadata.ResolveBasePath(stroke).Select(p => new System.Windows.Point(p.X, p.Y)).ToList()
                    : null,
                DrawableStrokeMetadata.TryGetCornerRadii(stroke, out var topLeft, out var topRight, out var bottomRight, out var bottomLeft)
                    ? new DrawableCornerRadii(topLeft, topRight, bottomRight, bottomLeft)
                    : null))
            .ToList();

        // Indices outside the decoded list are dropped rather than throwing. For example, with 3
        // decoded strokes, index 1 resolves to strokeStates[1].Stroke, while index 5 or -1 is
        // skipped.
        var timedStrokes = document.TimedStrokes
            .Select(element => new MoveToolTimedStrokeElementState(
                element.Strokes
                    .Where(item => item.StrokeIndex >= 0 && item.StrokeIndex < strokeStates.Count)
                    .Select(item => new MoveToolTimedStrokeState(strokeStates[item.StrokeIndex].Stroke, item.BaseAlpha))
                    .ToList(),
                element.CommittedAtUtc,
                element.Lifetime,
                element.FadeDuration,
                element.IsExpiring,
                element.DirectionalWipe))
            .ToList();

        // Colours come back from ARGB ints. The constructor arguments are positional and follow a
        // different order from the SlotTextSnapshot fields (FontId, Bold, Italic and Underline
        // come last), so fields must be matched by name when editing.
        var textState = new TextToolController.TextBulkState(
            document.TextItems.Select(item => new TextToolController.TextBulkStateItem(
                    item.Id,
                    item.AnchorX,
                    item.AnchorY,
                    item.RotationAngleDegrees,
                    item.Text,
                    item.Alignment,
                    item.FontSize,
                    Color.FromArgb(item.ColorArgb),
                    item.Style,
                    item.InputMouseIcon,
                    item.BackgroundOffsetX,
                    item.BackgroundOffsetY,
                    item.BackgroundWidth,
                    item.BackgroundHeight,
                    item.HasCustomBackgroundBounds,
                    item.IsSelected,
                    item.FontId,
                    item.Bold,
                    item.Italic,
                    item.Underline))
                .ToList());

        var postItState = new PostItToolController.PostItBulkState(
            document.PostItItems.Select(item => new PostItToolController.PostItBulkStateItem(
                    item.Id,
                    item.X,
                    item.Y,
                    item.Width,
                    item.Height,
                    item.RotationAngleDegrees,
                    Color.FromArgb(item.ColorArgb),
                    item.Alpha,
                    item.Brightness,
                    item.Title,
                    item.Body,
                    item.TitleFontSize,
                    item.BodyFontSize,
                    item.TextColorMode,
                    item.IsVisible,
                    item.IsSelected))
                .ToList(),
            document.SelectedPostItId);

        // The preview number is clamped to at least 1, so a stored 0 or -3 becomes 1. The next
        // body radius is passed through unchanged.
        var counterState = new CounterToolController.CounterBulkState(
            document.CounterItems.Select(item => new CounterToolController.CounterBulkStateItem(
                    item.Id,
                    item.Number,
                    item.UserText,
                    Color.FromArgb(item.ColorArgb),
                    item.BodyX,
                    item.BodyY,
                    item.BodyRadius,
                    item.LabelOffsetX,
                    item.LabelOffsetY,
                    item.HasCustomLabelOffset,
                    item.Arrows.Select(arrow => new CounterToolController.CounterArrowStateItem(
                            arrow.Id,
                            arrow.TipX,
                            arrow.TipY,
                            arrow.ControlX,
                            arrow.ControlY))
                        .ToList(),
                    item.IsSelected,
                    item.FontId,
                    item.Bold,
                    item.Italic,
                    item.Underline))
                .ToList(),
            document.SelectedCounterId,
            Math.Max(1, document.CounterPreviewNumber),
            document.CounterPreviewNumberOverridden,
            document.CounterNextBodyRadius);

        // Regions are rebuilt through ConvertSlotSnapshotToFocusRegion, and the next z-order is
        // clamped to at least 1 in the same way as the counter preview number.
        var focusState = new FocusToolController.FocusBulkState(
            document.FocusRegions.Select(ConvertSlotSnapshotToFocusRegion).ToList(),
            document.SelectedFocusRegionId,
            Math.Max(1, document.FocusNextZOrder));

        var timedTexts = document.TimedTexts
            .Select(item => new MoveToolTimedTextState(item.ElementId, item.ExpiresAtUtc))
            .ToList();

        // Focus state is passed before counter state, matching the constructor order used in
        // CaptureMoveToolSnapshot.
        return new MoveToolSnapshot(strokeStates, textState, postItState, focusState, counterState, timedStrokes, timedTexts);
    }

    /// <summary>
    /// Returns an empty array when there are no strokes; DeserializeStrokesFromIsf treats an empty
    /// array as no strokes, so an empty slot round-trips without writing an ISF stream.
    /// </summary>
    private static byte[] SerializeStrokesToIsf(IReadOnlyList<MoveToolStrokeState> strokes)
    {
        if (strokes.Count == 0)
        {
            return Array.Empty<byte>();
        }

        var collection = new StrokeCollection();
        foreach (var item in strokes)
        {
            // Clones the stroke, then replaces its points and attributes with the snapshot copies.
            // The saved stroke therefore reflects the captured geometry, and the live canvas
            // stroke is never changed or moved into this collection.
            var stroke = item.Stroke.Clone();
            stroke.StylusPoints = item.Points.Clone();
            stroke.DrawingAttributes = item.Attributes.Clone();
            collection.Add(stroke);
        }

        using var memory = new MemoryStream();
        collection.Save(memory);
        return memory.ToArray();
    }

    private static IReadOnlyList<Stroke> DeserializeStrokesFromIsf(byte[]? bytes)
    {
        // Null and empty input both give an empty list, the mirror of the empty-array case in
        // SerializeStrokesToIsf.
        if (bytes is null || bytes.Length == 0)
        {
            return Array.Empty<Stroke>();
        }

        using var memory = new MemoryStream(bytes);
        // The StrokeCollection stream constructor reads ISF data. The result is copied into a list
        // so that stored indices address strokes in saved order.
        return new StrokeCollection(memory).Cast<Stroke>().ToList();
    }

    /// <summary>
    /// Copies a focus region into its slot form. Polygon points are rebuilt as new FocusPoint
    /// values and the PNG bytes are copied with ToArray, so the document shares no array with the
    /// live region. A null mask colour stays null.
    /// </summary>
    private static SlotFocusRegionSnapshot ConvertFocusRegionToSlotSnapshot(FocusRegion source)
    {
        return new SlotFocusRegionSnapshot
        {
            Id = source.Id,
            Mode = source.Mode,
            PolygonPoints = source.PolygonPoints
                .Select(point => new FocusPoint(point.X, point.Y))
                .ToList(),
            MonitorId = source.MonitorId,
            MonitorBounds = source.MonitorBounds,
            BlurPercent = source.BlurPercent,
            MaskColorArgb = source.MaskColor?.ToArgb(),
            SnapshotPngBytes = source.SnapshotPngBytes?.ToArray(),
            SnapshotX = source.SnapshotX,
            SnapshotY = source.SnapshotY,
            SnapshotWidth = source.SnapshotWidth,
            SnapshotHeight = source.SnapshotHeight,
            SnapshotAlpha = source.SnapshotAlpha,
            SnapshotOriginalWidth = source.SnapshotOriginalWidth,
            SnapshotOriginalHeight = source.SnapshotOriginalHeight,
            SnapshotTransformEnabled = source.SnapshotTransformEnabled,
            CreationTimeUtc = source.CreationTimeUtc,
            ZOrder = source.ZOrder
        };
    }

    /// <summary>
    /// Inverse of ConvertFocusRegionToSlotSnapshot: a null MaskColorArgb gives a null MaskColor,
    /// and the points and PNG bytes are again copied rather than shared with the document.
    /// </summary>
    private static FocusRegion ConvertSlotSnapshotToFocusRegion(SlotFocusRegionSnapshot source)
    {
        return new FocusRegion
        {
            Id = source.Id,
            Mode = source.Mode,
            PolygonPoints = source.PolygonPoints
                .Select(point => new FocusPoint(point.X, point.Y))
                .ToList(),
            MonitorId = source.MonitorId,
            MonitorBounds = source.MonitorBounds,
            BlurPercent = source.BlurPercent,
            MaskColor = source.MaskColorArgb is int argb ? Color.FromArgb(argb) : null,
            SnapshotPngBytes = source.SnapshotPngBytes?.ToArray(),
            SnapshotX = source.SnapshotX,
            SnapshotY = source.SnapshotY,
            SnapshotWidth = source.SnapshotWidth,
            SnapshotHeight = source.SnapshotHeight,
            SnapshotAlpha = source.SnapshotAlpha,
            SnapshotOriginalWidth = source.SnapshotOriginalWidth,
            SnapshotOriginalHeight = source.SnapshotOriginalHeight,
            SnapshotTransformEnabled = source.SnapshotTransformEnabled,
            CreationTimeUtc = source.CreationTimeUtc,
            ZOrder = source.ZOrder
        };
    }
}
