/*
 * Handles requests raised by the overlay: clicks and other input on an idle canvas, hover and drag
 * on the pinned radial menu, Escape, tool shortcuts and named shortcut actions. Idle-canvas input
 * switches the app to pointer mode, then queues a simulated click or wheel event on the
 * dispatcher. Escape works through a fixed chain of priorities, ending in a full teardown to Idle.
 * The handlers share `_appModeStore.State.CurrentTool`, `_isScreenshotModeActive`,
 * `_isPinnedRadialVisible`, `_radialActivationToken` and `_lastCursorPoint`, and most of them end
 * by calling `ApplyOverlayMode` and `ApplyPointerMode` and showing feedback at the cursor.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NAudio.Wave;
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Native;
using QuickPen.App.Overlay;
using QuickPen.App.RadialMenu;
using Drawing = System.Drawing;
using Point = System.Windows.Point;

namespace QuickPen.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Maps a radial sector and its active child tool to a string option id, returning true only
    /// when the id is not blank. Unmatched children give an empty id for most sectors, but Timer
    /// falls back to "timer_off", Slots to "slot_1" and Background to "bg_solid". Settings and
    /// RecordingControls are two-way choices, so these five sectors always succeed. For example,
    /// Pen with Highlighter gives "highlighter" and true, while Pen with Slot1 gives "" and false.
    /// </summary>
    private static bool TryResolveSubmenuOptionId(
        RadialMenuSector sector,
        ToolId activeChild,
        out string optionId)
    {
        optionId = string.Empty;
        optionId = sector switch
        {
            RadialMenuSector.Pen => activeChild switch
            {
                ToolId.Pen => "pen",
                ToolId.ArrowPen => "arrow_pen",
                ToolId.Highlighter => "highlighter",
                ToolId.HighlighterMultiPoint => "highlighter_multipoint",
                _ => string.Empty
            },
            RadialMenuSector.Shapes => activeChild switch
            {
                ToolId.ShapeCircle => "shape_circle",
                ToolId.ShapeCircleFilled => "shape_circle_filled",
                ToolId.ShapeRectangle => "shape_rectangle",
                ToolId.ShapeRectangleFilled => "shape_rectangle_filled",
                ToolId.ShapeMultiPoint => "shape_multipoint",
                ToolId.ShapeMultiPointFilled => "shape_multipoint_filled",
                ToolId.ShapeLine => "shape_line",
                ToolId.ShapeArrow => "shape_arrow",
                _ => string.Empty
            },
            RadialMenuSector.Text => activeChild switch
            {
                ToolId.TextRight => "text_right",
                ToolId.TextCenter => "text_center",
                ToolId.TextLeft => "text_left",
                _ => string.Empty
            },
            RadialMenuSector.PostIt => activeChild switch
            {
                ToolId.PostIt => "post_it",
                ToolId.PostItToggleVisibility => "post_it_visibility",
                ToolId.PostItRemoveAll => "post_it_remove_all",
                _ => string.Empty
            },
            RadialMenuSector.Settings => activeChild == ToolId.SettingsIcon ? "settings_icon" : "settings_open",
            RadialMenuSector.LabelText => activeChild switch
            {
                ToolId.LabelTextRight => "label_text_right",
                ToolId.LabelTextCenter => "label_text_center",
                ToolId.LabelTextLeft => "label_text_left",
                _ => string.Empty
            },
            RadialMenuSector.Focus => activeChild switch
            {
                ToolId.FocusBlur => "focus_blur",
                ToolId.FocusSpotlight => "focus_spotlight",
                ToolId.FocusMask => "focus_mask",
                ToolId.FocusSnapshot => "focus_snapshot",
                _ => string.Empty
            },
            RadialMenuSector.Timer => activeChild switch
            {
                ToolId.TimerOneSecond => "timer_1",
                ToolId.TimerTwoSeconds => "timer_2",
                ToolId.TimerThreeSeconds => "timer_3",
                ToolId.TimerFourSeconds => "timer_4",
                ToolId.TimerFiveSeconds => "timer_5",
                _ => "timer_off"
            },
            RadialMenuSector.Slots => activeChild switch
            {
                ToolId.Slot1 => "slot_1",
                ToolId.Slot2 => "slot_2",
                ToolId.Slot3 => "slot_3",
                ToolId.Slot4 => "slot_4",
                ToolId.Slot5 => "slot_5",
                ToolId.Slot6 => "slot_6",
                ToolId.Slot7 => "slot_7",
                ToolId.Slot8 => "slot_8",
                ToolId.Slot9 => "slot_9",
                _ => "slot_1"
            },
            RadialMenuSector.PointerMode => activeChild switch
            {
                ToolId.Pointer => "pointer",
                ToolId.Move => "move",
                _ => string.Empty
            },
            RadialMenuSector.Screenshot => activeChild switch
            {
                ToolId.ScreenshotPrintscreen => "screenshot_printscreen",
                ToolId.ScreenshotVideo => "screenshot_video",
                ToolId.ScreenshotGif => "screenshot_gif",
                ToolId.ScreenshotCopyToClipboard => "screenshot_clipboard",
                ToolId.ScreenshotOpenFolder => "screenshot_folder",
                ToolId.ScreenshotOcr => "screenshot_ocr",
                ToolId.ScreenshotInputLabel => "screenshot_input_label",
                _ => string.Empty
            },
            RadialMenuSector.Background => activeChild switch
            {
                ToolId.BackgroundPattern => "bg_pattern",
                ToolId.BackgroundBlackCanvas => "bg_black_canvas",
                _ => "bg_solid"
            },
            RadialMenuSector.RecordingControls => activeChild == ToolId.RecordingStop ? "recording_stop" : "recording_pause_resume",
            _ => string.Empty
        };

        // Only the empty fallbacks can make this false, since every mapped id is a non-blank
        // literal.
        return !string.IsNullOrWhiteSpace(optionId);
    }

    /// <summary>
    /// A primary click on the idle canvas switches to pointer mode and then re-sends the click, so
    /// it reaches whatever lies under the overlay. Any tool other than Idle ignores the click.
    /// </summary>
    private void OnIdleCanvasPrimaryClickRequested(IOverlayHost overlayHost)
    {
        if (_appModeStore.State.CurrentTool != DrawingTool.Idle)
        {
            return;
        }

        // A pending screenshot selection keeps the click on the overlay, so the mode does not
        // change and nothing is replayed.
        if (_isScreenshotModeActive && overlayHost.HasPendingScreenshotSelection())
        {
            return;
        }

        EnterPointer($"IdleScreenClick");

        // In screenshot mode or while recording, the switch to pointer mode still happens, but the
        // click is not replayed.
        if (_isScreenshotModeActive || IsRecordingInProgress())
        {
            return;
        }

        // Queued at Background priority, so the dispatcher handles higher-priority pending work
        // before the native click is simulated.
        _ = Dispatcher.BeginInvoke(new Action(ReplayIdlePrimaryClick), DispatcherPriority.Background);
    }

    /// <summary>
    /// Same guards and order as the primary-click handler, for right click, middle click and the
    /// mouse wheel; wheelDelta is only used for the wheel.
    /// </summary>
    private void OnIdleCanvasSecondaryInputRequested(
        IOverlayHost overlayHost,
        IdleSecondaryInputKind kind,
        int wheelDelta)
    {
        if (_appModeStore.State.CurrentTool != DrawingTool.Idle)
        {
            return;
        }

        if (_isScreenshotModeActive && overlayHost.HasPendingScreenshotSelection())
        {
            return;
        }

        EnterPointer("IdleSecondaryInput");

        if (_isScreenshotModeActive || IsRecordingInProgress())
        {
            return;
        }

        _ = Dispatcher.BeginInvoke(
            new Action(() => ReplayIdleSecondaryInput(kind, wheelDelta)),
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Kinds not listed in the switch do nothing. Exceptions are logged and swallowed, so a failed
    /// simulation does not escape the queued dispatcher callback.
    /// </summary>
    private void ReplayIdleSecondaryInput(IdleSecondaryInputKind kind, int wheelDelta)
    {
        try
        {
            switch (kind)
            {
                case IdleSecondaryInputKind.RightClick:
                    _nativeInput.SimulateRightClick();
                    break;
                case IdleSecondaryInputKind.MiddleClick:
                    _nativeInput.SimulateMiddleClick();
                    break;
                case IdleSecondaryInputKind.MouseWheel:
                    _nativeInput.SimulateMouseWheel(wheelDelta);
                    break;
            }
        }
        catch (Exception exception)
        {
            AppLogger.Error($"Failed to replay idle secondary input ({kind}).", exception);
        }
    }

    /// <summary>
    /// Runs from the dispatcher queue after the switch to pointer mode; failures are logged only.
    /// </summary>
    private void ReplayIdlePrimaryClick()
    {
        try
        {
            _nativeInput.SimulateLeftClick();
        }
        catch (Exception exception)
        {
            AppLogger.Error("Failed to replay idle primary click.", exception);
        }
    }

    /// <summary>
    /// After a batch delete, the app returns to Idle only when the canvas is left empty. The
    /// feedback uses the stored `_lastCursorPoint` and does not read the live cursor.
    /// </summary>
    private void OnBatchDeleteCompleted(bool canvasEmpty, IOverlayHost overlayHost)
    {
        if (!canvasEmpty)
        {
            return;
        }

        EnterIdle("CanvasBecameEmptyAfterDelete");
        overlayHost.ShowActionFeedbackNearCursor("Idle", _lastCursorPoint);
    }

    /// <summary>
    /// Hovering the pinned radial while in Pointer mode drops to Idle. In any other tool, or with
    /// the radial hidden, nothing happens.
    /// </summary>
    private void OnPinnedRadialPointerHoverRequested(IOverlayHost overlayHost)
    {
        if (!_isPinnedRadialVisible || _appModeStore.State.CurrentTool != DrawingTool.Pointer)
        {
            return;
        }

        EnterIdle("PinnedRadialHoverAutoIdle");
        overlayHost.ShowActionFeedbackNearCursor("Idle", _lastCursorPoint);
    }

    /// <summary>
    /// Hover updates are forwarded only while the pinned radial is shown.
    /// </summary>
    private void OnPinnedRadialHoverRequested(Point point, IOverlayHost overlayHost)
    {
        if (!_isPinnedRadialVisible)
        {
            return;
        }

        UpdateRadialHoverState(point, overlayHost);
    }

    /// <summary>
    /// Dragging the pinned radial moves both `_radialOrigin` and the drawn menu.
    /// </summary>
    private void OnPinnedRadialDragRequested(Point center, IOverlayHost overlayHost)
    {
        if (!_isPinnedRadialVisible)
        {
            return;
        }

        _radialOrigin = center;
        overlayHost.SetRadialMenuPosition(center);

        // Hover is recomputed from the live cursor position rather than the drag centre, because
        // moving the menu changes which sector lies under the pointer.
        Drawing.Point cursor = System.Windows.Forms.Cursor.Position;
        Point cursorPoint = new Point(cursor.X, cursor.Y);
        UpdateRadialHoverState(cursorPoint, overlayHost);
    }

    /// <summary>
    /// Escape is handled by priority, and each step returns. The order is: end the eyedropper,
    /// close the minimal radial session, close the pinned radial, do nothing if already fully idle,
    /// stop to Idle while recording, keep a pending selection in pointer mode, and otherwise tear
    /// everything down to Idle.
    /// </summary>
    private void OnPointerModeEscapeRequested(IOverlayHost overlayHost)
    {
        if (_isEyedropperCaptureActive)
        {
            EndEyedropperCapture(overlayHost, restorePreviousTool: true, showFeedback: false, reason: "Escape");
            return;
        }

        if (_minimalModeRadialSessionActive)
        {
            CloseMinimalRadialSession();
            return;
        }

        if (_isPinnedRadialVisible)
        {
            // Closing the pinned radial bumps `_radialActivationToken` and sets
            // `_ignoreNextActivationEnded`. This sequence repeats in both teardown branches below.
            // It then goes back to pointer mode instead of Idle.
            _radialActivationToken++;
            _isPinnedRadialVisible = false;
            overlayHost.SetRadialPinned(false);
            _ignoreNextActivationEnded = true;
            ResetRadialUiState(overlayHost);
            ApplyPointerMode();
            RestoreMinimalModeLauncherAfterPinnedRadialClose();
            return;
        }

        // Both preserve flags are computed before any state changes, because the final branch
        // clears `_isScreenshotModeActive`. The recording flag also needs the active Screenshot
        // child to be Video or Gif.
        bool preservePrintscreenSelectionWhenIdle = _isScreenshotModeActive && overlayHost.HasPendingPrintscreenSelection();
        bool preserveRecordingSelectionWhenIdle =
            _isScreenshotModeActive &&
            overlayHost.HasPendingScreenshotSelection() &&
            _toolSelectionState.TryGetActiveChild(ToolId.Screenshot, out ToolId activeScreenshotChild) &&
            (activeScreenshotChild is ToolId.ScreenshotVideo or ToolId.ScreenshotGif);
        // Escape with nothing active is a no-op, so repeated presses neither show feedback nor
        // clear the undo history.
        if (_appModeStore.State.CurrentTool == DrawingTool.Idle &&
            !_isScreenshotModeActive &&
            !IsRecordingInProgress() &&
            !IsRadialSessionVisible() &&
            _activeScreenFreezeCapture == null)
        {
            return;
        }

        // While recording, Escape only enters Idle and skips the selection-preserving and teardown
        // steps.
        if (IsRecordingInProgress())
        {
            EnterIdle("EscapeKeyDuringRecording");
            return;
        }

        // A pending printscreen or recording selection is kept. The radial closes and the app
        // moves to pointer mode, with `_isScreenshotModeActive` left true, and shows "Mouse Mode"
        // instead of "Idle".
        if (preservePrintscreenSelectionWhenIdle || preserveRecordingSelectionWhenIdle)
        {
            _radialActivationToken++;
            _isPinnedRadialVisible = false;
            overlayHost.SetRadialPinned(false);
            _ignoreNextActivationEnded = true;
            ResetRadialUiState(overlayHost);

            EnterPointer(
                preservePrintscreenSelectionWhenIdle
                    ? "EscapeKeyPreservePrintscreenSelection"
                    : "EscapeKeyPreserveRecordingSelection");
            RestoreMinimalModeLauncherAfterPinnedRadialClose();

            // `_lastCursorPoint` is refreshed from the live cursor, so the feedback appears where
            // the key was pressed.
            Drawing.Point preserveCursor = System.Windows.Forms.Cursor.Position;
            _lastCursorPoint = new Point(preserveCursor.X, preserveCursor.Y);
            overlayHost.ShowActionFeedbackNearCursor("Mouse Mode", _lastCursorPoint);
            return;
        }

        // Full teardown: the screenshot state is cleared and cancelled, and the annotation session
        // is restored before the radial and the freeze capture are cleared.
        _isScreenshotModeActive = false;
        _isMultiCapturePassiveSelectionActive = false;
        overlayHost.CancelScreenshotMode();
        RestoreScreenshotAnnotationSession(overlayHost, true);
        // The undo-reset decision reads the current tool before `EnterIdle` runs, so it reflects
        // the tool Escape was pressed in.
        bool resetUndo = PointerEscapeUndoResetPolicy.ShouldResetUndoRedoHistory(_appModeStore.State.CurrentTool);
        _radialActivationToken++;
        _isPinnedRadialVisible = false;
        overlayHost.SetRadialPinned(false);
        _ignoreNextActivationEnded = true;
        ResetRadialUiState(overlayHost);
        RestoreMinimalModeLauncherAfterPinnedRadialClose();
        ClearActiveScreenFreezeCapture();
        EnterIdle("EscapeKey");
        if (resetUndo)
        {
            // History is cleared only after entering Idle, and only when the policy chose it for
            // the tool that was active.
            overlayHost.ClearUndoRedoHistory();
        }

        Drawing.Point cursor = System.Windows.Forms.Cursor.Position;
        _lastCursorPoint = new Point(cursor.X, cursor.Y);
        overlayHost.ShowActionFeedbackNearCursor("Idle", _lastCursorPoint);
    }

    private void OnMoveModeRequested(IOverlayHost overlayHost)
    {
        EnterMove("MoveRequested", true);
    }

    /// <summary>
    /// Applies a fixed tool shortcut. Actions other than FocusBlur, ActivateScreenshotTool and the
    /// six timer actions first commit any pending screenshot selection through the background-click
    /// handler.
    /// </summary>
    private void OnToolShortcutRequested(ToolShortcutAction action, IOverlayHost overlayHost)
    {
        bool isToolletShortcut =
            action == ToolShortcutAction.FocusBlur ||
            action == ToolShortcutAction.ActivateScreenshotTool ||
            action is ToolShortcutAction.TimerDisabled or ToolShortcutAction.TimerOneSecond or ToolShortcutAction.TimerTwoSeconds
                or ToolShortcutAction.TimerThreeSeconds or ToolShortcutAction.TimerFourSeconds or ToolShortcutAction.TimerFiveSeconds;

        // Toollet shortcuts never commit a pending screenshot selection.
        if (!isToolletShortcut && _isScreenshotModeActive && overlayHost.HasPendingScreenshotSelection())
        {
            OnPendingScreenshotBackgroundClickRequested(overlayHost);
        }

        // If the shortcut is not applied, the modes are left untouched and no feedback is shown.
        if (!TryApplyToolShortcut(action, out string feedbackText))
        {
            return;
        }

        // Overlay mode is applied before pointer mode, and the feedback is then placed at the live
        // cursor.
        ApplyOverlayMode();
        ApplyPointerMode();
        Drawing.Point cursor = System.Windows.Forms.Cursor.Position;
        _lastCursorPoint = new Point(cursor.X, cursor.Y);
        overlayHost.ShowActionFeedbackNearCursor(feedbackText, _lastCursorPoint);
    }

    private bool IsSettingsWindowOpen()
    {
        // True only when the application's main window is a `MainWindow` and is visible.
        return System.Windows.Application.Current.MainWindow is MainWindow main && main.IsVisible;
    }

    /// <summary>
    /// Dispatches a named shortcut action. Blank ids are ignored, and every action is blocked while
    /// the settings window is open. Fixed "App." and "Overlay." ids are matched case-insensitively,
    /// followed by capture-pause handling, then "ToolId." ids, then a fallback mapping to
    /// `ToolShortcutAction`. The order matters because each matched step returns.
    /// </summary>
    private void OnShortcutActionRequested(string actionId, IOverlayHost overlayHost)
    {
        if (string.IsNullOrWhiteSpace(actionId))
        {
            return;
        }

        if (IsSettingsWindowOpen())
        {
            return;
        }

        if (string.Equals(actionId, "App.OpenPinnedRadialMenu", StringComparison.OrdinalIgnoreCase))
        {
            ShowPinnedRadialMenu(overlayHost);
            return;
        }

        // Undo and redo act only in a drawing tool; in Pointer or Idle the action is consumed with
        // no effect.
        if (string.Equals(actionId, "App.Undo", StringComparison.OrdinalIgnoreCase))
        {
            DrawingTool currentTool = _appModeStore.State.CurrentTool;
            if (currentTool != DrawingTool.Pointer && currentTool != DrawingTool.Idle)
            {
                overlayHost.UndoDrawings();
            }

            return;
        }

        if (string.Equals(actionId, "App.Redo", StringComparison.OrdinalIgnoreCase))
        {
            DrawingTool currentTool = _appModeStore.State.CurrentTool;
            if (currentTool != DrawingTool.Pointer && currentTool != DrawingTool.Idle)
            {
                overlayHost.RedoDrawings();
            }

            return;
        }

        if (string.Equals(actionId, "App.PasteAsFocusSnapshot", StringComparison.OrdinalIgnoreCase))
        {
            // Uses the `_overlayHost` field rather than the parameter, so when that field is null
            // the paste does nothing. A successful internal paste returns without changing the
            // tool.
            if (_overlayHost != null &&
                _overlayHost.HasInternalSelectionClipboard &&
                _overlayHost.TryPasteInternalSelection())
            {
                return;
            }

            // Prefer internal copied Focus Snapshot over plain clipboard image because Windows clipboard APIs
            // can reject/timeout for this process and drop rich item data.
            if (_overlayHost != null &&
                _overlayHost.TryPasteClipboardImageAsSnapshot())
            {
                // Once a clipboard image is pasted as a snapshot, the Focus tool with its Snapshot
                // child is made active, and the modes are reapplied.
                _toolSelectionState.SetActiveTool(ToolId.Focus);
                ApplyToolFromChildSelection(
                    ToolId.Focus,
                    ToolId.FocusSnapshot,
                    "Focus Snapshot");
                ApplyOverlayMode();
                ApplyPointerMode();
            }

            return;
        }

        if (string.Equals(actionId, "App.ConfirmContextAction", StringComparison.OrdinalIgnoreCase))
        {
            overlayHost.TryConfirmScreenshotCapture();
            return;
        }

        if (string.Equals(actionId, "App.GlobalCancel", StringComparison.OrdinalIgnoreCase))
        {
            // Global cancel runs the same chain as the Escape key.
            OnPointerModeEscapeRequested(overlayHost);
            return;
        }

        if (string.Equals(actionId, "App.DeleteSelection", StringComparison.OrdinalIgnoreCase))
        {
            overlayHost.TryDeleteSelection();
            return;
        }

        // This action is consumed with no effect, so it never reaches the shortcut mapping at the
        // end.
        if (string.Equals(actionId, "App.RemoveLastFocusVertex", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (string.Equals(actionId, "App.DuplicateSelection", StringComparison.OrdinalIgnoreCase))
        {
            overlayHost.TryDuplicateSelection();
            return;
        }

        if (string.Equals(actionId, "App.CopySelection", StringComparison.OrdinalIgnoreCase))
        {
            overlayHost.TryCopySelection();
            return;
        }

        if (string.Equals(actionId, "Overlay.ShowMainWindow", StringComparison.OrdinalIgnoreCase))
        {
            OpenMainWindow();
            return;
        }

        // Capture shortcuts can pause an active capture, and this is checked before any "ToolId."
        // handling.
        if (TryPauseActiveCaptureForCaptureShortcut(actionId, overlayHost))
        {
            return;
        }

        if (actionId.StartsWith("ToolId.", StringComparison.OrdinalIgnoreCase))
        {
            // Captured before executing the shortcut, because running it may change the screenshot
            // state.
            bool hadScreenshotCommit =
                _isScreenshotModeActive &&
                _isPendingScreenshotSelectionInteractionEnabled &&
                overlayHost.HasPendingScreenshotSelection();

            if (TryExecuteToolIdShortcut(
                actionId,
                overlayHost,
                out string feedbackText))
            {
                // A successful shortcut with blank feedback returns without reapplying modes or
                // showing feedback.
                if (!string.IsNullOrWhiteSpace(feedbackText))
                {
                    // Commit pending selection only when switching to a non-screenshot tool
                    // (e.g. hover a sector in the radial). Do not commit for ToolId.Screenshot.* —
                    // that would lock the intended selection before OCR / capture / confirm Enter.
                    if (!actionId.StartsWith("ToolId.Screenshot", StringComparison.OrdinalIgnoreCase))
                    {
                        // Selection interaction is turned off only when the new tool is a drawing
                        // tool, not Pointer or Idle.
                        if (hadScreenshotCommit &&
                            _appModeStore.State.CurrentTool != DrawingTool.Pointer &&
                            _appModeStore.State.CurrentTool != DrawingTool.Idle)
                        {
                            SetPendingScreenshotSelectionInteractionEnabled(false);
                        }

                        ApplyOverlayMode();
                        ApplyPointerMode();
                    }

                    // Feedback appears for screenshot tool ids as well, even though their modes
                    // were not reapplied above.
                    Drawing.Point cursor = System.Windows.Forms.Cursor.Position;
                    _lastCursorPoint = new Point(cursor.X, cursor.Y);
                    overlayHost.ShowActionFeedbackNearCursor(feedbackText, _lastCursorPoint);
                }

                return;
            }
        }

        // A "ToolId." id that fails to execute falls through to this mapping. Ids that map to
        // nothing are dropped silently.
        if (!TryMapActionIdToToolShortcutAction(actionId, out ToolShortcutAction shortcutAction))
        {
            return;
        }

        OnToolShortcutRequested(shortcutAction, overlayHost);
    }
}
