/*
 * Gives live input feedback on the overlay. It sizes, places and colors the zoom drag rectangle,
 * throttles how often that rectangle is redrawn, and switches between resizing and a Shift-driven
 * move of the selection inside the monitor bounds found from a global point. A timer tick polls
 * native mouse and keyboard state to feed the mouse highlight, the pointer spotlight and the input
 * label, and drops to an idle interval when none of them needs it. Keys shown on the label are
 * held briefly while a multi-key chord is released, so the chord clears at once rather than key by
 * key. It also places the radial tool preview, derives stroke colors from brightness and opacity,
 * erases the topmost hit stroke group, and post-processes each freehand stroke the InkCanvas
 * collects after a mouse-down has set up constrained, dashed or normal capture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow
{
    /// <summary>
    /// Redraws the zoom selection rectangle from _zoomDragSelectionViewportRect, skipping the WPF
    /// property writes when the throttle says the change is too small and too recent.
    /// </summary>
    private void UpdateZoomSelectionVisual()
    {
        var selectionRect = _zoomDragSelectionViewportRect;
        Point visualCenterPoint = new(
            selectionRect.Left + (selectionRect.Width / 2d),
            selectionRect.Top + (selectionRect.Height / 2d));

        // The throttle samples the rectangle's center, not its corners. A selection that grows
        // symmetrically around a fixed center therefore refreshes only when the frame interval
        // elapses.
        if (!ShouldRefreshSelectionVisual(
                ref _lastZoomSelectionVisualUtc,
                ref _lastZoomSelectionVisualPoint,
                ref _hasZoomSelectionVisualSample,
                visualCenterPoint))
        {
            return;
        }

        // A minimum of 1 DIP keeps the rectangle visible at the very start of a drag, when the
        // selection still has zero width or height.
        _zoomSelectionVisual.Width = Math.Max(1d, selectionRect.Width);
        _zoomSelectionVisual.Height = Math.Max(1d, selectionRect.Height);
        Canvas.SetLeft(_zoomSelectionVisual, selectionRect.Left);
        Canvas.SetTop(_zoomSelectionVisual, selectionRect.Top);

        // During an active drag a fixed dash color is used. Otherwise the color is resolved from
        // the screen under the selection center, which is first converted from window DIPs to
        // global pixels.
        Color dashColor = _isZoomDragInProgress
            ? FixedSelectionDashColor
            : AdaptiveDashColorResolver.ResolveDashColor(ConvertWindowPointToGlobalPixels(visualCenterPoint));

        // A frozen brush cannot be modified, so it is replaced with a new brush. A mutable brush
        // is recolored in place, so no new brush is allocated on every refresh.
        if (_zoomSelectionVisual.Stroke is SolidColorBrush mutableBrush && !mutableBrush.IsFrozen)
        {
            mutableBrush.Color = dashColor;
        }
        else
        {
            _zoomSelectionVisual.Stroke = new SolidColorBrush(dashColor);
        }

        _zoomSelectionVisual.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Clamps each edge to the bounds independently and returns Rect.Empty when nothing is left.
    /// Example: value (-10,0,20,10) in bounds (0,0,100,100) gives left 0 and right 10, so the
    /// result is (0,0,10,10). A value starting at x=150 clamps both left and right to 100 and
    /// yields Rect.Empty.
    /// </summary>
    private static Rect ClampRectToBounds(Rect value, Rect bounds)
    {
        double left = Math.Clamp(value.Left, bounds.Left, bounds.Right);
        double top = Math.Clamp(value.Top, bounds.Top, bounds.Bottom);
        double right = Math.Clamp(value.Right, bounds.Left, bounds.Right);
        double bottom = Math.Clamp(value.Bottom, bounds.Top, bounds.Bottom);

        if (right <= left || bottom <= top)
        {
            return Rect.Empty;
        }

        return new Rect(new Point(left, top), new Point(right, bottom));
    }

    /// <summary>
    /// Rounds the global pixel point to integers for Screen.FromPoint. It returns the monitor's
    /// device name, its bounds in global pixels, and the same bounds in window DIPs as a ZoomRect
    /// for the selection math.
    /// </summary>
    private (string monitorName, Rect monitorBoundsGlobal, ZoomRect selectionBoundsWindowDip) ResolveMonitorContext(Point globalPoint)
    {
        var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(
            (int)Math.Round(globalPoint.X),
            (int)Math.Round(globalPoint.Y)));

        var monitorBoundsGlobal = new Rect(
            screen.Bounds.Left,
            screen.Bounds.Top,
            screen.Bounds.Width,
            screen.Bounds.Height);

        // Screen reports device pixels while the selection works in window DIPs, so the bounds are
        // converted before they are used as the drag limit.
        var monitorBoundsWindowDip = ConvertGlobalPixelRectToWindowDip(monitorBoundsGlobal);
        var selectionBounds = new ZoomRect(
            monitorBoundsWindowDip.Left,
            monitorBoundsWindowDip.Top,
            monitorBoundsWindowDip.Width,
            monitorBoundsWindowDip.Height);

        return (screen.DeviceName, monitorBoundsGlobal, selectionBounds);
    }

    /// <summary>
    /// Keeps a cursor point inside the selection bounds on each axis. For example, (-5,40) with a
    /// left bound of 0 becomes (0,40).
    /// </summary>
    private static Point ClampPointToRect(Point point, ZoomRect bounds)
    {
        return new Point(
            Math.Clamp(point.X, bounds.Left, bounds.Right),
            Math.Clamp(point.Y, bounds.Top, bounds.Bottom));
    }

    /// <summary>
    /// Normalizes two corners given in any order. For example, (10,50) and (4,20) give left 4, top
    /// 20, width 6 and height 30.
    /// </summary>
    private static Rect BuildRectFromPoints(Point a, Point b)
    {
        double left = Math.Min(a.X, b.X);
        double top = Math.Min(a.Y, b.Y);
        double right = Math.Max(a.X, b.X);
        double bottom = Math.Max(a.Y, b.Y);
        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Keyboard.Modifiers is read on every call, so pressing or releasing Control mid-drag switches
    /// between the from-center builder and the regular builder on the next move. Both builders are
    /// limited to _zoomDragMonitorBounds.
    /// </summary>
    private Rect ResolveZoomSelectionViewportRect(Point clampedCursorPoint)
    {
        var selection = Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            ? ZoomSelectionAspectConstraint.BuildSelectionFromCenter(
                _zoomDragMonitorBounds,
                _zoomDragStartViewport.X,
                _zoomDragStartViewport.Y,
                clampedCursorPoint.X,
                clampedCursorPoint.Y)
            : ZoomSelectionAspectConstraint.BuildSelection(
                _zoomDragMonitorBounds,
                _zoomDragStartViewport.X,
                _zoomDragStartViewport.Y,
                clampedCursorPoint.X,
                clampedCursorPoint.Y);

        return new Rect(selection.Left, selection.Top, selection.Width, selection.Height);
    }

    /// <summary>
    /// Move mode needs Shift plus a selection of at least 1x1 DIP. Holding Shift before the drag
    /// has any size keeps resizing instead.
    /// </summary>
    private bool ShouldUseZoomMoveMode()
    {
        return Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) &&
            _zoomDragSelectionViewportRect.Width >= 1d &&
            _zoomDragSelectionViewportRect.Height >= 1d;
    }

    /// <summary>
    /// The first call in move mode captures the cursor anchor and the rectangle at that moment.
    /// Every later call offsets that captured base by the total cursor delta, never by the delta
    /// since the previous frame.
    /// </summary>
    private void UpdateZoomSelectionMoveMode(Point clampedCursorPoint)
    {
        if (!_isZoomDragMoveMode)
        {
            _isZoomDragMoveMode = true;
            _zoomDragMoveAnchorViewport = clampedCursorPoint;
            _zoomDragMoveBaseViewportRect = _zoomDragSelectionViewportRect;
        }

        // Example: anchor (100,100) and cursor (130,90) give a delta of (30,-10), which is applied
        // to the base rectangle captured at entry.
        double deltaX = clampedCursorPoint.X - _zoomDragMoveAnchorViewport.X;
        double deltaY = clampedCursorPoint.Y - _zoomDragMoveAnchorViewport.Y;

        var movedSelection = ZoomSelectionMoveConstraint.MoveSelectionWithinBounds(
            new ZoomRect(
                _zoomDragMoveBaseViewportRect.Left,
                _zoomDragMoveBaseViewportRect.Top,
                _zoomDragMoveBaseViewportRect.Width,
                _zoomDragMoveBaseViewportRect.Height),
            _zoomDragMonitorBounds,
            deltaX,
            deltaY);

        // The moved rectangle replaces the live selection, so UpdateZoomSelectionVisual and any
        // later resize see the moved position.
        _zoomDragSelectionViewportRect = new Rect(
            movedSelection.Left,
            movedSelection.Top,
            movedSelection.Width,
            movedSelection.Height);
        _isZoomDragMoved = true;
    }

    /// <summary>
    /// Switches the Zoom sector's main icon to the minus icon when a zoom level already exists
    /// under the cursor, and to the plain zoom icon otherwise. _hasZoomMainIconState makes the
    /// first call always apply the icon. After that, SetMainIcon runs only when the answer changes.
    /// </summary>
    private void UpdateZoomMainIconByCursor()
    {
        Point cursorPositionGlobalPixels = ConvertWindowPointToGlobalPixels(_lastPointerPositionInOverlay);
        bool hasZoomAtCursor = HasZoomLevelAtPoint(cursorPositionGlobalPixels);

        if (_hasZoomMainIconState && hasZoomAtCursor == _lastZoomMainIconHasZoom)
        {
            return;
        }

        _hasZoomMainIconState = true;
        _lastZoomMainIconHasZoom = hasZoomAtCursor;
        _renderer.SetMainIcon(
            RadialMenuSector.Zoom,
            hasZoomAtCursor ? _assetCatalog.IconZoomMinus : _assetCatalog.IconZoom);
    }

    /// <summary>
    /// The first call seeds the sample and returns true. Later calls return true when the frame
    /// interval has elapsed or the point moved at least 1.5 DIP, compared squared to avoid a square
    /// root. Example: a move of (1,1) gives 2, which is below 2.25, so there is no refresh unless
    /// time has passed. A move of (1,2) gives 5 and refreshes. The ref parameters let each visual
    /// keep its own sample.
    /// </summary>
    private static bool ShouldRefreshSelectionVisual(
        ref DateTime lastRenderUtc,
        ref Point lastRenderPoint,
        ref bool hasSample,
        Point currentPoint)
    {
        var nowUtc = DateTime.UtcNow;
        if (!hasSample)
        {
            hasSample = true;
            lastRenderUtc = nowUtc;
            lastRenderPoint = currentPoint;
            return true;
        }

        var elapsed = nowUtc - lastRenderUtc;
        double deltaX = currentPoint.X - lastRenderPoint.X;
        double deltaY = currentPoint.Y - lastRenderPoint.Y;
        bool movedEnough = (deltaX * deltaX) + (deltaY * deltaY) >= (1.5d * 1.5d);

        // Keep the visual fresh enough to look responsive without forcing a WPF layout pass on every
        // mouse move.
        if (elapsed >= SelectionVisualFrameInterval || movedEnough)
        {
            lastRenderUtc = nowUtc;
            lastRenderPoint = currentPoint;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only the sign of the delta counts: any positive delta becomes +1 and any other value becomes
    /// -1, however far the wheel turned. Marking the event handled stops it from reaching other
    /// wheel handlers.
    /// </summary>
    private void ApplyWheelSizeAdjustment(MouseWheelEventArgs e)
    {
        int direction = e.Delta > 0 ? 1 : -1;
        ToolSizeAdjustmentRequested?.Invoke(direction);
        e.Handled = true;
    }

    /// <summary>
    /// Zero deltas and times when the label is not observed are ignored. The same timestamp goes to
    /// the indicator and to the content refresh so both agree.
    /// </summary>
    private void RegisterInputLabelWheelIndicator(int delta)
    {
        if (delta == 0 || !ShouldObserveInputLabelInput())
        {
            return;
        }

        DateTime nowUtc = DateTime.UtcNow;
        _inputLabelMouseIndicator.RegisterWheelDelta(delta, nowUtc);
        UpdateInputLabelContent(nowUtc);
    }

    /// <summary>
    /// When nothing needs observing, the timer drops to the idle interval and the label's transient
    /// state is cleared on every such tick. Otherwise the timer switches to the fast interval and
    /// polls. The interval is assigned only when it differs.
    /// </summary>
    private void OnInputLabelObservationTick()
    {
        if (!ShouldRunInputObservation())
        {
            if (_inputLabelObservationTimer.Interval != InputObservationIdleInterval)
            {
                _inputLabelObservationTimer.Interval = InputObservationIdleInterval;
            }

            ResetInputLabelTransientState();
            return;
        }

        if (_inputLabelObservationTimer.Interval != InputObservationFastInterval)
        {
            _inputLabelObservationTimer.Interval = InputObservationFastInterval;
        }

        UpdateInputLabelObservation();
    }

    /// <summary>
    /// Polling is needed when the highlight or spotlight is enabled, when the spotlight hotkey is
    /// held, or when the input label is observable.
    /// </summary>
    private bool ShouldRunInputObservation()
    {
        return _isMouseHighlightEnabled ||
            _isPointerSpotlightEnabled ||
            _isPointerSpotlightHotkeyActive ||
            ShouldObserveInputLabelInput();
    }

    /// <summary>
    /// Lets a caller switch to fast polling right away instead of waiting for the next tick to
    /// choose the interval.
    /// </summary>
    private void EnsureFastInputObservation()
    {
        if (_inputLabelObservationTimer.Interval != InputObservationFastInterval)
        {
            _inputLabelObservationTimer.Interval = InputObservationFastInterval;
        }
    }

    /// <summary>
    /// The mouse highlight and spotlight are polled on every observation pass, even when the label
    /// is not observed. The timing covers the whole pass.
    /// </summary>
    private void UpdateInputLabelObservation()
    {
        long observationStarted = Stopwatch.GetTimestamp();
        UpdateMouseHighlightObservation(DateTime.UtcNow);

        if (!ShouldObserveInputLabelInput())
        {
            ResetInputLabelTransientState();
            LogInputLabelObservationDuration(observationStarted, observedInputLabel: false);
            return;
        }

        UpdateInputLabelContent(DateTime.UtcNow);
        LogInputLabelObservationDuration(observationStarted, observedInputLabel: true);
    }

    /// <summary>
    /// Only passes slower than 20 ms are logged, so normal ticks produce no log entries.
    /// </summary>
    private static void LogInputLabelObservationDuration(long startedTimestamp, bool observedInputLabel)
    {
        double durationMs = Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds;
        if (durationMs <= 20d)
        {
            return;
        }

        AppLogger.Info(
            $"UiWork input-label-observation durationMs={durationMs:F0} observedInputLabel={observedInputLabel}");
    }

    /// <summary>
    /// The cursor is read once and the same position goes to both controllers, so they agree within
    /// one tick.
    /// </summary>
    private void UpdateMouseHighlightObservation(DateTime nowUtc)
    {
        Point cursorPos = _nativeInput.GetCursorPosition();

        _mouseHighlightController.Update(
            _nativeInput.IsLeftButtonPressed(),
            _nativeInput.IsRightButtonPressed(),
            _nativeInput.IsMiddleButtonPressed(),
            cursorPos,
            nowUtc);

        _pointerSpotlightController.Update(cursorPos);
    }

    /// <summary>
    /// The highlight is effective only when it is enabled and the active tool does not suppress it.
    /// SetEnabled is called only when that result changes.
    /// </summary>
    private void ApplyMouseHighlightEffectiveState(DateTime nowUtc)
    {
        bool shouldBeEffective = _isMouseHighlightEnabled && !IsMouseHighlightSuppressedByTool(_activeTool);
        if (_isMouseHighlightEffectivelyEnabled == shouldBeEffective)
        {
            return;
        }

        _isMouseHighlightEffectivelyEnabled = shouldBeEffective;
        _mouseHighlightController.SetEnabled(shouldBeEffective, nowUtc);
    }

    /// <summary>
    /// Both spotlight flags are pushed on every call, with no change check.
    /// </summary>
    private void ApplyPointerSpotlightEffectiveState()
    {
        _pointerSpotlightController.SetEnabled(_isPointerSpotlightEnabled);
        _pointerSpotlightController.SetHotkeyActive(_isPointerSpotlightHotkeyActive);
    }

    private void UpdateInputLabelContent(DateTime nowUtc)
    {
        // Button state is applied before Tick, and both use the same timestamp.
        _inputLabelMouseIndicator.UpdateButtonState(
            _nativeInput.IsLeftButtonPressed(),
            _nativeInput.IsRightButtonPressed(),
            _nativeInput.IsMiddleButtonPressed(),
            nowUtc);

        _inputLabelMouseIndicator.Tick(nowUtc);

        // The pressed keys first pass through the release batching, so the formatter sees the held
        // chord rather than the raw physical state.
        string keyboardInfo = InputDisplayFormatter.FormatKeyboard(
            ResolveInputLabelDisplayKeyboardKeys(_nativeInput.GetPressedKeyboardVirtualKeys(), nowUtc));

        // The formatter's "<...>" output is treated as no keyboard text and blanked.
        if (string.Equals(keyboardInfo, "<...>", StringComparison.Ordinal))
        {
            keyboardInfo = string.Empty;
        }

        // The label is drawn in the final stroke color, including brightness and opacity.
        _textTool.UpdateInputLabelContent(
            keyboardInfo,
            _inputLabelMouseIndicator.CurrentIconKind,
            GetFinalStrokeColor());
    }

    /// <summary>
    /// The label is observed only when its element exists and the Move tool is not active. The
    /// InputLabel tool itself and an active screenshot tool both block observation unless video or
    /// GIF mode is on. An open radial menu or a minimized window also blocks it.
    /// </summary>
    private bool ShouldObserveInputLabelInput()
    {
        if (!_textTool.HasInputLabelElement())
        {
            return false;
        }

        if (_activeTool == DrawingTool.Move)
        {
            return false;
        }

        if (_activeTool == DrawingTool.InputLabel && !_screenshotTool.IsVideoOrGifModeActive)
        {
            return false;
        }

        if (_isRadialVisible || IsRadialInterfaceVisible())
        {
            return false;
        }

        if (_screenshotTool.IsActive && !_screenshotTool.IsVideoOrGifModeActive)
        {
            return false;
        }

        return WindowState != WindowState.Minimized;
    }

    /// <summary>
    /// Clears both key sets and the batch deadline and resets the mouse indicator. The label
    /// content is reset only if the element exists.
    /// </summary>
    private void ResetInputLabelTransientState()
    {
        _inputLabelDisplayedKeyboardKeys.Clear();
        _inputLabelLastPhysicalKeyboardKeys.Clear();
        _inputLabelKeyboardReleaseBatchUntilUtc = DateTime.MinValue;
        _inputLabelMouseIndicator.Reset();

        if (_textTool.HasInputLabelElement())
        {
            _textTool.ResetInputLabelContent();
        }
    }

    /// <summary>
    /// Holds the displayed chord for 50 ms once a multi-key release begins. Example: {Ctrl,C} is
    /// displayed and C is released, so pressed is {Ctrl}. The physical state changed and C is
    /// missing, so the deadline becomes now+50 ms and the display stays {Ctrl,C}. Releasing Ctrl 30
    /// ms later counts as another change and restarts the window. After the deadline the display
    /// equals the pressed set. A single displayed key clears immediately.
    /// </summary>
    private IReadOnlyCollection<int> ResolveInputLabelDisplayKeyboardKeys(
        IReadOnlyCollection<int> pressedVirtualKeys,
        DateTime nowUtc)
    {
        var pressed = pressedVirtualKeys.Count == 0
            ? new HashSet<int>()
            : pressedVirtualKeys.Distinct().ToHashSet();

        bool physicalStateChanged = !_inputLabelLastPhysicalKeyboardKeys.SetEquals(pressed);

        // With nothing displayed, the pressed set is shown directly and becomes the new physical
        // baseline.
        if (_inputLabelDisplayedKeyboardKeys.Count == 0)
        {
            _inputLabelDisplayedKeyboardKeys.UnionWith(pressed);
            _inputLabelLastPhysicalKeyboardKeys.Clear();
            _inputLabelLastPhysicalKeyboardKeys.UnionWith(pressed);
            return _inputLabelDisplayedKeyboardKeys;
        }

        bool releaseStarted = _inputLabelDisplayedKeyboardKeys.Any(key => !pressed.Contains(key));
        if (physicalStateChanged && releaseStarted && _inputLabelDisplayedKeyboardKeys.Count > 1)
        {
            _inputLabelKeyboardReleaseBatchUntilUtc = nowUtc.AddMilliseconds(50d);
        }

        // Inside the batch window, newly pressed keys are added but released keys stay visible.
        if (_inputLabelKeyboardReleaseBatchUntilUtc > nowUtc)
        {
            _inputLabelDisplayedKeyboardKeys.UnionWith(pressed);
            _inputLabelLastPhysicalKeyboardKeys.Clear();
            _inputLabelLastPhysicalKeyboardKeys.UnionWith(pressed);
            return _inputLabelDisplayedKeyboardKeys;
        }

        _inputLabelDisplayedKeyboardKeys.Clear();
        _inputLabelDisplayedKeyboardKeys.UnionWith(pressed);
        _inputLabelLastPhysicalKeyboardKeys.Clear();
        _inputLabelLastPhysicalKeyboardKeys.UnionWith(pressed);
        return _inputLabelDisplayedKeyboardKeys;
    }

    /// <summary>
    /// The preview is hidden whenever the radial menu is closed. Highlighters use a fixed size of
    /// 7. Pen, shape, eraser and arrow tools use the shape size or the pen size, depending on
    /// IsShapeTool. Text tools use the font size and PostIt uses its default size. Any other tool
    /// passes 0.
    /// </summary>
    private void ApplyToolPreview(bool highlight = false, string? temporaryFeedback = null)
    {
        if (!_isRadialVisible)
        {
            _toolPreview.Hide();
            return;
        }

        double sizeForPreview = _activeTool switch
        {
            DrawingTool.Highlighter => 7d,
            DrawingTool.HighlighterMultiPoint => 7d,
            _ => 0d
        };

        if (_activeTool is DrawingTool.Pen or DrawingTool.ShapeLine or DrawingTool.Eraser
            or DrawingTool.ShapeRectangle or DrawingTool.ShapeCircle or DrawingTool.ShapeMultiPoint
            or DrawingTool.ShapeRectangleFilled or DrawingTool.ShapeCircleFilled or DrawingTool.ShapeMultiPointFilled
            or DrawingTool.ArrowPen or DrawingTool.ShapeArrow)
        {
            sizeForPreview = IsShapeTool(_activeTool) ? _shapeSize : _penSize;
        }
        else if (_activeTool is DrawingTool.Text or DrawingTool.LabelText or DrawingTool.InputLabel)
        {
            sizeForPreview = _textTool.PreviewFontSize;
        }
        else if (_activeTool == DrawingTool.PostIt)
        {
            sizeForPreview = _postItTool.DefaultPostItSize;
        }

        // Placement runs before UpdateForTool, so the preview is already centered on the radial
        // menu when it updates.
        UpdateToolPreviewPlacement();
        _toolPreview.UpdateForTool(_activeTool, sizeForPreview);
        if (highlight)
        {
            _toolPreview.Highlight(temporaryFeedback);
        }
    }

    /// <summary>
    /// Opacity is scaled to a clamped byte. For example, 0.5 gives 127.5, which Math.Round's
    /// default rounds to 128. The brightened RGB is then combined with that alpha.
    /// </summary>
    private Color GetFinalStrokeColor()
    {
        byte alpha = (byte)Math.Clamp((int)Math.Round(_currentOpacity * 255d), 0, 255);
        var color = GetBrightenedColor();
        return Color.FromArgb(alpha, color.R, color.G, color.B);
    }

    /// <summary>
    /// Each channel is multiplied by brightness and clamped. For example, R=200 at brightness 1.5
    /// gives 300 and clamps to 255, while brightness 0.5 gives 100.
    /// </summary>
    private Color GetBrightenedColor()
    {
        byte red = (byte)Math.Clamp((int)Math.Round(_currentColor.R * _currentBrightness), 0, 255);
        byte green = (byte)Math.Clamp((int)Math.Round(_currentColor.G * _currentBrightness), 0, 255);
        byte blue = (byte)Math.Clamp((int)Math.Round(_currentColor.B * _currentBrightness), 0, 255);
        return Color.FromRgb(red, green, blue);
    }

    /// <summary>
    /// Top-left alignment turns the margin into an absolute offset that centers the preview on the
    /// radial center. Example: center (400,300) with a 120x120 preview gives a margin of (340,240).
    /// This relies on explicit Width and Height, which are NaN when the size is automatic.
    /// </summary>
    private void UpdateToolPreviewPlacement()
    {
        ToolPreviewRoot.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        ToolPreviewRoot.VerticalAlignment = VerticalAlignment.Top;
        ToolPreviewRoot.Margin = new Thickness(
            _radialCenterInWindow.X - (ToolPreviewRoot.Width / 2d),
            _radialCenterInWindow.Y - (ToolPreviewRoot.Height / 2d),
            0,
            0);
    }

    /// <summary>
    /// Restores centered layout with no offset.
    /// </summary>
    private void ResetToolPreviewPlacement()
    {
        ToolPreviewRoot.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        ToolPreviewRoot.VerticalAlignment = VerticalAlignment.Center;
        ToolPreviewRoot.Margin = new Thickness(0);
    }

    private void ApplyDebugCanvasTint()
    {
        DrawingCanvas.Background = DebugCanvasTintBrush;
    }

    /// <summary>
    /// An alpha-3 black brush, frozen so one instance can be shared and not modified.
    /// </summary>
    private static SolidColorBrush CreateDebugCanvasTintBrush()
    {
        var brush = new SolidColorBrush(Color.FromArgb(0x03, 0x00, 0x00, 0x00));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Text elements take priority. If one is erased, timed entries whose element no longer exists
    /// are pruned and no stroke is touched.
    /// </summary>
    private void EraseStrokeAtPoint(Point point)
    {
        if (_textTool.EraseAtPoint(point))
        {
            _timedTextElements.RemoveAll(item => !_textTool.ContainsElement(item.ElementId));
            return;
        }

        // Strokes are scanned from last to first, so the topmost interactive stroke within an 18
        // DIP hit diameter wins.
        for (int index = DrawingCanvas.Strokes.Count - 1; index >= 0; index--)
        {
            var stroke = DrawingCanvas.Strokes[index];
            if (!IsStrokeInteractive(stroke))
            {
                continue;
            }

            if (!stroke.HitTest(point, 18))
            {
                continue;
            }

            // The whole drawable group of the hit stroke is removed, the highlight is notified
            // once, and the loop stops, so each call erases at most one group.
            var strokesToRemove = BuildDrawableStrokeGroup(stroke);
            var highlightId = TryGetHighlightId(stroke);
            foreach (var strokeToRemove in strokesToRemove)
            {
                DrawingCanvas.Strokes.Remove(strokeToRemove);
                UntrackHighlightStroke(strokeToRemove);
            }

            if (highlightId.HasValue)
            {
                OnHighlightDestroyed(highlightId.Value);
            }

            break;
        }
    }

    /// <summary>
    /// Skips strokes added synthetically and strokes from tools that are not freehand. A pending
    /// ignore, set when a press only dismissed a selection, removes the native stroke without
    /// committing it.
    /// </summary>
    private void OnDrawingCanvasStrokeCollected(object? sender, System.Windows.Controls.InkCanvasStrokeCollectedEventArgs e)
    {
        if (_isAddingSyntheticStrokes || !IsFreehandTool(_activeTool))
        {
            return;
        }

        if (_freehandCaptureState.ConsumeIgnoredNativeStrokeCollected())
        {
            if (DrawingCanvas.Strokes.Contains(e.Stroke))
            {
                DrawingCanvas.Strokes.Remove(e.Stroke);
            }

            return;
        }

        try
        {
            var committedStrokes = new List<System.Windows.Ink.Stroke>();
            var collectedPoints = new List<Point>(e.Stroke.StylusPoints.Count);
            foreach (var point in e.Stroke.StylusPoints)
            {
                collectedPoints.Add(new Point(point.X, point.Y));
            }

            // A stroke that resolves as a tap on a drawable only selects, so its ink is discarded.
            if (TryResolveDrawableTapSelection(collectedPoints))
            {
                if (DrawingCanvas.Strokes.Contains(e.Stroke))
                {
                    DrawingCanvas.Strokes.Remove(e.Stroke);
                }

                return;
            }

            // A single-point dot is kept as the native stroke, with new metadata and no
            // stabilization or snapping.
            if (collectedPoints.Count < 2)
            {
                _isFreehandStrokeConstrainedToAngles = false;

                if (DrawingCanvas.Strokes.Contains(e.Stroke))
                {
                    var highlightId = Guid.NewGuid();
                    var drawableFamily = ResolveDrawableFamilyForTool(_activeTool);
                    ApplyDrawableMetadata(e.Stroke, drawableFamily, highlightId, _activeTool);
                    DrawableStrokeMetadata.SetStrokeStyle(e.Stroke, false, true, collectedPoints);
                    committedStrokes.Add(e.Stroke);
                    TrackCommittedStrokes(committedStrokes);
                }

                return;
            }

            var renderedPath = ShouldStabilizeFreehandStroke()
                ? StabilizeFreehandStrokePath(collectedPoints)
                : collectedPoints;

            // One highlight id and one family are shared by every stroke committed from this
            // gesture, including dashes and arrow-head segments.
            var highlightIdForFreehand = Guid.NewGuid();
            var drawableFamilyForFreehand = ResolveDrawableFamilyForTool(_activeTool);
            bool isDashedFreehandStyle = IsActiveFreehandDashed();

            // A constrained stroke ends on screen at the snapped endpoint while the native InkCanvas
            // stroke follows the raw pointer path. Replace the collected outline before it is tracked.
            if (_isFreehandStrokeConstrainedToAngles)
            {
                // The path is reduced to two points: the start and the endpoint snapped to one of
                // eight directions.
                Point snappedEndPointDip = Shapes.ShapeMathUtility.SnapLineTo8Directions(
                    collectedPoints[0],
                    collectedPoints[^1]);
                renderedPath = [collectedPoints[0], snappedEndPointDip];

                // Dashed constrained strokes are rebuilt below, so only solid ones are replaced
                // here. The replacement is committed only if it is non-null and on the canvas.
                if (!isDashedFreehandStyle)
                {
                    var snappedStroke = ReplaceCollectedStroke(
                        e.Stroke,
                        renderedPath,
                        BuildCurrentFreehandDrawingAttributes());
                    if (snappedStroke is not null &&
                        DrawingCanvas.Strokes.Contains(snappedStroke))
                    {
                        ApplyDrawableMetadata(
                            snappedStroke,
                            drawableFamilyForFreehand,
                            highlightIdForFreehand,
                            _activeTool);
                        DrawableStrokeMetadata.SetStrokeStyle(
                            snappedStroke,
                            false,
                            true,
                            renderedPath);
                        committedStrokes.Add(snappedStroke);
                    }
                }
            }

            // The native stroke is removed and replaced by synthetic dash strokes built from the
            // rendered path, whether that path was snapped, stabilized or raw.
            if (isDashedFreehandStyle)
            {
                if (DrawingCanvas.Strokes.Contains(e.Stroke))
                {
                    DrawingCanvas.Strokes.Remove(e.Stroke);
                }

                var currentAttributesForSyntheticSpecs = BuildCurrentFreehandDrawingAttributes();
                var dashedFreehandSpecs = BuildDashedSyntheticStrokeSpecs(renderedPath, currentAttributesForSyntheticSpecs);
                committedStrokes.AddRange(
                    AddSyntheticStrokeSpecs(
                        dashedFreehandSpecs,
                        highlightIdForFreehand,
                        drawableFamilyForFreehand));
            }
            else if (!_isFreehandStrokeConstrainedToAngles)
            {
                // Solid strokes that are not constrained keep the native stroke unless
                // stabilization produced a new path and the replacement reached the canvas.
                var committedStroke = e.Stroke;

                // Smoothed normal pen/highlighter strokes replace the raw collected geometry.
                if (ShouldStabilizeFreehandStroke() &&
                    !ReferenceEquals(renderedPath, collectedPoints))
                {
                    var stabilizedStroke = ReplaceCollectedStroke(
                        e.Stroke,
                        renderedPath);
                    if (stabilizedStroke is not null &&
                        DrawingCanvas.Strokes.Contains(stabilizedStroke))
                    {
                        committedStroke = stabilizedStroke;
                    }
                }

                ApplyDrawableMetadata(committedStroke, drawableFamilyForFreehand, highlightIdForFreehand, _activeTool);
                DrawableStrokeMetadata.SetStrokeStyle(committedStroke, false, true, renderedPath);
                // Metadata is set even when the stroke is missing, but only strokes still on the
                // canvas are tracked.
                if (DrawingCanvas.Strokes.Contains(committedStroke))
                {
                    committedStrokes.Add(committedStroke);
                }
            }

            // ArrowPen adds the head segments as synthetic strokes that share the shaft's
            // highlight id and family.
            if (_activeTool == DrawingTool.ArrowPen &&
                _freehandPenSession.TryBuildArrowHead(
                    renderedPath,
                    _arrowHeadSettings,
                    _arrowGeometryBuilder,
                    out var strokeSegments))
            {
                var arrowHeadAttributes = BuildCurrentFreehandDrawingAttributes();
                var arrowHeadSpecs = strokeSegments
                    .Select(segment => new SyntheticStrokeSpec(
                        segment,
                        arrowHeadAttributes,
                        false,
                        false,
                        false))
                    .ToArray();

                committedStrokes.AddRange(
                    AddSyntheticStrokeSpecs(
                        arrowHeadSpecs,
                        highlightIdForFreehand,
                        drawableFamilyForFreehand));
            }

            // All strokes from this gesture are tracked together in one call.
            TrackCommittedStrokes(committedStrokes);
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so the InkCanvas event still completes
            // normally.
            AppLogger.Error("Freehand stroke post-process failed.", ex);
        }
        finally
        {
            // Runs after the tap and single-point returns too, so each collected stroke leaves
            // capture flags, the synthetic path and the constraint preview reset.
            _isFreehandStrokeConstrainedToAngles = false;
            _isFreehandStrokeInProgress = false;
            _isFreehandSyntheticCaptureActive = false;
            _isConstrainedFreehandSyntheticCapture = false;
            _freehandCaptureState.ResetForToolSwitch();
            _freehandSyntheticPath.Clear();
            HideFreehandConstraintPreview();
        }
    }

    /// <summary>
    /// Any change to the stroke collection refreshes the solid fill visuals.
    /// </summary>
    private void OnDrawingCanvasStrokesChanged(object? sender, System.Windows.Ink.StrokeCollectionChangedEventArgs e)
    {
        RefreshSolidFillVisuals();
    }

    private void OnDrawingCanvasPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Cleared before the interaction attempt, so a non-null value below can only have been set
        // during this press.
        _pendingDrawableTapStroke = null;

        // An empty click clears the current drawable/element selection before performing its own
        // normal draw/erase action.
        if (TryBeginDrawableInteraction(e.GetPosition(DrawingCanvas), e.ClickCount))
        {
            e.Handled = true;
            return;
        }

        // With a tap on a drawable pending, other selections are cleared but the press continues
        // into freehand setup. The collected stroke later gets its chance to resolve as a tap.
        if (_pendingDrawableTapStroke is not null)
        {
            if (HasAnyDrawableOrElementSelection())
            {
                ClearAllDrawableAndElementSelections();
            }
        }
        else if (HasAnyDrawableOrElementSelection())
        {
            ClearAllDrawableAndElementSelections();

            // A freehand click on top of a selected drawable must only dismiss the highlight, so
            // the following native collection event is ignored.
            if (IsFreehandTool(_activeTool))
            {
                _freehandCaptureState.IgnoreNextNativeStrokeCollected();
            }

            e.Handled = true;
            return;
        }

        // Tools that are not freehand leave the press to their own handling.
        if (!IsFreehandTool(_activeTool))
        {
            return;
        }

        // Shift is sampled once at press time and fixes the constraint for the whole stroke.
        _isFreehandStrokeConstrainedToAngles = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        _isFreehandStrokeInProgress = true;
        _freehandStrokeStartPoint = e.GetPosition(DrawingCanvas);
        _freehandSyntheticPath.Clear();
        _freehandSyntheticPath.Add(_freehandStrokeStartPoint);
        _isConstrainedFreehandSyntheticCapture = _isFreehandStrokeConstrainedToAngles;
        // Constrained or dashed strokes are captured synthetically. Editing mode None and mouse
        // capture stop the InkCanvas from inking, and the press is marked handled. Normal strokes
        // let native ink proceed, with the same preview and dwell started.
        _isFreehandSyntheticCaptureActive = _isConstrainedFreehandSyntheticCapture || IsActiveFreehandDashed();

        if (_isFreehandSyntheticCaptureActive)
        {
            DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
            DrawingCanvas.CaptureMouse();
            UpdateFreehandConstraintPreview(_freehandStrokeStartPoint, true);
            BeginFreehandDwell(_freehandStrokeStartPoint);
            e.Handled = true;
        }
        else
        {
            UpdateFreehandConstraintPreview(_freehandStrokeStartPoint, true);
            BeginFreehandDwell(_freehandStrokeStartPoint);
        }
    }
}
