/*
 * Edits selected drawables and routes the overlay canvas's mouse events to the active tool. The
 * selection outline and the resize, corner-radius, rotation and "Aa" visuals are built once, then
 * placed or hidden by RefreshDrawableSelectionVisuals from the current selection bounds. Property
 * edits read attributes through GetEditableDrawingAttributes and write them through
 * ApplyEditedDrawingAttributes, which keeps a selected stroke's saved original apart from the
 * lightened copy on screen. Each edit is wrapped in before and after move-tool snapshots for undo,
 * and a run of wheel edits of one kind forms a single entry. During a screenshot capture the
 * screenshot tool sees pointer events first, and _activeToolOwnsCapturePress decides whether the
 * active tool also gets the moves and the release.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using QuickPen.App.Domain;

namespace QuickPen.App.Overlay;

/// <summary>
/// Editing of the selected drawables (outline, resize, corner-radius, rotation and vertex
/// handles; wheel edits of alpha, stroke width and brightness; the shape text palette and edit
/// pill) and the pointer handlers of the window and the overlay canvas.
/// </summary>
public partial class OverlayWindow
{
    private const double DrawableRotationHandleSize = 12d;
    /// <summary>
    /// Upper limit for wheel-edited stroke widths; the lower limit is MinInkStrokeSize.
    /// </summary>
    private const double MaximumEditedStrokeWidth = 72d;

    // True from a press that the active tool took during a capture until its release.
    private bool _activeToolOwnsCapturePress;

    /// <summary>
    /// The order of this array sets the swatches from left to right; RefreshShapeTextColorPalette
    /// indexes it by slot.
    /// </summary>
    private static readonly Color[] ShapeTextPaletteColors =
    [
        Colors.White, Colors.Black, Color.FromRgb(0xE5, 0x39, 0x35), Color.FromRgb(0xFD, 0xD8, 0x35),
        Color.FromRgb(0x43, 0xA0, 0x47), Color.FromRgb(0x1E, 0x88, 0xE5)
    ];

    /// <summary>
    /// Creates the selection outline and the handles once, hidden, on the move selection layer.
    /// </summary>
    private void InitializeDrawableEditLayer()
    {
        // The same outline is drawn twice, a solid light line under a dark dashed one, so that it
        // shows on both light and dark content.
        _drawableSelectionOuterPath.Stroke = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255));
        _drawableSelectionOuterPath.StrokeThickness = 2;
        _drawableSelectionInnerPath.Stroke = new SolidColorBrush(Color.FromArgb(230, 16, 20, 26));
        _drawableSelectionInnerPath.StrokeThickness = 1;
        _drawableSelectionInnerPath.StrokeDashArray = new DoubleCollection { 4, 3 };
        MoveSelectionLayer.Children.Add(_drawableSelectionOuterPath);
        MoveSelectionLayer.Children.Add(_drawableSelectionInnerPath);
        // Z-indexes stack the outline under the resize handles, the corner-radius and rotation
        // handles above those, and the "Aa" pill and vertex handles on top.
        Panel.SetZIndex(_drawableSelectionOuterPath, 354);
        Panel.SetZIndex(_drawableSelectionInnerPath, 355);

        // None, Inside and Rotation get no square: the first two mark no handle or the body of the
        // selection, and rotation has its own visual below.
        foreach (var handle in Enum.GetValues<DrawableResizeHandle>().Where(h => h is not (DrawableResizeHandle.None or DrawableResizeHandle.Inside or DrawableResizeHandle.Rotation)))
        {
            var visual = new Rectangle
            {
                Width = DrawableEditHandleSize,
                Height = DrawableEditHandleSize,
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(Color.FromRgb(17, 17, 17)),
                StrokeThickness = 1,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            // Handles ignore WPF hit testing; a press is matched against their stored positions in
            // code, as TryHitTestDrawableCornerRadiusHandle does for the corners.
            _drawableResizeHandles[handle] = visual;
            MoveSelectionLayer.Children.Add(visual);
            Panel.SetZIndex(visual, 356);
        }

        foreach (var handle in Enum.GetValues<DrawableCornerRadiusHandle>())
        {
            var visual = new Ellipse
            {
                Width = DrawableCornerRadiusHandleSize,
                Height = DrawableCornerRadiusHandleSize,
                Fill = new SolidColorBrush(Color.FromRgb(88, 166, 255)),
                Stroke = Brushes.White,
                StrokeThickness = 1,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            _drawableCornerRadiusHandles[handle] = visual;
            MoveSelectionLayer.Children.Add(visual);
            Panel.SetZIndex(visual, 357);
        }

        _drawableRotationHandle.Width = DrawableRotationHandleSize;
        _drawableRotationHandle.Height = DrawableRotationHandleSize;
        _drawableRotationHandle.Fill = Brushes.White;
        _drawableRotationHandle.Stroke = new SolidColorBrush(Color.FromRgb(17, 17, 17));
        _drawableRotationHandle.StrokeThickness = 1;
        MoveSelectionLayer.Children.Add(_drawableRotationHandle);
        Panel.SetZIndex(_drawableRotationHandle, 357);

        _shapeTextPlaceholder.Text = "Aa";
        _shapeTextPlaceholder.Foreground = Brushes.White;
        _shapeTextPlaceholder.Background = new SolidColorBrush(Color.FromArgb(200, 16, 20, 26));
        _shapeTextPlaceholder.Padding = new Thickness(6, 1, 6, 1);
        MoveSelectionLayer.Children.Add(_shapeTextPlaceholder);
        Panel.SetZIndex(_shapeTextPlaceholder, 358);
    }

    /// <summary>
    /// The selected strokes still on the canvas.
    /// </summary>
    private List<Stroke> GetEditableSelectedDrawableStrokes() =>
        _selectedDrawableStrokes.Where(DrawingCanvas.Strokes.Contains).ToList();

    /// <summary>
    /// A stroke's own attributes: a selected stroke shows a lightened copy, so its saved original
    /// is returned instead. The result is a copy to change and hand to ApplyEditedDrawingAttributes.
    /// </summary>
    private DrawingAttributes GetEditableDrawingAttributes(Stroke stroke) =>
        (_selectedDrawableOriginalAttributes.TryGetValue(stroke, out var original) ? original : stroke.DrawingAttributes).Clone();

    /// <summary>
    /// Stores edited attributes as the stroke's own and, while it is selected, shows them lightened.
    /// </summary>
    private void ApplyEditedDrawingAttributes(Stroke stroke, DrawingAttributes attributes)
    {
        // Only strokes with a saved original are selected and shown lightened; all others take the
        // edited attributes as they are.
        if (_selectedDrawableOriginalAttributes.ContainsKey(stroke))
        {
            // The saved original and the displayed object are separate clones, so lightening the
            // displayed colour never reaches the stored colour.
            _selectedDrawableOriginalAttributes[stroke] = attributes.Clone();
            var shown = attributes.Clone();
            shown.Color = LightenSelectionColor(attributes.Color);
            stroke.DrawingAttributes = shown;
            return;
        }

        stroke.DrawingAttributes = attributes;
    }

    /// <summary>
    /// A drawable counts as in progress while a freehand stroke, a multi-point session or a
    /// drag-shape session runs; property edits wait until it ends.
    /// </summary>
    private bool IsDrawableCreationInProgress() =>
        _isFreehandStrokeInProgress ||
        _multiPointSession.IsActive ||
        (_dragShapeSession?.IsActive ?? false);

    /// <summary>
    /// Whether wheel and toggle edits may change the selected drawables now: there is a selection,
    /// nothing is being drawn, no text box has the keyboard, and (when asked) the pointer is over
    /// the selection.
    /// </summary>
    private bool CanEditDrawableSelectionProperties(
        Point pointerPosition,
        object? originalSource,
        bool requirePointerOverSelection = true,
        bool allowDuringTextEditing = false)
    {
        // Hidden drawings, a drawable still being created, or a selection whose strokes are all
        // off the canvas block every edit.
        if (!_drawingsVisible || IsDrawableCreationInProgress() || GetEditableSelectedDrawableStrokes().Count == 0)
        {
            return false;
        }

        // A focused TextBox or shape-text editing keeps wheel and key input for the text unless
        // the caller allows it.
        if (!allowDuringTextEditing && (IsShapeTextEditing || originalSource is TextBox))
        {
            return false;
        }

        if (!requirePointerOverSelection)
        {
            return true;
        }

        if (!TryGetDrawableSelectionBounds(out var bounds))
        {
            return false;
        }

        // The rotation handle sits outside the bounds by this offset, so the bounds are grown by
        // it and the pointer over that handle still counts as over the selection.
        bounds.Inflate(DrawableRotationHandleOffset, DrawableRotationHandleOffset);
        return bounds.Contains(pointerPosition);
    }

    /// <summary>
    /// Redraws the selection outline and places the handles around the selected drawables.
    /// </summary>
    private void RefreshDrawableSelectionVisuals()
    {
        // Everything below is hidden when there is no selection bounds or when drawings are
        // hidden.
        var visible = TryGetDrawableSelectionBounds(out var bounds) && _drawingsVisible;
        var outline = visible ? new RectangleGeometry(bounds) : null;
        _drawableSelectionOuterPath.Data = outline;
        _drawableSelectionInnerPath.Data = outline;
        _drawableSelectionOuterPath.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _drawableSelectionInnerPath.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        // When vertex editing is shown, its handles replace the resize and rotation handles, which
        // stay collapsed.
        var showResize = visible && !ShouldShowDrawableVertexEditing();
        foreach (var (handle, visual) in _drawableResizeHandles)
        {
            visual.Visibility = showResize ? Visibility.Visible : Visibility.Collapsed;
            if (showResize)
            {
                var center = ResolveDrawableResizeHandleCenter(handle, bounds);
                Canvas.SetLeft(visual, center.X - (DrawableEditHandleSize / 2));
                Canvas.SetTop(visual, center.Y - (DrawableEditHandleSize / 2));
            }
        }

        // Corner-radius handles follow their own rule: exactly one primary stroke that is a solid
        // corner-radius rectangle, whatever the vertex-editing state.
        var showCorners = TryResolveCornerRadiusEditableSelection(out var baseBounds, out var topLeft, out var topRight, out var bottomRight, out var bottomLeft) && visible;
        foreach (var (handle, visual) in _drawableCornerRadiusHandles)
        {
            visual.Visibility = showCorners ? Visibility.Visible : Visibility.Collapsed;
            if (showCorners)
            {
                var radius = handle switch
                {
                    DrawableCornerRadiusHandle.TopLeft => topLeft,
                    DrawableCornerRadiusHandle.TopRight => topRight,
                    DrawableCornerRadiusHandle.BottomRight => bottomRight,
                    _ => bottomLeft
                };
                var center = ResolveCornerRadiusHandleCenter(handle, baseBounds, radius);
                Canvas.SetLeft(visual, center.X - (DrawableCornerRadiusHandleSize / 2));
                Canvas.SetTop(visual, center.Y - (DrawableCornerRadiusHandleSize / 2));
            }
        }

        // The rotation handle follows the resize handles and sits off the top-right corner, out by
        // the rotation offset on both axes.
        _drawableRotationHandle.Visibility = showResize ? Visibility.Visible : Visibility.Collapsed;
        if (showResize)
        {
            Canvas.SetLeft(_drawableRotationHandle, bounds.Right + DrawableRotationHandleOffset - (DrawableRotationHandleSize / 2));
            Canvas.SetTop(_drawableRotationHandle, bounds.Top - DrawableRotationHandleOffset - (DrawableRotationHandleSize / 2));
        }

        RefreshDrawableVertexHandles();
        RefreshShapeTextEditAffordance();
    }

    /// <summary>
    /// A corner-radius handle sits on the diagonal inside its corner, as far from the corner as the
    /// radius that a drag to it sets, and at least the minimum inset off the resize handle.
    /// </summary>
    private static Point ResolveCornerRadiusHandleCenter(DrawableCornerRadiusHandle handle, Rect bounds, double radius)
    {
        // The radius is divided by √2 to give equal x and y steps along the diagonal. Example:
        // radius 20 gives about 14.14 on each axis, so the centre is 20 from the corner.
        var inset = Math.Max(radius, DrawableCornerRadiusHandleMinInset) / Math.Sqrt(2);
        var corner = ResolveDrawableCornerForHandle(handle, bounds);
        // Corners on the left or top edge step right or down, and those on the right or bottom
        // edge step left or up, so the handle always moves inward.
        return new Point(
            corner.X + (corner.X <= bounds.Left ? inset : -inset),
            corner.Y + (corner.Y <= bounds.Top ? inset : -inset));
    }

    private static Point ResolveDrawableCornerForHandle(DrawableCornerRadiusHandle handle, Rect bounds) => handle switch
    {
        DrawableCornerRadiusHandle.TopLeft => bounds.TopLeft,
        DrawableCornerRadiusHandle.TopRight => bounds.TopRight,
        DrawableCornerRadiusHandle.BottomRight => bounds.BottomRight,
        _ => bounds.BottomLeft
    };

    private bool TryHitTestDrawableCornerRadiusHandle(Point point, out DrawableCornerRadiusHandle handle)
    {
        foreach (var (candidate, visual) in _drawableCornerRadiusHandles)
        {
            if (visual.Visibility != Visibility.Visible)
            {
                continue;
            }

            var center = new Point(Canvas.GetLeft(visual) + (visual.Width / 2), Canvas.GetTop(visual) + (visual.Height / 2));
            // The grab distance is the full handle size, twice the drawn radius, so a press
            // slightly outside the dot still picks it; the first visible match wins.
            if ((center - point).Length <= DrawableCornerRadiusHandleSize)
            {
                handle = candidate;
                return true;
            }
        }

        handle = default;
        return false;
    }

    /// <summary>
    /// A single corner-radius editable rectangle selected: its base bounds and stored radii.
    /// </summary>
    private bool TryResolveCornerRadiusEditableSelection(out Rect bounds, out double topLeft, out double topRight, out double bottomRight, out double bottomLeft)
    {
        bounds = Rect.Empty;
        topLeft = topRight = bottomRight = bottomLeft = 0;
        // Dashed rectangles and selections whose primary stroke is not corner-radius editable show
        // no corner handles.
        if (!TryGetDrawablePrimaryStroke(out var stroke) || stroke is null || !IsCornerRadiusEditableStroke(stroke) || DrawableStrokeMetadata.IsDashed(stroke))
        {
            return false;
        }

        // The bounds come from the stored source path and not from the rendered ink, which may
        // include rounded corners and stroke width; a path with zero width or height falls back to
        // the stroke's own bounds.
        var basePath = DrawableStrokeMetadata.ResolveSourcePath(stroke);
        foreach (var point in basePath)
        {
            bounds.Union(point);
        }

        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            bounds = stroke.GetBounds();
        }

        DrawableStrokeMetadata.TryGetCornerRadii(stroke, out topLeft, out topRight, out bottomRight, out bottomLeft);
        return !bounds.IsEmpty;
    }

    private void EnsureDrawableVertexHandleCount(int count)
    {
        // The pool only grows; handles past the number needed stay in the layer and are never
        // removed here.
        while (_drawableVertexHandles.Count < count)
        {
            var handle = new Ellipse
            {
                Width = DrawableEditVertexSize,
                Height = DrawableEditVertexSize,
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(Color.FromRgb(17, 17, 17)),
                StrokeThickness = 1,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            _drawableVertexHandles.Add(handle);
            MoveSelectionLayer.Children.Add(handle);
            Panel.SetZIndex(handle, 358);
        }
    }

    private bool ElementSupportsShapeText(Guid elementId) =>
        DrawingCanvas.Strokes.Any(stroke =>
            DrawableStrokeMetadata.TryGetElementId(stroke, out var id) && id == elementId &&
            DrawableStrokeMetadata.TryGetTool(stroke, out var tool) && SupportsShapeText(tool));

    /// <summary>
    /// Shows the "Aa" pill on a single selected shape that takes text, while it is not being edited;
    /// a click on it starts editing.
    /// </summary>
    private void RefreshShapeTextEditAffordance()
    {
        // State is cleared first, so every early return leaves the pill hidden and an empty hit
        // rect that no click can match.
        _shapeTextEditAffordanceElementId = Guid.Empty;
        _shapeTextEditAffordanceHitRect = Rect.Empty;
        _shapeTextPlaceholder.Visibility = Visibility.Collapsed;
        if (IsShapeTextEditing ||
            !TryGetDrawablePrimaryStroke(out var stroke) || stroke is null ||
            !DrawableStrokeMetadata.TryGetElementId(stroke, out var elementId) ||
            !ElementSupportsShapeText(elementId) ||
            !TryGetShapeTextElementBounds(elementId, out var bounds))
        {
            return;
        }

        // The pill sits on a Canvas with no layout pass yet, so it is measured with unlimited
        // space to learn its natural size before it is centred.
        _shapeTextPlaceholder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = _shapeTextPlaceholder.DesiredSize;
        var left = bounds.Left + (bounds.Width / 2) - (size.Width / 2);
        var top = bounds.Top + (bounds.Height / 2) - (size.Height / 2);
        Canvas.SetLeft(_shapeTextPlaceholder, left);
        Canvas.SetTop(_shapeTextPlaceholder, top);
        _shapeTextPlaceholder.Visibility = Visibility.Visible;
        _shapeTextEditAffordanceElementId = elementId;
        // The stored hit rect matches the placed pill exactly, so presses can be tested against it
        // without WPF hit testing.
        _shapeTextEditAffordanceHitRect = new Rect(left, top, size.Width, size.Height);
    }

    /// <summary>
    /// While a shape's text is edited, a row of colour swatches sits above the shape.
    /// </summary>
    private void RefreshShapeTextColorPalette()
    {
        // Hit rects are rebuilt on every call, so only the current positions can be clicked, and
        // none when the palette is hidden.
        _shapeTextColorSwatchHits.Clear();
        var show = IsShapeTextEditing && !_shapeTextEditingBounds.IsEmpty;
        var activeArgb = 0;
        // The active colour comes from the first stroke of the edited element that stores one;
        // when none does, no swatch is enlarged.
        var hasActiveColor = _shapeTextEditingElementId is { } editingElementId && DrawingCanvas.Strokes.Any(stroke =>
            DrawableStrokeMetadata.TryGetElementId(stroke, out var id) && id == editingElementId &&
            DrawableStrokeMetadata.TryGetShapeTextColorArgb(stroke, out activeArgb));
        // Swatches are created once, one per palette colour, on the overlay canvas rather than the
        // selection layer.
        while (_shapeTextColorSwatches.Count < ShapeTextPaletteColors.Length)
        {
            var swatch = new Ellipse { Width = ShapeTextColorSwatchSize, Height = ShapeTextColorSwatchSize, Stroke = Brushes.White, StrokeThickness = 1, IsHitTestVisible = false };
            _shapeTextColorSwatches.Add(swatch);
            OverlayCanvas.Children.Add(swatch);
            Panel.SetZIndex(swatch, 360);
        }

        for (var index = 0; index < _shapeTextColorSwatches.Count; index++)
        {
            var swatch = _shapeTextColorSwatches[index];
            swatch.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show)
            {
                continue;
            }

            var color = ShapeTextPaletteColors[index];
            // Slots run left to right from the editing bounds; with size S and spacing P, slot 2
            // starts at Left + 2 × (S + P), and the row sits above the bounds by S plus the gap.
            var left = _shapeTextEditingBounds.Left + (index * (ShapeTextColorSwatchSize + ShapeTextColorSwatchSpacing));
            var top = _shapeTextEditingBounds.Top - ShapeTextColorSwatchSize - ShapeTextColorPaletteGap;
            // The swatch of the text's current colour is drawn larger, centred on its slot.
            var size = hasActiveColor && ToArgb(color) == activeArgb ? ShapeTextColorSwatchActiveSize : ShapeTextColorSwatchSize;
            swatch.Width = size;
            swatch.Height = size;
            swatch.Fill = new SolidColorBrush(color);
            // Half of the extra size is moved up and left, so the larger circle stays centred; for
            // example, a size of 22 on a 16 slot shifts it by 3.
            Canvas.SetLeft(swatch, left - ((size - ShapeTextColorSwatchSize) / 2));
            Canvas.SetTop(swatch, top - ((size - ShapeTextColorSwatchSize) / 2));
            // The hit rect keeps the normal slot size even for the enlarged active swatch.
            _shapeTextColorSwatchHits.Add((new Rect(left, top, ShapeTextColorSwatchSize, ShapeTextColorSwatchSize), color));
        }
    }

    private bool TryApplyShapeTextColorFromPalette(Point point)
    {
        if (!_shapeTextEditingElementId.HasValue)
        {
            return false;
        }

        foreach (var (rect, color) in _shapeTextColorSwatchHits)
        {
            if (!rect.Contains(point))
            {
                continue;
            }

            // The colour is stored on every stroke of the element, then the editor and the text
            // visuals are redrawn so the new colour shows at once.
            var argb = ToArgb(color);
            foreach (var stroke in DrawingCanvas.Strokes)
            {
                if (DrawableStrokeMetadata.TryGetElementId(stroke, out var id) && id == _shapeTextEditingElementId.Value)
                {
                    DrawableStrokeMetadata.SetShapeTextColorArgb(stroke, argb);
                }
            }

            PositionShapeTextEditor(_shapeTextEditingBounds, _shapeTextEditor.Text);
            RefreshShapeTextVisuals();
            return true;
        }

        return false;
    }

    /// <summary>
    /// The cursor in global pixels, as ShowActionFeedbackNearCursor takes it.
    /// </summary>
    private Point ResolveOverlayCursorPosition() => _nativeInput.GetCursorPosition();

    /// <summary>
    /// Packs ARGB into one int; alpha of 128 or more makes it negative, for example white is −1,
    /// which is fine for equality checks.
    /// </summary>
    private static int ToArgb(Color color) => (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;

    /// <summary>
    /// The current colour, keeping each stroke's own alpha, becomes the colour of the selection.
    /// </summary>
    private void ApplyCurrentColorToSelectedDrawables()
    {
        var strokes = GetEditableSelectedDrawableStrokes();
        if (strokes.Count == 0)
        {
            return;
        }

        // One snapshot before and one after cover the whole selection, so a single undo restores
        // every stroke.
        var before = CaptureMoveToolSnapshot();
        var color = GetBrightenedColor();
        foreach (var stroke in strokes)
        {
            var attributes = GetEditableDrawingAttributes(stroke);
            // Only RGB is taken from the current colour; each stroke keeps its own alpha.
            attributes.Color = Color.FromArgb(attributes.Color.A, color.R, color.G, color.B);
            ApplyEditedDrawingAttributes(stroke, attributes);
        }

        PushMoveToolHistory(before, CaptureMoveToolSnapshot());
    }

    /// <summary>
    /// Starts one undo entry for a run of wheel edits of the same kind; a different kind commits
    /// the running one first.
    /// </summary>
    private void BeginDrawableWheelHistoryGesture(DrawableWheelAdjustmentKind kind)
    {
        // A pending snapshot of the same kind means the run is still going, so no new entry
        // starts.
        if (_pendingDrawableWheelBeforeSnapshot is not null && _pendingDrawableWheelKind == kind)
        {
            return;
        }

        // A run of another kind is committed before the new snapshot, so its end state becomes
        // this run's start state.
        CommitPendingDrawableWheelHistory();
        _pendingDrawableWheelBeforeSnapshot = CaptureMoveToolSnapshot();
        _pendingDrawableWheelKind = kind;
        _pendingDrawableWheelHasChanges = false;
    }

    private void CommitPendingDrawableWheelHistory()
    {
        // Stopping the timer here prevents a later second commit of a run that has already ended.
        _drawableWheelCommitTimer.Stop();
        // A run that changed nothing, for example because every stroke was already at a limit,
        // adds no undo entry.
        if (_pendingDrawableWheelBeforeSnapshot is { } before && _pendingDrawableWheelHasChanges)
        {
            PushMoveToolHistory(before, CaptureMoveToolSnapshot());
        }

        _pendingDrawableWheelBeforeSnapshot = null;
        _pendingDrawableWheelHasChanges = false;
        _pendingDrawableWheelKind = DrawableWheelAdjustmentKind.None;
    }

    /// <summary>
    /// Each notch widens or narrows every selected stroke by one unit, within 1 to 72.
    /// </summary>
    private bool ApplySelectionStrokeDelta(double notches)
    {
        var strokes = GetEditableSelectedDrawableStrokes();
        var changed = false;
        double sum = 0;
        foreach (var stroke in strokes)
        {
            var attributes = GetEditableDrawingAttributes(stroke);
            // Rounding snaps fractional widths to whole numbers. Example with a step of 1: width 5
            // and −2 notches give 3; width 71 and +3 notches are clamped to 72.
            var width = Math.Clamp(Math.Round(attributes.Width + (notches * DrawableStrokeWheelStep)), MinInkStrokeSize, MaximumEditedStrokeWidth);
            // The sum includes strokes that did not change, so the feedback shows the average of
            // the whole selection.
            sum += width;
            // Strokes already at a limit are skipped, so the edit reports no change once every
            // width is clamped.
            if (Math.Abs(width - attributes.Width) < double.Epsilon)
            {
                continue;
            }

            attributes.Width = width;
            // Width and height are kept equal, so the pen tip stays round.
            attributes.Height = width;
            ApplyEditedDrawingAttributes(stroke, attributes);
            changed = true;
        }

        if (changed)
        {
            // Math.Round rounds halves to even; widths 4 and 7 average 5.5, which shows as 6.
            ShowActionFeedbackNearCursor($"Stroke: {Math.Round(sum / strokes.Count)}", ResolveOverlayCursorPosition());
        }

        return changed;
    }

    /// <summary>
    /// Each notch scales the colour channels by one brightness step brighter or darker.
    /// </summary>
    private bool ApplySelectionBrightnessDelta(double notches)
    {
        var strokes = GetEditableSelectedDrawableStrokes();
        // Example with a step of 0.1: +1 notch gives 1.1 and −1 gives 0.9. The floor of 0 stops
        // large negative turns from going below black; a zero channel stays zero, so brightening
        // cannot lift pure black.
        var factor = Math.Max(0, 1 + (DrawableBrightnessWheelStep * notches));
        var changed = false;
        foreach (var stroke in strokes)
        {
            var attributes = GetEditableDrawingAttributes(stroke);
            var color = attributes.Color;
            // Alpha is kept, and each channel is rounded and clamped, so 250 × 1.1 = 275 becomes
            // 255.
            var next = Color.FromArgb(
                color.A,
                (byte)Math.Clamp((int)Math.Round(color.R * factor), 0, 255),
                (byte)Math.Clamp((int)Math.Round(color.G * factor), 0, 255),
                (byte)Math.Clamp((int)Math.Round(color.B * factor), 0, 255));
            if (next == color)
            {
                continue;
            }

            attributes.Color = next;
            ApplyEditedDrawingAttributes(stroke, attributes);
            changed = true;
        }

        if (changed)
        {
            ShowActionFeedbackNearCursor(notches > 0 ? "Brighter" : "Darker", ResolveOverlayCursorPosition());
        }

        return changed;
    }

    private void OnWindowPreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e) => ReportInteraction();

    private void OnWindowPreviewMouseLeftButtonUp(object? sender, MouseButtonEventArgs e) => ReportInteraction();

    private void OnWindowPreviewMouseMove(object? sender, MouseEventArgs e)
    {
        // Preview events reach the window before its children, so the last pointer position stays
        // current over every element.
        _lastPointerPositionInOverlay = e.GetPosition(OverlayCanvas);
        UpdateToolCursorPosition(_lastPointerPositionInOverlay);
        UpdatePostItPreviewPlacement(_lastPointerPositionInOverlay);
        // The counter tool gets the position only when the event came from a source it may handle.
        if (CanHandleCounterCanvasPointer(e.OriginalSource))
        {
            _counterTool.UpdatePointerPosition(_lastPointerPositionInOverlay);
        }

        // The hover cursor is updated only with the button up, so a drag keeps the cursor it
        // started with.
        if (e.LeftButton == MouseButtonState.Released)
        {
            UpdateHoverCursor(_lastPointerPositionInOverlay);
        }
    }

    /// <summary>
    /// The counter, text and drawable tools show the cursor of what lies under the pointer; the
    /// text badge hides while the pointer is over a text element.
    /// </summary>
    private void UpdateHoverCursor(Point point)
    {
        if (_activeTool == DrawingTool.Counter && _counterTool.IsActive)
        {
            SetWindowCursor(_counterTool.ResolveHoverCursor(point));
        }
        else if (_activeTool is DrawingTool.Text or DrawingTool.LabelText or DrawingTool.InputLabel)
        {
            var isOverText = _textTool.IsPointerOverText(point);
            // The cursor visual is refreshed only when the over-text state flips, not on every
            // move.
            if (isOverText != _isPointerOverTextElement)
            {
                _isPointerOverTextElement = isOverText;
                UpdateToolCursorVisual();
            }

            // While the text badge is visible, this handler does not set the window cursor.
            if (TextCursorBadge.Visibility != Visibility.Visible)
            {
                SetWindowCursor(_textTool.ResolveCursor(point));
            }
        }
        else if (IsDrawableInteractionTool(_activeTool))
        {
            // If the pointer is over no drawable part, a drawn tool cursor hides the system
            // cursor, and otherwise null leaves the default.
            SetWindowCursor(TryResolveDrawableHoverCursor(point, out var cursor) ? cursor : _lastComputedShowToolCursor ? Cursors.None : null);
        }
    }

    /// <summary>
    /// Left presses on the overlay canvas confirm the eyedropper colour while it samples, go to the
    /// screenshot tool while it is active, and to the active tool where it declines them outside the
    /// recording controls; in Idle they are reported to the owner. A handled press captures the mouse
    /// until release.
    /// </summary>
    private void OnOverlayCanvasMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        ReportInteraction();
        var point = e.GetPosition(OverlayCanvas);
        bool handled;
        // The eyedropper press only confirms the sampled colour; it reaches no tool and takes no
        // mouse capture.
        if (_isEyedropperCaptureActive)
        {
            UpdateEyedropperSampleFromCursor();
            EyedropperColorCaptureConfirmed?.Invoke(_eyedropperPreviewColor);
            e.Handled = true;
            return;
        }

        // During a capture the active tool gets a press, its moves and its release only where it
        // takes a press that the screenshot tool declines outside the recording controls.
        var capturing = _screenshotTool.IsActive;
        // Cleared on every press, so a flag left from an earlier press cannot send moves to the
        // active tool.
        _activeToolOwnsCapturePress = false;
        // During a capture the screenshot tool gets the first chance at the press.
        if (capturing && _screenshotTool.HandleMouseDown(point, Keyboard.Modifiers))
        {
            handled = true;
        }
        else if (capturing && e.OriginalSource is DependencyObject source && IsDescendantOf(source, RecordingControlsPanel))
        {
            // Presses on the recording controls are left unhandled so that those controls still
            // get them.
            return;
        }
        else if (_activeTool == DrawingTool.Idle)
        {
            IdleCanvasPrimaryClickRequested?.Invoke();
            handled = true;
            // In Idle the active tool owns a capture press only when a capture is running.
            _activeToolOwnsCapturePress = capturing;
        }
        else
        {
            // As on the ink canvas, a shape tool's press first selects or edits an existing drawable.
            _pendingDrawableTapStroke = null;
            // A shape tool's press first tries an existing drawable, and the switch runs only if
            // that declines. The InputLabel guard comes before the text case so that a press it
            // rejects returns false instead of reaching the text tool.
            handled = (IsShapeTool(_activeTool) && TryBeginDrawableInteraction(point, e.ClickCount)) || _activeTool switch
            {
                DrawingTool.Move => HandleMoveToolMouseLeftButtonDown(point, e.ClickCount),
                DrawingTool.Zoom => HandleZoomMouseLeftButtonDown(point),
                DrawingTool.Counter => CanHandleCounterCanvasPointer(e.OriginalSource) && _counterTool.HandleMouseDown(point),
                DrawingTool.PostIt => _postItTool.HandleMouseDown(point, e.ClickCount),
                DrawingTool.InputLabel when !CanHandleInputLabelCanvasPointer(e.OriginalSource, point) => false,
                DrawingTool.Text or DrawingTool.LabelText or DrawingTool.InputLabel => _textTool.HandleMouseDown(point, e.ClickCount, e.OriginalSource),
                DrawingTool.FocusBlur or DrawingTool.FocusSpotlight or DrawingTool.FocusMask or DrawingTool.FocusSnapshot =>
                    _focusTool.HandleMouseDown(point, e.ClickCount, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)),
                DrawingTool.BackgroundSolid or DrawingTool.BackgroundPattern or DrawingTool.BackgroundBlackCanvas => HandleBackgroundMouseLeftButtonDown(point),
                _ when IsShapeTool(_activeTool) => HandleShapeMouseLeftButtonDown(point, e.ClickCount),
                _ => false
            };
            _activeToolOwnsCapturePress = capturing && handled;
        }

        if (handled)
        {
            // Capture keeps moves and the release coming to the canvas after the pointer leaves
            // it.
            OverlayCanvas.CaptureMouse();
            e.Handled = true;
        }
    }

    private void OnOverlayCanvasMouseMove(object? sender, MouseEventArgs e)
    {
        var point = e.GetPosition(OverlayCanvas);
        _lastPointerPositionInOverlay = point;
        var leftPressed = e.LeftButton == MouseButtonState.Pressed;
        if (_screenshotTool.IsActive)
        {
            // The screenshot tool sees every move during a capture; the active tool sees them only
            // when it owns the press.
            _screenshotTool.HandleMouseMove(point, Keyboard.Modifiers, _activeTool, leftPressed);
            if (!_activeToolOwnsCapturePress)
            {
                return;
            }
        }

        // Each handler's result is discarded; moves are never marked handled here.
        _ = _activeTool switch
        {
            DrawingTool.Move => HandleMoveToolMouseMove(point, leftPressed),
            DrawingTool.Zoom => HandleZoomMouseMove(point, leftPressed),
            DrawingTool.Counter => _counterTool.HandleMouseMove(point, leftPressed),
            DrawingTool.PostIt => _postItTool.HandleMouseMove(point, leftPressed),
            DrawingTool.Text or DrawingTool.LabelText or DrawingTool.InputLabel => _textTool.HandleMouseMove(point, leftPressed),
            DrawingTool.FocusBlur or DrawingTool.FocusSpotlight or DrawingTool.FocusMask or DrawingTool.FocusSnapshot =>
                _focusTool.HandleMouseMove(point, leftPressed, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)),
            DrawingTool.BackgroundSolid or DrawingTool.BackgroundPattern or DrawingTool.BackgroundBlackCanvas => HandleBackgroundMouseMove(point, leftPressed),
            _ when IsShapeTool(_activeTool) => UpdateDrawableInteraction(point, leftPressed) || HandleShapeMouseMove(point, leftPressed),
            _ => false
        };
    }

    private void OnOverlayCanvasMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        var point = e.GetPosition(OverlayCanvas);
        bool handled;
        // The release goes to whichever side took the press: the screenshot tool, or the active
        // tool when it owns it.
        if (_screenshotTool.IsActive && !_activeToolOwnsCapturePress)
        {
            handled = _screenshotTool.HandleMouseUp(point, Keyboard.Modifiers);
        }
        else
        {
            handled = _activeTool switch
            {
                DrawingTool.Move => HandleMoveToolMouseLeftButtonUp(point),
                DrawingTool.Zoom => HandleZoomMouseLeftButtonUp(point),
                DrawingTool.Counter => _counterTool.HandleMouseUp(point),
                DrawingTool.PostIt => _postItTool.HandleMouseUp(),
                DrawingTool.Text or DrawingTool.LabelText or DrawingTool.InputLabel => _textTool.HandleMouseUp(),
                DrawingTool.FocusBlur or DrawingTool.FocusSpotlight or DrawingTool.FocusMask or DrawingTool.FocusSnapshot => _focusTool.HandleMouseUp(point),
                DrawingTool.BackgroundSolid or DrawingTool.BackgroundPattern or DrawingTool.BackgroundBlackCanvas => HandleBackgroundMouseLeftButtonUp(point),
                _ when IsShapeTool(_activeTool) => EndDrawableInteraction() || HandleShapeMouseLeftButtonUp(point),
                _ => false
            };
        }

        // The flag and the capture are reset after either path, so the next press starts clean.
        _activeToolOwnsCapturePress = false;
        if (OverlayCanvas.IsMouseCaptured)
        {
            OverlayCanvas.ReleaseMouseCapture();
        }

        e.Handled = handled;
    }

    /// <summary>
    /// In Idle a right click is handed to the owner, which replays it to the window below.
    /// </summary>
    private void OnOverlayCanvasMouseRightButtonDown(object? sender, MouseButtonEventArgs e)
    {
        ReportInteraction();
        // Right clicks are passed on only in Idle with no capture running; otherwise they stay
        // unhandled.
        if (_activeTool == DrawingTool.Idle && !_screenshotTool.IsActive)
        {
            IdleCanvasSecondaryInputRequested?.Invoke(IdleSecondaryInputKind.RightClick, 0);
            e.Handled = true;
        }
    }
}
