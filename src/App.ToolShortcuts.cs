/*
 * Turns keyboard shortcut action ids into tool changes and does the hit test for the radial menu.
 * There are two routes. Ids with a "ToolId." prefix are parsed into ToolId and dispatched by
 * TryExecuteToolIdShortcut. "Tool."-named ids are first mapped to ToolShortcutAction by
 * TryMapActionIdToToolShortcutAction, then applied by TryApplyToolShortcut, where some actions
 * pass through the licence gate. Capture shortcuts can be stopped early by
 * TryPauseActiveCaptureForCaptureShortcut, which pauses a recording or stops auto capture. Every
 * route changes the shared _appModeStore, _toolSelectionState and overlay host, and hands back a
 * short feedback label.
 */
using Clipboard = System.Windows.Clipboard;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using MediaColor = System.Windows.Media.Color;
using MediaRectangle = System.Windows.Shapes.Rectangle;
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;
using QuickPen.App.Domain.Licensing;
using QuickPen.App.Infrastructure.Licensing;
using QuickPen.App.Infrastructure.Recording;
using QuickPen.App.Application.Licensing;
using QuickPen.App.Infrastructure;
using QuickPen.App.Licensing;
using QuickPen.App.Overlay;
using QuickPen.App.RadialMenu;
using Point = System.Windows.Point;
using WF = System.Windows.Forms;

namespace QuickPen.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Parses the part of actionId after its first seven characters as a ToolId and runs that
    /// tool's handler, passing the handler's feedback label out through message. It returns false
    /// only when the parse fails; every id that parses returns true, even one with no case below.
    /// </summary>
    private bool TryExecuteToolIdShortcut(string actionId, IOverlayHost overlayHost, out string message)
    {
        message = string.Empty;
        // The first seven characters are skipped whatever they are, so actionId must be at least
        // seven long; with the "ToolId." prefix, "ToolId.pen" parses to ToolId.Pen. The true
        // argument makes the match case-insensitive.
        if (!Enum.TryParse<ToolId>(actionId.Substring(7), true, out var toolId))
        {
            return false;
        }

        // Most cases call ApplyToolFromChildSelection(parent, child, label), where parent is the
        // menu group (Pen, Text, Shapes, Focus, ...) and child is the variant picked inside it.
        // The other cases go to dedicated handlers for move, eraser, counter, timers, slots, zoom,
        // screenshots and the sub-option actions.
        switch (toolId)
        {
            case ToolId.Pointer:
                {
                    var pointerMessage = EnterPointer("Shortcut:Pointer", false)
                        ? "Pointer"
                        : "Pointer";
                    message = pointerMessage;
                    break;
                }

            case ToolId.Move:
                message = ApplyMoveShortcut();
                break;
            case ToolId.Pen:
                message = ApplyToolFromChildSelection(ToolId.Pen, ToolId.Pen, "Brush");
                break;
            case ToolId.ArrowPen:
                message = ApplyToolFromChildSelection(ToolId.Pen, ToolId.ArrowPen, "Arrow Pen");
                break;
            case ToolId.Highlighter:
                message = ApplyToolFromChildSelection(ToolId.Pen, ToolId.Highlighter, "Highlighter");
                break;
            case ToolId.HighlighterMultiPoint:
                message = ApplyToolFromChildSelection(ToolId.Pen, ToolId.HighlighterMultiPoint, "Highlighter MultiPoint");
                break;
            case ToolId.Eraser:
                message = ApplyEraserShortcut();
                break;
            case ToolId.Text:
                // Text and LabelText go through ApplyTextToolShortcutCycle rather than a fixed
                // child selection. The aligned variants below still pick their alignment child
                // directly.
                message = ApplyTextToolShortcutCycle(ToolId.Text, DrawingTool.Text, "Text");
                break;
            case ToolId.TextLeft:
                message = ApplyToolFromChildSelection(ToolId.Text, ToolId.TextLeft, "Text Left");
                break;
            case ToolId.TextCenter:
                message = ApplyToolFromChildSelection(ToolId.Text, ToolId.TextCenter, "Text Center");
                break;
            case ToolId.TextRight:
                message = ApplyToolFromChildSelection(ToolId.Text, ToolId.TextRight, "Text Right");
                break;
            case ToolId.LabelText:
                message = ApplyTextToolShortcutCycle(ToolId.LabelText, DrawingTool.LabelText, "Label Text");
                break;
            case ToolId.LabelTextLeft:
                message = ApplyToolFromChildSelection(ToolId.LabelText, ToolId.LabelTextLeft, "Label Text Left");
                break;
            case ToolId.LabelTextCenter:
                message = ApplyToolFromChildSelection(ToolId.LabelText, ToolId.LabelTextCenter, "Label Text Center");
                break;
            case ToolId.LabelTextRight:
                message = ApplyToolFromChildSelection(ToolId.LabelText, ToolId.LabelTextRight, "Label Text Right");
                break;
            case ToolId.PostIt:
                message = ApplyToolFromChildSelection(ToolId.PostIt, ToolId.PostIt, "Post-It");
                break;
            case ToolId.PostItToggleVisibility:
                // Builds a RadialSubOption in place and hands it to the post-it sub-selection
                // handler. The background, recording and settings cases below call their handlers
                // the same way.
                message = ApplyPostItSubSelection(new RadialSubOption
                {
                    Id = "post_it_visibility",
                    Label = "Toggle Visibility",
                    IconAssetPath = _radialAssets.IconPostItVisibility
                });
                break;
            case ToolId.PostItRemoveAll:
                message = ApplyPostItSubSelection(new RadialSubOption
                {
                    Id = "post_it_remove_all",
                    Label = "Clear Post-Its",
                    IconAssetPath = _radialAssets.IconPostItRemoveAll
                });
                break;
            case ToolId.Counter:
                message = ApplyCounterShortcut();
                break;
            case ToolId.ShapeCircle:
                message = ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeCircle, "Circle");
                break;
            case ToolId.ShapeCircleFilled:
                message = ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeCircleFilled, "Circle Filled");
                break;
            case ToolId.ShapeRectangle:
                message = ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeRectangle, "Rectangle");
                break;
            case ToolId.ShapeRectangleFilled:
                message = ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeRectangleFilled, "Rectangle Filled");
                break;
            case ToolId.ShapeMultiPoint:
                message = ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeMultiPoint, "Shape MultiPoint");
                break;
            case ToolId.ShapeMultiPointFilled:
                message = ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeMultiPointFilled, "Shape MultiPoint Filled");
                break;
            case ToolId.ShapeLine:
                message = ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeLine, "Shape Line");
                break;
            case ToolId.ShapeArrow:
                message = ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeArrow, "Shape Arrow");
                break;
            case ToolId.FocusBlur:
                message = ApplyToolFromChildSelection(ToolId.Focus, ToolId.FocusBlur, "Focus Blur");
                break;
            case ToolId.FocusSpotlight:
                message = ApplyToolFromChildSelection(ToolId.Focus, ToolId.FocusSpotlight, "Focus Spotlight");
                break;
            case ToolId.FocusMask:
                message = ApplyToolFromChildSelection(ToolId.Focus, ToolId.FocusMask, "Focus Mask");
                break;
            case ToolId.FocusSnapshot:
                message = ApplyToolFromChildSelection(ToolId.Focus, ToolId.FocusSnapshot, "Focus Snapshot");
                break;
            case ToolId.TimerDisabled:
                // Each timer id is passed through unchanged, so ApplyTimerSelection gets the exact
                // timer variant.
                message = ApplyTimerSelection(ToolId.TimerDisabled);
                break;
            case ToolId.TimerOneSecond:
                message = ApplyTimerSelection(ToolId.TimerOneSecond);
                break;
            case ToolId.TimerTwoSeconds:
                message = ApplyTimerSelection(ToolId.TimerTwoSeconds);
                break;
            case ToolId.TimerThreeSeconds:
                message = ApplyTimerSelection(ToolId.TimerThreeSeconds);
                break;
            case ToolId.TimerFourSeconds:
                message = ApplyTimerSelection(ToolId.TimerFourSeconds);
                break;
            case ToolId.TimerFiveSeconds:
                message = ApplyTimerSelection(ToolId.TimerFiveSeconds);
                break;
            case ToolId.Slot1:
                // Slot and zoom handlers, like the screenshot actions, take the overlay host
                // passed in rather than the _overlayHost field.
                message = ApplySlotSelection(ToolId.Slot1, overlayHost);
                break;
            case ToolId.Slot2:
                message = ApplySlotSelection(ToolId.Slot2, overlayHost);
                break;
            case ToolId.Slot3:
                message = ApplySlotSelection(ToolId.Slot3, overlayHost);
                break;
            case ToolId.Slot4:
                message = ApplySlotSelection(ToolId.Slot4, overlayHost);
                break;
            case ToolId.Slot5:
                message = ApplySlotSelection(ToolId.Slot5, overlayHost);
                break;
            case ToolId.Slot6:
                message = ApplySlotSelection(ToolId.Slot6, overlayHost);
                break;
            case ToolId.Slot7:
                message = ApplySlotSelection(ToolId.Slot7, overlayHost);
                break;
            case ToolId.Slot8:
                message = ApplySlotSelection(ToolId.Slot8, overlayHost);
                break;
            case ToolId.Slot9:
                message = ApplySlotSelection(ToolId.Slot9, overlayHost);
                break;
            case ToolId.Zoom:
                message = ApplyZoomSelection(overlayHost);
                break;
            case ToolId.ScreenFreezeLocked:
                message = ApplyToolFromChildSelection(ToolId.ScreenFreeze, ToolId.ScreenFreezeLocked, "Lock Screen");
                break;
            case ToolId.ScreenFreezeUnlocked:
                message = ApplyToolFromChildSelection(ToolId.ScreenFreeze, ToolId.ScreenFreezeUnlocked, "Unlock Screen");
                break;
            case ToolId.ScreenshotPrintscreen:
                // Every screenshot id goes through ExecuteScreenshotAction with its own id, so
                // that method decides what each one does.
                message = ExecuteScreenshotAction(ToolId.ScreenshotPrintscreen, overlayHost);
                break;
            case ToolId.ScreenshotVideo:
                message = ExecuteScreenshotAction(ToolId.ScreenshotVideo, overlayHost);
                break;
            case ToolId.ScreenshotGif:
                message = ExecuteScreenshotAction(ToolId.ScreenshotGif, overlayHost);
                break;
            case ToolId.ScreenshotCopyToClipboard:
                message = ExecuteScreenshotAction(ToolId.ScreenshotCopyToClipboard, overlayHost);
                break;
            case ToolId.ScreenshotOpenFolder:
                message = ExecuteScreenshotAction(ToolId.ScreenshotOpenFolder, overlayHost);
                break;
            case ToolId.ScreenshotOcr:
                message = ExecuteScreenshotAction(ToolId.ScreenshotOcr, overlayHost);
                break;
            case ToolId.ScreenshotInputLabel:
                message = ExecuteScreenshotAction(ToolId.ScreenshotInputLabel, overlayHost);
                // The caller applies the overlay only for non-screenshot ids, and this one switches
                // the tool.
                ApplyOverlayMode();
                // Pointer mode is applied after the overlay mode has been refreshed.
                ApplyPointerMode();
                break;
            case ToolId.ScreenshotLock:
                message = ExecuteScreenshotAction(ToolId.ScreenshotLock, overlayHost);
                break;
            case ToolId.BackgroundSolid:
                message = ApplyToolFromChildSelection(ToolId.Background, ToolId.BackgroundSolid, "BG Solid");
                break;
            case ToolId.BackgroundPattern:
                message = ApplyToolFromChildSelection(ToolId.Background, ToolId.BackgroundPattern, "BG Pattern");
                break;
            case ToolId.BackgroundBlackCanvas:
                message = ApplyToolFromChildSelection(ToolId.Background, ToolId.BackgroundBlackCanvas, "BG Black Canvas");
                break;
            case ToolId.BackgroundRemove:
                message = ApplyBackgroundSubSelection(new RadialSubOption
                {
                    Id = "bg_remove",
                    Label = "Clear BG",
                    IconAssetPath = _radialAssets.IconBackgroundRemove
                });
                break;
            case ToolId.RecordingPause:
                message = ApplyRecordingControlSubSelection(new RadialSubOption
                {
                    Id = "recording_pause",
                    Label = "Pause",
                    IconAssetPath = _radialAssets.IconPauseRecording
                });
                break;
            case ToolId.RecordingStop:
                message = ApplyRecordingControlSubSelection(new RadialSubOption
                {
                    Id = "recording_stop",
                    Label = "Stop",
                    IconAssetPath = _radialAssets.IconStopRecording
                });
                break;
            case ToolId.SettingsIcon:
                message = ApplySettingsSubSelection(new RadialSubOption
                {
                    Id = "settings_icon",
                    Label = "Icon",
                    IconAssetPath = _radialAssets.IconSettingsIcon
                });
                break;
            default:
                {
                    // An id that parses but has no case gives an empty message, and the method
                    // still reports it as handled.
                    var fallbackMessage = string.Empty;
                    message = fallbackMessage;
                    break;
                }
        }

        return true;
    }

    /// <summary>
    /// Runs before a capture shortcut is carried out. It returns true when the key press was used
    /// up here, by pausing a recording or stopping auto capture, and false when the caller should
    /// go on with the normal capture.
    /// </summary>
    private bool TryPauseActiveCaptureForCaptureShortcut(string actionId, IOverlayHost overlayHost)
    {
        // Only the full printscreen, video and GIF ids count, compared case-insensitively; any
        // other id returns false at once.
        var isCaptureShortcut = string.Equals(actionId, "ToolId.ScreenshotPrintscreen", StringComparison.OrdinalIgnoreCase) || string.Equals(actionId, "ToolId.ScreenshotVideo", StringComparison.OrdinalIgnoreCase) || string.Equals(actionId, "ToolId.ScreenshotGif", StringComparison.OrdinalIgnoreCase);
        if (!isCaptureShortcut)
        {
            return false;
        }

        // A session in either Recording or Paused state counts as active.
        var isRecordingActive = _activeRecordingSession != null && (_activeRecordingSession.State == RecordingWorkflowState.Recording || _activeRecordingSession.State == RecordingWorkflowState.Paused);
        if (isRecordingActive)
        {
            // Only a session that is actually recording gets paused. An already paused session is
            // left as it is, but the shortcut is still consumed, so pressing capture again never
            // starts a new capture over it.
            if (_activeRecordingSession!.State == RecordingWorkflowState.Recording)
            {
                OnRecordingPauseRequested(overlayHost);
            }

            return true;
        }

        // With no active recording, a running screenshot auto capture is the other thing a capture
        // shortcut interrupts.
        var isAutoCaptureRunning = overlayHost.IsScreenshotAutoCaptureRunning();
        if (isAutoCaptureRunning)
        {
            overlayHost.StopScreenshotAutoCapture();
            // WinForms gives the cursor position in screen pixels. It is stored in
            // _lastCursorPoint and used to place the feedback next to the pointer.
            var cursorPosition = WF.Cursor.Position;
            _lastCursorPoint = new Point(cursorPosition.X, cursorPosition.Y);
            overlayHost.ShowActionFeedbackNearCursor("Auto capture stopped", _lastCursorPoint);
            return true;
        }

        // No recording and no auto capture running, so the caller goes on with the capture itself.
        return false;
    }

    /// <summary>
    /// Maps the "Tool."-named action ids to ToolShortcutAction values. The match is exact and
    /// case-sensitive, unlike the parsing of "ToolId." ids.
    /// </summary>
    private static bool TryMapActionIdToToolShortcutAction(string actionId, out ToolShortcutAction action)
    {
        ToolShortcutAction mappedAction;
        switch (actionId)
        {
            case "Tool.Counter":
                mappedAction = ToolShortcutAction.Counter;
                break;
            case "Tool.Move":
                mappedAction = ToolShortcutAction.Move;
                break;
            case "Tool.PostIt":
                mappedAction = ToolShortcutAction.PostIt;
                break;
            case "Tool.Pen":
                mappedAction = ToolShortcutAction.Pen;
                break;
            case "Tool.ArrowPen":
                mappedAction = ToolShortcutAction.ArrowPen;
                break;
            case "Tool.Highlighter":
                mappedAction = ToolShortcutAction.Highlighter;
                break;
            case "Tool.HighlighterMultiPoint":
                mappedAction = ToolShortcutAction.HighlighterMultiPoint;
                break;
            case "Tool.Text":
                mappedAction = ToolShortcutAction.Text;
                break;
            case "Tool.LabelText":
                mappedAction = ToolShortcutAction.LabelText;
                break;
            case "Tool.Eraser":
                mappedAction = ToolShortcutAction.Eraser;
                break;
            case "Tool.ShapeArrow":
                mappedAction = ToolShortcutAction.ShapeArrow;
                break;
            case "Tool.TimerDisabled":
                mappedAction = ToolShortcutAction.TimerDisabled;
                break;
            // Timer ids use short names such as "Tool.Timer3s", which map to the spelled-out enum
            // members.
            case "Tool.Timer1s":
                mappedAction = ToolShortcutAction.TimerOneSecond;
                break;
            case "Tool.Timer2s":
                mappedAction = ToolShortcutAction.TimerTwoSeconds;
                break;
            case "Tool.Timer3s":
                mappedAction = ToolShortcutAction.TimerThreeSeconds;
                break;
            case "Tool.Timer4s":
                mappedAction = ToolShortcutAction.TimerFourSeconds;
                break;
            case "Tool.Timer5s":
                mappedAction = ToolShortcutAction.TimerFiveSeconds;
                break;
            case "Tool.ShapeCircle":
                mappedAction = ToolShortcutAction.ShapeCircle;
                break;
            case "Tool.ShapeCircleFilled":
                mappedAction = ToolShortcutAction.ShapeCircleFilled;
                break;
            case "Tool.ShapeRectangle":
                mappedAction = ToolShortcutAction.ShapeRectangle;
                break;
            case "Tool.ShapeRectangleFilled":
                mappedAction = ToolShortcutAction.ShapeRectangleFilled;
                break;
            case "Tool.ToggleDashedMode":
                mappedAction = ToolShortcutAction.ToggleDashedMode;
                break;
            case "Tool.ToggleCanvasVisibility":
                mappedAction = ToolShortcutAction.ToggleCanvasVisibility;
                break;
            case "Tool.ClearAll":
                mappedAction = ToolShortcutAction.ClearAll;
                break;
            default:
                // An unknown id gets -1, which no member in this switch has, so the check below
                // turns it into a false return.
                mappedAction = (ToolShortcutAction)(-1);
                break;
        }

        action = mappedAction;
        // Every mapped member passes this check, while the -1 sentinel fails it. The out value is
        // still set to -1 on failure.
        return action >= 0;
    }

    /// <summary>
    /// Runs apply only when the tool gate policy allows toolId. Otherwise the handler is skipped,
    /// the tool state stays as it was, and the fixed upgrade label is returned.
    /// </summary>
    private string GateShortcut(ToolId toolId, Func<string> apply)
    {
        var isBlocked = !_toolGatePolicy.IsAllowed(toolId);
        if (isBlocked)
        {
            // The upgrade prompt opens only when the policy names a required feature for this
            // tool; a blocked tool with no feature still returns the label, but without a prompt.
            var requiredFeature = ToolGatePolicy.GetRequiredFeature(toolId);
            if (requiredFeature.HasValue)
            {
                _upgradePromptService.Show(requiredFeature.Value);
            }

            return "QuickPen Pro";
        }

        return apply();
    }

    /// <summary>
    /// Applies a mapped shortcut action and reports success as a message that is not blank. The
    /// empty default case therefore returns false, while a blocked action returns true with the
    /// upgrade label.
    /// </summary>
    private bool TryApplyToolShortcut(ToolShortcutAction action, out string message)
    {
        string result;
        switch (action)
        {
            case ToolShortcutAction.Counter:
                // In this switch only Counter and LabelText pass through the licence gate. The
                // lambda delays the label text cycle until the gate lets it through.
                result = GateShortcut(ToolId.Counter, ApplyCounterShortcut);
                break;
            case ToolShortcutAction.Move:
                result = ApplyMoveShortcut();
                break;
            case ToolShortcutAction.PostIt:
                result = ApplyToolFromChildSelection(ToolId.PostIt, ToolId.PostIt, "PostIt");
                break;
            case ToolShortcutAction.Pen:
                result = ApplyToolFromChildSelection(ToolId.Pen, ToolId.Pen, "Brush");
                break;
            case ToolShortcutAction.ArrowPen:
                result = ApplyToolFromChildSelection(ToolId.Pen, ToolId.ArrowPen, "Arrow Pen");
                break;
            case ToolShortcutAction.Highlighter:
                result = ApplyToolFromChildSelection(ToolId.Pen, ToolId.Highlighter, "Highlighter");
                break;
            case ToolShortcutAction.HighlighterMultiPoint:
                result = ApplyToolFromChildSelection(ToolId.Pen, ToolId.HighlighterMultiPoint, "Highlighter MultiPoint");
                break;
            case ToolShortcutAction.Text:
                result = ApplyTextToolShortcutCycle(ToolId.Text, DrawingTool.Text, "Text");
                break;
            case ToolShortcutAction.LabelText:
                result = GateShortcut(ToolId.LabelText, () => ApplyTextToolShortcutCycle(ToolId.LabelText, DrawingTool.LabelText, "Label Text"));
                break;
            case ToolShortcutAction.Eraser:
                result = ApplyEraserShortcut();
                break;
            case ToolShortcutAction.FocusBlur:
                result = ApplyToolFromChildSelection(ToolId.Focus, ToolId.FocusBlur, "Blur");
                break;
            case ToolShortcutAction.ShapeArrow:
                result = ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeArrow, "Arrow");
                break;
            case ToolShortcutAction.TimerDisabled:
                result = ApplyTimerSelection(ToolId.TimerDisabled);
                break;
            case ToolShortcutAction.TimerOneSecond:
                result = ApplyTimerSelection(ToolId.TimerOneSecond);
                break;
            case ToolShortcutAction.TimerTwoSeconds:
                result = ApplyTimerSelection(ToolId.TimerTwoSeconds);
                break;
            case ToolShortcutAction.TimerThreeSeconds:
                result = ApplyTimerSelection(ToolId.TimerThreeSeconds);
                break;
            case ToolShortcutAction.TimerFourSeconds:
                result = ApplyTimerSelection(ToolId.TimerFourSeconds);
                break;
            case ToolShortcutAction.TimerFiveSeconds:
                result = ApplyTimerSelection(ToolId.TimerFiveSeconds);
                break;
            case ToolShortcutAction.ShapeCircle:
                result = ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeCircle, "Circle");
                break;
            case ToolShortcutAction.ShapeCircleFilled:
                result = ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeCircleFilled, "Circle Filled");
                break;
            case ToolShortcutAction.ShapeRectangle:
                // Rectangle shortcuts toggle between the rectangle and the multipoint variant; see
                // ApplyRectangleShortcut.
                result = ApplyRectangleShortcut();
                break;
            case ToolShortcutAction.ShapeRectangleFilled:
                result = ApplyRectangleFilledShortcut();
                break;
            case ToolShortcutAction.ShapeMultiPoint:
                result = ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeMultiPoint, "MultiPoint");
                break;
            case ToolShortcutAction.ShapeMultiPointFilled:
                result = ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeMultiPointFilled, "MultiPoint Filled");
                break;
            case ToolShortcutAction.ShapeLine:
                result = ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeLine, "Line");
                break;
            case ToolShortcutAction.ToggleDashedMode:
                result = ToggleGlobalDashedMode();
                break;
            case ToolShortcutAction.ToggleCanvasVisibility:
                result = ToggleCanvasVisibility();
                break;
            case ToolShortcutAction.ClearAll:
                // Clear-all needs the overlay host field; without it a fixed message is returned
                // and nothing is cleared.
                result = _overlayHost == null ? "Canvas unavailable" : ExecuteClearAllParentAction(_overlayHost);
                break;
            default:
                {
                    var fallbackMessage = string.Empty;
                    result = fallbackMessage;
                    break;
                }
        }

        message = result;
        return !string.IsNullOrWhiteSpace(message);
    }

    /// <summary>
    /// Pressing the shortcut while the rectangle tool is active switches to multipoint. From any
    /// other tool, multipoint included, it selects rectangle, so repeated presses alternate between
    /// the two.
    /// </summary>
    private string ApplyRectangleShortcut()
    {
        var isNotRectangle = _appModeStore.State.CurrentTool != DrawingTool.ShapeRectangle;
        if (isNotRectangle)
        {
            return ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeRectangle, "Rectangle");
        }

        // Reached only when the current tool is already ShapeRectangle. Example: from Pen, a press
        // gives Rectangle, the next gives MultiPoint and the third gives Rectangle again.
        return ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeMultiPoint, "MultiPoint");
    }

    /// <summary>
    /// The filled twin of ApplyRectangleShortcut: it alternates between filled rectangle and filled
    /// multipoint in the same way.
    /// </summary>
    private string ApplyRectangleFilledShortcut()
    {
        var isNotRectangleFilled = _appModeStore.State.CurrentTool != DrawingTool.ShapeRectangleFilled;
        if (isNotRectangleFilled)
        {
            return ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeRectangleFilled, "Rectangle Filled");
        }

        return ApplyToolFromChildSelection(ToolId.Shapes, ToolId.ShapeMultiPointFilled, "MultiPoint Filled");
    }

    /// <summary>
    /// Switches the drawing tool in the mode store and then marks ToolId.Counter active in the
    /// selection state, so both stores name the same tool.
    /// </summary>
    private string ApplyCounterShortcut()
    {
        TransitionTool(DrawingTool.Counter, "Shortcut:Counter", false, false, false);
        _toolSelectionState.SetActiveTool(ToolId.Counter);
        return "Counter";
    }

    /// <summary>
    /// Move mode is entered through EnterMove, not TransitionTool, and the fixed label is returned.
    /// </summary>
    private string ApplyMoveShortcut()
    {
        EnterMove("MoveShortcut", false);
        return "Move";
    }

    /// <summary>
    /// Same two-step update as the counter shortcut: the drawing tool first, then the selected
    /// ToolId.
    /// </summary>
    private string ApplyEraserShortcut()
    {
        TransitionTool(DrawingTool.Eraser, "Shortcut:Eraser", false, false, false);
        _toolSelectionState.SetActiveTool(ToolId.Eraser);
        return "Eraser";
    }

    /// <summary>
    /// When the overlay can toggle the dash style of a current selection, only that selection
    /// changes. Otherwise the global stroke style flips and is applied to the active tool.
    /// </summary>
    private string ToggleGlobalDashedMode()
    {
        // A missing overlay host counts as no selection, so the global toggle runs.
        var toggledOnSelection = _overlayHost != null && _overlayHost.TryToggleDashedOnSelection();
        if (toggledOnSelection)
        {
            // The label comes from the store's stroke style, which this branch leaves unchanged.
            var selectionMessage = _appModeStore.State.StrokeStyle == QuickPen.App.Domain.StrokeStyle.Dashed ? "Dashed ON" : "Dashed OFF";
            return selectionMessage;
        }

        // Flips between Dashed and Solid: Dashed becomes Solid, and any other style becomes
        // Dashed.
        var nextStyle = _appModeStore.State.StrokeStyle == QuickPen.App.Domain.StrokeStyle.Dashed ? QuickPen.App.Domain.StrokeStyle.Solid : QuickPen.App.Domain.StrokeStyle.Dashed;
        _appModeStore.SetStrokeStyle(nextStyle);
        // Stores the new style and then re-applies the tool mode so the active tool picks it up.
        ApplyToolMode();
        var toggledMessage = nextStyle == QuickPen.App.Domain.StrokeStyle.Dashed ? "Dashed ON" : "Dashed OFF";
        return toggledMessage;
    }

    /// <summary>
    /// Hit-tests a cursor point against the radial menu and its submenu. Every result outside the
    /// dead zone goes through ApplyLayoutVisibilitySelection before it is returned.
    /// </summary>
    private RadialSelectionResult SelectForMenuAndSubmenu(Point point)
    {
        // The point is scaled around the menu origin first, so the dead zone and sector tests
        // below run in the menu's own scale.
        var scaledPoint = ScaleCursorForRadialHitTest(point);

        // A point inside the dead zone returns a result flagged as such, with no sector.
        if (IsInsideMenuDeadZone(scaledPoint))
        {
            return new RadialSelectionResult
            {
                IsInDeadZone = true
            };
        }

        // A locked submenu parent, if any, and the sector set for the current layout are resolved
        // once and reused by both Select calls.
        var lockedParent = ResolveLockedSubmenuParent();
        var sectors = GetMainSectorsForCurrentLayout();
        // The first pass uses the selection service's default submenu options, since no override
        // map is given.
        var initialResult = _radialSelectionService.Select(
            _radialOrigin,
            scaledPoint,
            lockedParent,
            sectors,
            null);

        // With no main sector hit, or a hit sector that has no submenu options, there is nothing
        // to refine, so the first result is used.
        if (!initialResult.MainSector.HasValue)
        {
            return ApplyLayoutVisibilitySelection(initialResult);
        }

        var parent = initialResult.MainSector.Value;
        var initialSubmenuOptions = initialResult.SubmenuOptions;
        if (initialSubmenuOptions == null || initialSubmenuOptions.Count == 0)
        {
            return ApplyLayoutVisibilitySelection(initialResult);
        }

        // The options may be swapped for the ones actually shown during interaction. The ids are
        // compared, and when they match the first result already fits what is shown.
        var resolvedSubmenuOptions = ResolveSubmenuOptionsForInteraction(parent, initialSubmenuOptions);
        if (HasSameOptionIds(initialSubmenuOptions, resolvedSubmenuOptions))
        {
            return ApplyLayoutVisibilitySelection(initialResult);
        }

        // The second pass overrides the submenu options for the hit parent only; other sectors
        // keep their default options. The same point, lock and sectors are used, so only the
        // submenu pick can change.
        var refinedFromResolvedOptions = _radialSelectionService.Select(
            _radialOrigin,
            scaledPoint,
            lockedParent,
            sectors,
            new Dictionary<RadialMenuSector, IReadOnlyList<RadialSubOption>>
            {
                [parent] = resolvedSubmenuOptions
            });

        return ApplyLayoutVisibilitySelection(refinedFromResolvedOptions);
    }

    /// <summary>
    /// Maps a cursor point into the menu's unscaled space by dividing its offset from _radialOrigin
    /// by the monitor scale. Example: origin (100,100), cursor (250,100) and scale 1.5 give an
    /// offset of 150/1.5 = 100, so the result is (200,100).
    /// </summary>
    private Point ScaleCursorForRadialHitTest(Point cursor)
    {
        // Without an overlay host, or when it returns null, the scale falls back to 1.0.
        var scale = _overlayHost?.GetRadialPerMonitorScale() ?? 1.0;
        // A scale that is NaN, infinite, zero, negative or within 0.001 of 1 leaves the point
        // unchanged, which also prevents dividing by zero below.
        if (!double.IsFinite(scale) || scale <= 0 || Math.Abs(scale - 1.0) < 0.001)
        {
            return cursor;
        }

        // Only the offset from the origin is scaled; the origin stays fixed, so the menu centre
        // maps to itself.
        var inverseScale = 1.0 / scale;
        var dx = (cursor.X - _radialOrigin.X) * inverseScale;
        var dy = (cursor.Y - _radialOrigin.Y) * inverseScale;
        return new Point(_radialOrigin.X + dx, _radialOrigin.Y + dy);
    }
}
