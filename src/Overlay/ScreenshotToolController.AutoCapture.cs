/*
 * Lays out and fills the floating recording-controls panel beside the current selection, runs a
 * timed auto-capture loop for Printscreen mode, and handles start, pause and resume of recordings.
 * UpdateRecordingControls sets each control's text, visibility and enabled state from _mode,
 * _state, _recordingState and the auto-capture fields. It re-measures the panel only when a layout
 * signature string changes, then places the panel below or above the selection and away from the
 * size badge. StartAutoCapture sets a due time and starts _autoCaptureTimer; each tick re-checks
 * CanRunAutoCapture, a re-entry flag and the due time before raising CaptureConfirmed and
 * rescheduling. Start, stop, toggle and interval changes clear the cached panel size before the
 * next UpdateVisuals so the panel is re-measured.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinFormsScreen = System.Windows.Forms.Screen;
using QuickPen.App.Domain;
using QuickPen.App.Overlay.Recording;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MessageBox = System.Windows.MessageBox;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

namespace QuickPen.App.Overlay;

internal sealed partial class ScreenshotToolController
{
    /// <summary>
    /// Takes the selection in layer coordinates and picks one of two layouts: Printscreen
    /// confirmation or recording. It then positions the panel. When the panel is hidden, it resets
    /// the sub-rows, the collapse toggle and the horizontal pin, so the next time the panel shows
    /// it starts collapsed-free and anchored to the selection again.
    /// </summary>
    private void UpdateRecordingControls(Rect selectionLocal)
    {
        if (!IsRecordingControlsVisible())
        {
            _recordingControlsPanel.Visibility = Visibility.Collapsed;
            _recordingControlsContentHost.Visibility = Visibility.Visible;
            _recordingControlsCollapseToggleButton.Content = "<";
            _recordingAutoRow.Visibility = Visibility.Collapsed;
            _recordingZoomRow.Visibility = Visibility.Collapsed;
            _recordingSpeedButton.Visibility = Visibility.Collapsed;
            _recordingSpeedRow.Visibility = Visibility.Collapsed;
            _bookmarkEditorRow.Visibility = Visibility.Collapsed;
            _recordingModeLabel.Cursor = Cursors.Arrow;
            _recordingModeLabel.TextDecorations = null;
            _isRecordingControlsHorizontalAnchorPinned = false;
            _recordingControlsPinnedKind = null;
            return;
        }

        _recordingControlsPanel.Visibility = Visibility.Visible;
        RecordingControlsPanelKind panelKind = ResolveRecordingControlsPanelKind();
        bool panelCollapsed = IsPanelCollapsed(panelKind);
        ApplyRecordingControlsPanelCollapsedVisual(panelCollapsed);
        // A pinned horizontal position is kept per panel kind. When the panel kind changes, the
        // pin is dropped so the panel re-anchors to the selection's left edge instead of reusing a
        // position chosen for a different layout.
        if (_recordingControlsPinnedKind.HasValue &&
            _recordingControlsPinnedKind.Value != panelKind)
        {
            _isRecordingControlsHorizontalAnchorPinned = false;
            _recordingControlsPinnedKind = null;
        }

        // Any mode other than Video or Gif shows PNG.
        _recordingModeLabel.Text = _mode switch
        {
            ScreenshotMode.Video => "MP4",
            ScreenshotMode.Gif => "GIF",
            _ => "PNG"
        };
        // The underline and hand cursor mark the label as clickable only when cycling the capture
        // mode is allowed; otherwise it looks like plain text.
        bool canCycleMode = CanCycleCaptureModeFromLabel();
        _recordingModeLabel.Cursor = canCycleMode ? Cursors.Hand : Cursors.Arrow;
        _recordingModeLabel.TextDecorations = canCycleMode ? TextDecorations.Underline : null;

        bool printscreenConfirmationVisible = IsPrintscreenPendingConfirmationVisible();
        // The controls lock only while the confirmation layout is shown and an auto-capture run is
        // active and still runnable. This stops the user from changing the interval or firing
        // manual captures mid-run. The auto Stop button below is enabled from
        // _isAutoCaptureRunning alone, so it stays usable while locked.
        bool printscreenUiLocked = printscreenConfirmationVisible && IsAutoCaptureUiLocked();
        // In the Printscreen confirmation layout, the capture, multi-capture, auto and freeze
        // buttons replace the recording controls, and the timer, zoom and speed rows are hidden.
        if (printscreenConfirmationVisible)
        {
            _recordingStartButton.Content = "CAPTURE";
            _recordingMultiCaptureButton.Content = "CAPTURE MULTI";
            UpdateRecordingFreezeToggleButton();
            _recordingCancelButton.Content = "CANCEL";
            _recordingStartButton.Visibility = Visibility.Visible;
            _recordingMultiCaptureButton.Visibility = Visibility.Visible;
            _recordingAutoToggleButton.Visibility = Visibility.Visible;
            _recordingFreezeToggleButton.Visibility = Visibility.Visible;
            _recordingResumeButton.Visibility = Visibility.Collapsed;
            _recordingPauseButton.Visibility = Visibility.Collapsed;
            _recordingCaptureCursorButton.Visibility = Visibility.Collapsed;
            _recordingCaptureAudioButton.Visibility = Visibility.Collapsed;
            _recordingCaptureMicrophoneButton.Visibility = Visibility.Collapsed;
            _recordingVideoQualityButton.Visibility = Visibility.Collapsed;
            _recordingStopButton.Visibility = Visibility.Collapsed;
            _recordingCancelButton.Visibility = Visibility.Visible;
            _recordingStartButton.IsEnabled = !printscreenUiLocked;
            _recordingMultiCaptureButton.IsEnabled = !printscreenUiLocked;
            _recordingAutoToggleButton.IsEnabled = !printscreenUiLocked;
            _recordingFreezeToggleButton.IsEnabled = !printscreenUiLocked;
            _recordingCancelButton.IsEnabled = !printscreenUiLocked;
            if (_recordingTimerContainer is not null)
            {
                _recordingTimerContainer.Visibility = Visibility.Collapsed;
            }
            _recordingTimerText.Visibility = Visibility.Collapsed;
            _recordingTimerText.Text = string.Empty;
            _recordingZoomRow.Visibility = Visibility.Collapsed;
            _recordingSpeedButton.Visibility = Visibility.Collapsed;
            _recordingSpeedRow.Visibility = Visibility.Collapsed;

            _recordingAutoRow.Visibility = _isAutoCaptureUiExpanded ? Visibility.Visible : Visibility.Collapsed;
            // The text box is left alone while it has keyboard focus, so a redraw does not
            // overwrite what the user is typing. The typed value is applied later by
            // CommitAutoCaptureIntervalInput.
            if (!_recordingAutoIntervalTextBox.IsKeyboardFocusWithin)
            {
                _recordingAutoIntervalTextBox.Text = _autoCaptureIntervalValue.ToString();
            }

            // The step buttons are disabled at the bounds. For example, a value of 1 disables Down
            // in either unit because the minimum is 1, and reaching the unit's maximum disables
            // Up.
            _recordingAutoIntervalDownButton.IsEnabled = !printscreenUiLocked &&
                                                         _autoCaptureIntervalValue > ResolveAutoCaptureMinimumValue(_autoCaptureIntervalUnit);
            _recordingAutoIntervalUpButton.IsEnabled = !printscreenUiLocked &&
                                                       _autoCaptureIntervalValue < ResolveAutoCaptureMaximumValue(_autoCaptureIntervalUnit);
            _recordingAutoIntervalTextBox.IsEnabled = !printscreenUiLocked;
            _recordingAutoUnitButton.IsEnabled = !printscreenUiLocked;
            _recordingAutoUnitButton.Content = ResolveAutoCaptureUnitShortLabel(_autoCaptureIntervalUnit);
            ApplyRecordingZoomButtonStyle(
                _recordingAutoUnitButton,
                _autoCaptureIntervalUnit == AutoCaptureIntervalUnit.Minutes);

            // Start and Stop swap places depending on whether a run is active. Start also needs a
            // valid selection, matching the check in CanRunAutoCapture.
            _recordingAutoStartButton.Visibility = _isAutoCaptureRunning ? Visibility.Collapsed : Visibility.Visible;
            _recordingAutoStartButton.IsEnabled = !_isAutoCaptureRunning &&
                                                  ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal);
            _recordingAutoStopButton.Visibility = _isAutoCaptureRunning ? Visibility.Visible : Visibility.Collapsed;
            _recordingAutoStopButton.IsEnabled = _isAutoCaptureRunning;
            _recordingAutoStatusText.Visibility = _isAutoCaptureRunning ? Visibility.Visible : Visibility.Collapsed;
            _recordingAutoStatusText.Text = _isAutoCaptureRunning ? BuildAutoCaptureStatusText() : string.Empty;
            // The auto toggle shows as active while its row is expanded or while a run continues.
            ApplyRecordingZoomButtonStyle(_recordingAutoToggleButton, _isAutoCaptureUiExpanded || _isAutoCaptureRunning);
        }
        else
        {
            // In the recording layout, buttons follow the workflow state. START shows only in
            // ReadyToRecord, PAUSE only in Recording, RESUME only in Paused, and STOP in both
            // Recording and Paused.
            _recordingStartButton.Content = "START";
            _recordingMultiCaptureButton.Visibility = Visibility.Collapsed;
            _recordingAutoToggleButton.Visibility = Visibility.Collapsed;
            _recordingFreezeToggleButton.Visibility = Visibility.Collapsed;
            _recordingCancelButton.Content = "CANCEL";
            _recordingStartButton.Visibility = _recordingState == RecordingWorkflowState.ReadyToRecord
                ? Visibility.Visible
                : Visibility.Collapsed;
            _recordingResumeButton.Visibility = _recordingState == RecordingWorkflowState.Paused
                ? Visibility.Visible
                : Visibility.Collapsed;
            _recordingPauseButton.Visibility = _recordingState == RecordingWorkflowState.Recording
                ? Visibility.Visible
                : Visibility.Collapsed;
            _recordingStopButton.Visibility = _recordingState is RecordingWorkflowState.Recording or RecordingWorkflowState.Paused
                ? Visibility.Visible
                : Visibility.Collapsed;
            _recordingCaptureCursorButton.Visibility = Visibility.Visible;
            _recordingCaptureAudioButton.Visibility = _mode == ScreenshotMode.Video ? Visibility.Visible : Visibility.Collapsed;
            _recordingCaptureMicrophoneButton.Visibility = _mode == ScreenshotMode.Video ? Visibility.Visible : Visibility.Collapsed;
            _recordingVideoQualityButton.Visibility = _mode == ScreenshotMode.Video ? Visibility.Visible : Visibility.Collapsed;
            // Cursor, audio and microphone toggles stay changeable during a recording and while
            // paused. Audio and microphone apply only to Video. Video quality can be changed only
            // before recording starts, because it is passed once in the start request.
            bool captureOptionsEnabled = _recordingState is RecordingWorkflowState.ReadyToRecord or RecordingWorkflowState.Recording or RecordingWorkflowState.Paused;
            _recordingCaptureCursorButton.IsEnabled = captureOptionsEnabled;
            _recordingCaptureAudioButton.IsEnabled = captureOptionsEnabled && _mode == ScreenshotMode.Video;
            _recordingCaptureMicrophoneButton.IsEnabled = captureOptionsEnabled && _mode == ScreenshotMode.Video;
            _recordingVideoQualityButton.IsEnabled = _mode == ScreenshotMode.Video && _recordingState == RecordingWorkflowState.ReadyToRecord;
            _recordingVideoQualityButton.Content = ResolveVideoQualityLabel(_recordingVideoQuality);
            ApplyRecordingZoomButtonStyle(_recordingCaptureCursorButton, _isRecordingCursorCaptureEnabled);
            ApplyRecordingZoomButtonStyle(_recordingCaptureAudioButton, _isRecordingSystemAudioCaptureEnabled);
            ApplyRecordingZoomButtonStyle(_recordingCaptureMicrophoneButton, _isRecordingMicrophoneCaptureEnabled);
            _recordingCancelButton.Visibility = Visibility.Visible;
            if (_recordingTimerContainer is not null)
            {
                _recordingTimerContainer.Visibility = Visibility.Visible;
            }
            _recordingTimerText.Visibility = Visibility.Visible;
            _recordingTimerText.Text = RecordingOverlayController.FormatElapsed(_recordedDuration);

            // The zoom row appears only for Video while a recording is running or paused.
            bool showZoomRow = _mode == ScreenshotMode.Video &&
                               _recordingState is RecordingWorkflowState.Recording or RecordingWorkflowState.Paused;
            _recordingZoomRow.Visibility = showZoomRow ? Visibility.Visible : Visibility.Collapsed;

            _recordingAutoRow.Visibility = Visibility.Collapsed;
            UpdateRecordingZoomButtonStyles();
            bool recordingSpeedEditable = CanEditRecordingSpeed();
            _recordingSpeedButton.Visibility = IsRecordingMode(_mode) ? Visibility.Visible : Visibility.Collapsed;
            _recordingSpeedButton.IsEnabled = recordingSpeedEditable;
            _recordingSpeedButton.Content = RecordingSpeed.FormatLabel(_recordingSpeed);
            ApplyRecordingZoomButtonStyle(_recordingSpeedButton, _isRecordingSpeedRowExpanded);
            // When speed cannot be edited, the expanded flag is cleared, so the speed row does not
            // reopen by itself once editing becomes possible again.
            if (!recordingSpeedEditable)
            {
                _isRecordingSpeedRowExpanded = false;
            }

            _recordingSpeedRow.Visibility = recordingSpeedEditable && _isRecordingSpeedRowExpanded
                ? Visibility.Visible
                : Visibility.Collapsed;
            UpdateRecordingSpeedButtonStyles();
        }

        // The bookmark editor row is collapsed here on every pass that reaches this point.
        _bookmarkEditorRow.Visibility = Visibility.Collapsed;
        bool bookmarkSlotVisible = false;
        // The delete button for a saved selection needs an active slot in the range 1 to
        // SelectionWheelMaxSavedCount, a pending confirmation and a valid selection. In recording
        // modes it additionally requires that recording has not started.
        if (SupportsBookmarkSlots(_mode) &&
            _activeBookmarkSlot >= 1 &&
            _activeBookmarkSlot <= SelectionWheelMaxSavedCount &&
            _state == ScreenshotSessionState.PendingConfirmation &&
            ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal))
        {
            bookmarkSlotVisible = !IsRecordingMode(_mode) ||
                                  _recordingState == RecordingWorkflowState.ReadyToRecord;
        }

        _recordingSavedSelectionDeleteButton.Visibility = bookmarkSlotVisible
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The signature joins every value that can change the panel's desired size. Measuring at
        // infinite size, which returns the panel's natural size, happens only when the signature
        // differs from the cached one or the cache was invalidated.
        string layoutSignature = BuildRecordingControlsLayoutSignature();
        if (!_recordingControlsSizeValid ||
            !string.Equals(layoutSignature, _recordingControlsLayoutSignature, StringComparison.Ordinal))
        {
            _recordingControlsPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _recordingControlsCachedSize = _recordingControlsPanel.DesiredSize;
            _recordingControlsLayoutSignature = layoutSignature;
            _recordingControlsSizeValid = true;
        }

        Size panelSize = _recordingControlsCachedSize;
        // The panel sits 4 DIP below the selection. If that would cross the layer's bottom margin,
        // it moves above the selection with a 6 DIP gap, but never above 4. Example: layer height
        // 800, selection bottom 760, panel height 60 gives 764 + 60 = 824 > 796, so top becomes
        // max(4, selection top − 66).
        double top = selectionLocal.Bottom + 4;
        if (top + panelSize.Height > _layer.ActualHeight - 4)
        {
            top = Math.Max(4, selectionLocal.Top - panelSize.Height - 6);
        }

        // The horizontal start is the pinned left when a pin exists for this panel kind, otherwise
        // the selection's left. The value is clamped to [4, width − panel width − 4], and Math.Max
        // keeps the upper bound at least 4 when the panel is wider than the layer. Example: width
        // 1000, panel 300, left 900 gives 696.
        double left = _isRecordingControlsHorizontalAnchorPinned &&
                      _recordingControlsPinnedKind == panelKind
            ? _recordingControlsPinnedLeftDip
            : selectionLocal.Left;
        left = Math.Clamp(
            left,
            4,
            Math.Max(4, _layer.ActualWidth - panelSize.Width - 4));
        // Writing the clamped value back keeps the stored pin inside the layer, so it cannot drift
        // out of bounds after a layer resize.
        if (_isRecordingControlsHorizontalAnchorPinned && _recordingControlsPinnedKind == panelKind)
        {
            _recordingControlsPinnedLeftDip = left;
        }

        // If the panel would overlap the size badge, padded by 6 DIP on each side, the panel moves
        // to the badge's left edge and 7 DIP below the badge. Both coordinates are clamped to the
        // same layer margins as above.
        if (_selectionSizeBadge.TryGetCurrentBounds(out Rect sizeBadgeBounds))
        {
            Rect controlsBounds = new(left, top, panelSize.Width, panelSize.Height);
            Rect paddedSizeBadgeBounds = sizeBadgeBounds;
            paddedSizeBadgeBounds.Inflate(6, 6);
            if (paddedSizeBadgeBounds.IntersectsWith(controlsBounds))
            {
                left = Math.Clamp(
                    sizeBadgeBounds.Left,
                    4,
                    Math.Max(4, _layer.ActualWidth - panelSize.Width - 4));
                top = Math.Clamp(
                    sizeBadgeBounds.Bottom + 7,
                    4,
                    Math.Max(4, _layer.ActualHeight - panelSize.Height - 4));
            }
        }

        Canvas.SetLeft(_recordingControlsPanel, left);
        Canvas.SetTop(_recordingControlsPanel, top);
    }

    /// <summary>
    /// Any control state or flag that can change the panel's size must appear in this string. If
    /// one is missing, a change to it leaves the cached size stale and the panel is positioned with
    /// the wrong dimensions.
    /// </summary>
    private string BuildRecordingControlsLayoutSignature()
    {
        RecordingControlsPanelKind panelKind = ResolveRecordingControlsPanelKind();
        return $"{_mode}|{_recordingState}|{_recordingModeLabel.Text}|{_recordingStartButton.Visibility}|{_recordingMultiCaptureButton.Visibility}|{_recordingAutoToggleButton.Visibility}|{_recordingFreezeToggleButton.Visibility}|{_recordingResumeButton.Visibility}|{_recordingPauseButton.Visibility}|{_recordingCaptureCursorButton.Visibility}|{_recordingCaptureCursorButton.IsEnabled}|{_isRecordingCursorCaptureEnabled}|{_recordingCaptureAudioButton.Visibility}|{_recordingCaptureAudioButton.IsEnabled}|{_isRecordingSystemAudioCaptureEnabled}|{_recordingCaptureMicrophoneButton.Visibility}|{_recordingCaptureMicrophoneButton.IsEnabled}|{_isRecordingMicrophoneCaptureEnabled}|{_recordingVideoQualityButton.Visibility}|{_recordingVideoQualityButton.IsEnabled}|{_recordingVideoQualityButton.Content}|{_recordingVideoQuality}|{_recordingStopButton.Visibility}|{_recordingCancelButton.Visibility}|{_recordingSavedSelectionDeleteButton.Visibility}|{_recordingTimerText.Visibility}|{_recordingStartButton.Content}|{_recordingMultiCaptureButton.Content}|{_recordingFreezeToggleButton.Content}|{_recordingCancelButton.Content}|{_recordingAutoRow.Visibility}|{_isAutoCaptureUiExpanded}|{_isAutoCaptureRunning}|{_autoCaptureIntervalValue}|{_autoCaptureIntervalUnit}|{_autoCaptureCount}|{_recordingZoomRow.Visibility}|{_recordingZoomLevel}|{_bookmarkEditorRow.Visibility}|{_bookmarkDeleteButton.Visibility}|{_bookmarkSlotPrefixText.Text}|{panelKind}|{IsPanelCollapsed(panelKind)}|{_recordingControlsContentHost.Visibility}";
    }

    /// <summary>
    /// The false flag and the empty signature together force the next UpdateRecordingControls to
    /// re-measure the panel.
    /// </summary>
    private void InvalidateRecordingControlsLayoutCache()
    {
        _recordingControlsSizeValid = false;
        _recordingControlsCachedSize = Size.Empty;
        _recordingControlsLayoutSignature = string.Empty;
    }

    /// <summary>
    /// Hit-tests against the panel's rendered ActualWidth and ActualHeight at its position
    /// translated into _layer coordinates. The point is compared as given, so it must be in the
    /// same space as _layer. A hidden panel never matches.
    /// </summary>
    private bool IsRecordingControlsPoint(Point pointInWindowDip)
    {
        if (_recordingControlsPanel.Visibility != Visibility.Visible)
        {
            return false;
        }

        Point panelTopLeft = _recordingControlsPanel.TranslatePoint(new Point(0, 0), _layer);
        Rect panelBounds = new(
            panelTopLeft,
            new Size(_recordingControlsPanel.ActualWidth, _recordingControlsPanel.ActualHeight));
        return panelBounds.Contains(pointInWindowDip);
    }

    /// <summary>
    /// The toggle works only while the Printscreen confirmation is visible. Collapsing the row
    /// stops any running auto capture but keeps the capture count, so it can still be read when the
    /// row is reopened.
    /// </summary>
    private void OnAutoCaptureUiToggleRequested()
    {
        if (!IsPrintscreenPendingConfirmationVisible())
        {
            return;
        }

        _isAutoCaptureUiExpanded = !_isAutoCaptureUiExpanded;
        if (!_isAutoCaptureUiExpanded)
        {
            StopAutoCapture(collapseUi: false, resetCount: false);
        }

        InvalidateRecordingControlsLayoutCache();
        UpdateVisuals();
    }

    /// <summary>
    /// The stepped value is clamped to the unit's range. If clamping leaves it unchanged, for
    /// example pressing Up at the maximum, nothing is reapplied or redrawn.
    /// </summary>
    private void OnAutoCaptureIntervalStepRequested(int step)
    {
        if (step == 0)
        {
            return;
        }

        int normalizedValue = Math.Clamp(
            _autoCaptureIntervalValue + step,
            ResolveAutoCaptureMinimumValue(_autoCaptureIntervalUnit),
            ResolveAutoCaptureMaximumValue(_autoCaptureIntervalUnit));
        if (normalizedValue == _autoCaptureIntervalValue)
        {
            return;
        }

        _autoCaptureIntervalValue = normalizedValue;
        ApplyAutoCaptureIntervalChange();
    }

    /// <summary>
    /// The external gate is checked first and raises AutoCaptureBlocked when it refuses. The typed
    /// interval is then committed so the run uses it. The first capture fires one full interval
    /// after start, not immediately, and the count restarts at 0.
    /// </summary>
    private void StartAutoCapture()
    {
        Func<bool>? allowed = AutoCaptureAllowedProvider;
        if (allowed is not null && !allowed())
        {
            AutoCaptureBlocked?.Invoke();
            return;
        }

        CommitAutoCaptureIntervalInput();
        if (!CanRunAutoCapture())
        {
            return;
        }

        _isAutoCaptureUiExpanded = true;
        _isAutoCaptureRunning = true;
        // Clearing the in-progress flag ensures that a value left over from an earlier run cannot
        // block the first tick.
        _isAutoCaptureTickInProgress = false;
        _autoCaptureCount = 0;
        _autoCaptureNextDueAtUtc = DateTime.UtcNow.AddSeconds(GetEffectiveAutoCaptureIntervalSeconds());
        _autoCaptureTimer.Start();
        AutoCaptureRunningChanged?.Invoke(true);
        InvalidateRecordingControlsLayoutCache();
        UpdateVisuals();
    }

    /// <summary>
    /// The collapseUi and resetCount parameters let callers keep the row open and the count visible
    /// after stopping. AutoCaptureRunningChanged(false) is raised only if a run was active, so
    /// repeated stops do not signal. This method invalidates the layout cache but does not redraw;
    /// callers call UpdateVisuals themselves.
    /// </summary>
    private void StopAutoCapture(bool collapseUi, bool resetCount)
    {
        bool wasRunning = _isAutoCaptureRunning;
        _autoCaptureTimer.Stop();
        _isAutoCaptureRunning = false;
        _isAutoCaptureTickInProgress = false;
        _autoCaptureNextDueAtUtc = DateTime.MinValue;
        if (resetCount)
        {
            _autoCaptureCount = 0;
        }

        if (collapseUi)
        {
            _isAutoCaptureUiExpanded = false;
        }

        if (wasRunning)
        {
            AutoCaptureRunningChanged?.Invoke(false);
        }

        InvalidateRecordingControlsLayoutCache();
    }

    /// <summary>
    /// A tick may arrive before the due time; in that case it only redraws, which refreshes the
    /// countdown in the status text. The checks run in order: if not running, the timer stops; if
    /// the state no longer allows auto capture, the run ends; if a previous capture is still being
    /// handled, the tick is skipped; otherwise it captures when due.
    /// </summary>
    private void OnAutoCaptureTimerTick()
    {
        if (!_isAutoCaptureRunning)
        {
            _autoCaptureTimer.Stop();
            return;
        }

        if (!CanRunAutoCapture())
        {
            StopAutoCapture(collapseUi: false, resetCount: false);
            UpdateVisuals();
            return;
        }

        if (_isAutoCaptureTickInProgress)
        {
            UpdateVisuals();
            return;
        }

        if (DateTime.UtcNow < _autoCaptureNextDueAtUtc)
        {
            UpdateVisuals();
            return;
        }

        // The finally block clears the flag and schedules the next due time from now, whether the
        // request succeeded, returned false or threw, so one failed capture does not stall the
        // loop. The count rises only when a request was actually raised.
        _isAutoCaptureTickInProgress = true;
        try
        {
            if (TryRequestAutoCapture())
            {
                _autoCaptureCount++;
            }
        }
        finally
        {
            _isAutoCaptureTickInProgress = false;
            _autoCaptureNextDueAtUtc = DateTime.UtcNow.AddSeconds(GetEffectiveAutoCaptureIntervalSeconds());
            UpdateVisuals();
        }
    }

    /// <summary>
    /// Clamps the selection to the virtual desktop before building the region. If nothing valid
    /// remains after clamping, no capture is requested and the tick does not count.
    /// </summary>
    private bool TryRequestAutoCapture()
    {
        if (!CanRunAutoCapture())
        {
            return false;
        }

        Rect clampedSelection = ScreenshotSelectionMath.ClampToVirtualDesktop(_selectionGlobal);
        if (!ScreenshotSelectionMath.IsSelectionValid(clampedSelection))
        {
            return false;
        }

        ScreenshotRegion region = ScreenshotSelectionMath.CreateRegionFromGlobalRect(clampedSelection);
        TrackPendingBookmarkCommit(region);
        // Auto captures always use fixed options: cursor included, no audio, high quality and
        // normal speed; the selection stays for the next capture.
        CaptureConfirmed?.Invoke(new ScreenshotCaptureRequest(
            _mode,
            region,
            true,
            true,
            true,
            false,
            false,
            VideoRecordingQuality.High,
            1f,
            _confirmedSelectionProcessName));
        return true;
    }

    /// <summary>
    /// Start, every tick and every request check this. Leaving Printscreen mode, leaving pending
    /// confirmation or invalidating the selection ends a run at the next tick.
    /// </summary>
    private bool CanRunAutoCapture()
    {
        return _mode == ScreenshotMode.Printscreen &&
               _state == ScreenshotSessionState.PendingConfirmation &&
               ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal);
    }

    private bool IsAutoCaptureUiLocked()
    {
        return _isAutoCaptureRunning && CanRunAutoCapture();
    }

    /// <summary>
    /// Example: interval 5 in seconds, 3 captures, due in 2.34 s gives "Auto 5 sec | 3 captures |
    /// next 2.3s". A due time already passed shows 0.0 instead of a negative value.
    /// </summary>
    private string BuildAutoCaptureStatusText()
    {
        if (!_isAutoCaptureRunning)
        {
            return string.Empty;
        }

        double remainingSeconds = Math.Max(0, (_autoCaptureNextDueAtUtc - DateTime.UtcNow).TotalSeconds);
        return $"Auto {_autoCaptureIntervalValue} {ResolveAutoCaptureUnitShortLabel(_autoCaptureIntervalUnit)} | {_autoCaptureCount} captures | next {remainingSeconds:0.0}s";
    }

    private void OnAutoCaptureIntervalEditStarted()
    {
        _recordingAutoIntervalTextBox.SelectAll();
    }

    /// <summary>
    /// Empty or non-numeric text falls back to the current value, and the result is clamped to the
    /// unit's range. Example: "0" becomes 1. When the value is unchanged, the box is rewritten in
    /// canonical form; for example, " 007 " parses to 7 and shows "7".
    /// </summary>
    private void CommitAutoCaptureIntervalInput()
    {
        if (!int.TryParse(_recordingAutoIntervalTextBox.Text?.Trim(), out int parsedValue))
        {
            parsedValue = _autoCaptureIntervalValue;
        }

        int normalizedValue = NormalizeAutoCaptureIntervalValue(parsedValue, _autoCaptureIntervalUnit);
        if (normalizedValue != _autoCaptureIntervalValue)
        {
            _autoCaptureIntervalValue = normalizedValue;
            ApplyAutoCaptureIntervalChange();
            return;
        }

        _recordingAutoIntervalTextBox.Text = _autoCaptureIntervalValue.ToString();
    }

    /// <summary>
    /// Switching units keeps the number, not the duration, so 5 sec becomes 5 min. A value above
    /// the new unit's maximum is clamped down.
    /// </summary>
    private void ToggleAutoCaptureIntervalUnit()
    {
        _autoCaptureIntervalUnit = _autoCaptureIntervalUnit == AutoCaptureIntervalUnit.Seconds
            ? AutoCaptureIntervalUnit.Minutes
            : AutoCaptureIntervalUnit.Seconds;
        _autoCaptureIntervalValue = NormalizeAutoCaptureIntervalValue(_autoCaptureIntervalValue, _autoCaptureIntervalUnit);
        ApplyAutoCaptureIntervalChange();
    }

    /// <summary>
    /// While a run is active, the next due time is rescheduled from now, so the new interval takes
    /// effect at once instead of after the old deadline.
    /// </summary>
    private void ApplyAutoCaptureIntervalChange()
    {
        _recordingAutoIntervalTextBox.Text = _autoCaptureIntervalValue.ToString();
        if (_isAutoCaptureRunning)
        {
            _autoCaptureNextDueAtUtc = DateTime.UtcNow.AddSeconds(GetEffectiveAutoCaptureIntervalSeconds());
        }

        InvalidateRecordingControlsLayoutCache();
        UpdateVisuals();
    }

    /// <summary>
    /// Normalizes the value again so an out-of-range field still yields a usable delay. Minutes
    /// convert to seconds, for example 2 min gives 120.
    /// </summary>
    private int GetEffectiveAutoCaptureIntervalSeconds()
    {
        int normalizedInterval = NormalizeAutoCaptureIntervalValue(_autoCaptureIntervalValue, _autoCaptureIntervalUnit);
        return _autoCaptureIntervalUnit == AutoCaptureIntervalUnit.Minutes
            ? normalizedInterval * 60
            : normalizedInterval;
    }

    private static string ResolveAutoCaptureUnitShortLabel(AutoCaptureIntervalUnit unit)
    {
        return unit == AutoCaptureIntervalUnit.Minutes ? "min" : "sec";
    }

    private static int NormalizeAutoCaptureIntervalValue(int value, AutoCaptureIntervalUnit unit)
    {
        int minimum = ResolveAutoCaptureMinimumValue(unit);
        int maximum = ResolveAutoCaptureMaximumValue(unit);
        return Math.Clamp(value, minimum, maximum);
    }

    /// <summary>
    /// The minimum is 1 in both units.
    /// </summary>
    private static int ResolveAutoCaptureMinimumValue(AutoCaptureIntervalUnit unit)
    {
        return 1;
    }

    private static int ResolveAutoCaptureMaximumValue(AutoCaptureIntervalUnit unit)
    {
        return unit == AutoCaptureIntervalUnit.Minutes ? AutoCaptureMaxIntervalMinutes : AutoCaptureMaxIntervalSeconds;
    }

    /// <summary>
    /// Validates the mode and the selection, both before and after clamping to the virtual desktop.
    /// The state is set to Recording and the controls are redrawn before RecordingStartRequested is
    /// raised, so PAUSE and STOP appear at once. Audio and microphone flags are sent only in Video
    /// mode.
    /// </summary>
    private void OnRecordingStartRequested()
    {
        if (!IsRecordingMode(_mode) || !ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal))
        {
            return;
        }

        Rect clampedSelection = ScreenshotSelectionMath.ClampToVirtualDesktop(_selectionGlobal);
        if (!ScreenshotSelectionMath.IsSelectionValid(clampedSelection))
        {
            return;
        }

        ScreenshotRegion region = ScreenshotSelectionMath.CreateRegionFromGlobalRect(clampedSelection);
        LogRegionCommit("RecordingStart", clampedSelection, region);
        TrackPendingBookmarkCommit(region);
        _recordingState = RecordingWorkflowState.Recording;
        UpdateVisuals();
        RecordingStartRequested?.Invoke(new ScreenshotCaptureRequest(
            _mode,
            region,
            false,
            false,
            _isRecordingCursorCaptureEnabled,
            _mode == ScreenshotMode.Video && _isRecordingSystemAudioCaptureEnabled,
            _mode == ScreenshotMode.Video && _isRecordingMicrophoneCaptureEnabled,
            _recordingVideoQuality,
            _recordingSpeed,
            _confirmedSelectionProcessName));
    }

    /// <summary>
    /// Accepts both Recording and Paused, so a repeated pause request raises
    /// RecordingPauseRequested again rather than being ignored.
    /// </summary>
    private void OnRecordingPauseRequested()
    {
        if (_recordingState is not (RecordingWorkflowState.Recording or RecordingWorkflowState.Paused))
        {
            return;
        }

        _recordingState = RecordingWorkflowState.Paused;
        UpdateVisuals();
        RecordingPauseRequested?.Invoke();
    }

    /// <summary>
    /// Resume is accepted only from Paused. The state changes and the controls are redrawn before
    /// the event is raised.
    /// </summary>
    private void OnRecordingResumeRequested()
    {
        if (_recordingState != RecordingWorkflowState.Paused)
        {
            return;
        }

        _recordingState = RecordingWorkflowState.Recording;
        UpdateVisuals();
        RecordingResumeRequested?.Invoke();
    }
}
