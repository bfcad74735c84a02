/*
 * Decides which overlay element may take a pointer event, keeps every stacked layer sized to the
 * overlay canvas, and shows the frozen screen capture as a background image placed over its
 * monitor. It also derives the counter tool's activation and the canvas hit-test switch from the
 * radial menu's visibility and pinning and from the active tool. SyncCounterLayerBounds resizes
 * the layers first, then re-renders the background and reapplies the freeze image, so the image is
 * placed against the new sizes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow
{
    /// <summary>
    /// The radial is laid out in a square of CanvasSize, so its center is half that on both axes;
    /// for example, CanvasSize 300 gives (150, 150).
    /// </summary>
    private Point GetRadialLocalCenter()
    {
        var center = _layoutConfig.CanvasSize / 2.0;
        return new Point(center, center);
    }

    /// <summary>
    /// Pointer events that start inside the radial, the recording controls or the counter editor
    /// are refused. A source that is not a DependencyObject skips that check, and the decision then
    /// rests only on whether the overlay point lies in the free drawing area.
    /// </summary>
    private bool CanHandleInputLabelCanvasPointer(object source, Point pointInOverlay)
    {
        if (source is DependencyObject sourceElement)
        {
            if (IsDescendantOf(sourceElement, RadialRoot) ||
                IsDescendantOf(sourceElement, RecordingControlsPanel) ||
                IsDescendantOf(sourceElement, CounterEditHost))
            {
                return false;
            }
        }

        return _interactionZones.IsCursorOverFreeDrawingArea(pointInOverlay);
    }

    /// <summary>
    /// Only the counter editor host is excluded here; every other source, including
    /// non-DependencyObject ones, is accepted.
    /// </summary>
    private bool CanHandleCounterCanvasPointer(object source)
    {
        if (source is DependencyObject sourceElement &&
            IsDescendantOf(sourceElement, CounterEditHost))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Walks up visual parents only. VisualTreeHelper.GetParent throws for non-visual elements, so
    /// the walk stops at the first one and returns false even if the ancestor lies above it in the
    /// logical tree.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject source, DependencyObject ancestor)
    {
        DependencyObject? current = source;
        while (current != null)
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }

            current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : null;
        }

        return false;
    }

    private void SyncCounterLayerBounds()
    {
        // Before the first layout pass ActualWidth and ActualHeight are 0, so the window's Width
        // and Height are used instead.
        var width = OverlayCanvas.ActualWidth > 0 ? OverlayCanvas.ActualWidth : Width;
        var height = OverlayCanvas.ActualHeight > 0 ? OverlayCanvas.ActualHeight : Height;

        FrozenBackgroundLayer.Width = width;
        FrozenBackgroundLayer.Height = height;
        BackgroundLayer.Width = width;
        BackgroundLayer.Height = height;
        ShapeFillLayer.Width = width;
        ShapeFillLayer.Height = height;
        ShapeTextLayer.Width = width;
        ShapeTextLayer.Height = height;
        TextLayer.Width = width;
        TextLayer.Height = height;
        CounterLayer.Width = width;
        CounterLayer.Height = height;
        PostItLayer.Width = width;
        PostItLayer.Height = height;
        ShapePreviewLayer.Width = width;
        ShapePreviewLayer.Height = height;
        FocusLayer.Width = width;
        FocusLayer.Height = height;
        MoveSelectionLayer.Width = width;
        MoveSelectionLayer.Height = height;
        ScreenshotLayer.Width = width;
        ScreenshotLayer.Height = height;
        MouseHighlightLayer.Width = width;
        MouseHighlightLayer.Height = height;

        // The background refresh runs after the layer sizes are set, and the freeze image is
        // placed last.
        SyncBackgroundLayerWindowBounds();
        RenderBackgroundVisual();
        ApplyScreenFreezeBackgroundVisual();
    }

    /// <summary>
    /// With no capture stored, the frozen image is cleared and collapsed.
    /// </summary>
    private void ApplyScreenFreezeBackgroundVisual()
    {
        if (_screenFreezeCapture is { } capture)
        {
            ApplyCaptureBackgroundVisual(capture);
        }
        else
        {
            FrozenBackgroundImage.Source = null;
            FrozenBackgroundImage.Visibility = Visibility.Collapsed;
        }
    }

    private void ApplyCaptureBackgroundVisual(ScreenFreezeCapture capture)
    {
        // Empty image bytes or a non-positive monitor size cannot be shown, so the image is hidden
        // instead.
        if (capture.ImageBytes.Length == 0 ||
            capture.MonitorWidth <= 0 ||
            capture.MonitorHeight <= 0)
        {
            FrozenBackgroundImage.Source = null;
            FrozenBackgroundImage.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            using var stream = new MemoryStream(capture.ImageBytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the bitmap stays valid after the
            // using block disposes the stream. Freezing makes it immutable.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            if (bitmap.CanFreeze)
            {
                bitmap.Freeze();
            }

            var monitorRectGlobal = new Rect(
                capture.MonitorLeft,
                capture.MonitorTop,
                capture.MonitorWidth,
                capture.MonitorHeight);
            // The capture's monitor rectangle is in global pixels and is converted to window DIPs
            // so the image covers that monitor's area in the canvas. Math.Max(1, …) keeps the size
            // positive when the converted rect collapses.
            var monitorRectLocal = ConvertGlobalPixelRectToWindowDip(monitorRectGlobal);

            FrozenBackgroundImage.Source = bitmap;
            FrozenBackgroundImage.Width = Math.Max(1, monitorRectLocal.Width);
            FrozenBackgroundImage.Height = Math.Max(1, monitorRectLocal.Height);
            System.Windows.Controls.Canvas.SetLeft(FrozenBackgroundImage, monitorRectLocal.Left);
            System.Windows.Controls.Canvas.SetTop(FrozenBackgroundImage, monitorRectLocal.Top);
            FrozenBackgroundImage.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to apply frozen background.", ex);
            FrozenBackgroundImage.Source = null;
            FrozenBackgroundImage.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The counter is interactive only when drawings are visible, Counter is the active tool, the
    /// window is shown and not minimized, and the radial is either hidden or pinned. The custom
    /// cursor is suppressed while an unpinned radial is visible. Example: radial visible and
    /// pinned, so the counter is active and the cursor is not suppressed.
    /// </summary>
    private void ApplyCounterActivationState()
    {
        var radialVisible = IsRadialInterfaceVisible() || _isRadialVisible;
        var pinnedRadialVisible = _isRadialPinned && radialVisible;
        var counterInteractiveContext = _drawingsVisible && _activeTool == DrawingTool.Counter && IsVisible && WindowState != WindowState.Minimized &&
                                        (!radialVisible || pinnedRadialVisible);
        _counterTool.SetActive(counterInteractiveContext);
        _counterTool.SetSuppressCustomCursor(radialVisible && !_isRadialPinned);
        CounterLayer.IsHitTestVisible = counterInteractiveContext;
        UpdateCounterPreviewPlacement();
        UpdateToolCursorVisual();
    }

    private void ApplyOverlayCanvasHitTestPolicy()
    {
        // A pinned, visible radial with Idle or ArrowPen active, and no forced radial input, lets
        // clicks fall through; the radial clause below then does not force canvas input.
        var pinnedRadialPassesClicksThrough = _isRadialPinned &&
                                             _isRadialVisible &&
                                             !_forceRadialInputWhileVisible &&
                                             _activeTool is DrawingTool.Idle or DrawingTool.ArrowPen;
        // When true, the Counter clause below contributes nothing, and canvas input depends on the
        // remaining clauses.
        var pinnedRadialWithActiveToolShouldPreserveCanvasInput = _forceRadialInputWhileVisible &&
                                                                 (_isRadialVisible || IsRadialInterfaceVisible()) &&
                                                                 _activeTool == DrawingTool.Counter;
        var shouldAcceptCanvasInput = _screenshotTool.RequiresPointerCapture(_activeTool) ||
                                      (_isRadialVisible && !pinnedRadialPassesClicksThrough) ||
                                      _activeTool is DrawingTool.Idle or DrawingTool.Move ||
                                      (_activeTool == DrawingTool.Counter && !pinnedRadialWithActiveToolShouldPreserveCanvasInput) ||
                                      _activeTool == DrawingTool.PostIt ||
                                      _activeTool == DrawingTool.Text ||
                                      _activeTool == DrawingTool.LabelText ||
                                      _activeTool == DrawingTool.InputLabel ||
                                      _activeTool == DrawingTool.FocusBlur ||
                                      _activeTool == DrawingTool.FocusSpotlight ||
                                      _activeTool == DrawingTool.FocusMask ||
                                      _activeTool == DrawingTool.FocusSnapshot ||
                                      _activeTool == DrawingTool.Zoom ||
                                      _activeTool == DrawingTool.BackgroundSolid ||
                                      _activeTool == DrawingTool.BackgroundPattern ||
                                      _activeTool == DrawingTool.BackgroundBlackCanvas ||
                                      IsShapeTool(_activeTool);

        OverlayCanvas.IsHitTestVisible = shouldAcceptCanvasInput;
        // A Transparent brush, unlike a null background, makes empty canvas areas hit-testable
        // whenever IsHitTestVisible is on.
        OverlayCanvas.Background = Brushes.Transparent;
        LogCanvasDependencyMismatchIfAny("ApplyOverlayCanvasHitTestPolicy");
    }
}
