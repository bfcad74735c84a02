/*
 * Routes radial-menu picks to tool, font, background and other sub-actions, and moves the app
 * between drawing tools through TransitionTool. TransitionTool updates the shared mode store and
 * tool selection state, then can push that state to the overlay through ApplyOverlayMode and
 * ApplyPointerMode. ApplyPointerMode decides whether the overlay window lets clicks pass through.
 * One timer drives inactivity: an active drawing tool drops to Idle after 30 seconds, and Idle
 * moves on to Pointer after 5 more. Overlay interactions also restart a debounce timer that syncs
 * slots later. The rest manages the tray-driven minimal-mode window, lazily builds the settings
 * window with its event wiring, and relays license activation results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using QuickPen.App.Application;
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Localization;
using QuickPen.App.RadialMenu;
using QuickPen.App.Updates;
using WinFormsClipboard = System.Windows.Forms.Clipboard;

namespace QuickPen.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Returns the status text for a font submenu pick. Ids are matched case-insensitively. Submenu
    /// navigation and style toggles set _keepRadialOpenAfterAction so the radial stays up, but
    /// picking a font does not. Each toggle or font change is persisted at once.
    /// </summary>
    private string ApplyFontSubSelection(RadialMenu.RadialSubOption option)
    {
        var textStyle = TextStyleState.Shared;
        var localization = Localization.AppLocalization.Current;
        // Entering the style submenu only flips the flag the radial reads to show style options;
        // nothing in the text style changes.
        if (string.Equals(option.Id, "font_style", StringComparison.OrdinalIgnoreCase))
        {
            _fontStyleSubmenuActive = true;
            _keepRadialOpenAfterAction = true;
            return localization.Get("tool.font.style");
        }

        if (string.Equals(option.Id, "font_style_back", StringComparison.OrdinalIgnoreCase))
        {
            _fontStyleSubmenuActive = false;
            _keepRadialOpenAfterAction = true;
            return localization.Get("tool.font");
        }

        // Each toggle flips the shared style and reports the new state, so a bold style reads
        // "Bold: OFF" after one press.
        if (string.Equals(option.Id, "font_style_bold", StringComparison.OrdinalIgnoreCase))
        {
            textStyle.Bold = !textStyle.Bold;
            PersistPreferences();
            _keepRadialOpenAfterAction = true;
            return localization.Get("tool.font.bold") + ": " + (textStyle.Bold ? "ON" : "OFF");
        }

        if (string.Equals(option.Id, "font_style_italic", StringComparison.OrdinalIgnoreCase))
        {
            textStyle.Italic = !textStyle.Italic;
            PersistPreferences();
            _keepRadialOpenAfterAction = true;
            return localization.Get("tool.font.italic") + ": " + (textStyle.Italic ? "ON" : "OFF");
        }

        if (string.Equals(option.Id, "font_style_underline", StringComparison.OrdinalIgnoreCase))
        {
            textStyle.Underline = !textStyle.Underline;
            PersistPreferences();
            _keepRadialOpenAfterAction = true;
            return localization.Get("tool.font.underline") + ": " + (textStyle.Underline ? "ON" : "OFF");
        }

        // Any id that is not a style command is tried as a font id. An id that is neither falls
        // through to the plain font label.
        if (RadialMenu.FontRadialMenu.TryGetFontId(option.Id, out var fontId))
        {
            textStyle.FontId = fontId;
            PersistPreferences();
            return localization.Get("tool.font") + ": " + Application.FontCatalog.DisplayName(fontId);
        }

        return localization.Get("tool.font");
    }

    /// <summary>
    /// Turns a main radial sector into an action and returns the status message to show. Hidden
    /// sectors are blocked unless layout editing is on. A right-click on a sector with children may
    /// first cycle to the next child and return early.
    /// </summary>
    private string ApplyMainAction(RadialMenuSector selected, IOverlayHost overlayHost, bool isRightClick)
    {
        if (!_isLayoutEditMode && _hiddenMainSectors.Contains(selected))
        {
            return "Item hidden";
        }

        if (TryApplyCycledMainSelection(selected, isRightClick, out var cycledMessage))
        {
            return cycledMessage;
        }

        switch (selected)
        {
            case RadialMenuSector.Pen:
                return ApplyCurrentChildForParent(ToolId.Pen, "Pen");
            case RadialMenuSector.Shapes:
                return ApplyCurrentChildForParent(ToolId.Shapes, "Shapes");
            case RadialMenuSector.Eraser:
                // Eraser and Counter switch tools with applyOverlayImmediately false, so the
                // overlay is not refreshed by TransitionTool on this path.
                TransitionTool(DrawingTool.Eraser, "MainAction:Eraser", applyOverlayImmediately: false, setPointerSelection: false, setMoveSelection: false);
                _toolSelectionState.SetActiveTool(ToolId.Eraser);
                return "Tool set to Eraser";
            case RadialMenuSector.Counter:
                // Counter is gated by licensing: when not allowed, the upgrade prompt opens and
                // the tool is left unchanged.
                if (!_toolGatePolicy.IsAllowed(ToolId.Counter))
                {
                    _upgradePromptService.Show(Domain.Licensing.Feature.Counter);
                    return "QuickPen Pro";
                }
                TransitionTool(DrawingTool.Counter, "MainAction:Counter", applyOverlayImmediately: false, setPointerSelection: false, setMoveSelection: false);
                _toolSelectionState.SetActiveTool(ToolId.Counter);
                return "Tool set to Counter";
            case RadialMenuSector.PostIt:
                return ApplyCurrentChildForParent(ToolId.PostIt, "PostIt");
            case RadialMenuSector.Settings:
                return ApplyCurrentSettingsSelection();
            case RadialMenuSector.Text:
                return ApplyCurrentChildForParent(ToolId.Text, "Text");
            case RadialMenuSector.LabelText:
                return ApplyCurrentChildForParent(ToolId.LabelText, "Label Text");
            case RadialMenuSector.Focus:
                return ApplyCurrentChildForParent(ToolId.Focus, "Focus");
            case RadialMenuSector.Timer:
                return ApplyCurrentTimerSelection();
            case RadialMenuSector.Slots:
                return ApplyCurrentSlotsSelection(overlayHost);
            case RadialMenuSector.Zoom:
                return ApplyZoomSelection(overlayHost);
            case RadialMenuSector.Screenshot:
                return ApplyCurrentScreenshotSelection(overlayHost);
            case RadialMenuSector.Background:
                return ApplyCurrentChildForParent(ToolId.Background, "BG");
            case RadialMenuSector.RecordingControls:
                return "Recording controls";
            case RadialMenuSector.PointerMode:
                return ApplyCurrentPointerSelection();
            case RadialMenuSector.HideShowDrawings:
                return ToggleCanvasVisibility();
            case RadialMenuSector.ClearAll:
                return ExecuteClearAllParentAction(overlayHost);
            default:
                return $"Selected action: {selected}";
        }
    }

    /// <summary>
    /// Handles right-click cycling on a main sector and returns true only when a child was applied.
    /// _lastRightClickedMainSector remembers the sector of the previous right-click. It is cleared
    /// by any left-click, by a sector that has no main tool and by a main tool without children, so
    /// only repeated right-clicks on the same sector count as "same".
    /// </summary>
    private bool TryApplyCycledMainSelection(
        RadialMenuSector selected,
        bool isRightClick,
        out string message)
    {
        message = string.Empty;
        if (!_toolHierarchy.TryGetMainTool(selected, out var parentToolId))
        {
            _lastRightClickedMainSector = null;
            return false;
        }

        var children = _toolHierarchy.GetChildren(parentToolId);
        var hasSubmenu = children.Count > 0;
        var isSameMainSectorAsLastRightClick = _lastRightClickedMainSector.HasValue &&
            _lastRightClickedMainSector.Value == selected;
        // Computed before the right-click guard, but only used after it, once a right-click on a
        // sector with children is confirmed.
        var shouldCycleNextSubmenu = RadialRightClickCyclePolicy.ShouldCycleToNextSubmenuTool(
            isRightClick,
            isSameMainSectorAsLastRightClick,
            hasSubmenu);

        if (!isRightClick || !hasSubmenu)
        {
            _lastRightClickedMainSector = null;
            return false;
        }

        // Recorded before the cycling decision is acted on, so the first right-click on a sector
        // arms it for the next one even when nothing is cycled.
        _lastRightClickedMainSector = selected;

        if (shouldCycleNextSubmenu &&
            TryGetNextChild(parentToolId, children, out var nextChildToolId))
        {
            message = ApplyChildSelection(parentToolId, nextChildToolId);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Picks the child after the active one, wrapping around. For children [A, B, C] with C active,
    /// index 2 gives (2 + 1) % 3 = 0, so A. With no active child, or one not in the list, it falls
    /// back to the first child. Pointer is only a placeholder out value for the empty case, which
    /// returns false.
    /// </summary>
    private bool TryGetNextChild(
        ToolId parentToolId,
        IReadOnlyList<ToolId> children,
        out ToolId nextChildToolId)
    {
        nextChildToolId = ToolId.Pointer;
        if (children.Count == 0)
        {
            return false;
        }

        if (!_toolSelectionState.TryGetActiveChild(parentToolId, out var currentChildToolId))
        {
            nextChildToolId = children[0];
            return true;
        }

        var currentIndex = -1;
        for (var i = 0; i < children.Count; i++)
        {
            if (children[i] == currentChildToolId)
            {
                currentIndex = i;
                break;
            }
        }

        if (currentIndex < 0)
        {
            nextChildToolId = children[0];
            return true;
        }

        nextChildToolId = children[(currentIndex + 1) % children.Count];
        return true;
    }

    /// <summary>
    /// Applies one child tool under its parent and returns the status text. Timer, Slots and
    /// Background have dedicated paths. Any other parent goes through ApplyToolFromChildSelection,
    /// labeled from the child's drawing tool or else its enum name.
    /// </summary>
    private string ApplyChildSelection(ToolId parentToolId, ToolId childToolId)
    {
        if (parentToolId == ToolId.Timer)
        {
            return ApplyTimerSelection(childToolId);
        }

        // Slots needs a live overlay. Without one, a Slots child falls through to the generic
        // child path below.
        if (parentToolId == ToolId.Slots && _overlayHost != null)
        {
            return ApplySlotSelection(childToolId, _overlayHost);
        }

        if (parentToolId == ToolId.Background)
        {
            // Background children are turned into the same sub-options the background submenu
            // uses, so both routes share ApplyBackgroundSubSelection. Any child not listed maps to
            // the solid background.
            return childToolId switch
            {
                ToolId.BackgroundPattern => ApplyBackgroundSubSelection(new RadialMenu.RadialSubOption { Id = "bg_pattern", Label = "Pattern", IconAssetPath = _radialAssets.IconBackgroundPattern }),
                ToolId.BackgroundBlackCanvas => ApplyBackgroundSubSelection(new RadialMenu.RadialSubOption { Id = "bg_black_canvas", Label = "Black Canvas", IconAssetPath = _radialAssets.IconBackgroundPatternBlack }),
                ToolId.BackgroundRemove => ApplyBackgroundSubSelection(new RadialMenu.RadialSubOption { Id = "bg_remove", Label = "Clear BG", IconAssetPath = _radialAssets.IconBackgroundRemove }),
                _ => ApplyBackgroundSubSelection(new RadialMenu.RadialSubOption { Id = "bg_solid", Label = "Solid", IconAssetPath = _radialAssets.IconBackgroundSolid })
            };
        }
        var definition = _toolHierarchy.Get(childToolId);
        var toolLabel = definition.DrawingTool.HasValue ? GetToolLabel(definition.DrawingTool.Value) : childToolId.ToString();
        return ApplyToolFromChildSelection(parentToolId, childToolId, toolLabel);
    }

    /// <summary>
    /// Pushes the full mode to the overlay in a fixed order: tool settings, then drawing
    /// visibility, then the frozen-screen background. It logs only when the whole pass takes over
    /// 20 ms.
    /// </summary>
    private void ApplyOverlayMode()
    {
        var startedTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        ApplyToolMode();
        ApplyDrawingsVisibility();
        ApplyScreenFreezeBackground();
        var elapsedMs = System.Diagnostics.Stopwatch.GetElapsedTime(startedTicks).TotalMilliseconds;
        if (elapsedMs > 20)
        {
            AppLogger.Info($"UiWork apply-overlay-mode durationMs={elapsedMs:F0}");
        }
    }

    /// <summary>
    /// Copies every tool-related setting from the mode store to the overlay, then refreshes the
    /// main icons and layout visibility. It does nothing when no overlay exists. The timer starts
    /// before the null check, but the slow-work log is reached only when an overlay is present.
    /// </summary>
    private void ApplyToolMode()
    {
        var startedTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        if (_overlayHost == null)
        {
            return;
        }

        _overlayHost.SetTool(_appModeStore.State.CurrentTool);
        // Only the RGB channels are passed to the color. Opacity and brightness travel as separate
        // arguments.
        _overlayHost.SetRadialStyle(
            System.Windows.Media.Color.FromRgb(
                _appModeStore.State.CurrentColor.R,
                _appModeStore.State.CurrentColor.G,
                _appModeStore.State.CurrentColor.B),
            _appModeStore.State.CurrentOpacity,
            _appModeStore.State.CurrentBrightness);
        _overlayHost.SetToolSizes(_appModeStore.State.BrushSize, _appModeStore.State.HighlighterSize, _appModeStore.State.ShapeBrushSize);
        _overlayHost.SetPostItToolState(_appModeStore.State.PostItDefaultSize, _appModeStore.State.PostItLayerVisible);
        _overlayHost.SetStrokeStyleDashed(_appModeStore.State.StrokeStyle == StrokeStyle.Dashed);
        _overlayHost.SetFocusBlurPercent(_appModeStore.State.FocusBlurPercent);
        _overlayHost.SetTextAlignment(ResolveCurrentTextAlignment());
        _overlayHost.SetDrawingLifetime(_appModeStore.State.DrawingLifetime);
        _overlayHost.SetMouseHighlightEnabled(_appModeStore.State.MouseHighlightEnabled);
        _overlayHost.SetPointerSpotlightEnabled(_appModeStore.State.PointerSpotlightEnabled);
        _overlayHost.SetPointerSpotlightActive(_isPointerSpotlightHotkeyActive);
        _overlayHost.SetScreenshotSelectionEditable(CanEditPendingScreenshotSelection());

        ApplyMainIcons();
        ApplyLayoutVisibility();

        var elapsedMs = System.Diagnostics.Stopwatch.GetElapsedTime(startedTicks).TotalMilliseconds;
        if (elapsedMs > 20)
        {
            AppLogger.Info($"UiWork apply-tool-mode durationMs={elapsedMs:F0} tool={_appModeStore.State.CurrentTool}");
        }
    }

    /// <summary>
    /// Decides whether a pending screenshot selection may be edited. The order of checks matters:
    /// screenshot mode must be on, auto-capture must not be running, passive multi-capture
    /// selection must be off, and any active screenshot child must be Printscreen or OCR. With a
    /// pending selection, the interaction flag decides. Without one, editing is allowed only while
    /// Screenshot is the active tool. With no active child recorded, the child test is skipped.
    /// </summary>
    private bool CanEditPendingScreenshotSelection()
    {
        if (!_isScreenshotModeActive)
        {
            return false;
        }

        if (_overlayHost?.IsScreenshotAutoCaptureRunning() == true)
        {
            return false;
        }

        if (_isMultiCapturePassiveSelectionActive)
        {
            return false;
        }

        if (_toolSelectionState.TryGetActiveChild(ToolId.Screenshot, out var activeChildToolId) &&
            activeChildToolId is not (ToolId.ScreenshotPrintscreen or ToolId.ScreenshotOcr))
        {
            return false;
        }

        if (_overlayHost?.HasPendingScreenshotSelection() == true)
        {
            return _isPendingScreenshotSelectionInteractionEnabled;
        }

        return _toolSelectionState.ActiveTool == ToolId.Screenshot;
    }

    /// <summary>
    /// Treats the Locked freeze mode as in effect only while screenshot auto-capture is not
    /// running.
    /// </summary>
    private bool IsEffectiveScreenshotFreezeLocked(IOverlayHost overlayHost)
    {
        return _appModeStore.State.ScreenFreezeMode == ScreenFreezeMode.Locked &&
            overlayHost.IsScreenshotAutoCaptureRunning() == false;
    }

    /// <summary>
    /// The early return skips the overlay call when the flag is unchanged. When it does change,
    /// editability is recomputed from all conditions in CanEditPendingScreenshotSelection, not just
    /// this flag.
    /// </summary>
    private void SetPendingScreenshotSelectionInteractionEnabled(bool enabled)
    {
        if (_isPendingScreenshotSelectionInteractionEnabled == enabled)
        {
            return;
        }

        _isPendingScreenshotSelectionInteractionEnabled = enabled;
        if (_overlayHost == null)
        {
            return;
        }

        _overlayHost.SetScreenshotSelectionEditable(CanEditPendingScreenshotSelection());
    }

    private void ApplyDrawingsVisibility()
    {
        if (_overlayHost == null)
        {
            return;
        }

        _overlayHost.SetDrawingsVisible(_appModeStore.State.DrawingsVisible);
    }

    /// <summary>
    /// The message is read after the toggle, so it reports the new state.
    /// </summary>
    private string ToggleCanvasVisibility()
    {
        _appModeStore.ToggleDrawingsVisibility();

        if (!_appModeStore.State.DrawingsVisible)
        {
            return "Canvas Hidden";
        }
        else
        {
            return "Canvas Enabled";
        }
    }

    private void ApplyScreenFreezeBackground()
    {
        if (_overlayHost == null)
        {
            return;
        }

        _overlayHost.SetScreenFreezeBackground(_activeScreenFreezeCapture);
    }

    /// <summary>
    /// Arms the single inactivity timer based on the current tool. When the tool is Idle and either
    /// the radial or the main window is on screen, the timer is stopped. Idle otherwise uses a
    /// 5-second interval, and the timer is restarted only if the interval was different or the
    /// timer was off, so repeated calls do not push the deadline back. Any other tool gets 30
    /// seconds and is restarted on every call, so each call delays the timeout.
    /// </summary>
    private void ResetIdleTimeout()
    {
        var currentTool = _appModeStore.State.CurrentTool;
        if (currentTool == DrawingTool.Idle && IsRadialSessionVisible())
        {
            _idleTimeoutTimer.Stop();
            return;
        }
        if (currentTool == DrawingTool.Idle && IsMainWindowInteractionVisible())
        {
            _idleTimeoutTimer.Stop();
            return;
        }

        if (currentTool == DrawingTool.Idle)
        {
            var idleInterval = TimeSpan.FromSeconds(5);
            if (_idleTimeoutTimer.Interval != idleInterval || !_idleTimeoutTimer.IsEnabled)
            {
                _idleTimeoutTimer.Stop();
                _idleTimeoutTimer.Interval = idleInterval;
                _idleTimeoutTimer.Start();
            }
            return;
        }

        var defaultInterval = TimeSpan.FromSeconds(30);
        if (_idleTimeoutTimer.Interval != defaultInterval)
        {
            _idleTimeoutTimer.Interval = defaultInterval;
        }

        _idleTimeoutTimer.Stop();
        _idleTimeoutTimer.Start();
    }

    /// <summary>
    /// Each observed overlay interaction both delays the inactivity timeout and schedules a slot
    /// sync.
    /// </summary>
    private void OnOverlayInteractionObserved(IOverlayHost overlayHost)
    {
        ResetIdleTimeout();
        ScheduleSlotPersistence();
    }

    /// <summary>
    /// Debounces slot persistence. Each call restarts the timer, so the sync runs only after one
    /// full timer interval with no further interaction. Calls during screenshot mode or recording
    /// are ignored and do not set the pending flag.
    /// </summary>
    private void ScheduleSlotPersistence()
    {
        if (_isScreenshotModeActive || IsRecordingInProgress())
        {
            return;
        }

        _isSlotPersistencePending = true;
        _slotPersistenceDebounceTimer.Stop();
        _slotPersistenceDebounceTimer.Start();
    }

    /// <summary>
    /// The timer is stopped first so it fires once per burst. The flush is skipped when nothing is
    /// pending or no overlay exists.
    /// </summary>
    private void OnSlotPersistenceDebounceTick()
    {
        _slotPersistenceDebounceTimer.Stop();
        if (!_isSlotPersistencePending || _overlayHost == null)
        {
            return;
        }

        FlushPendingSlotPersistence(_overlayHost);
    }

    /// <summary>
    /// The pending flag is cleared before syncing, so a second flush in the same burst does
    /// nothing.
    /// </summary>
    private void FlushPendingSlotPersistence(IOverlayHost overlayHost)
    {
        if (!_isSlotPersistencePending)
        {
            return;
        }

        _isSlotPersistencePending = false;
        _slotsService.SyncFromOverlay(overlayHost);
    }

    /// <summary>
    /// Runs when the inactivity timer fires. From Idle it moves to Pointer when allowed. From a
    /// drawing tool it moves to Idle when allowed, and otherwise re-arms the timer. Over time this
    /// gives Drawing, then Idle after 30 s, then Pointer after 5 s.
    /// </summary>
    private void OnIdleTimeoutTick()
    {
        if (_overlayHost == null)
        {
            return;
        }

        // The Idle-to-Pointer check comes first. Its failure does not re-arm the timer, but that
        // case then fails ShouldAutoEnterIdle too (Idle is excluded there), which re-arms it.
        if (ShouldAutoEnterPointerFromIdle(_overlayHost))
        {
            AppLogger.Info("Idle timeout triggered. Returning to Pointer mode.");
            EnterPointer("IdleTimeout", applyOverlayImmediately: true);
            return;
        }

        if (!ShouldAutoEnterIdle(_overlayHost))
        {
            ResetIdleTimeout();
            return;
        }

        AppLogger.Info("Inactivity timeout triggered.");
        EnterIdle("InactivityTimeout", applyOverlayImmediately: true);
    }

    /// <summary>
    /// Pointer and Idle never auto-idle, and neither does a tool in screenshot mode or during
    /// recording. The overlay gets the final say through CanSafelyAutoEnterIdle.
    /// </summary>
    private bool ShouldAutoEnterIdle(IOverlayHost overlayHost)
    {
        var currentTool = _appModeStore.State.CurrentTool;
        if (currentTool is DrawingTool.Pointer or DrawingTool.Idle)
        {
            return false;
        }

        if (_isScreenshotModeActive || IsRecordingInProgress())
        {
            return false;
        }

        return overlayHost.CanSafelyAutoEnterIdle();
    }

    /// <summary>
    /// Allows the Idle-to-Pointer step only from Idle, with no radial or main window showing,
    /// outside screenshot mode and recording, and only when the overlay agrees.
    /// </summary>
    private bool ShouldAutoEnterPointerFromIdle(IOverlayHost overlayHost)
    {
        if (_appModeStore.State.CurrentTool != DrawingTool.Idle)
        {
            return false;
        }
        if (_appModeStore.State.CurrentTool == DrawingTool.Idle && IsRadialSessionVisible())
        {
            return false;
        }
        if (_appModeStore.State.CurrentTool == DrawingTool.Idle && IsMainWindowInteractionVisible())
        {
            return false;
        }

        if (_isScreenshotModeActive || IsRecordingInProgress())
        {
            return false;
        }

        return overlayHost.CanSafelyAutoEnterIdle();
    }

    private bool EnterIdle(string reason, bool applyOverlayImmediately = true)
    {
        return TransitionTool(DrawingTool.Idle, reason, applyOverlayImmediately, setPointerSelection: false, setMoveSelection: false);
    }

    private bool EnterPointer(string reason, bool applyOverlayImmediately = true)
    {
        return TransitionTool(DrawingTool.Pointer, reason, applyOverlayImmediately, setPointerSelection: true, setMoveSelection: false);
    }

    private bool EnterMove(string reason, bool applyOverlayImmediately)
    {
        return TransitionTool(DrawingTool.Move, reason, applyOverlayImmediately, setPointerSelection: false, setMoveSelection: true);
    }

    /// <summary>
    /// Central tool switch; returns true only when the tool actually changed. An active eyedropper
    /// capture is ended first, unless the target is Idle or the switch comes from the eyedropper's
    /// own transition. The pointer or move flags update the selection state even when the tool is
    /// unchanged. applyOverlayImmediately false leaves the overlay and click-through untouched
    /// here.
    /// </summary>
    private bool TransitionTool(DrawingTool targetTool, string reason, bool applyOverlayImmediately = true, bool setPointerSelection = false, bool setMoveSelection = false)
    {
        var startedTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        if (_isEyedropperCaptureActive &&
            !_isApplyingEyedropperTransition &&
            _overlayHost != null &&
            targetTool != DrawingTool.Idle)
        {
            EndEyedropperCapture(_overlayHost, false, false, $"ToolSwitch:{targetTool}");
        }

        var previousTool = _appModeStore.State.CurrentTool;
        if (previousTool != targetTool)
        {
            _appModeStore.SetTool(targetTool);
            // _lastNonIdleTool only records tools accepted by IsValidToolForIdleRestore, so
            // pointer, focus, zoom, background and post-it tools are never remembered.
            if (IsValidToolForIdleRestore(targetTool))
            {
                _lastNonIdleTool = targetTool;
            }
        }

        if (setPointerSelection)
        {
            _toolSelectionState.SetActiveChild(ToolId.Pointer, ToolId.Pointer);
            _toolSelectionState.SetActiveTool(ToolId.Pointer);
        }
        else if (setMoveSelection)
        {
            _toolSelectionState.SetActiveChild(ToolId.Pointer, ToolId.Move);
            _toolSelectionState.SetActiveTool(ToolId.Pointer);
        }

        // A switch to the current tool still refreshes the minimal-mode visual, but skips logging,
        // overlay updates and the idle timer reset.
        if (previousTool == targetTool)
        {
            RefreshMinimalModeVisual();
            return false;
        }

        AppLogger.Info($"Tool transition: {previousTool} -> {targetTool} reason={reason}");
        if (applyOverlayImmediately)
        {
            ApplyOverlayMode();
            ApplyPointerMode();
        }

        // The timer is re-armed after the tool changes, so it picks the 5-second Idle interval or
        // the 30-second interval for the new tool.
        ResetIdleTimeout();
        RefreshMinimalModeVisual();
        var elapsedMs = System.Diagnostics.Stopwatch.GetElapsedTime(startedTicks).TotalMilliseconds;
        if (elapsedMs > 20)
        {
            AppLogger.Info(
                $"UiWork transition-tool durationMs={elapsedMs:F0} from={previousTool} to={targetTool} " +
                $"reason={reason} applyOverlayImmediately={applyOverlayImmediately}");
        }

        return true;
    }

    private static bool IsValidToolForIdleRestore(DrawingTool tool)
    {
        return tool is not (
            DrawingTool.Pointer or
            DrawingTool.FocusBlur or
            DrawingTool.FocusSpotlight or
            DrawingTool.FocusMask or
            DrawingTool.FocusSnapshot or
            DrawingTool.Zoom or
            DrawingTool.Idle or
            DrawingTool.BackgroundSolid or
            DrawingTool.BackgroundPattern or
            DrawingTool.BackgroundBlackCanvas or
            DrawingTool.PostIt);
    }

    /// <summary>
    /// Sets whether the overlay window passes clicks to the apps below. By default only Pointer is
    /// click-through, and not while the screen is frozen, screenshot mode is on, or the pinned
    /// radial is showing. Idle starts as not click-through. The screenshot cases below can override
    /// this default.
    /// </summary>
    private void ApplyPointerMode()
    {
        if (_overlayHost == null)
        {
            return;
        }

        var isPointerTool = _appModeStore.State.CurrentTool == DrawingTool.Pointer;
        var isIdleTool = _appModeStore.State.CurrentTool == DrawingTool.Idle;
        var allowOverlayInput = isPointerTool || isIdleTool;
        var hasFrozenScreen = _activeScreenFreezeCapture != null;
        // During screenshot auto-capture with no frozen screen or pinned radial, the overlay is
        // click-through except while the cursor is over the recording controls. The cursor is
        // sampled once per call, so this holds only until the next ApplyPointerMode.
        var isAutoCapturePointerPass = _isScreenshotModeActive && _overlayHost.IsScreenshotAutoCaptureRunning();
        var isPointerClickThrough = isPointerTool && !hasFrozenScreen && !_isScreenshotModeActive && !_isPinnedRadialVisible;
        var hasPendingScreenshotSelection = _overlayHost.HasPendingScreenshotSelection();
        var canEditPendingScreenshotSelection = hasPendingScreenshotSelection && CanEditPendingScreenshotSelection();
        var hasPendingPrintscreenSelection = _overlayHost.HasPendingPrintscreenSelection();
        var hasPendingPrintscreenBookmarkPreviewSelection = _overlayHost.HasPendingPrintscreenBookmarkPreviewSelection();

        if (isAutoCapturePointerPass && !hasFrozenScreen && !_isPinnedRadialVisible)
        {
            var hasGlobalRecordingControls = false;
            if (_overlayHost.TryGetRecordingControlsBoundsGlobal(out var recordingControlsBounds))
            {
                var cursor = System.Windows.Forms.Cursor.Position;
                hasGlobalRecordingControls = recordingControlsBounds.Contains(new Point(cursor.X, cursor.Y));
            }

            isPointerClickThrough = !hasGlobalRecordingControls;
            SetOverlayClickThrough(isPointerClickThrough, "ApplyPointerModeAutoCapture");
            return;
        }

        // In screenshot mode with recording or a pending selection, under Pointer or Idle, input
        // is captured for a bookmark preview or an editable selection. Otherwise it is captured
        // only over the recording controls.
        if (allowOverlayInput &&
            !hasFrozenScreen &&
            _isScreenshotModeActive &&
            (IsRecordingInProgress() || hasPendingScreenshotSelection))
        {
            if (hasPendingPrintscreenBookmarkPreviewSelection)
            {
                isPointerClickThrough = false;
            }
            else if (canEditPendingScreenshotSelection)
            {
                isPointerClickThrough = false;
            }
            else
            {
                var hasGlobalRecordingControls = false;
                if (_overlayHost.TryGetRecordingControlsBoundsGlobal(out var recordingControlsBounds))
                {
                    var cursor = System.Windows.Forms.Cursor.Position;
                    hasGlobalRecordingControls = recordingControlsBounds.Contains(new Point(cursor.X, cursor.Y));
                }

                isPointerClickThrough = !hasGlobalRecordingControls;
            }
        }

        SetOverlayClickThrough(isPointerClickThrough, "ApplyPointerMode");
    }

    /// <summary>
    /// Does nothing without an overlay. The reason argument is not used in this body.
    /// </summary>
    private void SetOverlayClickThrough(bool enabled, string reason)
    {
        if (_overlayHost == null)
        {
            return;
        }

        _windowStyleService.SetClickThrough(_overlayHost.WindowHandle, enabled);
    }

    /// <summary>
    /// Shows, restores and focuses the settings window, then pushes current release, update,
    /// general and layout settings into it on every open. It resets the inactivity timer, which
    /// stops the timer while in Idle because the window now counts as visible.
    /// </summary>
    private void OpenMainWindow()
    {
        var mainWindow = EnsureMainWindow();
        if (mainWindow.WindowState == WindowState.Minimized)
        {
            mainWindow.WindowState = WindowState.Normal;
        }

        // Topmost is cleared on every open.
        mainWindow.Topmost = false;
        mainWindow.Show();
        mainWindow.Activate();
        mainWindow.Focus();
        ApplyMainWindowCursorPolicy(mainWindow);
        ResetIdleTimeout();
        mainWindow.SetCurrentReleaseInfo(_localReleaseMetadata.Version, _localReleaseMetadata.ReleaseDateUtc);
        mainWindow.SetUpdateSettings(new UpdateSettingsSnapshot(
            _appModeStore.State.AutoUpdateOnStartup,
            _appModeStore.State.InstallAlphaReleases,
            _appModeStore.State.InstallBetaReleases));
        mainWindow.SetGeneralSettings(new GeneralSettingsSnapshot(
            Infrastructure.StartupShortcutService.IsEnabled(),
            !_minimalModeHidden,
            LocalizationService.ToCode(_localizationService.CurrentLanguage)));
        mainWindow.SetToolLayout(_toolLayoutSettings);
    }

    /// <summary>
    /// A tray double-click always unhides the minimal-mode window, then persists that choice and
    /// mirrors it into the settings window.
    /// </summary>
    private void OnTrayDoubleClick()
    {
        _minimalModeHidden = false;
        _trayHost?.SetOverlayHiddenState(_minimalModeHidden);
        ShowMinimalModeWindow();
        PersistPreferences();
        SyncGeneralSettingsUi();
    }

    /// <summary>
    /// Flips the hidden state. Hiding first turns off the visibility lock and then hides the
    /// window. The timer state, tray label, preferences and settings UI are updated after either
    /// branch.
    /// </summary>
    private void ToggleMinimalModeHiddenFromTray()
    {
        _minimalModeHidden = !_minimalModeHidden;
        if (_minimalModeHidden)
        {
            _minimalModeWindow?.SetVisibilityLockEnabled(false);
            _minimalModeWindow?.Hide();
        }
        else
        {
            ShowMinimalModeWindow();
        }

        UpdateMinimalModeVisibilityTimerState();
        _trayHost?.SetOverlayHiddenState(_minimalModeHidden);
        PersistPreferences();
        SyncGeneralSettingsUi();
    }

    /// <summary>
    /// Resets the dock to its defaults: no monitor, right edge, vertical midpoint (0.5 of the
    /// height), no pixel center. The window is unhidden so the new position is visible.
    /// </summary>
    private void ResetMinimalModeDockPositionFromTray()
    {
        _minimalModeHidden = false;
        _trayHost?.SetOverlayHiddenState(_minimalModeHidden);
        _minimalModeDockMonitorId = string.Empty;
        _minimalModeDockSide = "right";
        _minimalModeDockYNormalized = 0.5;
        _minimalModeCenterPixels = null;
        ShowMinimalModeWindow();
        PersistPreferences();
        SyncGeneralSettingsUi();
    }

    /// <summary>
    /// Does nothing while the settings window has not been created, so the main window is not built
    /// just to sync.
    /// </summary>
    private void SyncGeneralSettingsUi()
    {
        if (System.Windows.Application.Current.MainWindow is not MainWindow mainWindow)
        {
            return;
        }

        mainWindow.SetGeneralSettings(new GeneralSettingsSnapshot(
            Infrastructure.StartupShortcutService.IsEnabled(),
            !_minimalModeHidden,
            LocalizationService.ToCode(_localizationService.CurrentLanguage)));
    }

    /// <summary>
    /// Reuses the application's main window when it is already a MainWindow, so the handlers below
    /// are attached only when a new window is built.
    /// </summary>
    private MainWindow EnsureMainWindow()
    {
        if (System.Windows.Application.Current.MainWindow is MainWindow existing)
        {
            return existing;
        }

        var mainWindow = new MainWindow(_shortcutManager);
        // Tells the input monitor when the window is capturing a shortcut, which makes the monitor
        // report captured keys through ShortcutRecordingKeyCaptured.
        mainWindow.ShortcutCaptureStateChanged += isRecording =>
        {
            if (_inputMonitor != null)
            {
                _inputMonitor.IsRecordingShortcut = isRecording;
            }
        };

        if (_inputMonitor != null)
        {
            _inputMonitor.ShortcutRecordingKeyCaptured += (key, modifiers) =>
            {
                // Captured keys are posted to the UI dispatcher, and the main window is looked up
                // when the post runs, not when the handler was attached.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
                    {
                        mainWindow.HandleGlobalCapturedKey(key, modifiers);
                    }
                }));
            };
        }
        mainWindow.UpdateSettingsSaved += OnUpdateSettingsSaved;
        mainWindow.GeneralSettingsSaved += OnGeneralSettingsSaved;
        mainWindow.CheckForUpdatesRequested += OnManualCheckForUpdatesRequestedAsync;
        mainWindow.ShortcutsChanged += PersistPreferences;
        mainWindow.ToolLayoutChanged += OnToolLayoutChanged;
        mainWindow.ToolLayoutResetRequested += OnToolLayoutResetRequested;
        mainWindow.StateChanged += OnMainWindowStateChanged;
        mainWindow.IsVisibleChanged += OnMainWindowIsVisibleChanged;
        mainWindow.Closed += OnMainWindowClosed;
        mainWindow.LicenseActivationRequested += OnLicenseActivationRequested;
        mainWindow.LicenseRemovalRequested += OnLicenseRemovalRequested;
        mainWindow.BuyProRequested += OnBuyProRequested;
        mainWindow.OpenManualRequested += OnOpenManualRequested;
        // Registered as the application main window before license status is pushed, so later
        // lookups through Application.Current.MainWindow find it.
        System.Windows.Application.Current.MainWindow = mainWindow;
        PushLicenseStatusToWindow(mainWindow);
        return mainWindow;
    }

    /// <summary>
    /// Async void event handler for license activation. Feedback and status are shown only if a
    /// MainWindow is still current when activation finishes. The log line reads the plan from the
    /// license provider after activation.
    /// </summary>
    private async void OnLicenseActivationRequested(string licenseKey)
    {
        var (valid, message) = await ActivateLicenseAnyAsync(licenseKey);

        if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
        {
            mainWindow.ShowLicenseFeedback(message, isError: !valid);
            PushLicenseStatusToWindow(mainWindow);
        }
        Infrastructure.AppLogger.Info($"License activation via Settings: valid={valid} plan={_licenseStateProvider.Current.PlanType}");
    }
}
