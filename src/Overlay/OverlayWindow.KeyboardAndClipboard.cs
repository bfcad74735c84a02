/*
 * Routes keyboard input, middle-button input, clipboard paste and zoom drags for the overlay
 * window, and converts points between window DIPs and global screen pixels. Key-down handling is
 * one ordered chain in which the first branch that applies wins, so active editors and tools see a
 * key before global shortcuts do. Shared state ties the parts together: _activeTool gates most
 * branches, per-action timestamps debounce duplicate, paste and image-paste requests, and the zoom
 * drag fields set on mouse down are read by every later move and release. Zoom selections start in
 * window DIPs and are converted to monitor pixels only when committed.
 */
using System;
using System.Linq;
using QuickPen.App.Infrastructure;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QuickPen.App.Domain;

namespace QuickPen.App.Overlay;

/// <summary>
/// Full-screen overlay with tracking, ink, radial, toolbar, shortcuts, and UIA capture.
/// </summary>
public partial class OverlayWindow
{
    /// <summary>
    /// Only the middle button is handled here. While the Move tool's middle-button override is on,
    /// the press goes to the left-button move handler, so a middle drag behaves like a left drag.
    /// If that handler does not consume the press and the tool is Idle, the owner is told about a
    /// middle click with a value of 0. Otherwise the event is left unhandled.
    /// </summary>
    private void OnOverlayCanvasMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle)
        {
            return;
        }

        ReportInteraction();

        if (_activeTool == DrawingTool.Move && _isMiddleMoveOverrideActive)
        {
            var point = e.GetPosition(OverlayCanvas);
            if (HandleMoveToolMouseLeftButtonDown(point, e.ClickCount))
            {
                // Focus is taken so that later Delete or Escape presses reach this window's key
                // handlers while the moved item stays selected.
                Focus();
                e.Handled = true;
                return;
            }
        }

        // Any tool other than Idle lets an unconsumed middle press pass through without raising
        // the event.
        if (_activeTool != DrawingTool.Idle)
        {
            return;
        }

        // Idle: report the middle click to the owner.
        IdleCanvasSecondaryInputRequested?.Invoke(IdleSecondaryInputKind.MiddleClick, 0);
    }

    /// <summary>
    /// Ends the middle-button move started in OnOverlayCanvasMouseDown, using the same left-button
    /// release handler. A release that handler does not consume stays unhandled.
    /// </summary>
    private void OnOverlayCanvasMouseUp(object? sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle)
        {
            return;
        }

        ReportInteraction();

        if (_activeTool == DrawingTool.Move && _isMiddleMoveOverrideActive)
        {
            var point = e.GetPosition(OverlayCanvas);
            if (HandleMoveToolMouseLeftButtonUp(point))
            {
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Runs the same middle-release logic from the window-level hook, so the Move override can
    /// finish its drag even when the release does not route through the canvas.
    /// </summary>
    private void OnWindowPreviewMouseUp(object? sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle)
        {
            return;
        }

        ReportInteraction();

        if (_activeTool == DrawingTool.Move && _isMiddleMoveOverrideActive)
        {
            var point = e.GetPosition(OverlayCanvas);
            if (HandleMoveToolMouseLeftButtonUp(point))
            {
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Each branch returns early, so the order of the branches is the order of priority. Branches
    /// that return without setting Handled deliberately let the key continue to the focused editor
    /// or control.
    /// </summary>
    private void OnWindowPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        ReportInteraction();

        // Enter inside the text or counter editor is left for the editor to commit. For text-like
        // tools, a cursor refresh is queued to run after that commit.
        if (e.Key == Key.Enter && (_textTool.IsEditing || _counterTool.IsTextEditingActive))
        {
            if (_activeTool is DrawingTool.Text or DrawingTool.LabelText or DrawingTool.InputLabel)
            {
                ScheduleTextCursorRefreshAfterEditorEnterCommit();
            }

            return;
        }

        // The PostIt editor keeps only Enter, Escape and Tab. Other keys fall through to the rest
        // of the chain.
        if (_postItTool.IsEditing)
        {
            if (e.Key is Key.Enter or Key.Escape or Key.Tab)
            {
                return;
            }
        }

        if (IsShapeTextEditing)
        {
            if (e.Key is Key.Enter or Key.Escape)
            {
                return;
            }
        }

        // Enter typed into any TextBox, RichTextBox or PasswordBox belongs to that control.
        if (e.Key == Key.Enter && IsKeyboardFocusInTextInput())
        {
            return;
        }

        // The screenshot tool sees each remaining key before any debug key or shortcut does.
        if (_screenshotTool.HandleKeyDown(e.Key))
        {
            e.Handled = true;
            return;
        }

        // Ctrl+Shift+F8 flips both tracker debug flags and pushes them to the tracker in a single
        // call.
        if (e.Key == Key.F8 && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            _trackerDebugVisualsEnabled = !_trackerDebugVisualsEnabled;
            _trackerVerboseLogsEnabled = !_trackerVerboseLogsEnabled;
            _screenTracker.SetDebugOptions(_trackerVerboseLogsEnabled, _trackerDebugVisualsEnabled);
            ShowStatusMessage(_trackerDebugVisualsEnabled ? "Tracker Debug ON" : "Tracker Debug OFF");
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F9 && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            _screenTracker.RunSingleDebugTick();
            ShowStatusMessage("Tracker debug single-step");
            e.Handled = true;
            return;
        }

        // An Alt press while the radial is shown enters layout edit mode. OnWindowPreviewKeyUp
        // leaves that mode when Alt is released.
        if (IsAltKeyEvent(e))
        {
            if (IsRadialInterfaceVisible() || _isRadialVisible)
            {
                SetLayoutEditMode(true);
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.R && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            if (IsRadialInterfaceVisible() || _isRadialVisible)
            {
                LayoutResetRequested?.Invoke();
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Ctrl+V first tries the internal selection clipboard, then falls back
            // to pasting a clipboard image as a snapshot.
            if (TryPasteInternalSelection())
            {
                e.Handled = true;
                return;
            }

            if (TryHandleClipboardImagePaste())
            {
                e.Handled = true;
                return;
            }
        }

        // Escape is consumed in every case. The first pending state found is cancelled, in this
        // order: PostIt selection, eyedropper capture, pending screenshot selection, zoom drag or
        // zoom stack.
        if (e.Key == Key.Escape)
        {
            // Escape clears the PostIt selection first.
            if (_activeTool == DrawingTool.PostIt && _postItTool.HasSelection)
            {
                _postItTool.ClearSelection();
                e.Handled = true;
                return;
            }

            if (_isEyedropperCaptureActive)
            {
                EyedropperCaptureCancelled?.Invoke();
                e.Handled = true;
                return;
            }

            if (_screenshotTool.IsActive &&
                _screenshotTool.HasPendingScreenshotSelection)
            {
                PendingScreenshotBackgroundClickRequested?.Invoke();
                e.Handled = true;
                return;
            }

            if (HandleZoomEscapeCancel())
            {
                e.Handled = true;
                return;
            }

            // These three cancels all run, not just the first that applies, so one Escape clears
            // focus, move and shape state together before pointer mode is requested.
            _focusTool.HandleEscape();
            HandleMoveToolEscape();
            HandleShapeCancel();
            if (ShouldSwitchToPointerOnEscape() || _isRadialVisible || IsRadialInterfaceVisible())
            {
                PointerModeEscapeRequested?.Invoke();
                e.Handled = true;
                return;
            }

            // Escape returns to the pointer tool even when nothing else handled it.
            PointerModeEscapeRequested?.Invoke();
            e.Handled = true;
            return;
        }

        // Enter is offered first to shape editing and then to the focus tool. With the PostIt tool
        // active, Enter opens the editor for the selected note.
        if (e.Key == Key.Enter && HandleShapeEnter())
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && _focusTool.HandleEnter())
        {
            e.Handled = true;
            return;
        }

        // PostIt: Enter opens the editor for the selected note (Text-like selection flow).
        if (e.Key == Key.Enter && _activeTool == DrawingTool.PostIt)
        {
            _postItTool.BeginEditingSelected();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Back && _focusTool.HandleBackspace())
        {
            e.Handled = true;
            return;
        }

        // If copy or duplicate finds nothing to act on, the key continues to
        // TryHandleToolShortcut. That method accepts a Control modifier only while the radial is
        // visible.
        if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (TryCopySelection())
            {
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.D && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (TryDuplicateSelection())
            {
                e.Handled = true;
                return;
            }
        }

        if (TryHandleToolShortcut(e))
        {
            e.Handled = true;
            return;
        }

        // Delete removes the current selection.
        if (e.Key == Key.Delete && HandleDeleteSelectionShortcutAction())
        {
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// Returns true when keyboard focus is in a TextBox, RichTextBox or PasswordBox. Any other
    /// focused element returns false.
    /// </summary>
    private static bool IsKeyboardFocusInTextInput()
    {
        // Check if the focused element is a text input or editable control
        var focusedElement = Keyboard.FocusedElement;
        return focusedElement is TextBox or RichTextBox or PasswordBox;
    }

    /// <summary>
    /// Tries each tool's delete in a fixed order and stops at the first that reports a deletion.
    /// The order is: selected drawable, Move selection, counter text, selected PostIt (PostIt tool
    /// only), input label (InputLabel tool only), text, and finally the focus tool's selection.
    /// </summary>
    private bool HandleDeleteSelectionShortcutAction()
    {
        if (HandleSelectedDrawableDelete())
        {
            return true;
        }

        if (HandleMoveToolDeleteSelection())
        {
            return true;
        }

        // Counter text draw tool has its own explicit delete primitive.
        if (_counterTool.HandleDeleteKey())
        {
            return true;
        }

        // PostIt tool: removes the currently selected note.
        if (_activeTool == DrawingTool.PostIt && _postItTool.HandleDeleteSelected())
        {
            return true;
        }

        if (_activeTool == DrawingTool.InputLabel &&
            _textTool.HandleDeleteInputLabelKey())
        {
            return true;
        }

        if (_textTool.HandleDeleteKey())
        {
            return true;
        }

        return _focusTool.HandleDeleteSelected();
    }

    /// <summary>
    /// Public entry point onto the same delete chain that the Delete key and the
    /// App.DeleteSelection shortcut use.
    /// </summary>
    public bool TryDeleteSelection()
    {
        return HandleDeleteSelectionShortcutAction();
    }

    public bool TryPasteClipboardImageAsSnapshot()
    {
        return TryHandleClipboardImagePaste();
    }

    public bool HasInternalSelectionClipboard => _hasInternalClipboard;

    public bool TryCopySelection()
    {
        return HandleCopySelectionShortcut();
    }

    /// <summary>
    /// A second call within 200 ms of a successful duplicate returns true without duplicating. For
    /// example, a success at t=0 makes a call at t=150 ms a no-op, while a call at t=250 ms
    /// duplicates again. Only a success records the time, so a failed attempt never blocks the next
    /// one.
    /// </summary>
    public bool TryDuplicateSelection()
    {
        var now = DateTime.UtcNow;
        if ((now - _lastDuplicateSelectionUtc).TotalMilliseconds < 200)
        {
            return true;
        }

        if (HandleDuplicateSelectionShortcut())
        {
            _lastDuplicateSelectionUtc = now;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false when nothing has been copied internally, which lets Ctrl+V fall through to the
    /// clipboard-image paste. The 200 ms debounce works the same way as in TryDuplicateSelection
    /// and is stamped only on success.
    /// </summary>
    public bool TryPasteInternalSelection()
    {
        if (!_hasInternalClipboard)
        {
            return false;
        }

        var now = DateTime.UtcNow;
        if ((now - _lastInternalSelectionPasteUtc).TotalMilliseconds < 200)
        {
            return true;
        }

        if (HandlePasteSelectionShortcut())
        {
            _lastInternalSelectionPasteUtc = now;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Queued at Input priority so it runs after the editor has processed the Enter. The tool is
    /// checked again because it may have changed by the time the callback runs. Hover state is
    /// recomputed from the last pointer position, and then the preview and cursor are refreshed.
    /// </summary>
    private void ScheduleTextCursorRefreshAfterEditorEnterCommit()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (_activeTool is not DrawingTool.Text and not DrawingTool.LabelText and not DrawingTool.InputLabel)
            {
                return;
            }

            _isPointerOverTextElement = _textTool.IsPointerOverText(_lastPointerPositionInOverlay);
            ApplyToolPreview(false);
            UpdateToolCursorVisual();
        });
    }

    /// <summary>
    /// Has two stages. An in-progress zoom drag is aborted first, and its selection visual is
    /// hidden. With no drag, the zoom stack for the monitor under the cursor is cleared. Returns
    /// false when the tool is not Zoom, when no monitor with a positive size is resolved, or when
    /// there is nothing to clear, so Escape continues down the chain.
    /// </summary>
    private bool HandleZoomEscapeCancel()
    {
        if (_activeTool != DrawingTool.Zoom)
        {
            return false;
        }

        if (_isZoomDragInProgress)
        {
            _isZoomDragInProgress = false;
            _isZoomDragMoved = false;
            _isZoomDragMoveMode = false;
            _zoomDragSelectionViewportRect = Rect.Empty;
            _zoomSelectionVisual.Visibility = Visibility.Collapsed;
            _hasZoomSelectionVisualSample = false;
            return true;
        }

        var cursor = System.Windows.Forms.Cursor.Position;
        var point = new Point(cursor.X, cursor.Y);
        var (monitorId, _, monitorBounds) = ResolveMonitorContext(point);
        if (monitorBounds.Width <= 0 || monitorBounds.Height <= 0)
        {
            return false;
        }

        if (!_fullscreenZoom.TryClearStack(monitorId, out var scale))
        {
            return false;
        }

        AppLogger.Info($"Zoom clear stack monitor={monitorId} scale={scale:F3}");
        UpdateZoomMainIconByCursor();
        return true;
    }

    /// <summary>
    /// Maps a key to a configured action id and returns true when it acts on one.
    /// </summary>
    private bool TryHandleToolShortcut(KeyEventArgs e)
    {
        // Auto-repeat is ignored, so holding a letter key fires its action only once.
        if (e.IsRepeat)
        {
            return false;
        }

        var radialVisible = _isRadialVisible || IsRadialInterfaceVisible();

        // In pointer mode, tool shortcuts only apply while the radial or an
        // editable pending screenshot selection is shown.
        var hasPendingShapeSelection = _screenshotTool.IsActive &&
                                        _screenshotTool.HasPendingScreenshotSelection &&
                                        _screenshotTool.IsSelectionEditingEnabled;
        // In pointer mode, shortcuts stay off unless the radial is visible or a pending screenshot
        // selection can be edited.
        if (_activeTool == DrawingTool.Pointer && !radialVisible && !hasPendingShapeSelection)
        {
            return false;
        }

        // Inside an input editor? Let typing win (caller-level text input keeps
        // priority over letter shortcuts to avoid stealing TextBox/keyboard input).
        if (_textTool.IsEditing || _counterTool.IsTextEditingActive || _postItTool.IsEditing ||
            Keyboard.FocusedElement is TextBox)
        {
            return false;
        }

        var keyboardModifiers = Keyboard.Modifiers;
        var hasAltModifier = keyboardModifiers.HasFlag(ModifierKeys.Alt);
        var hasWindowsModifier = keyboardModifiers.HasFlag(ModifierKeys.Windows);
        if (hasAltModifier || hasWindowsModifier)
        {
            return false;
        }

        // Without the radial, only no modifier or Shift alone is accepted. With the radial
        // visible, Control and Control+Shift are also accepted. For example, Ctrl+B reaches the
        // shortcut manager only while the radial is shown.
        var shortcutAllowedModifiers = keyboardModifiers switch
        {
            ModifierKeys.None => true,
            ModifierKeys.Shift => true,
            _ => false
        };
        var shortcutAllowedWithRadial = radialVisible &&
                                        (keyboardModifiers == ModifierKeys.Control ||
                                         keyboardModifiers == (ModifierKeys.Control | ModifierKeys.Shift));

        if (!shortcutAllowedModifiers && !shortcutAllowedWithRadial)
        {
            return false;
        }

        var wantedKey = ResolveShortcutKey(e);

        var actionId = _shortcutManager.TryMatchActionId(wantedKey, keyboardModifiers);
        if (string.IsNullOrWhiteSpace(actionId))
        {
            return false;
        }

        // The delete action is run here on the delete chain, and its result is returned. Every
        // other action id is raised to the owner and counted as handled, whatever the owner does
        // with it.
        if (string.Equals(actionId, "App.DeleteSelection", StringComparison.OrdinalIgnoreCase))
        {
            return HandleDeleteSelectionShortcutAction();
        }

        ShortcutActionRequested?.Invoke(actionId);
        return true;
    }

    /// <summary>
    /// Resolves <see cref="Key.System"/> and <see cref="Key.ImeProcessed"/> to the actual key
    /// via <see cref="KeyEventArgs.ImeProcessedKey"/> or <see cref="KeyEventArgs.SystemKey"/>.
    /// </summary>
    private static Key ResolveShortcutKey(KeyEventArgs e)
    {
        // ImeProcessedKey is checked before SystemKey. For example, F10 arrives as Key.System with
        // SystemKey set to F10, so a binding on F10 still matches.
        if (e.Key is not (Key.System or Key.ImeProcessed))
        {
            return e.Key;
        }

        if (e.ImeProcessedKey != Key.None)
        {
            return e.ImeProcessedKey;
        }

        if (e.SystemKey != Key.None)
        {
            return e.SystemKey;
        }

        // Last resort: fall back to the raw key so existing bindings still resolve.
        return e.Key;
    }

    /// <summary>
    /// The screenshot tool sees every key release. An Alt release leaves layout edit mode if that
    /// mode is on; otherwise it turns off the Alt eraser override.
    /// </summary>
    private void OnWindowPreviewKeyUp(object? sender, KeyEventArgs e)
    {
        _screenshotTool.HandleKeyUp(e.Key);

        if (!IsAltKeyEvent(e))
        {
            return;
        }

        if (_isLayoutEditMode)
        {
            SetLayoutEditMode(false);
            e.Handled = true;
            return;
        }

        SetTemporaryToolOverride(TemporaryToolOverrideKind.AltEraser, false);
    }

    /// <summary>
    /// A call inside the 200 ms debounce window returns true, so the key counts as handled but
    /// nothing is pasted. A successful paste selects the new snapshot region and turns off
    /// screenshot selection editing, and the owner is notified of that change.
    /// </summary>
    private bool TryHandleClipboardImagePaste()
    {
        AppLogger.Info($"Clipboard paste request detected tool={_activeTool}.");

        if (!CanHandlePasteAsSnapshot())
        {
            return false;
        }

        var now = DateTime.UtcNow;
        if ((now - _lastClipboardImagePasteUtc).TotalMilliseconds < 200)
        {
            AppLogger.Info("Clipboard paste ignored due to debounce.");
            return true;
        }

        if (!TryReadClipboardImage(out var sourceImage))
        {
            AppLogger.Info("Clipboard paste ignored: no valid image in clipboard.");
            return false;
        }

        var monitorViewport = ResolveActiveMonitorViewportInWindowDip();
        var pasteCenter = ResolveCursorPositionInWindowDip();
        // The image's logical size is fitted to at most 60% of the monitor under the cursor and
        // centred on the cursor.
        var snapshotRect = ResolvePastedSnapshotRect(sourceImage, monitorViewport, pasteCenter);

        if (!_focusTool.TryInsertSnapshotFromImage(sourceImage, snapshotRect, out var createdRegionId))
        {
            AppLogger.Info("Clipboard paste ignored: unable to create snapshot region.");
            return false;
        }

        _lastClipboardImagePasteUtc = now;
        _focusTool.SelectRegion(createdRegionId);
        if (_screenshotTool.IsActive && _screenshotTool.IsSelectionEditingEnabled)
        {
            _screenshotTool.SetSelectionEditable(false);
            ScreenshotSelectionEditExitRequested?.Invoke();
        }

        AppLogger.Info(
            $"Clipboard snapshot created id={createdRegionId} source={sourceImage.PixelWidth}x{sourceImage.PixelHeight} " +
            $"target={snapshotRect.Width:F1}x{snapshotRect.Height:F1} at ({snapshotRect.X:F1},{snapshotRect.Y:F1}).");
        return true;
    }

    /// <summary>
    /// Pointer and Idle allow the paste only while a frozen capture selection exists. An active
    /// text or counter editor, or a focused TextBox, always blocks it so that the control keeps the
    /// paste.
    /// </summary>
    private bool CanHandlePasteAsSnapshot()
    {
        if (_activeTool == DrawingTool.Pointer || _activeTool == DrawingTool.Idle)
        {
            // Capture overlay can still hold a frozen capture selection; pointer
            // paste as snapshot should be allowed for that case.
            if (!_screenshotTool.HasFrozenCaptureSelection)
            {
                AppLogger.Info($"Clipboard paste ignored: {_activeTool} tool active.");
                return false;
            }
        }

        if (_textTool.IsEditing || _counterTool.IsTextEditingActive)
        {
            AppLogger.Info("Clipboard paste ignored: text editor is active.");
            return false;
        }

        if (Keyboard.FocusedElement is TextBox)
        {
            AppLogger.Info("Clipboard paste ignored: a text input has keyboard focus.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Clipboard access can throw when the clipboard is busy, so any exception is logged and
    /// reported as false. On false, image is null and must not be used. A reported image with zero
    /// width or height counts as no image.
    /// </summary>
    private static bool TryReadClipboardImage(out BitmapSource image)
    {
        image = null!;

        try
        {
            if (!System.Windows.Clipboard.ContainsImage())
            {
                return false;
            }

            var source = System.Windows.Clipboard.GetImage();
            if (source is null || source.PixelWidth <= 0 || source.PixelHeight <= 0)
            {
                return false;
            }

            image = source;
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Clipboard image read failed.", ex);
            return false;
        }
    }

    /// <summary>
    /// Takes the monitor under the cursor and converts its pixel bounds into this window's DIPs
    /// through both corners.
    /// </summary>
    private Rect ResolveActiveMonitorViewportInWindowDip()
    {
        var monitor = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);
        var topLeft = PointFromScreen(new Point(monitor.Bounds.Left, monitor.Bounds.Top));
        var bottomRight = PointFromScreen(new Point(monitor.Bounds.Right, monitor.Bounds.Bottom));
        return new Rect(topLeft, bottomRight);
    }

    private Point ResolveCursorPositionInWindowDip()
    {
        var cursor = System.Windows.Forms.Cursor.Position;
        return PointFromScreen(new Point(cursor.X, cursor.Y));
    }

    /// <summary>
    /// A DPI of 0 or less falls back to 96, and the scale never exceeds 1, so images are only ever
    /// shrunk. Example: a 2000x1000 image at 96 DPI on a 1600x900 viewport has limits of 960x540.
    /// The ratios are 0.48 and 0.54, so the scale is 0.48 and the result is 960x480. A 1920x1080
    /// image at 192 DPI is 960x540 logical and keeps scale 1.
    /// </summary>
    private static Rect ResolvePastedSnapshotRect(BitmapSource image, Rect viewport, Point centerInWindowDip)
    {
        var dpiX = image.DpiX > 0 ? image.DpiX : 96d;
        var dpiY = image.DpiY > 0 ? image.DpiY : 96d;
        var logicalWidth = image.PixelWidth * (96d / dpiX);
        var logicalHeight = image.PixelHeight * (96d / dpiY);

        var maxWidth = Math.Max(1d, viewport.Width * 0.6d);
        var maxHeight = Math.Max(1d, viewport.Height * 0.6d);
        var scale = Math.Min(1d, Math.Min(maxWidth / logicalWidth, maxHeight / logicalHeight));

        var targetWidth = Math.Max(1d, logicalWidth * scale);
        var targetHeight = Math.Max(1d, logicalHeight * scale);
        var x = centerInWindowDip.X - targetWidth / 2d;
        var y = centerInWindowDip.Y - targetHeight / 2d;

        return new Rect(x, y, targetWidth, targetHeight);
    }

    /// <summary>
    /// The radial counts as visible only when its Visibility is Visible and its opacity is above
    /// MinInkStrokeSize, so a faded-out radial counts as hidden.
    /// </summary>
    private bool IsRadialInterfaceVisible()
    {
        return RadialRoot.Visibility == Visibility.Visible && RadialRoot.Opacity > MinInkStrokeSize;
    }

    private bool IsColorPaletteInteractive()
    {
        // During layout drag-mode, still allow clicking so the palette itself
        // can be moved even while its auto-hide rule would normally hide it.
        return !_isColorPaletteHiddenByLayout || _isLayoutEditMode;
    }

    /// <summary>
    /// Scales the DIP point by the device transform, rounds to whole pixels and offsets it by the
    /// client origin. For example, at scale 1.5 the point (100,40) becomes client pixel (150,60)
    /// before the offset. Without a handle or composition target, it falls back to adding Left and
    /// Top with no scaling.
    /// </summary>
    private Point ConvertWindowPointToGlobalPixels(Point pointInWindowDip)
    {
        var handle = _hwndSource?.Handle ?? new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero)
        {
            var compositionTarget = PresentationSource.FromVisual(this)?.CompositionTarget;
            if (compositionTarget is not null)
            {
                var transform = compositionTarget.TransformToDevice;
                var nativePoint = new NativePoint(
                    (int)Math.Round(pointInWindowDip.X * transform.M11),
                    (int)Math.Round(pointInWindowDip.Y * transform.M22));

                if (NativeMethods.ClientToScreen(handle, ref nativePoint))
                {
                    return new Point(nativePoint.X, nativePoint.Y);
                }
            }
        }

        return new Point(Left + pointInWindowDip.X, Top + pointInWindowDip.Y);
    }

    /// <summary>
    /// Inverse of ConvertWindowPointToGlobalPixels. The point is rounded, converted to client
    /// pixels and then scaled back to DIPs, with the same unscaled Left/Top fallback.
    /// </summary>
    private Point ConvertGlobalPixelsToWindowDip(Point globalPointInPixels)
    {
        var handle = _hwndSource?.Handle ?? new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero)
        {
            var compositionTarget = PresentationSource.FromVisual(this)?.CompositionTarget;
            if (compositionTarget is not null)
            {
                var nativePoint = new NativePoint((int)Math.Round(globalPointInPixels.X), (int)Math.Round(globalPointInPixels.Y));
                if (NativeMethods.ScreenToClient(handle, ref nativePoint))
                {
                    var transform = compositionTarget.TransformFromDevice;
                    return transform.Transform(new Point(nativePoint.X, nativePoint.Y));
                }
            }
        }

        return new Point(globalPointInPixels.X - Left, globalPointInPixels.Y - Top);
    }

    /// <summary>
    /// Returns the effective DPI of the monitor at the point divided by 96; for example, 144 DPI
    /// gives 1.5. If the native query fails or throws, this window's own DPI scale is used instead.
    /// </summary>
    private double GetMonitorDpiScaleForGlobalPoint(Point globalPointInPixels)
    {
        try
        {
            var point = new NativePoint((int)Math.Round(globalPointInPixels.X), (int)Math.Round(globalPointInPixels.Y));
            var monitor = NativeMethods.MonitorFromPoint(point, 2u);
            if (monitor != IntPtr.Zero &&
                NativeMethods.GetDpiForMonitor(monitor, 0, out var dpiX, out var dpiY) == 0 &&
                dpiX > 0)
            {
                return dpiX / 96d;
            }
        }
        catch
        {
            // Fall back to the current overlay presentation source scale.
        }

        return VisualTreeHelper.GetDpi(this).DpiScaleX;
    }

    /// <summary>
    /// Converts each corner separately. A Rect built from two points encloses both, so the result
    /// is normalized even if the conversion flips the axes.
    /// </summary>
    private Rect ConvertGlobalPixelRectToWindowDip(Rect globalRectInPixels)
    {
        var topLeft = ConvertGlobalPixelsToWindowDip(new Point(globalRectInPixels.Left, globalRectInPixels.Top));
        var bottomRight = ConvertGlobalPixelsToWindowDip(new Point(globalRectInPixels.Right, globalRectInPixels.Bottom));
        return new Rect(topLeft, bottomRight);
    }

    private Rect ConvertWindowRectToGlobalPixels(Rect windowRectInDip)
    {
        var topLeft = ConvertWindowPointToGlobalPixels(new Point(windowRectInDip.Left, windowRectInDip.Top));
        var bottomRight = ConvertWindowPointToGlobalPixels(new Point(windowRectInDip.Right, windowRectInDip.Bottom));
        return new Rect(topLeft, bottomRight);
    }

    /// <summary>
    /// The absolute Viewbox crops the layer to localRect, and Fill stretches that crop over
    /// outputRect.
    /// </summary>
    private static void DrawLayerRegion(DrawingContext context, Visual layer, Rect localRect, Rect outputRect)
    {
        var brush = new VisualBrush(layer)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = localRect
        };
        context.DrawRectangle(brush, null, outputRect);
    }

    /// <summary>
    /// The monitor found at the press point stays fixed for the whole drag. Its id and its pixel
    /// and DIP bounds are stored so that every move and the release clamp to that monitor, even if
    /// the cursor crosses onto another one. The selection starts as a zero-size rect at the clamped
    /// press point.
    /// </summary>
    private bool HandleZoomMouseLeftButtonDown(Point viewportPoint)
    {
        if (_activeTool != DrawingTool.Zoom)
        {
            return false;
        }

        var pointInPixels = ConvertWindowPointToGlobalPixels(viewportPoint);
        var (monitorId, monitorBoundsPixels, monitorBoundsDip) = ResolveMonitorContext(pointInPixels);
        if (monitorBoundsDip.Width <= 0 || monitorBoundsDip.Height <= 0)
        {
            return false;
        }

        _isZoomDragInProgress = true;
        _isZoomDragMoved = false;
        _isZoomDragMoveMode = false;
        _zoomDragMonitorId = monitorId;
        _zoomDragMonitorBoundsPixels = monitorBoundsPixels;
        _zoomDragMonitorBounds = monitorBoundsDip;
        _zoomDragStartViewport = ClampPointToRect(viewportPoint, monitorBoundsDip);
        _zoomDragCurrentViewport = _zoomDragStartViewport;
        _zoomDragMoveAnchorViewport = _zoomDragStartViewport;
        _zoomDragSelectionViewportRect = new Rect(_zoomDragStartViewport, _zoomDragStartViewport);
        _zoomDragMoveBaseViewportRect = _zoomDragSelectionViewportRect;
        _hasZoomSelectionVisualSample = false;
        UpdateZoomSelectionVisual();
        return true;
    }

    /// <summary>
    /// Move mode shifts the existing rect; otherwise the rect is resized from the start point.
    /// _isZoomDragMoved stays true once the rect reaches 1 DIP in either dimension. If the button
    /// is found released during a move, the drag is finished here through the release handler.
    /// </summary>
    private bool HandleZoomMouseMove(Point viewportPoint, bool leftPressed)
    {
        if (_activeTool != DrawingTool.Zoom || !_isZoomDragInProgress)
        {
            return false;
        }

        var clampedPoint = ClampPointToRect(viewportPoint, _zoomDragMonitorBounds);
        _zoomDragCurrentViewport = clampedPoint;

        if (ShouldUseZoomMoveMode())
        {
            UpdateZoomSelectionMoveMode(clampedPoint);
        }
        else
        {
            _isZoomDragMoveMode = false;
            _zoomDragSelectionViewportRect = ResolveZoomSelectionViewportRect(clampedPoint);
            _isZoomDragMoved = _isZoomDragMoved ||
                               _zoomDragSelectionViewportRect.Width >= 1d ||
                               _zoomDragSelectionViewportRect.Height >= 1d;
        }

        UpdateZoomSelectionVisual();

        if (!leftPressed)
        {
            return HandleZoomMouseLeftButtonUp(viewportPoint);
        }

        return true;
    }

    /// <summary>
    /// Drag state is reset before the zoom is applied, so the drag ends even when the zoom call
    /// does nothing. A selection under 24 DIP in either dimension counts as a click (for example,
    /// 200x10); the click action is passed to the zoom component and true is returned.
    /// </summary>
    private bool HandleZoomMouseLeftButtonUp(Point viewportPoint)
    {
        if (_activeTool != DrawingTool.Zoom || !_isZoomDragInProgress)
        {
            return false;
        }

        var clampedPoint = ClampPointToRect(viewportPoint, _zoomDragMonitorBounds);
        _zoomDragCurrentViewport = clampedPoint;
        if (!_isZoomDragMoveMode)
        {
            _zoomDragSelectionViewportRect = ResolveZoomSelectionViewportRect(clampedPoint);
        }
        var selectionViewportRect = _zoomDragSelectionViewportRect;

        var tinySelection = selectionViewportRect.Width < 24d ||
                            selectionViewportRect.Height < 24d;

        _isZoomDragInProgress = false;
        _zoomSelectionVisual.Visibility = Visibility.Collapsed;
        _isZoomDragMoveMode = false;
        _hasZoomSelectionVisualSample = false;

        if (tinySelection)
        {
            var action = _fullscreenZoom.TryHandleClickAction(
                _zoomDragMonitorId,
                _zoomDragMonitorBoundsPixels,
                out var scale);

            if (action != ZoomClickAction.None)
            {
                AppLogger.Info($"Zoom click action monitor={_zoomDragMonitorId} action={action} scale={scale:F3}");
                UpdateZoomMainIconByCursor();
            }

            return true;
        }

        // The corners are converted to monitor pixels, then normalized and clamped to the drag's
        // monitor before being pushed as a new zoom level.
        var startInPixels = ConvertWindowPointToGlobalPixels(new Point(selectionViewportRect.Left, selectionViewportRect.Top));
        var endInPixels = ConvertWindowPointToGlobalPixels(new Point(selectionViewportRect.Right, selectionViewportRect.Bottom));
        var selectionRectInPixels = ClampRectToBounds(BuildRectFromPoints(startInPixels, endInPixels), _zoomDragMonitorBoundsPixels);

        if (_fullscreenZoom.TryPush(_zoomDragMonitorId, _zoomDragMonitorBoundsPixels, selectionRectInPixels, out var appliedScale))
        {
            AppLogger.Info(
                $"Zoom push monitor={_zoomDragMonitorId} " +
                $"selection=({selectionRectInPixels.Left:F1},{selectionRectInPixels.Top:F1},{selectionRectInPixels.Width:F1},{selectionRectInPixels.Height:F1}) " +
                $"scale={appliedScale:F3}");
            UpdateZoomMainIconByCursor();
        }

        return true;
    }
}
