/*
 * Drives the overlay's radial menu and the tool state around it. A window-procedure hook makes
 * clicks outside a circle around a pinned wheel fall through to the windows beneath while the
 * pointer tool is active. The open methods drop ink capture, raise the window, place the wheel and
 * reapply the canvas policies before animating. The close methods undo that state at once, and the
 * animated close also queues a token-guarded timer that reconciles tool state after the animation.
 * The setters pass style, tool and layout changes on to the renderer, tool preview and tool
 * objects. SetTool and the temporary overrides (middle-button move, Alt eraser) share _activeTool
 * and _toolBeforeTemporaryOverride so that the tool chosen during an override is the one restored
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.RadialMenu;
using Point = System.Windows.Point;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Window-procedure hook with the HwndSource signature. Returning IntPtr.Zero with handled left
    /// false lets Windows do its default processing. Only a non-client hit test that falls outside
    /// the pinned wheel's circle is answered here.
    /// </summary>
    private IntPtr OverlayWindowProc(
        IntPtr hwnd,
        int msg,
        IntPtr wParam,
        IntPtr lParam,
        ref bool handled)
    {
        // Every other message, and every hit test when the pinned pointer pass-through does not
        // apply, goes to default processing.
        if (msg != WmNcHitTest || !ShouldUsePinnedPointerRegionPassThrough())
            return IntPtr.Zero;

        // lParam holds screen coordinates in physical pixels, x in the low word and y in the high
        // word. The short casts keep the sign for monitors left of or above the primary one; for
        // example, a high word of 0xFFF6 and a low word of 0x0014 give (20, -10).
        var globalPointPixels = new Point(
            (short)((long)lParam & 0xFFFF),
            (short)(((long)lParam >> 16) & 0xFFFF));
        // The hit circle is measured in window DIPs around _radialCenterInWindow, so the pixel
        // point is converted before the distance test.
        var pointInOverlay = ConvertGlobalPixelsToWindowDip(globalPointPixels);
        // Points on the wheel get default hit testing, so the wheel keeps receiving clicks.
        if (IsInsidePinnedRadialInteractiveArea(pointInOverlay))
            return IntPtr.Zero;

        // -1 is HTTRANSPARENT: Windows sends the click to the window underneath the overlay.
        handled = true;
        return new IntPtr(-1);
    }

    /// <summary>
    /// Pass-through needs all three at once: the wheel pinned, the radial interface visible and the
    /// Pointer tool active. With any other tool the overlay keeps every click.
    /// </summary>
    private bool ShouldUsePinnedPointerRegionPassThrough()
    {
        return _isRadialPinned && IsRadialInterfaceVisible() && _activeTool == DrawingTool.Pointer;
    }

    /// <summary>
    /// Straight-line distance from the wheel center, with a 12 DIP margin past the largest
    /// selection radius. For example, MaxSelectionRadius 150 gives hitRadius 162, and an offset of
    /// (100, 120) is about 156.2 away, so it counts as inside.
    /// </summary>
    private bool IsInsidePinnedRadialInteractiveArea(Point pointInOverlay)
    {
        var deltaX = pointInOverlay.X - _radialCenterInWindow.X;
        var deltaY = pointInOverlay.Y - _radialCenterInWindow.Y;
        var distance = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
        // Keep a stable circular pointer hit zone around the center instead of
        // letting the whole overlay window steal clicks from other applications.
        var hitRadius = _layoutConfig.MaxSelectionRadius + 12;
        return distance <= hitRadius;
    }

    /// <summary>
    /// Centers the anchor on the given point; an anchor 24 wide at x = 300 gets Left = 288.
    /// </summary>
    public void ShowAnchor(Point position)
    {
        Canvas.SetLeft(ActivationAnchor, position.X - ActivationAnchor.Width / 2);
        Canvas.SetTop(ActivationAnchor, position.Y - ActivationAnchor.Height / 2);
        ActivationAnchor.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// An asset that fails to load adds nothing, so callers must handle a kind with no icon. A kind
    /// added twice keeps the later icon.
    /// </summary>
    private void TryAddInputLabelIcon(
        IDictionary<InputLabelMouseIconKind, ImageSource> target,
        InputLabelMouseIconKind kind,
        string assetPath)
    {
        var icon = _imageLoader.Load(assetPath);
        if (icon is null)
            return;

        target[kind] = icon;
    }

    private void ConfigureRecordingCaptureToggleIcons()
    {
        SetRecordingToggleButtonIcon(RecordingCaptureCursorButton, "assets/icons/cursor.svg", "CUR");
        SetRecordingToggleButtonIcon(RecordingCaptureAudioButton, "assets/icons/sound.svg", "AUD");
        SetRecordingToggleButtonIcon(RecordingCaptureMicrophoneButton, "assets/icons/microphone.svg", "MIC");
    }

    /// <summary>
    /// Shows a 14×14 uniformly stretched image. If the asset does not load, the short fallback text
    /// is shown so the toggle never appears blank.
    /// </summary>
    private void SetRecordingToggleButtonIcon(System.Windows.Controls.Button button, string assetPath, string fallbackText)
    {
        var icon = _imageLoader.Load(assetPath);
        if (icon is null)
        {
            button.Content = fallbackText;
            return;
        }

        button.Content = new System.Windows.Controls.Image
        {
            Source = icon,
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform
        };
    }

    public void HideAnchor()
    {
        ActivationAnchor.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Opens the wheel at the live cursor position. Ink capture is dropped and the window raised
    /// before the wheel is positioned. _isRadialVisible is set before the layout badge, counter,
    /// hit-test, cursor and preview updates run, so they all see the menu as open. The pin slot
    /// stays hidden, because pin interaction is disabled here until the menu closes.
    /// </summary>
    public void ShowRadialMenu(Point origin)
    {
        _forceRadialInputWhileVisible = false;
        _isRadialPinInteractionEnabled = false;
        PrepareInputForRadialUi();
        PromoteOverlayForRadialUi();
        var resolvedOrigin = ResolveRadialOpenOrigin(origin);
        PositionRadialRootFromGlobalCursor(resolvedOrigin);
        UpdateZoomMainIconByCursor();
        _isRadialVisible = true;
        UpdateLayoutEditBadge();
        ApplyCounterActivationState();
        ApplyOverlayCanvasHitTestPolicy();
        UpdateToolCursorVisual();
        ApplyToolPreview();
        _renderer.SetPinSlotVisible(_isRadialPinInteractionEnabled);
        _renderer.SetPinnedRadialActive(_isRadialPinned);
        _animation.AnimateMenuOpen(RadialRoot);

        // The center pulse animation is skipped in renderer debug mode.
        if (!_renderer.IsDebugMode)
        {
            _animation.AnimateCenterPulse(_renderer.CenterPulseImage);
        }
    }

    /// <summary>
    /// Same sequence as ShowRadialMenu, with three differences: radial input is forced while the
    /// menu is visible, the supplied origin is used as given rather than the cursor position, and
    /// the pinned-dial suppression is logged.
    /// </summary>
    public void ShowRadialMenuAnchored(Point origin)
    {
        _forceRadialInputWhileVisible = true;
        _isRadialPinInteractionEnabled = false;
        PrepareInputForRadialUi();
        PromoteOverlayForRadialUi();
        PositionRadialRootFromGlobalCursor(origin);
        UpdateZoomMainIconByCursor();
        _isRadialVisible = true;
        UpdateLayoutEditBadge();
        ApplyCounterActivationState();
        ApplyOverlayCanvasHitTestPolicy();
        UpdateToolCursorVisual();
        ApplyToolPreview();
        _renderer.SetPinSlotVisible(_isRadialPinInteractionEnabled);
        _renderer.SetPinnedRadialActive(_isRadialPinned);
        _animation.AnimateMenuOpen(RadialRoot);

        if (!_renderer.IsDebugMode)
        {
            _animation.AnimateCenterPulse(_renderer.CenterPulseImage);
        }

        LogPinnedDialSuppression(nameof(ShowRadialMenuAnchored));
    }

    /// <summary>
    /// Releases any mouse or stylus capture the ink canvas holds. It also ends a synthetic freehand
    /// capture, so a stroke in progress cannot keep drawing under the menu.
    /// </summary>
    private void PrepareInputForRadialUi()
    {
        if (DrawingCanvas.IsMouseCaptured)
            DrawingCanvas.ReleaseMouseCapture();
        if (DrawingCanvas.IsStylusCaptured)
            DrawingCanvas.ReleaseStylusCapture();

        if (_isFreehandSyntheticCaptureActive)
        {
            _isFreehandSyntheticCaptureActive = false;
            _isConstrainedFreehandSyntheticCapture = false;
        }

        // Force the ink layer to stop receiving pen input for the radial surface, even if WPF
        // already considers an editing mode default. This avoids mixed states where strokes keep
        // going to the raw canvas after the menu opens.
        DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
        // With hit testing off, the InkCanvas also stops receiving mouse input meant for the wheel
        // above it. ApplyDrawingCanvasInteraction restores it when the menu closes.
        DrawingCanvas.IsHitTestVisible = false;
    }

    /// <summary>
    /// The discard marks the parameter as deliberately unused; the live cursor position from
    /// _nativeInput is returned instead.
    /// </summary>
    private Point ResolveRadialOpenOrigin(Point requestedOrigin)
    {
        _ = requestedOrigin;

        // Always open exactly where the real cursor is, including after cursor refresh or screenshot
        // workflows where the requested origin may come from stale or transformed coordinates.
        return _nativeInput.GetCursorPosition();
    }

    /// <summary>
    /// Does nothing while the window is hidden or minimized, so opening the menu never brings back
    /// a hidden overlay.
    /// </summary>
    private void PromoteOverlayForRadialUi()
    {
        if (!IsVisible || WindowState == WindowState.Minimized)
            return;

        // Re-assert top of Z-order when the radial overlay opens so a background window does not cover the wheel.
        // After background mode changes, the desired layer is applied after the base overlay raise.
        Topmost = false;
        // Clearing Topmost and setting it again puts the window back at the top of the topmost
        // windows, even if it was already Topmost.
        Topmost = true;
        Activate();
        Focus();

        // The background layer mode is applied after the raise so its layering takes effect on top
        // of that raise.
        if (_isBackgroundLayerWindowShown)
            ApplyBackgroundLayerMode(_activeBackground.LayerMode);
    }

    /// <summary>
    /// Moves the wheel and refreshes the layout badge only; it leaves visibility, input and
    /// animation state unchanged.
    /// </summary>
    public void SetRadialMenuPosition(Point origin)
    {
        PositionRadialRootFromGlobalCursor(origin);
        UpdateLayoutEditBadge();
    }

    /// <summary>
    /// The animated close. The state reset runs first, then the animation, then a delayed reconcile
    /// that lands once the animation has finished.
    /// </summary>
    public void HideRadialMenu()
    {
        PrepareRadialCloseState();
        _animation.AnimateMenuClose(RadialRoot, OuterRingLayer);
        ScheduleCursorRefreshAfterRadialClose();
    }

    /// <summary>
    /// Closes with no animation and no delayed reconcile, so the cursor visual is updated here
    /// straight away.
    /// </summary>
    public void HideRadialMenuImmediate()
    {
        PrepareRadialCloseState();
        _animation.HideMenuImmediately(RadialRoot, OuterRingLayer);
        UpdateToolCursorVisual();
    }

    /// <summary>
    /// Shared close path. It leaves layout edit mode, cancels any pinned-wheel drag and releases
    /// the wheel's mouse capture. It then marks the menu hidden and turns pin interaction back on,
    /// the reverse of what the open methods set.
    /// </summary>
    private void PrepareRadialCloseState()
    {
        if (_isLayoutEditMode)
            SetLayoutEditMode(false);
        _isPinnedRadialDragCandidate = false;
        _isPinnedRadialDragging = false;
        if (RadialRoot.IsMouseCaptured)
            RadialRoot.ReleaseMouseCapture();

        _isRadialVisible = false;
        _forceRadialInputWhileVisible = false;
        _isRadialPinInteractionEnabled = true;
        UpdateLayoutEditBadge();
        // Restore tool-specific interaction immediately on close instead of waiting for delayed timers.
        // This avoids a stale menu-grounded state during close/cursor-refresh phases.
        ApplyDrawingCanvasInteraction();
        ApplyCounterActivationState();
        ApplyOverlayCanvasHitTestPolicy();
        HideHoverTooltip();
        // Passing null and all false clears every hover highlight on the style ring.
        _renderer.SetStyleHover(null, false, false, false, false, false);
        _toolPreview.Hide();
        ResetToolPreviewPlacement();
        UpdateToolCursorVisual();
    }

    /// <summary>
    /// Skips a hidden or minimized window so it is not activated just to take focus. Keyboard.Focus
    /// also makes the window the keyboard focus target, not just the active window.
    /// </summary>
    public void EnsureKeyboardFocusForIdleShortcuts()
    {
        if (!IsVisible || WindowState == WindowState.Minimized)
            return;

        // A popup/context window may still hold keyboard focus after it closes.
        // Idle keeps one invisible overlay alive, so reclaim focus lazily when a local shortcut is bound.
        Activate();
        Focus();
        Keyboard.Focus(this);
    }

    /// <summary>
    /// Each call increments _radialCloseCursorRefreshToken and the timer keeps its own copy. A
    /// newer close therefore cancels the earlier timer's work: with two closes in quick succession
    /// holding tokens 4 and 5, the first tick sees 4 ≠ 5 and returns. The interval is the close
    /// animation time plus 10 ms, for example 180 ms becomes 190 ms.
    /// </summary>
    private void ScheduleCursorRefreshAfterRadialClose()
    {
        var refreshToken = ++_radialCloseCursorRefreshToken;
        var refreshTimer = new DispatcherTimer
        {
            Interval = _layoutConfig.CloseAnimationDuration + TimeSpan.FromMilliseconds(10)
        };

        refreshTimer.Tick += (_, _) =>
        {
            // Stopping first makes each timer fire only once.
            refreshTimer.Stop();
            if (refreshToken != _radialCloseCursorRefreshToken)
                return;

            ReconcileToolStateAfterRadialCloseAnimation();
        };

        refreshTimer.Start();
    }

    /// <summary>
    /// Reapplies the tool-driven canvas, counter, hit-test and mouse-highlight state after the
    /// close animation, then refreshes the cursor.
    /// </summary>
    private void ReconcileToolStateAfterRadialCloseAnimation()
    {
        // Run once the close animation has fully settled. This keeps tool semantics authoritative while
        // still allowing hover/cursor visuals to refresh shortly after close completes.
        ApplyDrawingCanvasInteraction();
        ApplyCounterActivationState();
        ApplyOverlayCanvasHitTestPolicy();
        ApplyMouseHighlightEffectiveState(DateTime.UtcNow);
        UpdateToolCursorVisual();
    }

    public void HighlightSelection(RadialMenuSector? hoveredSector, RadialMenuSector? selectedSector = null)
    {
        // hoveredSector and selectedSector are passed straight to the renderer; either may be
        // null.
        _renderer.ApplyMainSelection(hoveredSector, selectedSector);
    }

    public void ShowSubmenu(RadialMenuSector mainSector, IReadOnlyList<RadialSubOption> options)
    {
        // The reveal animation plays when EnsureSubmenu returns true or the outer ring is not yet
        // visible. Otherwise a visible ring is left as it is, with no replay.
        if (_renderer.EnsureSubmenu(mainSector, options) || OuterRingLayer.Visibility != Visibility.Visible)
            _animation.AnimateSubmenuReveal(OuterRingLayer);
    }

    public void HideSubmenu()
    {
        // The renderer's HideSubmenu is passed to the hide animation as a callback rather than
        // called here.
        _animation.AnimateSubmenuHide(OuterRingLayer, _renderer.HideSubmenu);
    }

    public void HighlightSubmenuSelection(string? selectedOptionId, string? hoveredOptionId = null, IReadOnlyCollection<string>? enabledOptionIds = null)
    {
        // All three arguments go straight to the renderer; null hover and null enabled set are
        // allowed.
        _renderer.ApplySubmenuSelection(selectedOptionId, hoveredOptionId, enabledOptionIds);
    }

    /// <summary>
    /// The font preview and the tool preview take turns in the center. A font id hides the tool
    /// preview, and null brings the tool preview back.
    /// </summary>
    public void SetCenterFontPreview(DrawingFontId? fontId, bool bold = false, bool italic = false, bool underline = false)
    {
        _renderer.SetCenterFontPreview(fontId, bold, italic, underline);
        if (fontId is not null)
        {
            _toolPreview.Hide();
        }
        else
        {
            ApplyToolPreview();
        }
    }

    /// <summary>
    /// Drops the color's alpha, because FromRgb always gives alpha 255, and clamps opacity and
    /// brightness to [0, 1], so 1.4 becomes 1 and -0.2 becomes 0. The result is then passed to the
    /// renderer, preview, text, post-it and counter tools. The post-it tool takes a System.Drawing
    /// color and float values, hence the conversions.
    /// </summary>
    public void SetRadialStyle(System.Windows.Media.Color color, double opacity, double brightness)
    {
        var previousColor = _currentColor;
        _currentColor = System.Windows.Media.Color.FromRgb(color.R, color.G, color.B);
        _currentOpacity = Math.Clamp(opacity, 0, 1);
        _currentBrightness = Math.Clamp(brightness, 0, 1);
        _renderer.SetRadialStyle(_currentColor, _currentOpacity, _currentBrightness);
        _toolPreview.SetStyle(GetBrightenedColor(), _currentOpacity);
        _textTool.SetCurrentColor(GetFinalStrokeColor());
        var brightenedColor = GetBrightenedColor();
        _postItTool.SetCurrentStyle(
            System.Drawing.Color.FromArgb(255, brightenedColor.R, brightenedColor.G, brightenedColor.B),
            (float)_currentOpacity,
            (float)_currentBrightness);
        _counterTool.SetCurrentColor(GetFinalStrokeColor());
        ApplyToolPreview();
        // Only an active pen tool has live ink drawing attributes to refresh.
        if (_activeTool is DrawingTool.Pen or DrawingTool.ArrowPen)
        {
            ConfigurePenAttributes(_penSize);
        }
        ApplyShapePreviewStyle();
        TryUpdateActiveSolidBackgroundFromStyle();
        // previousColor was read before _currentColor was overwritten. Selected drawables are
        // therefore recolored only when the RGB changes; an opacity- or brightness-only change
        // leaves them as they are.
        if (previousColor != _currentColor)
        {
            ApplyCurrentColorToSelectedDrawables();
        }
    }

    /// <summary>
    /// Alpha is dropped here as well, so the stored preview color is always opaque.
    /// </summary>
    public void SetEyedropperSlotPreviewColor(System.Windows.Media.Color color)
    {
        // Remember the latest sampled color so the preview stays stable until the next sample arrives.
        _eyedropperPreviewColor = System.Windows.Media.Color.FromRgb(color.R, color.G, color.B);
        _renderer.SetEyedropperPreviewColor(_eyedropperPreviewColor);
        UpdateEyedropperCursorVisual();
    }

    public void SetRadialPinned(bool pinned)
    {
        // Stores the flag that ShouldUsePinnedPointerRegionPassThrough reads and updates the
        // renderer; the hit-test hook uses the new value on its next call.
        _isRadialPinned = pinned;
        _renderer.SetPinnedRadialActive(pinned);
    }

    /// <summary>
    /// A sample is taken straight away so the preview shows the color under the cursor before the
    /// pointer moves.
    /// </summary>
    public void StartEyedropperCapture()
    {
        _isEyedropperCaptureActive = true;
        _renderer.SetEyedropperPickingActive(true);
        UpdateEyedropperSampleFromCursor();
        UpdateToolCursorVisual();
        ShowStatusMessage("Eyedropper active");
    }

    public void StopEyedropperCapture()
    {
        // Stopping when no capture is active does nothing, so the renderer and cursor are not
        // touched.
        if (!_isEyedropperCaptureActive)
            return;

        _isEyedropperCaptureActive = false;
        _renderer.SetEyedropperPickingActive(false);
        UpdateToolCursorVisual();
    }

    /// <summary>
    /// Centers the panel on the overlay canvas. Before the first layout ActualWidth is 0, so the
    /// window size is used instead; for example, a 1920 wide canvas and a 300 wide panel give Left
    /// = 810. Stopping before restarting gives the new message its full duration, which is 900 ms
    /// by default.
    /// </summary>
    public void ShowStatusMessage(string text, TimeSpan? duration = null)
    {
        StatusMessage.Text = text;
        var canvasWidth = OverlayCanvas.ActualWidth > 0 ? OverlayCanvas.ActualWidth : Width;
        var canvasHeight = OverlayCanvas.ActualHeight > 0 ? OverlayCanvas.ActualHeight : Height;
        Canvas.SetLeft(StatusPanel, (canvasWidth - StatusPanel.Width) / 2);
        Canvas.SetTop(StatusPanel, (canvasHeight - StatusPanel.Height) / 2);
        StatusPanel.Visibility = Visibility.Visible;
        _statusTimer.Stop();
        _statusTimer.Interval = duration ?? TimeSpan.FromMilliseconds(900);
        _statusTimer.Start();
    }

    public void UpdateRadialHoverTooltip(string text, Point cursorPosition)
    {
        // A hidden menu or blank text removes the tooltip rather than showing an empty panel.
        if (!_isRadialVisible || string.IsNullOrWhiteSpace(text))
        {
            HideHoverTooltip();
            return;
        }

        // Separate visible tooltip content from hover-delay state so delayed labels do not pop in
        // immediately after the first entry into a sector.
        _lastHoverTooltipCursor = cursorPosition;

        // Text matching the label already on screen only moves the panel to 14 DIP below and right
        // of the cursor, with no new delay.
        if (string.Equals(text, _activeHoverTooltipText, StringComparison.Ordinal))
        {
            Canvas.SetLeft(HoverTooltipPanel, _lastHoverTooltipCursor.X + 14);
            Canvas.SetTop(HoverTooltipPanel, _lastHoverTooltipCursor.Y + 14);
            return;
        }

        // New text is held as pending and the panel collapsed. Restarting _hoverTooltipTimer makes
        // every new label wait a full delay period from this point.
        _pendingHoverTooltipText = text;
        _activeHoverTooltipText = null;
        HoverTooltipPanel.Visibility = Visibility.Collapsed;
        _hoverTooltipTimer.Stop();
        _hoverTooltipTimer.Start();
    }

    /// <summary>
    /// Returns baseText unchanged when the sector/option has no resolved action, the action has no
    /// local binding, or the binding splits into no tokens. Otherwise the tokens are appended; for
    /// example, tokens "Ctrl" and "P" on "Pen" give "Pen (Ctrl + P)".
    /// </summary>
    private string FormatRadialLabelWithLocalShortcut(RadialMenuSector? sector, string? optionId, string baseText)
    {
        if (!_radialShortcutActionResolver.TryResolve(sector, optionId, out var actionId))
            return baseText;

        var local = _shortcutManager.GetBinding(actionId).Local;
        if (local is null)
            return baseText;

        var parts = ShortcutManager.Tokenize(local);
        if (parts.Count == 0)
            return baseText;

        return $"{baseText} ({string.Join(" + ", parts)})";
    }

    /// <summary>
    /// Shows the message 16 DIP to the right of and 40 DIP below the converted cursor point. The
    /// timer's Interval is not set here, so the last interval used stays in effect.
    /// </summary>
    public void ShowActionFeedbackNearCursor(string text, Point cursorPosition)
    {
        StatusMessage.Text = text;
        var localPoint = ConvertGlobalPixelsToWindowDip(cursorPosition);
        Canvas.SetLeft(StatusPanel, localPoint.X + 16);
        Canvas.SetTop(StatusPanel, localPoint.Y + 40);
        StatusPanel.Visibility = Visibility.Visible;
        _statusTimer.Stop();
        _statusTimer.Start();
    }

    public void SetTool(DrawingTool tool)
    {
        // Pending wheel-history changes are committed first so they are not lost when the tool
        // changes.
        CommitPendingDrawableWheelHistory();
        // While an override holds the tool, a normal request only replaces the tool to restore
        // later; the active tool stays as it is.
        if (HasAnyTemporaryToolOverride() && !_isApplyingTemporaryToolOverride)
        {
            _toolBeforeTemporaryOverride = tool;
            return;
        }

        var toolChanged = _activeTool != tool;
        // True when applying an override moves into or out of Move. Together with
        // promotingFromMoveSelection, it keeps selections and sessions from being cleared during
        // those internal switches.
        var startingTemporaryOverride = _isApplyingTemporaryToolOverride
            && ((_activeTool != DrawingTool.Move && tool == DrawingTool.Move)
                || (_activeTool == DrawingTool.Move && tool != DrawingTool.Move));
        var promotingFromMoveSelection = _isApplyingMoveSelectionPromotion
            && _activeTool == DrawingTool.Move
            && tool != DrawingTool.Move;

        // The full reset of selections, shape sessions, freehand state, input-label indicator and
        // background interaction runs only for a real user tool change.
        if (toolChanged && !startingTemporaryOverride && !promotingFromMoveSelection)
        {
            ClearDrawableInteractionSelection();
            ClearMoveToolSelectionState();
            CancelShapeSessions();
            CancelFreehandDwell();
            _pendingDrawableTapStroke = null;
            _isFreehandStrokeConstrainedToAngles = false;
            _isFreehandStrokeInProgress = false;
            _isFreehandSyntheticCaptureActive = false;
            _isConstrainedFreehandSyntheticCapture = false;
            _freehandCaptureState.ResetForToolSwitch();
            _freehandSyntheticPath.Clear();
            _inputLabelMouseIndicator.Reset();
            CancelBackgroundInteraction();
        }

        _activeTool = tool;
        _screenshotTool.SetActiveTool(tool);
        _isPointerOverTextElement = false;
        _textTool.SetActive(tool is DrawingTool.Text or DrawingTool.LabelText or DrawingTool.InputLabel);
        _postItTool.SetActive(tool == DrawingTool.PostIt);
        _textTool.SetCreationStyle(tool switch
        {
            DrawingTool.InputLabel => TextElementStyle.InputLabel,
            DrawingTool.LabelText => TextElementStyle.Label,
            _ => TextElementStyle.Plain
        });
        // Input-label content is reset on every selection of InputLabel, including when it is
        // already the active tool.
        if (tool == DrawingTool.InputLabel)
            _textTool.ResetInputLabelContent();
        _counterTool.EndEditing();
        // Leaving PostIt ends editing, clears the selection and hides the post-it preview; the
        // PostIt case below shows it again.
        if (tool != DrawingTool.PostIt)
        {
            _postItTool.EndEditing();
            _postItTool.ClearSelection();
            PostItPreviewRoot.Visibility = Visibility.Collapsed;
        }
        // Only Pen and ArrowPen put the ink canvas in Ink mode; every other tool listed sets
        // EditingMode to None. Pointer and Idle also turn off passive snapshot interaction, and
        // Move cancels any external focus interaction.
        switch (tool)
        {
            case DrawingTool.Pen:
                DrawingCanvas.EditingMode = InkCanvasEditingMode.Ink;
                ConfigurePenAttributes(_penSize);
                break;
            case DrawingTool.ArrowPen:
                DrawingCanvas.EditingMode = InkCanvasEditingMode.Ink;
                ConfigurePenAttributes(_penSize);
                break;
            case DrawingTool.Highlighter:
            case DrawingTool.HighlighterMultiPoint:
                DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                break;
            case DrawingTool.Eraser:
                DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                break;
            case DrawingTool.Pointer:
                DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                _focusTool.DisablePassiveSnapshotInteraction();
                break;
            case DrawingTool.Idle:
                DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                _focusTool.DisablePassiveSnapshotInteraction();
                break;
            case DrawingTool.Move:
                DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                _focusTool.CancelExternalInteraction();
                break;
            case DrawingTool.Counter:
                DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                break;
            case DrawingTool.Text:
            case DrawingTool.LabelText:
            case DrawingTool.InputLabel:
                DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                break;
            case DrawingTool.PostIt:
                DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                PostItPreviewRoot.Visibility = Visibility.Visible;
                break;
            case DrawingTool.ShapeCircle:
            case DrawingTool.ShapeRectangle:
            case DrawingTool.ShapeMultiPoint:
            case DrawingTool.ShapeLine:
            case DrawingTool.ShapeArrow:
            case DrawingTool.ShapeCircleFilled:
            case DrawingTool.ShapeRectangleFilled:
            case DrawingTool.ShapeMultiPointFilled:
                DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                break;
            case DrawingTool.FocusBlur:
            case DrawingTool.FocusSpotlight:
            case DrawingTool.FocusMask:
            case DrawingTool.FocusSnapshot:
                DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                break;
            case DrawingTool.Zoom:
                DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                break;
            case DrawingTool.BackgroundSolid:
            case DrawingTool.BackgroundPattern:
            case DrawingTool.BackgroundBlackCanvas:
                DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                break;
        }

        // Multi-point tools start their session at once and refresh the shape preview from it.
        if (IsMultiPointTool(tool))
        {
            _multiPointSession.Activate();
            RefreshShapePreviewFromSession();
        }

        // The canvas, counter and hit-test policies are applied after _activeTool and EditingMode
        // are set.
        ApplyDrawingCanvasInteraction();
        ApplyCounterActivationState();
        ApplyOverlayCanvasHitTestPolicy();
        _focusTool.SetActiveTool(tool, _focusBlurPercent);
        ApplyMouseHighlightEffectiveState(DateTime.UtcNow);
        _renderer.SetActiveTool(tool);
        UpdateZoomMainIconByCursor();
        // toolChanged is passed to ApplyToolPreview, together with no feedback text.
        ApplyToolPreview(toolChanged, null);
        ApplyShapePreviewStyle();
        UpdateToolCursorVisual();
        LogCanvasDependencyMismatchIfAny(nameof(SetTool));
    }

    public void SetTemporaryToolOverride(TemporaryToolOverrideKind kind, bool active)
    {
        // Middle-move activation is refused when it is already active or the current tool cannot
        // switch to Move. The previous tool is recorded only when no other override is active, so
        // with both overrides held the tool from before the first one is kept.
        if (kind == TemporaryToolOverrideKind.MiddleMove)
        {
            if (active)
            {
                if (_isMiddleMoveOverrideActive || !CanTemporarilySwitchToMove(_activeTool))
                    return;

                if (!HasAnyTemporaryToolOverride())
                    _toolBeforeTemporaryOverride = _activeTool;

                _isMiddleMoveOverrideActive = true;
                _isMiddleMoveRestorePendingSelectionClear = false;
                ApplyTemporaryToolOverrideState();
                BeginMiddleMovePrimaryInteractionIfPressed();
                return;
            }

            if (!_isMiddleMoveOverrideActive)
                return;

            EndMiddleMovePrimaryInteractionIfActive();
            // While a move selection exists, releasing the middle button leaves the override
            // active and sets a pending selection-clear flag instead of restoring the tool.
            if (HasMoveSelection())
            {
                _isMiddleMoveRestorePendingSelectionClear = true;
                return;
            }

            _isMiddleMoveOverrideActive = false;
            _isMiddleMoveRestorePendingSelectionClear = false;
            ApplyTemporaryToolOverrideState();
            return;
        }

        // Any other kind is handled as the Alt eraser override. It activates only when it is not
        // already active and CanActivateAltEraserOverrideNow allows it, and it records the tool to
        // restore in the same way.
        if (active)
        {
            if (_isAltEraserOverrideActive || !CanActivateAltEraserOverrideNow())
                return;

            if (!HasAnyTemporaryToolOverride())
                _toolBeforeTemporaryOverride = _activeTool;

            _isAltEraserOverrideActive = true;
            ApplyTemporaryToolOverrideState();
            return;
        }

        // Releasing an eraser override that is not active does nothing.
        if (!_isAltEraserOverrideActive)
            return;

        _isAltEraserOverrideActive = false;
        ApplyTemporaryToolOverrideState();
    }

    public void SetForceNativeMouseCursor(bool forceNativeMouseCursor)
    {
        // The cursor visual is recomputed at once so the flag takes effect without waiting for the
        // pointer to move.
        _forceNativeMouseCursor = forceNativeMouseCursor;
        UpdateToolCursorVisual();
    }

    public void SetTextAlignment(TextAlignmentMode alignment)
    {
        _textTool.SetDefaultAlignment(alignment);
        _toolPreview.SetTextAlignment(alignment);
        UpdateToolCursorVisual();
    }

    public void SetMouseHighlightEnabled(bool enabled)
    {
        // Enabling starts fast input observation; disabling does not stop it here.
        _isMouseHighlightEnabled = enabled;
        if (enabled)
            EnsureFastInputObservation();
        ApplyMouseHighlightEffectiveState(DateTime.UtcNow);
    }

    public void SetPointerSpotlightEnabled(bool enabled)
    {
        // The settings toggle and the hotkey state (next method) are kept in separate fields and
        // both go to ApplyPointerSpotlightEffectiveState.
        _isPointerSpotlightEnabled = enabled;
        if (enabled)
            EnsureFastInputObservation();
        ApplyPointerSpotlightEffectiveState();
    }

    public void SetPointerSpotlightActive(bool active)
    {
        _isPointerSpotlightHotkeyActive = active;
        if (active)
            EnsureFastInputObservation();
        ApplyPointerSpotlightEffectiveState();
    }

    public void SetDrawingLifetime(DrawingLifetimeOption lifetime)
    {
        // Only the field is stored; nothing is reapplied to existing drawables here.
        _drawingLifetime = lifetime;
    }

    public void SetTimedExpirationSuppressed(bool suppressed)
    {
        // Repeating the current value is ignored, so a second suppress call does not reset the
        // start time.
        if (_isTimedExpirationSuppressed == suppressed)
            return;

        if (suppressed)
        {
            _isTimedExpirationSuppressed = true;
            _timedExpirationSuppressedStartedUtc = DateTime.UtcNow;
            return;
        }

        // On resume the length of the suppression is added to the paused total; five seconds of
        // suppression adds five seconds.
        if (_timedExpirationSuppressedStartedUtc is DateTime startedUtc)
            _timedExpirationPausedDuration += DateTime.UtcNow - startedUtc;

        _timedExpirationSuppressedStartedUtc = null;
        _isTimedExpirationSuppressed = false;
    }

    public void SetMainIcon(RadialMenuSector sector, string? iconAssetPath)
    {
        _renderer.SetMainIcon(sector, iconAssetPath);
    }

    public void SetMainSectorOrder(IReadOnlyList<RadialMenuSector> orderedSectors)
    {
        _renderer.SetMainSectorOrder(orderedSectors);
    }

    /// <summary>
    /// The renderer receives the layout first; the local flags are then stored and the badge
    /// refreshed from them.
    /// </summary>
    public void SetLayoutVisibility(bool isLayoutEditMode, IReadOnlyCollection<RadialMenuSector> hiddenMainSectors, IReadOnlyCollection<string> hiddenSubmenuOptionIds, bool isColorPaletteHidden)
    {
        _renderer.SetLayoutVisibility(
            isLayoutEditMode,
            hiddenMainSectors,
            hiddenSubmenuOptionIds,
            isColorPaletteHidden);
        _isLayoutEditMode = isLayoutEditMode;
        _isColorPaletteHiddenByLayout = isColorPaletteHidden;
        UpdateLayoutEditBadge();
    }

    public void SetToolSizes(double penSize, double highlighterSize, double shapeSize)
    {
        // highlighterSize is not stored here. Pen attributes are refreshed only while a pen tool
        // is active.
        _penSize = penSize;
        _shapeSize = shapeSize;
        if (_activeTool is DrawingTool.Pen or DrawingTool.ArrowPen)
        {
            ConfigurePenAttributes(_penSize);
        }

        UpdateToolCursorVisual();
        ApplyToolPreview();
        ApplyShapePreviewStyle();
        UpdateToolCursorVisual();
    }

    public void SetPostItToolState(double defaultSize, bool isLayerVisible)
    {
        _postItTool.SetDefaultSize(defaultSize);
        _postItTool.SetLayerVisible(isLayerVisible);
        // The post-it preview is shown only while the layer is visible and PostIt is the active
        // tool.
        PostItPreviewRoot.Visibility = isLayerVisible && _activeTool == DrawingTool.PostIt
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateToolCursorVisual();
    }

    public void SetStrokeStyleDashed(bool isDashed)
    {
        // The dash setting is stored and sent to the renderer, then the pen attributes (for an
        // active pen tool) and the shape preview are refreshed.
        _isStrokeStyleDashed = isDashed;
        _renderer.SetStrokeStyleDashed(isDashed);
        if (_activeTool is DrawingTool.Pen or DrawingTool.ArrowPen)
        {
            ConfigurePenAttributes(_penSize);
        }

        ApplyShapePreviewStyle();
    }

    public void SetFocusBlurPercent(int percent)
    {
        // The blur value is clamped to 10..100, so 5 becomes 10 and 150 becomes 100, and the
        // clamped value is also what SetTool later passes to the focus tool.
        _focusBlurPercent = Math.Clamp(percent, 10, 100);
        _focusTool.SetBlurPercent(_focusBlurPercent);
    }

    public void EmphasizeToolPreview(string? temporaryFeedback)
    {
        // Passes true as SetTool does for a real tool change, along with optional feedback text.
        ApplyToolPreview(true, temporaryFeedback);
    }
}
