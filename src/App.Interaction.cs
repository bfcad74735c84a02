/*
 * Turns radial-menu picks into app actions and builds hover-tooltip labels. Each
 * Apply…SubSelection method maps a sub-option id string to a ToolId, using a fixed default for
 * unknown ids. It then does one of three things: hands off to ApplyToolFromChildSelection, runs an
 * action on the overlay host at once, or changes state in _appModeStore. Every path returns a
 * short status string for the caller to show. The ApplyCurrent…Selection methods replay the child
 * remembered in _toolSelectionState. Tooltip labels get the local shortcut appended, and their
 * diagnostics are logged only when the key differs from the previous one kept in
 * _lastHoverTooltipShortcutDiagnosticKey.
 */
using QuickPen.App.Abstractions;
using QuickPen.App.Application;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Localization;
using QuickPen.App.RadialMenu;
using System;
using System.Windows;

namespace QuickPen.App;

public partial class App
{
    /// <summary>
    /// Only the local binding is ever appended to the label. If Tokenize yields "Ctrl" and "P" for
    /// the label "Pen", the result is "Pen (Ctrl + P)". Every exit returns at least the unchanged
    /// base label, so callers always get a usable string.
    /// </summary>
    private string AppendLocalShortcutIfAny(string baseLabel, string actionId)
    {
        var local = _shortcutManager.GetBinding(actionId).Local;
        if (local is null)
        {
            // The global binding is read only so the log can show it. It never reaches the
            // returned label.
            var fallbackGlobal = _shortcutManager.GetBinding(actionId).Global;
            LogHoverTooltipShortcutDiagnostic(
                key: $"local-miss|{actionId}|{baseLabel}|{fallbackGlobal?.ToDisplayString() ?? "null"}",
                message: $"HoverTooltipShortcut local-miss actionId={actionId} baseLabel='{baseLabel}' global='{fallbackGlobal?.ToDisplayString() ?? "null"}'");
            return baseLabel;
        }

        // A binding whose tokens join to an empty or whitespace-only string counts as having no
        // shortcut.
        var tokens = string.Join(" + ", ShortcutManager.Tokenize(local));
        if (string.IsNullOrWhiteSpace(tokens))
        {
            LogHoverTooltipShortcutDiagnostic(
                key: $"tokens-empty|{actionId}|{local.ToDisplayString()}|{baseLabel}",
                message: $"HoverTooltipShortcut tokens-empty actionId={actionId} local='{local.ToDisplayString()}' baseLabel='{baseLabel}'");
            return baseLabel;
        }

        var formatted = baseLabel + " (" + tokens + ")";
        // The key includes the formatted label, so hovering the same item again does not write
        // another log line.
        LogHoverTooltipShortcutDiagnostic(
            key: $"ok|{actionId}|{local.ToDisplayString()}|{formatted}",
            message: $"HoverTooltipShortcut ok actionId={actionId} local='{local.ToDisplayString()}' formatted='{formatted}'");
        return formatted;
    }

    /// <summary>
    /// A sector plus an optional sub-option is first resolved to an action id. The string overload
    /// above then does the actual lookup.
    /// </summary>
    private string AppendLocalShortcutIfAny(
        string baseLabel,
        RadialMenuSector? sector,
        string? subOptionId = null)
    {
        if (_radialShortcutActionResolver.TryResolve(sector, subOptionId, out var actionId))
        {
            return AppendLocalShortcutIfAny(baseLabel, actionId);
        }

        // A null sector or sub-option appears as empty text in the dedupe key but as "null" in the
        // message.
        LogHoverTooltipShortcutDiagnostic(
            key: $"resolve-miss|{sector}|{subOptionId}|{baseLabel}",
            message: $"HoverTooltipShortcut resolve-miss sector={sector?.ToString() ?? "null"} subOptionId={subOptionId ?? "null"} baseLabel='{baseLabel}'");
        return baseLabel;
    }

    /// <summary>
    /// Returns the fallback in four cases: there is no sector, the option id is blank, the catalog
    /// has no key for the pair, or the service returns a string starting with "[missing:". That
    /// prefix is compared ordinally, so the case must match exactly.
    /// </summary>
    private string LocalizeSubOptionLabel(RadialMenuSector? sector, string optionId, string fallback)
    {
        if (!sector.HasValue || string.IsNullOrWhiteSpace(optionId))
        {
            return fallback;
        }

        if (!LayoutVisibilityCatalog.TryGetSubmenuId(sector.Value, optionId, out var labelKey))
        {
            return fallback;
        }

        var localized = _localizationService.Get(labelKey);
        return localized.StartsWith("[missing:", StringComparison.Ordinal) ? fallback : localized;
    }

    /// <summary>
    /// Deduplication only checks the immediately previous key. A sequence of A, B, A logs all three
    /// messages.
    /// </summary>
    private void LogHoverTooltipShortcutDiagnostic(string key, string message)
    {
        if (string.Equals(_lastHoverTooltipShortcutDiagnosticKey, key, StringComparison.Ordinal))
        {
            return;
        }

        _lastHoverTooltipShortcutDiagnosticKey = key;
        AppLogger.Info(message);
    }

    /// <summary>
    /// Both branches leave Zoom as the active tool. They differ only in the transition reason and
    /// the status text. Stepping out is tried first at the last recorded cursor point.
    /// </summary>
    private string ApplyZoomSelection(IOverlayHost overlayHost)
    {
        if (overlayHost.TryStepOutZoomAtPoint(_lastCursorPoint))
        {
            TransitionTool(DrawingTool.Zoom, "ZoomSelection:StepOut");
            _toolSelectionState.SetActiveTool(ToolId.Zoom);
            return "Zoom Out";
        }

        TransitionTool(DrawingTool.Zoom, "ZoomSelection:SetTool");
        _toolSelectionState.SetActiveTool(ToolId.Zoom);
        return "Tool set to Zoom";
    }

    /// <summary>
    /// Unknown ids fall back to the plain Pen tool under the Pen parent.
    /// </summary>
    private string ApplyPenSubSelection(RadialSubOption option)
    {
        var toolId = option.Id switch
        {
            "pen" => ToolId.Pen,
            "arrow_pen" => ToolId.ArrowPen,
            "highlighter" => ToolId.Highlighter,
            "highlighter_multipoint" => ToolId.HighlighterMultiPoint,
            _ => ToolId.Pen
        };
        return ApplyToolFromChildSelection(ToolId.Pen, toolId, option.Label);
    }

    /// <summary>
    /// Unknown ids fall back to ShapeLine, not to the first shape in the list.
    /// </summary>
    private string ApplyShapeSubSelection(RadialSubOption option)
    {
        var toolId = option.Id switch
        {
            "shape_circle" => ToolId.ShapeCircle,
            "shape_circle_filled" => ToolId.ShapeCircleFilled,
            "shape_rectangle" => ToolId.ShapeRectangle,
            "shape_rectangle_filled" => ToolId.ShapeRectangleFilled,
            "shape_multipoint" => ToolId.ShapeMultiPoint,
            "shape_multipoint_filled" => ToolId.ShapeMultiPointFilled,
            "shape_line" => ToolId.ShapeLine,
            "shape_arrow" => ToolId.ShapeArrow,
            _ => ToolId.ShapeLine
        };
        return ApplyToolFromChildSelection(ToolId.Shapes, toolId, option.Label);
    }

    /// <summary>
    /// Unknown ids fall back to left-aligned text.
    /// </summary>
    private string ApplyTextSubSelection(RadialSubOption option)
    {
        var toolId = option.Id switch
        {
            "text_left" => ToolId.TextLeft,
            "text_right" => ToolId.TextRight,
            "text_center" => ToolId.TextCenter,
            _ => ToolId.TextLeft
        };
        return ApplyToolFromChildSelection(ToolId.Text, toolId, option.Label);
    }

    private string ApplyPostItSubSelection(RadialSubOption option)
    {
        // The store is toggled even when there is no overlay host. The returned text reflects the
        // store state after the toggle.
        if (string.Equals(option.Id, "post_it_visibility", StringComparison.OrdinalIgnoreCase))
        {
            _appModeStore.TogglePostItLayerVisibility();
            _overlayHost?.SetPostItLayerVisible(_appModeStore.State.PostItLayerVisible);
            return _appModeStore.State.PostItLayerVisible ? "PostIt Visible" : "PostIt Hidden";
        }

        if (string.Equals(option.Id, "post_it_remove_all", StringComparison.OrdinalIgnoreCase))
        {
            _overlayHost?.ClearPostIts();
            return "PostIts Cleared";
        }

        // Any other id selects the PostIt tool with the fixed label "PostIt", ignoring
        // option.Label.
        return ApplyToolFromChildSelection(ToolId.PostIt, ToolId.PostIt, "PostIt");
    }

    private string ApplySettingsSubSelection(RadialSubOption option)
    {
        // The settings_icon child toggles whether the minimal-mode window is hidden. Hiding turns
        // off its visibility lock before calling Hide. Both directions then update the tray,
        // persist preferences, resync settings UI and record the child.
        if (string.Equals(option.Id, "settings_icon", StringComparison.OrdinalIgnoreCase))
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

            _trayHost?.SetOverlayHiddenState(_minimalModeHidden);
            PersistPreferences();
            SyncGeneralSettingsUi();
            _toolSelectionState.SetActiveChild(ToolId.Settings, ToolId.SettingsIcon);
            return _minimalModeHidden
                ? _localizationService.Get("toast.overlay_icon_hidden")
                : _localizationService.Get("toast.overlay_icon_shown");
        }

        // Every id other than settings_icon enters pointer mode and opens the main window.
        EnterPointer("SettingsOpenFromRadial");
        OpenMainWindow();
        _toolSelectionState.SetActiveChild(ToolId.Settings, ToolId.SettingsOpen);
        return _localizationService.Get("tool.settings");
    }

    /// <summary>
    /// Builds a synthetic option from the remembered Settings child, defaulting to SettingsOpen
    /// when none is stored. Replaying settings_icon flips the hidden state again, because the
    /// sub-selection is a toggle.
    /// </summary>
    private string ApplyCurrentSettingsSelection()
    {
        var activeSettingsChild = _toolSelectionState.TryGetActiveChild(ToolId.Settings, out var activeChild)
            ? activeChild
            : ToolId.SettingsOpen;

        var id = activeSettingsChild == ToolId.SettingsIcon ? "settings_icon" : "settings_open";
        var label = activeSettingsChild == ToolId.SettingsIcon
            ? _localizationService.Get("tool.settings.icon")
            : _localizationService.Get("tool.settings");
        return ApplySettingsSubSelection(
            new RadialSubOption
            {
                Id = id,
                Label = label,
                IconAssetPath = activeSettingsChild == ToolId.SettingsIcon ? _radialAssets.IconSettingsIcon : _radialAssets.IconSettings
            });
    }

    private string ApplyLabelTextSubSelection(RadialSubOption option)
    {
        // Unknown ids fall back to left-aligned label text.
        var toolId = option.Id switch
        {
            "label_text_left" => ToolId.LabelTextLeft,
            "label_text_right" => ToolId.LabelTextRight,
            "label_text_center" => ToolId.LabelTextCenter,
            _ => ToolId.LabelTextLeft
        };
        return ApplyToolFromChildSelection(ToolId.LabelText, toolId, option.Label);
    }

    private string ApplyFocusSubSelection(RadialSubOption option)
    {
        // Clear-all action — no tool transition needed
        if (option.Id == "focus_clear_all")
        {
            _overlayHost?.ClearFocusRegions();
            return "Focus Areas Cleared";
        }

        // Unknown focus ids fall back to blur.
        var toolId = option.Id switch
        {
            "focus_blur" => ToolId.FocusBlur,
            "focus_spotlight" => ToolId.FocusSpotlight,
            "focus_mask" => ToolId.FocusMask,
            "focus_snapshot" => ToolId.FocusSnapshot,
            _ => ToolId.FocusBlur
        };
        return ApplyToolFromChildSelection(ToolId.Focus, toolId, option.Label);
    }

    /// <summary>
    /// Unknown ids, including a blank one, disable the timer. This path does not go through
    /// ApplyToolFromChildSelection, so the active drawing tool stays as it was.
    /// </summary>
    private string ApplyTimerSubSelection(RadialSubOption option)
    {
        var toolId = option.Id switch
        {
            "timer_1" => ToolId.TimerOneSecond,
            "timer_2" => ToolId.TimerTwoSeconds,
            "timer_3" => ToolId.TimerThreeSeconds,
            "timer_4" => ToolId.TimerFourSeconds,
            "timer_5" => ToolId.TimerFiveSeconds,
            _ => ToolId.TimerDisabled
        };
        return ApplyTimerSelection(toolId);
    }

    private string ApplyScreenshotSubSelection(RadialSubOption option)
    {
        // Stopping auto capture is checked before the recording guard, so it still works while a
        // recording is running.
        if (option.Id == "screenshot_auto_stop")
        {
            return StopScreenshotAutoCaptureFromRadial();
        }

        // While recording, every screenshot child except the input label is refused with a status
        // message.
        if (IsRecordingInProgress() && !string.Equals(option.Id, "screenshot_input_label", StringComparison.Ordinal))
        {
            return "Recording in progress";
        }

        var toolId = option.Id switch
        {
            "screenshot_video" => ToolId.ScreenshotVideo,
            "screenshot_gif" => ToolId.ScreenshotGif,
            "screenshot_clipboard" => ToolId.ScreenshotCopyToClipboard,
            "screenshot_folder" => ToolId.ScreenshotOpenFolder,
            "screenshot_ocr" => ToolId.ScreenshotOcr,
            "screenshot_input_label" => ToolId.ScreenshotInputLabel,
            _ => ToolId.ScreenshotPrintscreen
        };

        // The child is remembered before any action runs, including for the input-label case
        // below.
        _toolSelectionState.SetActiveChild(ToolId.Screenshot, toolId);

        // The input label acts as a toggle. If any input-label element exists, all of them are
        // removed; otherwise the input-label tool is selected. If removal reports false, only
        // "Input Label" is returned.
        if (toolId == ToolId.ScreenshotInputLabel)
        {
            if (_overlayHost != null && _overlayHost.HasInputLabelElement())
            {
                var cleanupResult = _overlayHost.RemoveAllInputLabelElements();
                return cleanupResult ? "Input Label removed" : "Input Label";
            }

            return ApplyToolFromChildSelection(ToolId.Screenshot, ToolId.ScreenshotInputLabel, option.Label);
        }

        // All other children run immediately as screenshot actions. Only Printscreen switches back
        // to pointer mode afterwards.
        _toolSelectionState.SetActiveTool(ToolId.Screenshot);
        var screenshotResult = ExecuteScreenshotAction(toolId, _overlayHost);
        if (toolId is ToolId.ScreenshotPrintscreen)
        {
            EnterPointer($"ScreenshotAction:{toolId}");
        }
        return screenshotResult;
    }

    private string StopScreenshotAutoCaptureFromRadial()
    {
        // Reports "not running" both when there is no overlay host and when no auto capture is
        // active.
        if (_overlayHost is null || !_overlayHost.IsScreenshotAutoCaptureRunning())
        {
            return "Auto capture not running";
        }

        _overlayHost.StopScreenshotAutoCapture();
        return "Auto capture stopped";
    }

    private string ApplyBackgroundSubSelection(RadialSubOption option)
    {
        // Without an overlay host, nothing happens at all, not even tool selection.
        if (_overlayHost is null)
        {
            return "BG unavailable";
        }

        if (string.Equals(option.Id, "bg_remove", StringComparison.OrdinalIgnoreCase))
        {
            var removed = _overlayHost.RemoveActiveSlotBackground();
            return removed ? "Background removed" : "No background";
        }

        // Unknown ids fall back to a solid background.
        var toolId = option.Id switch
        {
            "bg_pattern" => ToolId.BackgroundPattern,
            "bg_black_canvas" => ToolId.BackgroundBlackCanvas,
            _ => ToolId.BackgroundSolid
        };
        return ApplyToolFromChildSelection(ToolId.Background, toolId, option.Label);
    }

    /// <summary>
    /// The Clear All submenu reuses the background and post-it handlers for their removal ids. Any
    /// other id clears drawings only.
    /// </summary>
    private string ApplyClearAllSubSelection(RadialSubOption option)
    {
        if (string.Equals(option.Id, "bg_remove", StringComparison.OrdinalIgnoreCase))
        {
            return ApplyBackgroundSubSelection(option);
        }

        if (string.Equals(option.Id, "post_it_remove_all", StringComparison.OrdinalIgnoreCase))
        {
            return ApplyPostItSubSelection(option);
        }

        return ExecuteClearAllChildAction();
    }

    /// <summary>
    /// The parent action clears more than the child action does: drawings, post-its and the
    /// backgrounds of every slot. It then returns to idle.
    /// </summary>
    private string ExecuteClearAllParentAction(IOverlayHost overlayHost)
    {
        overlayHost.ClearDrawings();
        overlayHost.ClearPostIts();
        ClearAllSlotBackgrounds(overlayHost);
        EnterIdle("ClearAllCompleted");
        return "Canvas Cleared";
    }

    private string ExecuteClearAllChildAction()
    {
        if (_overlayHost is null)
        {
            return "Canvas unavailable";
        }

        _overlayHost.ClearDrawings();
        EnterIdle("ClearAllChildCompleted");
        return "Canvas Cleared";
    }

    /// <summary>
    /// Removal only affects the active slot, so each of slots 1 to 9 is switched in turn. The
    /// finally block restores the starting slot even if a switch throws. An out-of-range active
    /// index is clamped first: 0 becomes 1 and 12 becomes 9.
    /// </summary>
    private void ClearAllSlotBackgrounds(IOverlayHost overlayHost)
    {
        var originalSlot = Math.Clamp(overlayHost.GetActiveSlotIndex(), 1, 9);

        try
        {
            for (var slot = 1; slot <= 9; slot++)
            {
                _slotsService.SwitchSlot(overlayHost, slot);
                overlayHost.RemoveActiveSlotBackground();
            }
        }
        finally
        {
            _slotsService.SwitchSlot(overlayHost, originalSlot);
            _toolSelectionState.SetActiveChild(ToolId.Slots, ResolveSlotToolId(originalSlot));
        }
    }

    private string ApplyRecordingControlSubSelection(RadialSubOption option)
    {
        // Both an overlay host and an active session are required before any recording control
        // runs.
        if (_overlayHost is null || _activeRecordingSession is null)
        {
            return "No active recording";
        }

        if (string.Equals(option.Id, "recording_stop", StringComparison.OrdinalIgnoreCase))
        {
            _toolSelectionState.SetActiveChild(ToolId.RecordingControls, ToolId.RecordingStop);
            OnRecordingStopRequested(_overlayHost);
            return "Stopping recording";
        }

        // Any id other than recording_stop is a pause/resume toggle. The choice depends on whether
        // the session is currently Paused.
        _toolSelectionState.SetActiveChild(ToolId.RecordingControls, ToolId.RecordingPause);
        if (_activeRecordingSession.State == RecordingWorkflowState.Paused)
        {
            OnRecordingResumeRequested(_overlayHost);
            return "Recording resumed";
        }

        OnRecordingPauseRequested(_overlayHost);
        return "Recording paused";
    }

    private string ApplyPointerSubSelection(RadialSubOption option)
    {
        // These two ids flip a flag in the store and enter pointer mode. They do not change the
        // remembered Pointer child.
        if (string.Equals(option.Id, "mouse_highlight", StringComparison.Ordinal))
        {
            var next = !_appModeStore.State.MouseHighlightEnabled;
            _appModeStore.SetMouseHighlightEnabled(next);
            EnterPointer("PointerSub:MouseHighlight");
            return next ? "Mouse Highlight ON" : "Mouse Highlight OFF";
        }

        if (string.Equals(option.Id, "pointer_spotlight", StringComparison.Ordinal))
        {
            var next = !_appModeStore.State.PointerSpotlightEnabled;
            _appModeStore.SetPointerSpotlightEnabled(next);
            EnterPointer("PointerSub:PointerSpotlight");
            return next ? "Pointer Spotlight ON" : "Pointer Spotlight OFF";
        }

        // Every id other than "move", including unknown ones, selects the plain Pointer tool
        // labelled "Mouse Mode".
        var toolId = option.Id == "move"
            ? ToolId.Move
            : ToolId.Pointer;
        var label = toolId == ToolId.Move ? "Move" : "Mouse Mode";
        return ApplyToolFromChildSelection(ToolId.Pointer, toolId, label);
    }

    private string ApplyCurrentPointerSelection()
    {
        // With no remembered child, this falls back to the Pointer tool itself.
        var activePointerChild = _toolSelectionState.TryGetActiveChild(ToolId.Pointer, out var toolId)
            ? toolId
            : ToolId.Pointer;
        var label = activePointerChild == ToolId.Move ? "Move" : "Mouse Mode";
        return ApplyToolFromChildSelection(ToolId.Pointer, activePointerChild, label);
    }

    private string ApplyCurrentTimerSelection()
    {
        var activeTimerChild = _toolSelectionState.TryGetActiveChild(ToolId.Timer, out var toolId)
            ? toolId
            : ToolId.TimerDisabled;
        return ApplyTimerSelection(activeTimerChild);
    }

    private string ApplyCurrentSlotsSelection(IOverlayHost overlayHost)
    {
        // With no remembered child, the service's currently selected slot is used instead.
        var activeSlotChild = _toolSelectionState.TryGetActiveChild(ToolId.Slots, out var toolId)
            ? toolId
            : ResolveSlotToolId(_slotsService.SelectedSlot);
        return ApplySlotSelection(activeSlotChild, overlayHost);
    }

    /// <summary>
    /// This path does not read the remembered Screenshot child. It always records and runs
    /// Printscreen, and it is refused while recording.
    /// </summary>
    private string ApplyCurrentScreenshotSelection(IOverlayHost overlayHost)
    {
        if (IsRecordingInProgress())
        {
            return "Recording in progress";
        }

        var activeScreenshotChild = ToolId.ScreenshotPrintscreen;
        _toolSelectionState.SetActiveChild(ToolId.Screenshot, activeScreenshotChild);
        _toolSelectionState.SetActiveTool(ToolId.Screenshot);
        return ExecuteScreenshotAction(activeScreenshotChild, overlayHost);
    }

    private string ApplyTimerSelection(ToolId timerToolId)
    {
        // The tuple pairs each lifetime with its status text. Any unmapped ToolId disables the
        // timer.
        var selection = timerToolId switch
        {
            ToolId.TimerOneSecond => (DrawingLifetimeOption.OneSecond, "Timer 1 second"),
            ToolId.TimerTwoSeconds => (DrawingLifetimeOption.TwoSeconds, "Timer 2 seconds"),
            ToolId.TimerThreeSeconds => (DrawingLifetimeOption.ThreeSeconds, "Timer 3 seconds"),
            ToolId.TimerFourSeconds => (DrawingLifetimeOption.FourSeconds, "Timer 4 seconds"),
            ToolId.TimerFiveSeconds => (DrawingLifetimeOption.FiveSeconds, "Timer 5 seconds"),
            _ => (DrawingLifetimeOption.Disabled, "Timer disabled")
        };

        var lifetime = selection.Item1;
        var label = selection.Item2;

        // The lifetime is stored before the child is recorded, so both always describe the same
        // choice.
        _appModeStore.SetDrawingLifetime(lifetime);
        _toolSelectionState.SetActiveChild(ToolId.Timer, timerToolId);
        return label;
    }

    private string ApplySlotsSubSelection(RadialSubOption option, IOverlayHost overlayHost)
    {
        // Unknown slot ids fall back to slot 1.
        var toolId = option.Id switch
        {
            "slot_1" => ToolId.Slot1,
            "slot_2" => ToolId.Slot2,
            "slot_3" => ToolId.Slot3,
            "slot_4" => ToolId.Slot4,
            "slot_5" => ToolId.Slot5,
            "slot_6" => ToolId.Slot6,
            "slot_7" => ToolId.Slot7,
            "slot_8" => ToolId.Slot8,
            "slot_9" => ToolId.Slot9,
            _ => ToolId.Slot1
        };
        return ApplySlotSelection(toolId, overlayHost);
    }

    private string ApplySlotSelection(ToolId slotToolId, IOverlayHost overlayHost)
    {
        // Converting to an index and back normalizes the child. Any non-slot ToolId becomes index
        // 1 and is stored as Slot1. The child is recorded without activating the Slots tool, then
        // the main icons are refreshed.
        var slot = ResolveSlotIndex(slotToolId);
        _slotsService.SwitchSlot(overlayHost, slot);
        _toolSelectionState.SetActiveChildWithoutActivating(ToolId.Slots, ResolveSlotToolId(slot));
        ApplyMainIcons();
        return $"Slot {slot}";
    }

    /// <summary>
    /// Maps a slot ToolId to its index. Any other ToolId maps to 1.
    /// </summary>
    private static int ResolveSlotIndex(ToolId slotToolId) => slotToolId switch
    {
        ToolId.Slot1 => 1,
        ToolId.Slot2 => 2,
        ToolId.Slot3 => 3,
        ToolId.Slot4 => 4,
        ToolId.Slot5 => 5,
        ToolId.Slot6 => 6,
        ToolId.Slot7 => 7,
        ToolId.Slot8 => 8,
        ToolId.Slot9 => 9,
        _ => 1
    };

    /// <summary>
    /// The inverse of ResolveSlotIndex. Indexes outside 1 to 9, such as 0 or 10, map to Slot1.
    /// </summary>
    private static ToolId ResolveSlotToolId(int slot) => slot switch
    {
        1 => ToolId.Slot1,
        2 => ToolId.Slot2,
        3 => ToolId.Slot3,
        4 => ToolId.Slot4,
        5 => ToolId.Slot5,
        6 => ToolId.Slot6,
        7 => ToolId.Slot7,
        8 => ToolId.Slot8,
        9 => ToolId.Slot9,
        _ => ToolId.Slot1
    };

    /// <summary>
    /// The inverse of the ApplyTimerSelection table. Any lifetime not listed maps to TimerDisabled.
    /// </summary>
    private static ToolId ResolveTimerToolId(DrawingLifetimeOption lifetime) => lifetime switch
    {
        DrawingLifetimeOption.OneSecond => ToolId.TimerOneSecond,
        DrawingLifetimeOption.TwoSeconds => ToolId.TimerTwoSeconds,
        DrawingLifetimeOption.ThreeSeconds => ToolId.TimerThreeSeconds,
        DrawingLifetimeOption.FourSeconds => ToolId.TimerFourSeconds,
        DrawingLifetimeOption.FiveSeconds => ToolId.TimerFiveSeconds,
        _ => ToolId.TimerDisabled
    };

    private string ToggleScreenshotLockSelection()
    {
        // Any mode other than Locked switches to Locked.
        var nextMode = _appModeStore.State.ScreenFreezeMode == ScreenFreezeMode.Locked
            ? ScreenFreezeMode.Unlocked
            : ScreenFreezeMode.Locked;
        _appModeStore.SetScreenFreezeMode(nextMode);
        if (_overlayHost is not null)
        {
            // The host receives the effective lock from IsEffectiveScreenshotFreezeLocked, not
            // nextMode directly.
            _overlayHost.SetScreenshotFreezeLocked(IsEffectiveScreenshotFreezeLocked(_overlayHost));
        }
        // The radial UI is refreshed only while a radial session is visible.
        if (_overlayHost is not null && IsRadialSessionVisible())
        {
            RefreshRadialSelectionUi(_overlayHost);
        }
        return nextMode == ScreenFreezeMode.Locked ? "Lock Enabled" : "Lock Disabled";
    }

    private void ClearActiveScreenFreezeCapture()
    {
        if (_activeScreenFreezeCapture is null)
        {
            return;
        }

        // The capture is cleared before reapplying the freeze background. With no capture, this
        // method does nothing.
        _activeScreenFreezeCapture = null;
        ApplyScreenFreezeBackground();
    }
}
