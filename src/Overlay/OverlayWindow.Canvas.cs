/*
 * Drives the overlay's background tools and keeps the visible state and the undo history in step.
 * On mouse down, move and up, a drag becomes a clamped rectangle with a live preview; a click
 * without movement covers the whole drawable area. Each snapshot is normalized before it is
 * applied, then drawn either on the overlay canvas or in the separate background layer window, and
 * stored into the active slot's document. Undo and redo keep their own capped stacks and set a
 * flag while replaying, so replays record no new history. The file also places the counter and
 * PostIt previews and computes a canvas-interaction consistency check.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfColor = System.Windows.Media.Color;
using QuickPen.App.Domain;

namespace QuickPen.App.Overlay;

/// <summary>
/// Partial file that collects input/drawing sync, positioning, and PostIt preview responsibilities.
/// </summary>
public partial class OverlayWindow
{
    /// <summary>
    /// Audits whether the InkCanvas layer still covers the expected interactions for the active tool.
    /// </summary>
    private void LogCanvasDependencyMismatchIfAny(string origin)
    {
        // The plain drawing canvas should take input only for the freehand tools: pen, eraser and
        // arrow pen.
        var shouldDrawingCanvasHandleInteractions =
            _activeTool is DrawingTool.Pen or DrawingTool.Eraser or DrawingTool.ArrowPen;
        // A pinned, visible radial menu still lets the pen and arrow pen draw, unless radial input
        // is being forced while it is visible.
        var shouldPinnedRadialAllowPen = _isRadialPinned && _isRadialVisible && !_forceRadialInputWhileVisible &&
            _activeTool is DrawingTool.Pen or DrawingTool.ArrowPen;
        // The counter tool falls through to the pen path only while forced radial input is active,
        // the radial is visible and the counter is the active tool.
        var shouldPenInteractionsWorkNow = _forceRadialInputWhileVisible && (_isRadialVisible || IsRadialInterfaceVisible()) && _activeTool == DrawingTool.Counter;
        // The overlay canvas should take input for screenshot capture, a visible radial that
        // blocks the pen, idle and move, the counter outside the case above, and every placement,
        // focus, zoom, background and shape tool.
        var shouldInkCanvasHandleInteractions =
            _screenshotTool.RequiresPointerCapture(_activeTool) ||
            (_isRadialVisible && !shouldPinnedRadialAllowPen) ||
            _activeTool is DrawingTool.Idle or DrawingTool.Move ||
            (_activeTool == DrawingTool.Counter && !shouldPenInteractionsWorkNow) ||
            _activeTool is DrawingTool.PostIt or DrawingTool.Text or DrawingTool.LabelText or DrawingTool.InputLabel or
                           DrawingTool.FocusBlur or DrawingTool.FocusSpotlight or DrawingTool.FocusMask or DrawingTool.FocusSnapshot or DrawingTool.Zoom or
                           DrawingTool.BackgroundSolid or DrawingTool.BackgroundPattern or DrawingTool.BackgroundBlackCanvas ||
            IsShapeTool(_activeTool);
        var isDrawingCanvasVisible = DrawingCanvas.Visibility == Visibility.Visible;
        var isOverlayCanvasVisible = OverlayCanvas.Visibility == Visibility.Visible;

        _ = shouldDrawingCanvasHandleInteractions == DrawingCanvas.IsHitTestVisible &&
            shouldInkCanvasHandleInteractions == OverlayCanvas.IsHitTestVisible &&
            (!shouldDrawingCanvasHandleInteractions || isDrawingCanvasVisible) &&
            (!shouldInkCanvasHandleInteractions || isOverlayCanvasVisible)
            ? false : true;
    }

    /// <summary>
    /// Starts an interactive background-creation drag for the active background tool.
    /// </summary>
    private bool HandleBackgroundMouseLeftButtonDown(Point point)
    {
        // Returning false lets the caller route the click elsewhere when the tool is not a
        // background tool or when drawings are hidden.
        if (!IsBackgroundTool(_activeTool) || !_drawingsVisible)
        {
            return false;
        }

        _isBackgroundDragInProgress = true;
        _isBackgroundDragMoved = false;
        _backgroundDragStartPoint = point;
        // The preview stays hidden until the pointer moves past the drag threshold, so a plain
        // click never flashes a rectangle.
        _backgroundPreviewVisual.Visibility = Visibility.Collapsed;
        return true;
    }

    /// <summary>
    /// Updates background drag preview while the primary button remains pressed.
    /// </summary>
    private bool HandleBackgroundMouseMove(Point point, bool leftPressed)
    {
        if (!_isBackgroundDragInProgress || !IsBackgroundTool(_activeTool))
        {
            return false;
        }

        // If the button is already up when a move arrives, the drag is finished here as though the
        // release event had been received.
        if (!leftPressed)
        {
            return HandleBackgroundMouseLeftButtonUp(point);
        }

        var deltaX = point.X - _backgroundDragStartPoint.X;
        var deltaY = point.Y - _backgroundDragStartPoint.Y;
        // The threshold compares squared distance against 16, which is 4 units. A move of (3,3)
        // gives 18 and starts the drag, while (2,3) gives 13 and is still treated as a click.
        if (!_isBackgroundDragMoved && ((deltaX * deltaX) + (deltaY * deltaY)) >= 16d)
        {
            _isBackgroundDragMoved = true;
        }

        if (!_isBackgroundDragMoved)
        {
            return true;
        }

        // Either drag direction works, because the rect is built from both corners; the result is
        // then clipped to the drawable area.
        var previewRect = BuildClampedRect(_backgroundDragStartPoint, point);
        // When the drag lies wholly outside the drawable area, the preview is hidden but the drag
        // stays active.
        if (previewRect.Width <= 0 || previewRect.Height <= 0)
        {
            _backgroundPreviewVisual.Visibility = Visibility.Collapsed;
            return true;
        }

        ApplyAdaptiveBackgroundPreviewColors(previewRect);
        Canvas.SetLeft(_backgroundPreviewVisual, previewRect.Left);
        Canvas.SetTop(_backgroundPreviewVisual, previewRect.Top);
        _backgroundPreviewVisual.Width = previewRect.Width;
        _backgroundPreviewVisual.Height = previewRect.Height;
        _backgroundPreviewVisual.Visibility = Visibility.Visible;
        return true;
    }

    /// <summary>
    /// Applies the final background snapshot when the drag releases, or falls back to full drawable area when no movement happened.
    /// </summary>
    private bool HandleBackgroundMouseLeftButtonUp(Point point)
    {
        if (!_isBackgroundDragInProgress || !IsBackgroundTool(_activeTool))
        {
            return false;
        }

        // A click without movement applies the background to the whole drawable area instead of a
        // drag rectangle.
        var bounds = _isBackgroundDragMoved
            ? BuildClampedRect(_backgroundDragStartPoint, point)
            : ResolveDrawableAreaRect();
        // If the clipped drag rectangle is empty, the background falls back to the full area, so a
        // release always produces a background.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            bounds = ResolveDrawableAreaRect();
        }

        var type = ResolveBackgroundTypeForTool(_activeTool);
        var snapshot = CreateBackgroundSnapshot(type, bounds);
        // A new background never merges with an earlier history entry, so each drag can be undone
        // on its own.
        ApplyBackgroundWithHistory(snapshot, mergeWithPrevious: false);
        // The reset runs after the apply, so the drag flags and the preview are cleared only once
        // the snapshot is stored.
        CancelBackgroundInteraction();
        return true;
    }

    /// <summary>
    /// Cancels an in-flight background drag and removes preview visuals.
    /// </summary>
    private void CancelBackgroundInteraction()
    {
        _isBackgroundDragInProgress = false;
        _isBackgroundDragMoved = false;
        _backgroundPreviewVisual.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Resolves the current drawable viewport as background bounds.
    /// </summary>
    private Rect ResolveDrawableAreaRect()
    {
        // Before layout the canvas reports zero size, so the window's own Width and Height are
        // used instead.
        var width = OverlayCanvas.ActualWidth > 0 ? OverlayCanvas.ActualWidth : Width;
        var height = OverlayCanvas.ActualHeight > 0 ? OverlayCanvas.ActualHeight : Height;
        // Each side is at least 1, so callers never receive a zero-sized area.
        var safeWidth = Math.Max(1d, width);
        var safeHeight = Math.Max(1d, height);
        return new Rect(0, 0, safeWidth, safeHeight);
    }

    /// <summary>
    /// Builds and clamps a rect to the visible drawable area.
    /// </summary>
    private Rect BuildClampedRect(Point a, Point b)
    {
        // The constructor from two points orders the corners, so dragging up or left still gives a
        // positive size.
        var raw = new Rect(a, b);
        var drawableArea = ResolveDrawableAreaRect();
        var clamped = Rect.Intersect(raw, drawableArea);
        // If the rect does not overlap the area, or touches it only along a line, Rect.Empty is
        // returned, which callers test by its non-positive size.
        if (clamped.Width <= 0d || clamped.Height <= 0d)
        {
            return Rect.Empty;
        }

        return clamped;
    }

    /// <summary>
    /// Chooses preview colors from the current pixels underneath the dragged background so
    /// the selection stays readable over light and dark backdrops.
    /// </summary>
    private void ApplyAdaptiveBackgroundPreviewColors(Rect previewRect)
    {
        // Only the centre pixel is sampled, so the chosen colours suit the middle of the
        // selection.
        var samplePoint = new Point(
            previewRect.Left + (previewRect.Width / 2d),
            previewRect.Top + (previewRect.Height / 2d));
        var dashColor = AdaptiveDashColorResolver.ResolveDashColor(ConvertWindowPointToGlobalPixels(samplePoint));
        // A pure black dash gets a faint black fill and any other dash gets a faint white fill;
        // alpha 40 of 255 is about 16% opacity.
        var fillColor = dashColor.R == 0 && dashColor.G == 0 && dashColor.B == 0
            ? WpfColor.FromArgb(40, 0, 0, 0)
            : WpfColor.FromArgb(40, 255, 255, 255);

        // An unfrozen brush is recoloured in place to avoid allocating a new one on each move. A
        // frozen brush cannot be changed, so it is replaced.
        if (_backgroundPreviewVisual.Stroke is System.Windows.Media.SolidColorBrush strokeBrush && !strokeBrush.IsFrozen)
        {
            strokeBrush.Color = dashColor;
        }
        else
        {
            _backgroundPreviewVisual.Stroke = new System.Windows.Media.SolidColorBrush(dashColor);
        }

        if (_backgroundPreviewVisual.Fill is System.Windows.Media.SolidColorBrush fillBrush && !fillBrush.IsFrozen)
        {
            fillBrush.Color = fillColor;
        }
        else
        {
            _backgroundPreviewVisual.Fill = new System.Windows.Media.SolidColorBrush(fillColor);
        }
    }

    /// <summary>
    /// Creates a background snapshot from current UI style values.
    /// </summary>
    private SlotBackgroundSnapshot CreateBackgroundSnapshot(BackgroundType type, Rect bounds)
    {
        // Rebuilding the rect from its corners gives a positive size; any non-positive result
        // falls back to the full drawable area.
        var normalizedBounds = new Rect(bounds.TopLeft, bounds.BottomRight);
        if (normalizedBounds.Width <= 0 || normalizedBounds.Height <= 0)
        {
            normalizedBounds = ResolveDrawableAreaRect();
        }

        // Each new snapshot starts in the OnTop layer mode. Both SolidAlpha and PatternAlpha take
        // the current opacity, so either type uses the same slider value.
        return new SlotBackgroundSnapshot
        {
            Type = type,
            LayerMode = BackgroundWindowLayerMode.OnTop,
            BoundsX = normalizedBounds.Left,
            BoundsY = normalizedBounds.Top,
            BoundsWidth = normalizedBounds.Width,
            BoundsHeight = normalizedBounds.Height,
            SolidColorArgb = System.Drawing.Color.FromArgb(_currentColor.R, _currentColor.G, _currentColor.B).ToArgb(),
            SolidAlpha = _currentOpacity,
            SolidBrightness = _currentBrightness,
            PatternAlpha = _currentOpacity
        };
    }

    /// <summary>
    /// Returns true when the tool creates a background layer.
    /// </summary>
    private static bool IsBackgroundTool(DrawingTool tool)
    {
        return tool is DrawingTool.BackgroundSolid or DrawingTool.BackgroundPattern or DrawingTool.BackgroundBlackCanvas;
    }

    /// <summary>
    /// Resolves background type from the active tool.
    /// </summary>
    private static BackgroundType ResolveBackgroundTypeForTool(DrawingTool tool)
    {
        // The black-canvas tool maps to the dark pattern. Every other tool, including
        // non-background tools, maps to Solid.
        return tool switch
        {
            DrawingTool.BackgroundPattern => BackgroundType.Pattern,
            DrawingTool.BackgroundBlackCanvas => BackgroundType.PatternDark,
            _ => BackgroundType.Solid
        };
    }

    /// <summary>
    /// Applies live color edits to the active solid background using the undo/redo stacks.
    /// </summary>
    private void TryUpdateActiveSolidBackgroundFromStyle()
    {
        // Only a background of the type that matches the active tool is edited. Merging lets a run
        // of colour edits share one undo entry, in the way PushBackgroundHistory allows.
        if (_activeTool == DrawingTool.BackgroundSolid && _activeBackground.Type == BackgroundType.Solid)
        {
            var updated = CloneBackground(_activeBackground);
            updated.SolidColorArgb = System.Drawing.Color.FromArgb(_currentColor.R, _currentColor.G, _currentColor.B).ToArgb();
            updated.SolidAlpha = _currentOpacity;
            updated.SolidBrightness = _currentBrightness;
            ApplyBackgroundWithHistory(updated, mergeWithPrevious: true);
            return;
        }

        // Pattern backgrounds only take opacity changes. Because merging requires Solid, each
        // pattern edit records its own history entry.
        if ((_activeTool == DrawingTool.BackgroundPattern && _activeBackground.Type == BackgroundType.Pattern) ||
            (_activeTool == DrawingTool.BackgroundBlackCanvas && _activeBackground.Type == BackgroundType.PatternDark))
        {
            var updated = CloneBackground(_activeBackground);
            updated.PatternAlpha = _currentOpacity;
            ApplyBackgroundWithHistory(updated, mergeWithPrevious: true);
        }
    }

    /// <summary>
    /// Applies a background snapshot and records history when actual state changes.
    /// </summary>
    private void ApplyBackgroundWithHistory(SlotBackgroundSnapshot next, bool mergeWithPrevious = false, bool recordHistoryAction = true)
    {
        // The state before the change is cloned first, so the history entry cannot share an object
        // with the live background.
        var before = CloneBackground(_activeBackground);
        var normalizedNext = NormalizeBackground(next);
        // An unchanged snapshot is still applied so the visual is redrawn, but nothing is pushed
        // to history. Values within 0.01 count as unchanged.
        if (BackgroundEquals(before, normalizedNext))
        {
            ApplyBackground(normalizedNext);
            return;
        }

        ApplyBackground(normalizedNext);
        // During undo or redo replay, or when the caller opts out, the change is applied but not
        // recorded.
        if (_isApplyingBackgroundHistory || !recordHistoryAction)
        {
            return;
        }

        PushBackgroundHistory(before, normalizedNext, mergeWithPrevious);
    }

    /// <summary>
    /// Applies a normalized background snapshot and renders its visual representation.
    /// </summary>
    private void ApplyBackground(SlotBackgroundSnapshot snapshot)
    {
        // The snapshot is normalized again here because undo and redo call this method directly.
        // Storing the slot document afterwards keeps it in step with what is shown.
        _activeBackground = NormalizeBackground(snapshot);
        RenderBackgroundVisual();
        _slotDocumentsByIndex[_activeSlotIndex] = CaptureCurrentSlotDocument();
    }

    /// <summary>
    /// Renders the current background in the dedicated background layer.
    /// </summary>
    private void RenderBackgroundVisual()
    {
        // The layer window is only touched when it is already shown; otherwise it is left alone.
        var wasLayerWindowShown = _isBackgroundLayerWindowShown;

        // A None background clears the overlay visual completely and hides any content in the
        // layer window.
        if (_activeBackground.Type == BackgroundType.None)
        {
            _backgroundVisual.Visibility = Visibility.Collapsed;
            _backgroundVisual.Fill = null;
            _backgroundVisual.Width = 0;
            _backgroundVisual.Height = 0;
            if (wasLayerWindowShown)
            {
                _backgroundLayerWindow.SetHostVisible(false);
                _backgroundLayerWindow.ClearBackgroundVisual();
            }

            ApplyBackgroundLayerMode(_activeBackground.LayerMode);
            return;
        }

        // The stored bounds may reach past the drawable area, so they are clipped here at render
        // time and not when stored.
        var bounds = NormalizeBackgroundBounds(_activeBackground);
        // An empty clip hides the visual but leaves its fill and size as they were.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            _backgroundVisual.Visibility = Visibility.Collapsed;
            if (wasLayerWindowShown)
            {
                _backgroundLayerWindow.SetHostVisible(false);
                _backgroundLayerWindow.ClearBackgroundVisual();
            }

            ApplyBackgroundLayerMode(_activeBackground.LayerMode);
            return;
        }

        System.Windows.Media.Brush fill = _activeBackground.Type switch
        {
            BackgroundType.Pattern => CreatePatternBrush(_activeBackground.PatternAlpha, dark: false),
            BackgroundType.PatternDark => CreatePatternBrush(_activeBackground.PatternAlpha, dark: true),
            _ => new System.Windows.Media.SolidColorBrush(ResolveSolidBackgroundColor(_activeBackground))
        };

        // Modes other than OnTop are drawn by the desktop layer window, in physical screen pixels,
        // when that window is shown.
        if (wasLayerWindowShown && _activeBackground.LayerMode != BackgroundWindowLayerMode.OnTop)
        {
            SyncBackgroundLayerWindowBounds();
            // Both corners are converted separately, and Min and Abs restore their order in case
            // the conversion flips an axis.
            var p1 = ConvertWindowPointToGlobalPixels(bounds.TopLeft);
            var p2 = ConvertWindowPointToGlobalPixels(bounds.BottomRight);
            var left = (int)Math.Round(Math.Min(p1.X, p2.X));
            var top = (int)Math.Round(Math.Min(p1.Y, p2.Y));
            var width = (int)Math.Round(Math.Abs(p2.X - p1.X));
            var height = (int)Math.Round(Math.Abs(p2.Y - p1.Y));

            _backgroundLayerWindow.SetHostVisible(_drawingsVisible);
            _backgroundLayerWindow.SetBackgroundVisualGlobalPixels(left, top, width, height, fill, showVisual: _drawingsVisible);

            // Keep overlay background visual hidden because desktop layer renders it.
            _backgroundVisual.Visibility = Visibility.Collapsed;
            _backgroundVisual.Fill = null;
            _backgroundVisual.Width = 0;
            _backgroundVisual.Height = 0;
        }
        else
        {
            // This branch draws on the overlay canvas. Any content in the layer window is removed
            // first, so the background does not appear twice.
            if (wasLayerWindowShown)
            {
                _backgroundLayerWindow.SetHostVisible(false);
                _backgroundLayerWindow.ClearBackgroundVisual();
            }

            Canvas.SetLeft(_backgroundVisual, bounds.Left);
            Canvas.SetTop(_backgroundVisual, bounds.Top);
            _backgroundVisual.Width = bounds.Width;
            _backgroundVisual.Height = bounds.Height;
            _backgroundVisual.Fill = fill;
            _backgroundVisual.Visibility = _drawingsVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        // The layer mode is applied on every exit path, so the window stacking always matches the
        // snapshot.
        ApplyBackgroundLayerMode(_activeBackground.LayerMode);
    }

    /// <summary>
    /// Clamps background bounds to the visible drawable area.
    /// </summary>
    private Rect NormalizeBackgroundBounds(SlotBackgroundSnapshot background)
    {
        // Unlike BuildClampedRect, this starts from stored origin and size values instead of two
        // corner points.
        var raw = new Rect(background.BoundsX, background.BoundsY, background.BoundsWidth, background.BoundsHeight);
        var drawableArea = ResolveDrawableAreaRect();
        var clamped = Rect.Intersect(raw, drawableArea);
        if (clamped.Width <= 0d || clamped.Height <= 0d)
        {
            return Rect.Empty;
        }

        return clamped;
    }

    /// <summary>
    /// Resolves solid background color including alpha and brightness.
    /// </summary>
    private static WpfColor ResolveSolidBackgroundColor(SlotBackgroundSnapshot background)
    {
        // Any alpha in the stored ARGB is ignored; opacity comes from SolidAlpha alone.
        var baseColor = System.Drawing.Color.FromArgb(background.SolidColorArgb);
        var brightness = Math.Clamp(background.SolidBrightness, 0d, 1d);
        // Example: RGB (200,100,50) with brightness 0.5 and alpha 0.5 gives alpha 128 and RGB
        // (100,50,25). Brightness scales the colour towards black.
        var alpha = (byte)Math.Clamp((int)Math.Round(Math.Clamp(background.SolidAlpha, 0d, 1d) * 255d), 0, 255);
        var r = (byte)Math.Clamp((int)Math.Round(baseColor.R * brightness), 0, 255);
        var g = (byte)Math.Clamp((int)Math.Round(baseColor.G * brightness), 0, 255);
        var b = (byte)Math.Clamp((int)Math.Round(baseColor.B * brightness), 0, 255);
        return WpfColor.FromArgb(alpha, r, g, b);
    }

    /// <summary>
    /// Creates a drawing brush for light or dark square-grid background patterns.
    /// </summary>
    private static System.Windows.Media.Brush CreatePatternBrush(double alpha, bool dark)
    {
        // Opacity scales only the alpha channel; the RGB values of the pattern stay fixed.
        var normalizedAlpha = Math.Clamp(alpha, 0d, 1d);

        // WithAlpha(255) gives the tile's alpha byte; for example, an opacity of 0.5 gives 128.
        byte WithAlpha(byte value) =>
            (byte)Math.Clamp((int)Math.Round(value * normalizedAlpha), 0, 255);

        var drawing = new System.Windows.Media.DrawingGroup();
        using (var context = drawing.Open())
        {
            var backgroundColor = dark
                ? WpfColor.FromArgb(WithAlpha(255), 28, 28, 28)
                : WpfColor.FromArgb(WithAlpha(255), 250, 250, 250);
            var gridMinorColor = dark
                ? WpfColor.FromArgb(WithAlpha(255), 42, 42, 42)
                : WpfColor.FromArgb(WithAlpha(255), 238, 238, 238);
            var gridMajorColor = dark
                ? WpfColor.FromArgb(WithAlpha(255), 58, 58, 58)
                : WpfColor.FromArgb(WithAlpha(255), 208, 208, 208);

            // One 64x64 tile holds the base fill and the grid, and the brush repeats it across the
            // background.
            context.DrawRectangle(
                new System.Windows.Media.SolidColorBrush(backgroundColor),
                null,
                new Rect(0, 0, 64, 64));

            var minorPen = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(gridMinorColor), 1d);
            var majorPen = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(gridMajorColor), 1d);
            // Lines are drawn every 4 units, and every 16th unit gets the major pen. On each axis
            // that is 17 positions, 5 of them major (0, 16, 32, 48, 64).
            for (double x = 0; x <= 64d; x += 4d)
            {
                // The small tolerance guards the modulo test against floating-point drift in the
                // loop variable.
                var pen = Math.Abs(x % 16d) < 0.001 ? majorPen : minorPen;
                context.DrawLine(pen, new Point(x, 0), new Point(x, 64));
                context.DrawLine(pen, new Point(0, x), new Point(64, x));
            }
        }

        // Absolute viewbox and viewport units with Stretch None keep each grid cell at a fixed
        // size, whatever the size of the background.
        var brush = new System.Windows.Media.DrawingBrush(drawing)
        {
            TileMode = System.Windows.Media.TileMode.Tile,
            Stretch = System.Windows.Media.Stretch.None,
            Viewbox = new Rect(0, 0, 64, 64),
            ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 64, 64),
            ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute
        };
        // Freezing makes the brush immutable, so it can be shared and is never changed after
        // creation.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Normalizes background snapshot values to safe defaults.
    /// </summary>
    private SlotBackgroundSnapshot NormalizeBackground(SlotBackgroundSnapshot snapshot)
    {
        // A null snapshot is treated like a default one instead of failing.
        snapshot ??= new SlotBackgroundSnapshot();
        // For None, every other field is reset, so two None snapshots always compare as equal.
        if (snapshot.Type == BackgroundType.None)
        {
            return new SlotBackgroundSnapshot
            {
                Type = BackgroundType.None,
                LayerMode = BackgroundWindowLayerMode.OnTop
            };
        }

        var rawBounds = new Rect(snapshot.BoundsX, snapshot.BoundsY, snapshot.BoundsWidth, snapshot.BoundsHeight);
        // A non-positive size falls back to the full drawable area. These bounds are not clipped
        // here; clipping happens at render time.
        if (rawBounds.Width <= 0 || rawBounds.Height <= 0)
        {
            rawBounds = ResolveDrawableAreaRect();
        }

        return new SlotBackgroundSnapshot
        {
            Type = snapshot.Type,
            LayerMode = Enum.IsDefined(snapshot.LayerMode) ? snapshot.LayerMode : BackgroundWindowLayerMode.OnTop,
            BoundsX = rawBounds.Left,
            BoundsY = rawBounds.Top,
            BoundsWidth = rawBounds.Width,
            BoundsHeight = rawBounds.Height,
            SolidColorArgb = snapshot.SolidColorArgb,
            SolidAlpha = Math.Clamp(snapshot.SolidAlpha, 0d, 1d),
            SolidBrightness = Math.Clamp(snapshot.SolidBrightness, 0d, 1d),
            PatternAlpha = Math.Clamp(snapshot.PatternAlpha, 0d, 1d)
        };
    }

    /// <summary>
    /// Clones a background snapshot defensively.
    /// </summary>
    private static SlotBackgroundSnapshot CloneBackground(SlotBackgroundSnapshot source)
    {
        // A field-by-field copy with no clamping keeps history entries apart from the live object.
        // Only an undefined layer mode is corrected.
        source ??= new SlotBackgroundSnapshot();
        return new SlotBackgroundSnapshot
        {
            Type = source.Type,
            LayerMode = Enum.IsDefined(source.LayerMode) ? source.LayerMode : BackgroundWindowLayerMode.OnTop,
            BoundsX = source.BoundsX,
            BoundsY = source.BoundsY,
            BoundsWidth = source.BoundsWidth,
            BoundsHeight = source.BoundsHeight,
            SolidColorArgb = source.SolidColorArgb,
            SolidAlpha = source.SolidAlpha,
            SolidBrightness = source.SolidBrightness,
            PatternAlpha = source.PatternAlpha
        };
    }

    /// <summary>
    /// Compares relevant background fields.
    /// </summary>
    private static bool BackgroundEquals(SlotBackgroundSnapshot left, SlotBackgroundSnapshot right)
    {
        // The double fields use a 0.01 tolerance, so alpha 0.500 and 0.505 count as equal and
        // record no history.
        return left.Type == right.Type &&
               left.LayerMode == right.LayerMode &&
               Math.Abs(left.BoundsX - right.BoundsX) < 0.01 &&
               Math.Abs(left.BoundsY - right.BoundsY) < 0.01 &&
               Math.Abs(left.BoundsWidth - right.BoundsWidth) < 0.01 &&
               Math.Abs(left.BoundsHeight - right.BoundsHeight) < 0.01 &&
               left.SolidColorArgb == right.SolidColorArgb &&
               Math.Abs(left.SolidAlpha - right.SolidAlpha) < 0.01 &&
               Math.Abs(left.SolidBrightness - right.SolidBrightness) < 0.01 &&
               Math.Abs(left.PatternAlpha - right.PatternAlpha) < 0.01;
    }

    /// <summary>
    /// Pushes a background command into undo stack and clears redo.
    /// </summary>
    private void PushBackgroundHistory(SlotBackgroundSnapshot before, SlotBackgroundSnapshot after, bool mergeWithPrevious)
    {
        // Merging happens only when the last entry ended in a Solid background with the same
        // bounds that this change starts from.
        if (mergeWithPrevious && _backgroundUndoStack.Last is not null)
        {
            var previous = _backgroundUndoStack.Last.Value;
            if (previous.After.Type == BackgroundType.Solid &&
                before.Type == BackgroundType.Solid &&
                Math.Abs(previous.After.BoundsX - before.BoundsX) < 0.01 &&
                Math.Abs(previous.After.BoundsY - before.BoundsY) < 0.01 &&
                Math.Abs(previous.After.BoundsWidth - before.BoundsWidth) < 0.01 &&
                Math.Abs(previous.After.BoundsHeight - before.BoundsHeight) < 0.01)
            {
                // The merged entry keeps the oldest Before and the newest After, so one undo
                // reverts the whole run. No new global undo operation is registered, because the
                // earlier entry already did so.
                _backgroundUndoStack.RemoveLast();
                _backgroundUndoStack.AddLast(new BackgroundHistoryEntry(previous.Before, CloneBackground(after)));
                _backgroundRedoStack.Clear();
                return;
            }
        }

        _backgroundUndoStack.AddLast(new BackgroundHistoryEntry(CloneBackground(before), CloneBackground(after)));
        // The undo stack holds at most 30 entries; the oldest are dropped first.
        while (_backgroundUndoStack.Count > 30)
        {
            _backgroundUndoStack.RemoveFirst();
        }

        // Any new recorded change makes the redo entries invalid, so they are cleared.
        _backgroundRedoStack.Clear();
        RegisterGlobalUndoOperation(GlobalUndoOperationKind.Background);
    }

    /// <summary>
    /// Undoes the last background operation.
    /// </summary>
    private bool TryUndoBackgroundOperation()
    {
        if (_backgroundUndoStack.Last is null || _isApplyingBackgroundHistory)
        {
            return false;
        }

        // The entry is popped before it is applied. If applying throws, the entry is gone from
        // both stacks.
        var entry = _backgroundUndoStack.Last.Value;
        _backgroundUndoStack.RemoveLast();
        // The flag stops ApplyBackgroundWithHistory from recording history while the replay runs,
        // and the finally block resets it even on failure.
        _isApplyingBackgroundHistory = true;
        try
        {
            ApplyBackground(entry.Before);
        }
        finally
        {
            _isApplyingBackgroundHistory = false;
        }

        // The redo stack has the same 30-entry cap as the undo stack.
        _backgroundRedoStack.AddLast(entry);
        while (_backgroundRedoStack.Count > 30)
        {
            _backgroundRedoStack.RemoveFirst();
        }

        return true;
    }

    /// <summary>
    /// Redoes the last undone background operation.
    /// </summary>
    private bool TryRedoBackgroundOperation()
    {
        if (_backgroundRedoStack.Last is null || _isApplyingBackgroundHistory)
        {
            return false;
        }

        // Redo applies the entry's After state and moves the entry back onto the undo stack, which
        // is capped at 30.
        var entry = _backgroundRedoStack.Last.Value;
        _backgroundRedoStack.RemoveLast();
        _isApplyingBackgroundHistory = true;
        try
        {
            ApplyBackground(entry.After);
        }
        finally
        {
            _isApplyingBackgroundHistory = false;
        }

        _backgroundUndoStack.AddLast(entry);
        while (_backgroundUndoStack.Count > 30)
        {
            _backgroundUndoStack.RemoveFirst();
        }

        return true;
    }

    /// <summary>
    /// Clears background undo/redo stacks when slot context changes.
    /// </summary>
    private void ClearBackgroundHistory()
    {
        _backgroundUndoStack.Clear();
        _backgroundRedoStack.Clear();
    }

    /// <summary>
    /// Centers the counter preview over the monitor currently containing the mouse.
    /// </summary>
    private void UpdateCounterPreviewPlacement()
    {
        if (CounterPreviewRoot.Visibility != Visibility.Visible)
        {
            return;
        }

        // The WinForms cursor and screen bounds are in physical pixels; PointFromScreen converts
        // them to window coordinates.
        var cursorPosition = System.Windows.Forms.Cursor.Position;
        var screen = System.Windows.Forms.Screen.FromPoint(cursorPosition);
        var topLeft = PointFromScreen(new Point(screen.Bounds.Left, screen.Bounds.Top));
        var bottomRight = PointFromScreen(new Point(screen.Bounds.Right, screen.Bounds.Bottom));
        var monitorCenter = new Point(
            (topLeft.X + bottomRight.X) / 2d,
            (topLeft.Y + bottomRight.Y) / 2d);

        // The margin places the top-left corner so that the preview's declared Width and Height
        // centre it on the monitor.
        CounterPreviewRoot.Margin = new Thickness(
            monitorCenter.X - (CounterPreviewRoot.Width / 2d),
            monitorCenter.Y - (CounterPreviewRoot.Height / 2d),
            0,
            0);
    }

    /// <summary>
    /// Syncs the PostIt preview position and dimensions.
    /// </summary>
    private void UpdatePostItPreviewPlacement(Point point)
    {
        if (PostItPreviewRoot.Visibility != Visibility.Visible)
        {
            return;
        }

        // A PostIt preview is square, so width and height both use the tool's default size.
        var size = _postItTool.DefaultPostItSize;
        PostItPreviewRoot.Width = size;
        PostItPreviewRoot.Height = size;
        PostItPreviewRect.Width = size;
        PostItPreviewRect.Height = size;
        var brightenedColor = GetBrightenedColor();
        // Alpha 80 of 255 keeps the preview translucent so the content beneath it stays visible.
        PostItPreviewRect.Fill = new System.Windows.Media.SolidColorBrush(WpfColor.FromArgb(80, brightenedColor.R, brightenedColor.G, brightenedColor.B));
        // The fold is 22% of the size but at least 10. For a size of 100 the fold is 22 and the
        // path is M 78,0 L 100,0 100,22 Z.
        var foldSize = Math.Max(10, size * 0.22);
        // Invariant formatting keeps a dot as the decimal separator, which the geometry parser
        // requires in every culture.
        PostItPreviewFold.Data = System.Windows.Media.Geometry.Parse(FormattableString.Invariant($"M {size - foldSize},{0} L {size},{0} {size},{foldSize} Z"));

        // A 14-unit offset places the preview below and to the right of the pointer.
        Canvas.SetLeft(PostItPreviewRoot, point.X + 14);
        Canvas.SetTop(PostItPreviewRoot, point.Y + 14);
    }
}
