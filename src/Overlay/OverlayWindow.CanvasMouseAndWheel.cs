/*
 * Sizes the overlay to span every monitor, maps global pixel positions into window DIPs, and
 * routes mouse, wheel and radial-menu input to the drawing tools and to event subscribers. Wheel
 * input runs through a fixed chain of handlers: the first one that claims the delta marks the
 * event handled and stops the chain, and resizing the active tool comes last. Wheel edits of
 * selected drawables open a history gesture and restart a commit timer, so one burst of notches is
 * committed later as a group. A separate background window is layered under the overlay, and its
 * bounds and layer helpers do nothing until EnsureBackgroundLayerWindowShown has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using QuickPen.App.Domain;
using QuickPen.App.Native;
using QuickPen.App.RadialMenu;
using WinForms = System.Windows.Forms;

namespace QuickPen.App.Overlay
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// Returns the cursor and its display's bounds in the same window DIP space. The bounds are
        /// converted corner by corner from pixels, so the rectangle can be compared directly with
        /// the local cursor.
        /// </summary>
        private (Point LocalCursor, Rect DisplayBounds, string DeviceName) ResolveLocalCursor(Point globalCursorInPixels)
        {
            var screen = ResolveScreenForGlobalPoint(globalCursorInPixels);
            var bounds = screen.Bounds;
            var localCursor = ConvertGlobalPixelsToWindowDip(globalCursorInPixels);
            var boundsOrigin = ConvertGlobalPixelsToWindowDip(new Point(bounds.Left, bounds.Top));
            var boundsEnd = ConvertGlobalPixelsToWindowDip(new Point(bounds.Right, bounds.Bottom));
            var displayBounds = new Rect(boundsOrigin, boundsEnd);
            return (localCursor, displayBounds, screen.DeviceName);
        }

        /// <summary>
        /// Rounds the fractional pixel point to whole pixels, because WinForms screen bounds use
        /// integer coordinates.
        /// </summary>
        private static WinForms.Screen ResolveScreenForGlobalPoint(Point globalCursorInPixels)
        {
            var point = new System.Drawing.Point(
                (int)Math.Round(globalCursorInPixels.X),
                (int)Math.Round(globalCursorInPixels.Y));

            // Takes the first screen whose bounds contain the point; Screen.FromPoint is the
            // fallback and returns the nearest screen when the point is on none of them.
            return WinForms.Screen.AllScreens.FirstOrDefault(screen => screen.Bounds.Contains(point))
                   ?? WinForms.Screen.FromPoint(point);
        }

        /// <summary>
        /// Position and size only take effect on a window in the Normal state, so any maximized or
        /// minimized state is cleared first. Width and height are kept at 1 DIP or more. When the
        /// screen union cannot be resolved, WPF's virtual-screen metrics are used instead.
        /// </summary>
        private void ConfigureVirtualDesktopBounds()
        {
            WindowState = WindowState.Normal;
            if (TryResolveVirtualDesktopBoundsDip(out var desktopBoundsDip))
            {
                Left = desktopBoundsDip.Left;
                Top = desktopBoundsDip.Top;
                Width = Math.Max(1.0, desktopBoundsDip.Width);
                Height = Math.Max(1.0, desktopBoundsDip.Height);
            }
            else
            {
                Left = SystemParameters.VirtualScreenLeft;
                Top = SystemParameters.VirtualScreenTop;
                Width = SystemParameters.VirtualScreenWidth;
                Height = SystemParameters.VirtualScreenHeight;
            }

            // The counter layer follows the overlay's new bounds, so it must run after Left, Top,
            // Width and Height are set.
            SyncCounterLayerBounds();
        }

        /// <summary>
        /// Builds the pixel union of all screens, then converts it to DIPs in the overlay's own
        /// coordinate space. Returns false for no screens or an empty area.
        /// </summary>
        private bool TryResolveVirtualDesktopBoundsDip(out Rect boundsDip)
        {
            boundsDip = Rect.Empty;
            var screens = WinForms.Screen.AllScreens;
            if (screens == null || screens.Length == 0)
            {
                return false;
            }

            var left = screens.Min(screen => screen.Bounds.Left);
            var top = screens.Min(screen => screen.Bounds.Top);
            var right = screens.Max(screen => screen.Bounds.Right);
            var bottom = screens.Max(screen => screen.Bounds.Bottom);
            // With no PresentationSource (no HWND yet), PointFromScreen cannot be used, so the
            // pixel rectangle is returned unscaled.
            var source = PresentationSource.FromVisual(this);
            if (source == null)
            {
                boundsDip = new Rect(left, top, right - left, bottom - top);
                return boundsDip.Width > 0.0 && boundsDip.Height > 0.0;
            }

            // PointFromScreen gives window-relative DIPs, and adding Left/Top makes them absolute.
            // At 150% scaling with the window at the origin, the pixel corner (3840,1080) becomes
            // (2560,720).
            var relativeTopLeft = PointFromScreen(new System.Windows.Point(left, top));
            var relativeBottomRight = PointFromScreen(new System.Windows.Point(right, bottom));
            var rawLeft = Left + relativeTopLeft.X;
            var rawTop = Top + relativeTopLeft.Y;
            var rawRight = Left + relativeBottomRight.X;
            var rawBottom = Top + relativeBottomRight.Y;
            // Min/Max put the corners back in order, so the Rect stays valid even if the transform
            // swaps them.
            boundsDip = new Rect(
                new System.Windows.Point(Math.Min(rawLeft, rawRight), Math.Min(rawTop, rawBottom)),
                new System.Windows.Point(Math.Max(rawLeft, rawRight), Math.Max(rawTop, rawBottom)));
            return boundsDip.Width > 0.0 && boundsDip.Height > 0.0;
        }

        /// <summary>
        /// Uses the flag to make showing the background window idempotent, so later calls do not
        /// call Show again.
        /// </summary>
        private void EnsureBackgroundLayerWindowShown()
        {
            if (_isBackgroundLayerWindowShown)
            {
                return;
            }

            _backgroundLayerWindow.Show();
            _isBackgroundLayerWindowShown = true;
        }

        /// <summary>
        /// Does nothing until the background window has been shown. It then copies the overlay's
        /// current DIP bounds onto it.
        /// </summary>
        private void SyncBackgroundLayerWindowBounds()
        {
            if (!_isBackgroundLayerWindowShown)
            {
                return;
            }

            _backgroundLayerWindow.UpdateWindowBounds(Left, Top, Width, Height);
        }

        /// <summary>
        /// Does nothing before the background window is shown. With no background, or with drawings
        /// hidden, it resets the manager instead of layering.
        /// </summary>
        private void ApplyBackgroundLayerMode(BackgroundWindowLayerMode mode)
        {
            if (!_isBackgroundLayerWindowShown)
            {
                return;
            }

            if (_activeBackground.Type == BackgroundType.None || !_drawingsVisible)
            {
                _backgroundLayerWindowManager.Reset();
                return;
            }

            var backgroundHwnd = new WindowInteropHelper(_backgroundLayerWindow).Handle;
            // Prefers the overlay's HwndSource handle and falls back to a WindowInteropHelper
            // handle.
            var overlayHwnd = _hwndSource?.Handle ?? new WindowInteropHelper(this).Handle;
            _backgroundLayerWindowManager.ApplyBackgroundLayerMode(mode, backgroundHwnd, overlayHwnd);
        }

        /// <summary>
        /// Lays the icon names at even angles on a circle of DebugMainIconRadius around the center
        /// and returns "name@(x,y)" entries joined by ';'. With 14 icons the step is 360/14 ≈
        /// 25.71°, so icon 3 sits at StartAngleDeg + 77.14°.
        /// </summary>
        private string BuildDebugIconPositionSummary(Point localCenter)
        {
            string[] icons =
            {
                "pen",
                "shapes",
                "eraser",
                "counter",
                "text",
                "label_text",
                "focus",
                "timer",
                "lock",
                "zoom",
                "tracker",
                "pointer",
                _drawingsVisible ? "hide" : "show",
                "clear"
            };

            var count = icons.Length;
            var step = 360.0 / count;
            var segments = new List<string>(count);

            for (var i = 0; i < count; i++)
            {
                var angleDeg = _layoutConfig.StartAngleDeg + (i * step);
                // Converts degrees to radians for Math.Cos/Sin. WPF's y axis points down, so
                // larger angles move clockwise on screen.
                var angleRad = angleDeg * Math.PI / 180.0;
                var x = localCenter.X + (Math.Cos(angleRad) * _layoutConfig.DebugMainIconRadius);
                var y = localCenter.Y + (Math.Sin(angleRad) * _layoutConfig.DebugMainIconRadius);
                segments.Add($"{icons[i]}@({x:F1},{y:F1})");
            }

            return string.Join(";", segments);
        }

        /// <summary>
        /// When the pinned radial menu is showing, a click on the canvas asks to leave pointer mode
        /// and is swallowed before any tool sees it.
        /// </summary>
        private void OnDrawingCanvasMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_isRadialPinned && (IsRadialInterfaceVisible() || _isRadialVisible))
            {
                PointerModeEscapeRequested?.Invoke();
                e.Handled = true;
                return;
            }

            // Only the eraser acts on button-down here; other tools leave the event to the
            // InkCanvas and the other handlers.
            if (_activeTool != DrawingTool.Eraser)
            {
                return;
            }

            var point = e.GetPosition(DrawingCanvas);
            EraseStrokeAtPoint(point);
        }

        private void OnDrawingCanvasMouseMove(object sender, MouseEventArgs e)
        {
            // The overlay-relative position is stored first, because the zoom icon and the tool
            // cursor updates read it.
            _lastPointerPositionInOverlay = e.GetPosition(OverlayCanvas);
            UpdateZoomMainIconByCursor();
            UpdateToolCursorPosition(_lastPointerPositionInOverlay);

            var point = e.GetPosition(DrawingCanvas);
            var leftButtonPressed = e.LeftButton == MouseButtonState.Pressed;

            // An active drawable interaction (such as a drag) takes priority and swallows the
            // move, so no freehand or eraser work runs.
            if (UpdateDrawableInteraction(point, leftButtonPressed))
            {
                e.Handled = true;
                return;
            }

            // Synthetic points and dwell tracking are added only while a freehand stroke is in
            // progress and the left button is still held.
            if (_isFreehandStrokeInProgress && IsFreehandTool(_activeTool) && leftButtonPressed)
            {
                AppendFreehandSyntheticPoint(point);
                UpdateFreehandDwell(point);
            }
            // The constraint preview runs on every move that reaches this point, whether or not
            // the button is down.
            UpdateFreehandConstraintPreview(point, leftButtonPressed);

            // Erasing by dragging: each move with the button held erases at the new point.
            if (_activeTool != DrawingTool.Eraser || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            EraseStrokeAtPoint(point);
        }

        private void OnDrawingCanvasMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Dwell is cancelled and deferred lifetime flushed before any branch, so no path below
            // skips them.
            CancelFreehandDwell();

            FlushDeferredLifetime();
            // A pending recognition ends the stroke here: freehand state is cleared, capture state
            // is reset, and the Pen gets Ink editing mode back. The release is swallowed.
            if (_freehandRecognitionPending)
            {
                _freehandRecognitionPending = false;
                _isFreehandStrokeInProgress = false;
                _freehandSyntheticPath.Clear();
                _freehandCaptureState.ResetForToolSwitch();
                HideFreehandConstraintPreview();
                if (_activeTool == DrawingTool.Pen)
                {
                    DrawingCanvas.EditingMode = InkCanvasEditingMode.Ink;
                }
                e.Handled = true;
                return;
            }

            // Ending a drawable interaction swallows the release, so freehand cleanup is skipped
            // for that gesture.
            if (EndDrawableInteraction())
            {
                e.Handled = true;
                return;
            }

            if (!IsFreehandTool(_activeTool))
            {
                return;
            }
            // While synthetic capture is active, stroke state is left alone for that capture path
            // to finish.
            if (_isFreehandSyntheticCaptureActive)
            {
                return;
            }

            _isFreehandStrokeInProgress = false;
            _freehandSyntheticPath.Clear();
            HideFreehandConstraintPreview();
        }

        /// <summary>
        /// Width and height both equal size, so the nib is round. Pressure is ignored, so every
        /// stroke has a uniform width, and FitToCurve smooths the points into Bézier curves.
        /// </summary>
        private void ConfigurePenAttributes(double size)
        {
            DrawingCanvas.DefaultDrawingAttributes = new DrawingAttributes
            {
                Color = GetFinalStrokeColor(),
                Width = size,
                Height = size,
                FitToCurve = true,
                IgnorePressure = true
            };
        }

        private void ApplyDrawingCanvasInteraction()
        {
            // Only these three tools make the canvas hit-testable. All other tools let input pass
            // to the overlay layers.
            var usesInkTransform =
                _activeTool == DrawingTool.Pen ||
                _activeTool == DrawingTool.Eraser ||
                _activeTool == DrawingTool.ArrowPen;

            // Ink editing mode is chosen by FreehandInputModePolicy from the tool and the radial
            // visibility; otherwise the canvas collects no ink.
            var useNativeInk = FreehandInputModePolicy.ShouldUseNativeInk(_activeTool, _isRadialVisible);
            DrawingCanvas.EditingMode = useNativeInk
                ? InkCanvasEditingMode.Ink
                : InkCanvasEditingMode.None;

            DrawingCanvas.IsHitTestVisible = usesInkTransform;
            LogCanvasDependencyMismatchIfAny("ApplyDrawingCanvasInteraction");
        }

        /// <summary>
        /// Canvas-level wheel chain. Its order matches OnWindowPreviewMouseWheel except for the
        /// Idle branch, so keep the two in step when reordering. Each handler that claims the delta
        /// ends the chain.
        /// </summary>
        private void OnDrawingCanvasPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ReportInteraction();
            RegisterInputLabelWheelIndicator(e.Delta);
            // The screenshot tool goes first. It may return slot feedback text, shown as a toast
            // only when non-blank.
            if (_screenshotTool.HandleMouseWheel(e.Delta, out var slotFeedback))
            {
                if (!string.IsNullOrWhiteSpace(slotFeedback))
                {
                    ShowScreenshotSlotToast(slotFeedback);
                }

                UpdateToolCursorVisual();
                e.Handled = true;
                return;
            }

            if (IsFocusBlurTool(_activeTool))
            {
                // Only the sign of the delta is passed on: a 240 delta still gives +1 and -120
                // gives -1.
                FocusBlurAdjustmentRequested?.Invoke(e.Delta > 0 ? 1 : -1);
                e.Handled = true;
                return;
            }

            // Shift is passed through to the focus tool. The feedback is placed at the WinForms
            // cursor position in screen pixels.
            if (_focusTool.TryAdjustSelectedSnapshotOpacityFromWheel(
                    e.Delta,
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Shift),
                    out var snapshotOpacityPercent))
            {
                var cursor = WinForms.Cursor.Position;
                ShowActionFeedbackNearCursor(
                    $"Opacity: {snapshotOpacityPercent}%",
                    new Point(cursor.X, cursor.Y));
                e.Handled = true;
                return;
            }

            if (_textTool.HandleMouseWheel(e.Delta))
            {
                ApplyToolPreview();
                UpdateToolCursorVisual();
                e.Handled = true;
                return;
            }

            if (_counterTool.HandleMouseWheel(e.Delta))
            {
                e.Handled = true;
                return;
            }

            if (TryAdjustShapeTextEditorFontFromWheel(e.Delta))
            {
                e.Handled = true;
                return;
            }

            if (_postItTool.HandleMouseWheel(e.Delta))
            {
                e.Handled = true;
                return;
            }

            if (TryAdjustBackgroundLayerModeFromWheel(e.Delta))
            {
                e.Handled = true;
                return;
            }

            if (TryAdjustSelectedDrawablePropertiesFromWheel(e))
            {
                e.Handled = true;
                return;
            }

            // The last resort: the active tool is resized only when CanResizeToolFromWheel allows
            // it, and otherwise the event stays unhandled.
            if (!CanResizeToolFromWheel(e))
            {
                return;
            }

            ApplyWheelSizeAdjustment(e);
        }

        /// <summary>
        /// Window-level wheel chain, the same as the canvas chain except for the Idle branch below.
        /// </summary>
        private void OnWindowPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ReportInteraction();
            RegisterInputLabelWheelIndicator(e.Delta);
            if (_screenshotTool.HandleMouseWheel(e.Delta, out var slotFeedback))
            {
                if (!string.IsNullOrWhiteSpace(slotFeedback))
                {
                    ShowScreenshotSlotToast(slotFeedback);
                }

                UpdateToolCursorVisual();
                e.Handled = true;
                return;
            }

            // In Idle the wheel is forwarded to subscribers and deliberately left unhandled, so
            // the preview event still reaches child elements.
            if (_activeTool == DrawingTool.Idle)
            {
                IdleCanvasSecondaryInputRequested?.Invoke(IdleSecondaryInputKind.MouseWheel, e.Delta);
                return;
            }

            if (IsFocusBlurTool(_activeTool))
            {
                FocusBlurAdjustmentRequested?.Invoke(e.Delta > 0 ? 1 : -1);
                e.Handled = true;
                return;
            }

            if (_focusTool.TryAdjustSelectedSnapshotOpacityFromWheel(
                    e.Delta,
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Shift),
                    out var snapshotOpacityPercent))
            {
                var cursor = WinForms.Cursor.Position;
                ShowActionFeedbackNearCursor(
                    $"Opacity: {snapshotOpacityPercent}%",
                    new Point(cursor.X, cursor.Y));
                e.Handled = true;
                return;
            }

            if (_textTool.HandleMouseWheel(e.Delta))
            {
                ApplyToolPreview();
                UpdateToolCursorVisual();
                e.Handled = true;
                return;
            }

            if (_counterTool.HandleMouseWheel(e.Delta))
            {
                e.Handled = true;
                return;
            }

            if (TryAdjustShapeTextEditorFontFromWheel(e.Delta))
            {
                e.Handled = true;
                return;
            }

            if (_postItTool.HandleMouseWheel(e.Delta))
            {
                e.Handled = true;
                return;
            }

            if (TryAdjustBackgroundLayerModeFromWheel(e.Delta))
            {
                e.Handled = true;
                return;
            }

            if (TryAdjustSelectedDrawablePropertiesFromWheel(e))
            {
                e.Handled = true;
                return;
            }

            if (!CanResizeToolFromWheel(e))
            {
                return;
            }

            ApplyWheelSizeAdjustment(e);
        }

        /// <summary>
        /// A left click on a style element (color, opacity, brightness, eyedropper, stroke style)
        /// becomes a style selection request. Any other click is forwarded as a radial menu click
        /// in global pixels with the second argument false.
        /// </summary>
        private void OnRadialRootMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ReportInteraction();
            if (!IsRadialInterfaceVisible())
            {
                return;
            }

            var position = e.GetPosition(RadialRoot);
            var styleHit = ResolveStyleHit(position);
            if (styleHit.Kind is
                RadialStyleSelectionKind.Color or
                RadialStyleSelectionKind.Opacity or
                RadialStyleSelectionKind.Brightness or
                RadialStyleSelectionKind.Eyedropper or
                RadialStyleSelectionKind.StrokeStyle)
            {
                RadialStyleSelectionRequested?.Invoke(new RadialStyleSelectionRequest
                {
                    Kind = styleHit.Kind,
                    ColorIndex = styleHit.ColorIndex,
                    Color = styleHit.Color,
                    Opacity = styleHit.Opacity,
                    Brightness = styleHit.Brightness
                });
                e.Handled = true;
                return;
            }

            var globalCursor = ConvertWindowPointToGlobalPixels(e.GetPosition(this));
            RadialMenuClickRequested?.Invoke(globalCursor, false);
            e.Handled = true;
        }

        /// <summary>
        /// Ends a pinned-radial drag or drag candidate: both flags are cleared and mouse capture is
        /// released. Releases with neither flag set are ignored.
        /// </summary>
        private void OnRadialRootMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isPinnedRadialDragCandidate && !_isPinnedRadialDragging)
            {
                return;
            }

            ReportInteraction();
            _isPinnedRadialDragCandidate = false;
            _isPinnedRadialDragging = false;

            if (RadialRoot.IsMouseCaptured)
            {
                RadialRoot.ReleaseMouseCapture();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Same as the left-button handler, but style hits are swallowed without a request, and
        /// other clicks pass true as the second argument.
        /// </summary>
        private void OnRadialRootMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ReportInteraction();
            if (!IsRadialInterfaceVisible())
            {
                return;
            }

            var position = e.GetPosition(RadialRoot);
            var styleHit = ResolveStyleHit(position);
            if (styleHit.Kind is
                RadialStyleSelectionKind.Color or
                RadialStyleSelectionKind.Opacity or
                RadialStyleSelectionKind.Brightness or
                RadialStyleSelectionKind.Eyedropper or
                RadialStyleSelectionKind.StrokeStyle)
            {
                e.Handled = true;
                return;
            }

            var globalCursor = ConvertWindowPointToGlobalPixels(e.GetPosition(this));
            RadialMenuClickRequested?.Invoke(globalCursor, true);
            e.Handled = true;
        }

        /// <summary>
        /// A hidden radial interface clears all style hover. A pinned-menu drag is tracked first,
        /// then pinned hover events fire, then style hover is set from the hit under the cursor.
        /// </summary>
        private void OnRadialRootMouseMove(object sender, MouseEventArgs e)
        {
            if (!IsRadialInterfaceVisible())
            {
                _renderer.SetStyleHover(null, false, false, false, false, false);
                return;
            }

            if (_isPinnedRadialDragCandidate || _isPinnedRadialDragging)
            {
                var pointer = ConvertWindowPointToGlobalPixels(e.GetPosition(this));
                if (!_isPinnedRadialDragging)
                {
                    var dx = pointer.X - _pinnedRadialDragStartGlobal.X;
                    var dy = pointer.Y - _pinnedRadialDragStartGlobal.Y;
                    // The drag starts once the squared distance reaches 16 (4 pixels). dx=3, dy=3
                    // gives 18 and starts the drag; dx=2, dy=3 gives 13 and does not.
                    if ((dx * dx) + (dy * dy) >= 16)
                    {
                        _isPinnedRadialDragging = true;
                    }
                }

                if (_isPinnedRadialDragging)
                {
                    var dxDrag = pointer.X - _pinnedRadialDragStartGlobal.X;
                    var dyDrag = pointer.Y - _pinnedRadialDragStartGlobal.Y;
                    // The new origin is the origin at drag start plus the total pointer offset, so
                    // there is no accumulated error from frame to frame. A dragging move returns
                    // before any hover update.
                    var newOrigin = new Point(
                        _pinnedRadialOriginAtDragStartGlobal.X + dxDrag,
                        _pinnedRadialOriginAtDragStartGlobal.Y + dyDrag);
                    PinnedRadialDragRequested?.Invoke(newOrigin);
                    e.Handled = true;
                    return;
                }
            }

            if (_isRadialPinned && _activeTool == DrawingTool.Pointer)
            {
                PinnedRadialPointerHoverRequested?.Invoke();
            }

            if (_isRadialPinned)
            {
                var globalHoverCursor = ConvertWindowPointToGlobalPixels(e.GetPosition(this));
                PinnedRadialHoverRequested?.Invoke(globalHoverCursor);
            }

            var position = e.GetPosition(RadialRoot);
            var styleHit = ResolveStyleHit(position);
            int? colorHover = styleHit.Kind == RadialStyleSelectionKind.Color
                ? styleHit.ColorIndex
                : null;
            var opacityHover = styleHit.Kind == RadialStyleSelectionKind.Opacity;
            var brightnessHover = styleHit.Kind == RadialStyleSelectionKind.Brightness;
            var eyedropperHover = styleHit.Kind == RadialStyleSelectionKind.Eyedropper;
            var strokeStyleHover = styleHit.Kind == RadialStyleSelectionKind.StrokeStyle;
            // Spray density hover is always false from this handler.
            var sprayDensityHover = false;
            _renderer.SetStyleHover(
                colorHover,
                opacityHover,
                brightnessHover,
                eyedropperHover,
                sprayDensityHover,
                strokeStyleHover);
        }

        /// <summary>
        /// The window must be visible and not minimized, and the tool must be in the sizeable list.
        /// Ctrl with the radial showing, or an active screenshot tool without selection editing,
        /// allow resizing anywhere; otherwise the cursor must be over the free drawing area.
        /// </summary>
        private bool CanResizeToolFromWheel(MouseWheelEventArgs e)
        {
            if (!IsVisible || WindowState == WindowState.Minimized)
            {
                return false;
            }

            var supportsResize =
                _activeTool is DrawingTool.Pen or
                DrawingTool.Highlighter or
                DrawingTool.ArrowPen or
                DrawingTool.ShapeCircle or
                DrawingTool.ShapeRectangle or
                DrawingTool.ShapeMultiPoint or
                DrawingTool.ShapeLine or
                DrawingTool.ShapeArrow or
                DrawingTool.ShapeCircleFilled or
                DrawingTool.ShapeRectangleFilled or
                DrawingTool.ShapeMultiPointFilled or
                DrawingTool.PostIt or
                DrawingTool.HighlighterMultiPoint;

            if (!supportsResize)
            {
                return false;
            }

            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && IsRadialInterfaceVisible())
            {
                return true;
            }

            if (_screenshotTool.IsActive && !_screenshotTool.IsSelectionEditingEnabled)
            {
                return true;
            }

            var position = e.GetPosition(this);
            return _interactionZones.IsCursorOverFreeDrawingArea(position);
        }

        /// <summary>
        /// Steps the background layer mode by one per wheel event, whatever the delta size, clamped
        /// to modes 0..2. At either end it returns false, so the wheel continues down the chain;
        /// for example, mode 2 with a positive delta clamps 3 back to 2.
        /// </summary>
        private bool TryAdjustBackgroundLayerModeFromWheel(int delta)
        {
            if (delta == 0 ||
                !IsBackgroundTool(_activeTool) ||
                _activeBackground.Type == BackgroundType.None ||
                IsBackgroundLayerWheelBlockedByEditing())
            {
                return false;
            }

            var direction = delta > 0 ? 1 : -1;
            const int minMode = 0;
            const int maxMode = 2;
            var current = (int)_activeBackground.LayerMode;
            var next = Math.Clamp(current + direction, minMode, maxMode);
            if (next == current)
            {
                return false;
            }

            // Changes a clone rather than the active background, and applies it through
            // ApplyBackgroundWithHistory.
            var updated = CloneBackground(_activeBackground);
            updated.LayerMode = (BackgroundWindowLayerMode)next;
            ApplyBackgroundWithHistory(updated);
            ShowActionFeedbackNearCursor(
                $"BG Layer: {FormatBackgroundLayerMode(updated.LayerMode)}",
                ResolveOverlayCursorPosition());
            return true;
        }

        /// <summary>
        /// Any text editing in the text, counter, post-it or shape tools, or keyboard focus on a
        /// TextBox, blocks the background layer wheel.
        /// </summary>
        private bool IsBackgroundLayerWheelBlockedByEditing()
        {
            return _textTool.IsEditing ||
                   _counterTool.IsTextEditingActive ||
                   _postItTool.IsEditing ||
                   IsShapeTextEditing ||
                   Keyboard.FocusedElement is TextBox;
        }

        /// <summary>
        /// Every value except BehindApps and BetweenApps, including out-of-range ones, is shown as
        /// "On Top".
        /// </summary>
        private static string FormatBackgroundLayerMode(BackgroundWindowLayerMode mode)
        {
            return mode switch
            {
                BackgroundWindowLayerMode.BehindApps => "Behind Apps",
                BackgroundWindowLayerMode.BetweenApps => "Between Apps",
                _ => "On Top"
            };
        }

        /// <summary>
        /// Returns true whenever the pointer is over an editable selection, even if nothing
        /// changed, so the wheel does not fall through to tool resizing.
        /// </summary>
        private bool TryAdjustSelectedDrawablePropertiesFromWheel(MouseWheelEventArgs e)
        {
            var adjustmentKind = ResolveDrawableWheelAdjustmentKind(Keyboard.Modifiers);
            if (adjustmentKind == DrawableWheelAdjustmentKind.None)
            {
                // Alt gives no adjustment, but over an editable selection the wheel is still
                // consumed so it cannot resize the tool.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) &&
                    CanEditDrawableSelectionProperties(e.GetPosition(this), e.OriginalSource))
                {
                    return true;
                }

                return false;
            }

            var pointerPosition = e.GetPosition(this);
            if (!CanEditDrawableSelectionProperties(pointerPosition, e.OriginalSource))
            {
                return false;
            }

            // The wheel delta is divided by the standard wheel step to get a notch count, so one
            // wheel notch changes the property by one step.
            var notches = e.Delta / (double)Mouse.MouseWheelDeltaForOneLine;
            // A zero delta still claims the event but opens no history gesture.
            if (Math.Abs(notches) < double.Epsilon)
            {
                return true;
            }

            // The history gesture is opened before any property changes, so the first notch is
            // recorded in it.
            BeginDrawableWheelHistoryGesture(adjustmentKind);

            var changed = adjustmentKind switch
            {
                DrawableWheelAdjustmentKind.Alpha => ApplySelectionAlphaDelta(notches),
                DrawableWheelAdjustmentKind.Stroke => ApplySelectionStrokeDelta(notches),
                DrawableWheelAdjustmentKind.Brightness => ApplySelectionBrightnessDelta(notches),
                _ => false
            };

            if (changed)
            {
                _pendingDrawableWheelHasChanges = true;
                // Stop then Start restarts the timer interval, so the commit waits until the wheel
                // has been still for a full interval.
                _drawableWheelCommitTimer.Stop();
                _drawableWheelCommitTimer.Start();
            }

            return true;
        }

        /// <summary>
        /// Alt or Windows disables the adjustment. Ctrl takes priority over Shift, so Ctrl+Shift
        /// adjusts brightness. No modifier adjusts alpha.
        /// </summary>
        private static DrawableWheelAdjustmentKind ResolveDrawableWheelAdjustmentKind(
            ModifierKeys modifiers)
        {
            if (modifiers.HasFlag(ModifierKeys.Alt) ||
                modifiers.HasFlag(ModifierKeys.Windows))
            {
                return DrawableWheelAdjustmentKind.None;
            }

            if (modifiers.HasFlag(ModifierKeys.Control))
            {
                return DrawableWheelAdjustmentKind.Brightness;
            }

            if (modifiers.HasFlag(ModifierKeys.Shift))
            {
                return DrawableWheelAdjustmentKind.Stroke;
            }

            return DrawableWheelAdjustmentKind.Alpha;
        }

        /// <summary>
        /// Each notch moves alpha by 0.05 of full opacity, clamped to 0..1. For example, A=128
        /// (0.502) plus one notch gives 0.552, and 140.8 rounds to byte 141.
        /// </summary>
        private bool ApplySelectionAlphaDelta(double notches)
        {
            var strokes = GetEditableSelectedDrawableStrokes();
            if (strokes.Count == 0)
            {
                return false;
            }

            var deltaAlpha = 0.05 * notches;
            var changed = false;
            double sumAlphas = 0;
            foreach (var stroke in strokes)
            {
                var attributes = GetEditableDrawingAttributes(stroke);
                var nextAlpha = Math.Clamp((attributes.Color.A / 255.0) + deltaAlpha, 0.0, 1.0);
                // Strokes whose rounded byte does not change, such as A=255 with a positive notch,
                // are not rewritten.
                var nextAlphaByte = (byte)Math.Clamp((int)Math.Round(nextAlpha * 255.0), 0, 255);
                if (nextAlphaByte != attributes.Color.A)
                {
                    attributes.Color = System.Windows.Media.Color.FromArgb(
                        nextAlphaByte,
                        attributes.Color.R,
                        attributes.Color.G,
                        attributes.Color.B);
                    ApplyEditedDrawingAttributes(stroke, attributes);
                    changed = true;
                }

                // The clamped alpha of every selected stroke, changed or not, goes into the
                // average shown in the feedback.
                sumAlphas += nextAlpha;
            }

            if (changed)
            {
                // The average percent is shown only when at least one stroke changed.
                var averagePercent = (int)Math.Round((sumAlphas / strokes.Count) * 100.0);
                ShowActionFeedbackNearCursor(
                    $"Alpha: {averagePercent}%",
                    ResolveOverlayCursorPosition());
            }

            return changed;
        }
    }
}
