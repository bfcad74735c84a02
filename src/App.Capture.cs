/*
 * Drives still screenshots, OCR selection and region video or GIF recording.
 * ExecuteScreenshotAction checks the licensing gate and dispatches to StartScreenshotInteractive.
 * That method either reuses a pending selection or opens a new annotation session; for Printscreen
 * and OCR it also freezes the monitor under the cursor through TryCaptureCleanScreenBackground.
 * Overlay events then reach the OnRecording handlers, which build a session through
 * TryCreateRecordingSession, start the optional system and microphone recorders, and route pause,
 * resume, zoom, speed, stop and cancel to the shared _activeRecordingSession. All handlers share
 * mutable fields such as _isScreenshotModeActive, the active freeze capture and the audio temp
 * paths, so each reset path clears them as a group.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using QuickPen.App.Abstractions;
using QuickPen.App.Application.Licensing;
using QuickPen.App.Domain;
using QuickPen.App.Domain.Licensing;
using QuickPen.App.Infrastructure;
using QuickPen.App.Infrastructure.Recording;
using QuickPen.App.Overlay;

namespace QuickPen.App;

public partial class App
{
    /// <summary>
    /// Captures the monitor under the cursor without the app's own windows in the image. The
    /// overlay is suppressed and a visible main window is made transparent and click-through. The
    /// dispatcher is pumped so these changes render, and then the pixels are read. The finally
    /// block undoes both changes whether the capture succeeds, fails or throws.
    /// </summary>
    private bool TryCaptureCleanScreenBackground(out ScreenFreezeCapture capture)
    {
        long captureStartTimestamp = Stopwatch.GetTimestamp();
        capture = null!;
        OverlayWindowHost? overlayHost = _overlayHost;
        Window? mainWindow = Current.MainWindow;
        // Visibility, opacity and hit-test state are saved before anything changes, so the finally
        // block can restore exactly what was there. A main window that is missing or not visible
        // is never touched.
        bool mainWasVisible = mainWindow?.IsVisible == true;
        double mainOriginalOpacity = mainWindow?.Opacity ?? 1;
        bool mainHitTestVisible = mainWindow?.IsHitTestVisible ?? true;
        try
        {
            overlayHost?.SetCaptureSuppressed(true);

            if (mainWasVisible && mainWindow is not null)
            {
                // Opacity 0 removes the window from the captured pixels while it stays shown.
                // Turning off hit testing stops it from taking input during the capture.
                mainWindow.Opacity = 0;
                mainWindow.IsHitTestVisible = false;
            }

            // Let the layered surfaces detach from the desktop composition before reading pixels.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            // The 40 ms sleep blocks the UI thread between a Render-priority flush and a
            // Background-priority flush. The second Invoke returns only after queued work of
            // higher priority has run.
            Thread.Sleep(40);
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);

            bool result = _screenCaptureService.TryCaptureMonitorUnderCursor(out capture);
            // The elapsed time is measured from the first timestamp, so the logged figure includes
            // the 40 ms wait and both dispatcher flushes.
            AppLogger.Info($"UiWork capture-clean-screen durationMs={Stopwatch.GetElapsedTime(captureStartTimestamp).TotalMilliseconds:F0} result={result}");
            return result;
        }
        finally
        {
            overlayHost?.SetCaptureSuppressed(false);

            if (mainWasVisible && mainWindow is not null)
            {
                mainWindow.Opacity = mainOriginalOpacity;
                mainWindow.IsHitTestVisible = mainHitTestVisible;
            }

            // This render flush lets the restored overlay and window reappear before control
            // returns to the caller.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// A tool the policy does not allow shows an upgrade prompt for the feature the policy maps it
    /// to, or no prompt if it maps to none. It then returns a label without starting anything. An
    /// allowed tool is dispatched by id, and any id not listed, including the plain screenshot
    /// tool, falls through to a Printscreen session.
    /// </summary>
    private string ExecuteScreenshotAction(ToolId screenshotToolId, IOverlayHost overlayHost)
    {
        if (!_toolGatePolicy.IsAllowed(screenshotToolId))
        {
            Feature? requiredFeature = ToolGatePolicy.GetRequiredFeature(screenshotToolId);
            if (requiredFeature is not null)
            {
                _upgradePromptService.Show(requiredFeature.Value);
            }

            return "QuickPen Pro";
        }

        return screenshotToolId switch
        {
            ToolId.ScreenshotLock => ToggleScreenshotLockSelection(),
            ToolId.ScreenshotVideo => StartScreenshotInteractive(ScreenshotMode.Video, overlayHost),
            ToolId.ScreenshotGif => StartScreenshotInteractive(ScreenshotMode.Gif, overlayHost),
            ToolId.ScreenshotCopyToClipboard => CopyLastScreenshotToClipboard(),
            ToolId.ScreenshotOpenFolder => OpenScreenshotFolder(),
            ToolId.ScreenshotOcr => StartScreenshotInteractive(ScreenshotMode.Ocr, overlayHost),
            ToolId.ScreenshotInputLabel => ApplyToolFromChildSelection(ToolId.Screenshot, ToolId.ScreenshotInputLabel, "Input Label"),
            _ => StartScreenshotInteractive(ScreenshotMode.Printscreen, overlayHost)
        };
    }

    /// <summary>
    /// Enters a capture mode and returns a status label. If screenshot mode is active with a
    /// pending selection, that selection is kept and only its freeze lock and input are adjusted.
    /// Otherwise any running session is torn down, a new annotation session starts, and Printscreen
    /// or OCR freezes the screen. A failed freeze rolls everything back and returns a failure
    /// label.
    /// </summary>
    private string StartScreenshotInteractive(ScreenshotMode mode, IOverlayHost overlayHost)
    {
        // Only Printscreen and OCR request the locked, frozen background; Video and GIF never set
        // the lock here.
        bool lockSelectionRequested = mode is ScreenshotMode.Printscreen or ScreenshotMode.Ocr;
        // The stored freeze mode is forced to Locked, so the IsEffectiveScreenshotFreezeLocked
        // checks below see it.
        if (lockSelectionRequested && _appModeStore.State.ScreenFreezeMode != ScreenFreezeMode.Locked)
        {
            _appModeStore.SetScreenFreezeMode(ScreenFreezeMode.Locked);
        }

        // A pending selection counts only while screenshot mode is active, so overlay state left
        // over from an ended session is ignored.
        bool hasPendingSelection = _isScreenshotModeActive && overlayHost.HasPendingScreenshotSelection();

        if (hasPendingSelection)
        {
            _isMultiCapturePassiveSelectionActive = false;
            SetPendingScreenshotSelectionInteractionEnabled(true);
            if (lockSelectionRequested)
            {
                overlayHost.SetScreenshotFreezeLocked(true);
            }
            else
            {
                // Moving a pending selection to Video or GIF unlocks the freeze and drops the
                // frozen image, so the live screen shows under the selection.
                overlayHost.SetScreenshotFreezeLocked(false);
                ClearActiveScreenFreezeCapture();
            }

            if (mode == ScreenshotMode.Printscreen && _appModeStore.State.CurrentTool == DrawingTool.Pointer)
            {
                // Preserve the frozen selection, but restore draw-capable overlay input after the capture tool click.
                EnterIdle("PrintscreenSelectionPreserved");
            }

            ApplyPointerMode();

            return mode switch
            {
                ScreenshotMode.Ocr => "OCR selection preserved",
                ScreenshotMode.Video => "Video selection preserved",
                ScreenshotMode.Gif => "GIF selection preserved",
                _ => "Printscreen selection preserved"
            };
        }

        // The hover timer is stopped here and started again below, once the new session fields are
        // set.
        if (_recordingControlsHoverTimer.IsEnabled)
        {
            _recordingControlsHoverTimer.Stop();
        }

        // An active session without a pending selection is cancelled, and its annotations
        // restored, before the new session opens.
        if (_isScreenshotModeActive)
        {
            overlayHost.CancelScreenshotMode();
            RestoreScreenshotAnnotationSession(overlayHost, true);
            ClearActiveScreenFreezeCapture();
        }

        // This name is stored for TryCreateRecordingSession, which uses it as a fallback process
        // name for the output file path when the request carries none.
        _activeCaptureProcessName = ResolveCaptureProcessName();
        _activeScreenshotSessionToken = overlayHost.BeginScreenshotAnnotationSession();

        _isScreenshotModeActive = true;
        _isMultiCapturePassiveSelectionActive = false;
        _isPendingScreenshotSelectionInteractionEnabled = true;
        overlayHost.SetTimedExpirationSuppressed(false);
        _recordingControlsHoverTimer.Start();
        // Click-through is turned off so the overlay receives the selection input.
        SetOverlayClickThrough(false, "ScreenshotModeStart");
        overlayHost.SetScreenshotFreezeLocked(IsEffectiveScreenshotFreezeLocked(overlayHost));
        // Before a locked capture, a visible radial menu is unpinned and its UI state reset.
        if (lockSelectionRequested && IsRadialSessionVisible())
        {
            _isPinnedRadialVisible = false;
            overlayHost.SetRadialPinned(false);
            ResetRadialUiState(overlayHost);
        }
        // Screenshot mode starts before the freeze. The freeze capture hides the overlay on its
        // own while it reads pixels.
        overlayHost.StartScreenshotMode(mode);
        if (lockSelectionRequested && IsEffectiveScreenshotFreezeLocked(overlayHost))
        {
            // The null check also covers the null! value the out parameter is given on entry.
            if (!TryCaptureCleanScreenBackground(out ScreenFreezeCapture capture) || capture is null)
            {
                // On failure the start is undone in the same order a cancel uses: flags are
                // cleared, the mode is cancelled, annotations are restored and the freeze is
                // dropped.
                _isScreenshotModeActive = false;
                _isMultiCapturePassiveSelectionActive = false;
                overlayHost.SetTimedExpirationSuppressed(false);
                overlayHost.CancelScreenshotMode();
                RestoreScreenshotAnnotationSession(overlayHost, true);
                ClearActiveScreenFreezeCapture();
                return mode == ScreenshotMode.Ocr ? "OCR freeze failed" : "Printscreen freeze failed";
            }

            // The capture is kept in a field so that ApplyScreenFreezeBackground and the later
            // ClearActiveScreenFreezeCapture both act on it.
            _activeScreenFreezeCapture = capture;
            ApplyScreenFreezeBackground();
        }
        else
        {
            // Video, GIF and an unlocked freeze mode get no frozen background, and any earlier
            // background is cleared.
            ClearActiveScreenFreezeCapture();
        }

        return mode switch
        {
            ScreenshotMode.Ocr => "OCR selection",
            ScreenshotMode.Video => "Video selection",
            ScreenshotMode.Gif => "GIF selection",
            _ => "Printscreen selection"
        };
    }

    /// <summary>
    /// Copies the most recent saved capture. PNG files go to the clipboard as image bytes. Any
    /// other extension, such as a .mp4 or .gif recording, is copied as a file reference. If no path
    /// is recorded, or the file has been deleted, the user is told nothing is available.
    /// </summary>
    private string CopyLastScreenshotToClipboard()
    {
        if (!_screenshotStorageService.TryGetLastScreenshotPath(out string filePath) || !File.Exists(filePath))
        {
            _screenshotNotificationService?.ShowInfo("Capture", "No capture available to copy.");
            return "No capture available";
        }

        // The extension check ignores case, so both .PNG and .png take the image path.
        if (string.Equals(Path.GetExtension(filePath), ".png", StringComparison.OrdinalIgnoreCase))
        {
            byte[] bytes = File.ReadAllBytes(filePath);
            if (!_screenshotClipboardService.TryCopyImageBytes(bytes, filePath))
            {
                _screenshotNotificationService?.ShowInfo("Capture", "Failed to copy image to clipboard.");
                return "Copy failed";
            }

            _screenshotNotificationService?.ShowInfo("Capture", "Image copied to clipboard.");
            return "Copied image to Clipboard";
        }

        if (!_screenshotClipboardService.TryCopyFileReference(filePath))
        {
            _screenshotNotificationService?.ShowInfo("Capture", "Failed to copy file reference to clipboard.");
            return "Copy failed";
        }

        // Only the file-reference path also shows an overlay status message with the full path,
        // for three seconds.
        _overlayHost?.ShowStatusMessage($"File copied to clipboard: {filePath}", TimeSpan.FromSeconds(3));
        _screenshotNotificationService?.ShowInfo("Capture", "File reference copied to clipboard.");
        return "Copied file to Clipboard";
    }

    /// <summary>
    /// Opens the current month's capture folder, or the root folder when this month's folder does
    /// not exist yet. CreateDirectory does nothing on a folder that already exists; otherwise it
    /// creates the chosen target, so the shell always has a real folder to open.
    /// </summary>
    private string OpenScreenshotFolder()
    {
        DateTime now = DateTime.Now;
        string monthFolder = _screenshotStorageService.GetMonthFolderPath(now);
        string rootFolder = _screenshotStorageService.GetRootFolderPath();

        string target = Directory.Exists(monthFolder) ? monthFolder : rootFolder;
        Directory.CreateDirectory(target);

        ProcessStartInfo startInfo = new()
        {
            FileName = target,
            UseShellExecute = true
        };
        // With UseShellExecute set to true, the folder path is opened by the shell instead of
        // being run as a program.
        Process.Start(startInfo);

        return "Screenshot Folder Opened";
    }

    /// <summary>
    /// Handles a cancel from the overlay. It ends the selection workflow as not completed and
    /// starts cancelling any recording without awaiting it. It then resets every capture flag, the
    /// zoom state and the freeze image, restores annotations and returns to idle.
    /// </summary>
    private void OnScreenshotCaptureCancelled(IOverlayHost overlayHost)
    {
        overlayHost.CompleteCaptureSelectionWorkflow(false, true);

        if (_activeRecordingSession is not null)
        {
            // The task is discarded, so the UI reset below runs at once while the recording
            // cancels in the background.
            _ = CancelActiveRecordingAsync();
        }

        _recordingControlsHoverTimer.Stop();
        _isScreenshotModeActive = false;
        _isMultiCapturePassiveSelectionActive = false;
        _isPendingScreenshotSelectionInteractionEnabled = true;
        _activeCaptureProcessName = null;
        // Clearing the pending zoom state and the scheduled flag lets a later
        // OnRecordingZoomFrameStateChanged queue a fresh UI update.
        _latestRecordingZoomFrameState = null;
        _recordingZoomUiUpdateScheduled = false;
        overlayHost.SetTimedExpirationSuppressed(false);
        overlayHost.SetRecordingZoomFrameState(null);
        overlayHost.SetRecordingZoomLevel(VideoRecordingZoomLevel.Zoom1x);
        RestoreScreenshotAnnotationSession(overlayHost, true);
        ClearActiveScreenFreezeCapture();
        overlayHost.ShowActionFeedbackNearCursor("Screenshot cancelled", _lastCursorPoint);
        EnterIdle("CaptureCancelled");
        RefreshRecordingControlsRadialUi();
    }

    /// <summary>
    /// Starts a Video or GIF recording from the overlay's selection. A wrong mode, an invalid
    /// region, a session already running or a failed session creation each end the selection
    /// workflow without recording. On success it connects elapsed-time and zoom updates to the
    /// overlay, starts the session and then the audio recorders, and puts the overlay into
    /// recording state.
    /// </summary>
    private void OnRecordingStartRequested(ScreenshotCaptureRequest request, IOverlayHost overlayHost)
    {
        // Modes other than Video and GIF only clear audio state and close the workflow.
        if (request.Mode is not (ScreenshotMode.Video or ScreenshotMode.Gif))
        {
            ClearActiveRecordingAudioState(true);
            overlayHost.CompleteCaptureSelectionWorkflow(false);
            return;
        }

        ScreenshotRegion region = request.Region;
        if (!region.IsValid)
        {
            overlayHost.ShowActionFeedbackNearCursor("Invalid selection", _lastCursorPoint);
            overlayHost.CompleteCaptureSelectionWorkflow(false);
            return;
        }

        if (_activeRecordingSession is not null)
        {
            overlayHost.ShowActionFeedbackNearCursor("Recording already active", _lastCursorPoint);
            overlayHost.CompleteCaptureSelectionWorkflow(false);
            return;
        }

        if (!TryCreateRecordingSession(request, out RecordingSessionBase? session, out string modeLabel, out string failureReason))
        {
            ClearActiveRecordingAudioState(true);
            // For example, a failureReason of "Access denied" gives "Failed to initialize
            // recording. Access denied". An empty reason, as after a failed path creation, gives
            // the first sentence alone.
            string message = string.IsNullOrWhiteSpace(failureReason)
                ? "Failed to initialize recording."
                : $"Failed to initialize recording. {failureReason}";
            _screenshotNotificationService?.ShowInfo(modeLabel, message);
            // The overlay is set back to ReadyToRecord with zero elapsed time, so its controls do
            // not show the failed start as running.
            overlayHost.SetRecordingState(RecordingWorkflowState.ReadyToRecord, TimeSpan.Zero);
            overlayHost.CompleteCaptureSelectionWorkflow(false);
            return;
        }

        _activeRecordingSession = session!;
        // Elapsed updates are posted through the dispatcher. The session state is read when the
        // callback runs, and a session that has been cleared by then is shown as Cancelled.
        _activeRecordingSession.ElapsedChanged += elapsed =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                overlayHost.SetRecordingState(_activeRecordingSession?.State ?? RecordingWorkflowState.Cancelled, elapsed);
            });
        };

        // Only sessions that implement the zoom interface get frame-state events. The overlay
        // starts at the session's current zoom level with no frame state yet; other sessions show
        // 1x.
        if (_activeRecordingSession is IVideoRecordingZoomSession zoomSession)
        {
            zoomSession.ZoomFrameStateChanged += OnRecordingZoomFrameStateChanged;
            overlayHost.SetRecordingZoomLevel(zoomSession.CurrentZoomLevel);
            overlayHost.SetRecordingZoomFrameState(null);
        }
        else
        {
            overlayHost.SetRecordingZoomLevel(VideoRecordingZoomLevel.Zoom1x);
            overlayHost.SetRecordingZoomFrameState(null);
        }

        // The session starts before the audio recorders. A recorder that fails to start is
        // reported, but the video keeps recording.
        _activeRecordingSession.Start();
        StartSystemAudioCaptureIfEnabled(request, modeLabel);
        StartMicrophoneAudioCaptureIfEnabled(request, modeLabel);
        OnPendingScreenshotBackgroundClickRequested(overlayHost);
        // The timer may already be running from StartScreenshotInteractive, so Start is called
        // only when it is stopped.
        if (!_recordingControlsHoverTimer.IsEnabled)
        {
            _recordingControlsHoverTimer.Start();
        }
        overlayHost.SetRecordingState(RecordingWorkflowState.Recording, TimeSpan.Zero);
        RefreshRecordingControlsRadialUi();

        AppLogger.Info($"Recording started mode={request.Mode} region={region.X},{region.Y},{region.Width}x{region.Height}");
    }

    /// <summary>
    /// Acts only on a session in Recording state. Both audio recorders pause along with the video,
    /// and the overlay shows the session's recorded duration so far.
    /// </summary>
    private void OnRecordingPauseRequested(IOverlayHost overlayHost)
    {
        if (_activeRecordingSession is null)
        {
            return;
        }

        if (_activeRecordingSession.State != RecordingWorkflowState.Recording)
        {
            return;
        }

        _activeRecordingSession.Pause();
        _activeSystemAudioRecorder?.SetPaused(true);
        _activeMicrophoneAudioRecorder?.SetPaused(true);
        _toolSelectionState.SetActiveChild(ToolId.RecordingControls, ToolId.RecordingPause);
        overlayHost.SetRecordingState(RecordingWorkflowState.Paused, _activeRecordingSession.RecordedDuration);
        RefreshRecordingControlsRadialUi();
        ApplyPointerMode();
        AppLogger.Info("Recording paused.");
    }

    /// <summary>
    /// Mirrors pause and acts only on a Paused session. SetActiveChild selects RecordingPause here
    /// as well, so the pause control stays the selected child while toggling.
    /// </summary>
    private void OnRecordingResumeRequested(IOverlayHost overlayHost)
    {
        if (_activeRecordingSession is null)
        {
            return;
        }

        if (_activeRecordingSession.State != RecordingWorkflowState.Paused)
        {
            return;
        }

        _activeRecordingSession.Resume();
        _activeSystemAudioRecorder?.SetPaused(false);
        _activeMicrophoneAudioRecorder?.SetPaused(false);
        _toolSelectionState.SetActiveChild(ToolId.RecordingControls, ToolId.RecordingPause);
        overlayHost.SetRecordingState(RecordingWorkflowState.Recording, _activeRecordingSession.RecordedDuration);
        RefreshRecordingControlsRadialUi();
        ApplyPointerMode();
        AppLogger.Info("Recording resumed.");
    }

    private void OnRecordingCursorCaptureToggled(bool enabled)
    {
        _activeRecordingSession?.SetIncludeCursorInCapture(enabled);
    }

    /// <summary>
    /// Turns system audio on or off during a recording, for Video only. Turning it off pauses the
    /// recorder instead of disposing it, so turning it on again continues the same recorder.
    /// Turning it on with no recorder creates one; it starts paused if the session is paused. A
    /// failed start disposes the recorder, clears the flag and refreshes the overlay with the
    /// current session state.
    /// </summary>
    private void OnRecordingSystemAudioCaptureToggled(bool enabled, IOverlayHost overlayHost)
    {
        if (_activeRecordingSession is null || _activeRecordingSession.Mode != ScreenshotMode.Video)
        {
            return;
        }

        if (!enabled)
        {
            _activeRecordingIncludesSystemAudio = false;
            _activeSystemAudioRecorder?.SetPaused(true);
            return;
        }

        if (_activeSystemAudioRecorder is not null)
        {
            _activeRecordingIncludesSystemAudio = true;
            _activeSystemAudioRecorder.SetPaused(_activeRecordingSession.State == RecordingWorkflowState.Paused);
            return;
        }

        // The temp paths are null when the recording began without audio, so they are derived here
        // from the output path before the recorder is built.
        EnsureActiveRecordingAudioPaths();
        _activeSystemAudioRecorder?.Dispose();
        _activeSystemAudioRecorder = new SystemAudioLoopbackRecorder(_activeRecordingTempSystemAudioPath!);
        if (_activeSystemAudioRecorder.Start())
        {
            _activeRecordingIncludesSystemAudio = true;
            _activeSystemAudioRecorder.SetPaused(_activeRecordingSession.State == RecordingWorkflowState.Paused);
            return;
        }

        _activeSystemAudioRecorder.Dispose();
        _activeSystemAudioRecorder = null;
        _activeRecordingIncludesSystemAudio = false;
        _screenshotNotificationService?.ShowInfo("Video", "System audio capture failed to start.");
        overlayHost.SetRecordingState(_activeRecordingSession.State, _activeRecordingSession.RecordedDuration);
    }

    /// <summary>
    /// Follows the same flow as the system audio toggle, applied to the microphone recorder and its
    /// temp path.
    /// </summary>
    private void OnRecordingMicrophoneCaptureToggled(bool enabled, IOverlayHost overlayHost)
    {
        if (_activeRecordingSession is null || _activeRecordingSession.Mode != ScreenshotMode.Video)
        {
            return;
        }

        if (!enabled)
        {
            _activeRecordingIncludesMicrophoneAudio = false;
            _activeMicrophoneAudioRecorder?.SetPaused(true);
            return;
        }

        if (_activeMicrophoneAudioRecorder is not null)
        {
            _activeRecordingIncludesMicrophoneAudio = true;
            _activeMicrophoneAudioRecorder.SetPaused(_activeRecordingSession.State == RecordingWorkflowState.Paused);
            return;
        }

        EnsureActiveRecordingAudioPaths();
        _activeMicrophoneAudioRecorder?.Dispose();
        _activeMicrophoneAudioRecorder = new MicrophoneAudioRecorder(_activeRecordingTempMicrophoneAudioPath!);
        if (_activeMicrophoneAudioRecorder.Start())
        {
            _activeRecordingIncludesMicrophoneAudio = true;
            _activeMicrophoneAudioRecorder.SetPaused(_activeRecordingSession.State == RecordingWorkflowState.Paused);
            return;
        }

        _activeMicrophoneAudioRecorder.Dispose();
        _activeMicrophoneAudioRecorder = null;
        _activeRecordingIncludesMicrophoneAudio = false;
        _screenshotNotificationService?.ShowInfo("Video", "Microphone capture failed to start.");
        overlayHost.SetRecordingState(_activeRecordingSession.State, _activeRecordingSession.RecordedDuration);
    }

    /// <summary>
    /// Stores a changed quality and passes it to the overlay; an unchanged value does nothing.
    /// Saving is skipped while persisted preferences are being applied, so loading them does not
    /// write them straight back.
    /// </summary>
    private void OnRecordingVideoQualityChanged(VideoRecordingQuality quality, IOverlayHost overlayHost)
    {
        if (_recordingVideoQuality == quality)
        {
            return;
        }

        _recordingVideoQuality = quality;
        overlayHost.SetRecordingVideoQuality(_recordingVideoQuality);

        if (_isApplyingPersistedPreferences)
        {
            return;
        }

        PersistPreferences();
    }

    /// <summary>
    /// Stop acts only on a Recording or Paused session, so repeated requests during Finalizing are
    /// ignored. The overlay shows Finalizing at once, and finalization runs as a task that is not
    /// awaited.
    /// </summary>
    private void OnRecordingStopRequested(IOverlayHost overlayHost)
    {
        if (_activeRecordingSession is null)
        {
            return;
        }

        if (_activeRecordingSession.State is not (RecordingWorkflowState.Recording or RecordingWorkflowState.Paused))
        {
            return;
        }

        _toolSelectionState.SetActiveChild(ToolId.RecordingControls, ToolId.RecordingStop);
        ApplyPointerMode();
        overlayHost.SetRecordingState(RecordingWorkflowState.Finalizing, _activeRecordingSession.RecordedDuration);
        RefreshRecordingControlsRadialUi();
        AppLogger.Info("Recording stop requested.");

        _ = FinalizeActiveRecordingAsync(overlayHost);
    }

    /// <summary>
    /// With no session, this cancels a selection that is still in screenshot mode, using the same
    /// resets as OnScreenshotCaptureCancelled plus clearing audio state; if screenshot mode is also
    /// inactive it does nothing. With a session, it hands off to a cancel-and-restore task that is
    /// not awaited.
    /// </summary>
    private void OnRecordingCancelRequested(IOverlayHost overlayHost)
    {
        if (_activeRecordingSession is null)
        {
            if (_isScreenshotModeActive)
            {
                overlayHost.CompleteCaptureSelectionWorkflow(false);
                _recordingControlsHoverTimer.Stop();

                _isScreenshotModeActive = false;
                _isMultiCapturePassiveSelectionActive = false;
                _activeCaptureProcessName = null;
                _latestRecordingZoomFrameState = null;
                _recordingZoomUiUpdateScheduled = false;

                overlayHost.SetTimedExpirationSuppressed(false);
                overlayHost.SetRecordingZoomFrameState(null);
                overlayHost.SetRecordingZoomLevel(VideoRecordingZoomLevel.Zoom1x);
                overlayHost.CancelScreenshotMode();
                RestoreScreenshotAnnotationSession(overlayHost, true);
                ClearActiveRecordingAudioState(true);
                ClearActiveScreenFreezeCapture();
                overlayHost.ShowActionFeedbackNearCursor("Recording cancelled", _lastCursorPoint);
                EnterIdle("CaptureCancelled");
                RefreshRecordingControlsRadialUi();
            }

            return;
        }

        _toolSelectionState.SetActiveChild(ToolId.RecordingControls, ToolId.RecordingStop);
        RefreshRecordingControlsRadialUi();
        AppLogger.Info("Recording cancel requested.");
        _ = CancelRecordingAndRestoreUiAsync(overlayHost);
    }

    /// <summary>
    /// Changes zoom only on a zoom-capable session that is Recording or Paused, and only when the
    /// level differs. The new level is then mirrored on the overlay.
    /// </summary>
    private void OnRecordingZoomLevelRequested(VideoRecordingZoomLevel zoomLevel, IOverlayHost overlayHost)
    {
        if (_activeRecordingSession is not IVideoRecordingZoomSession zoomSession)
        {
            return;
        }

        if (_activeRecordingSession.State is not (RecordingWorkflowState.Recording or RecordingWorkflowState.Paused))
        {
            return;
        }

        if (zoomSession.CurrentZoomLevel == zoomLevel)
        {
            return;
        }

        zoomSession.SetZoomLevel(zoomLevel);
        overlayHost.SetRecordingZoomLevel(zoomLevel);
    }

    private void OnRecordingSpeedMultiplierRequested(float multiplier)
    {
        if (_activeRecordingSession is null)
        {
            return;
        }

        if (_activeRecordingSession.State is not (RecordingWorkflowState.Recording or RecordingWorkflowState.Paused))
        {
            return;
        }

        _activeRecordingSession.SetSpeedMultiplier(multiplier);
    }

    /// <summary>
    /// The global path applies only to VideoRecordingSession; any other session type returns here
    /// without checking the zoom interface.
    /// </summary>
    private void OnGlobalRecordingZoomLevelRequested(VideoRecordingZoomLevel zoomLevel, IOverlayHost overlayHost)
    {
        if (_activeRecordingSession is not VideoRecordingSession)
        {
            return;
        }

        OnRecordingZoomLevelRequested(zoomLevel, overlayHost);
    }

    /// <summary>
    /// Merges bursts of zoom frame events. Each event overwrites the latest state, but only one
    /// Render-priority callback is queued at a time, and it applies whatever state is newest when
    /// it runs. For example, three events before the callback runs produce one overlay update with
    /// the third state.
    /// </summary>
    private void OnRecordingZoomFrameStateChanged(VideoRecordingZoomFrameState state)
    {
        _latestRecordingZoomFrameState = state;
        if (_recordingZoomUiUpdateScheduled)
        {
            return;
        }

        _recordingZoomUiUpdateScheduled = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            // The flag is reset before the state is applied, so an event that arrives during the
            // update queues a new callback.
            _recordingZoomUiUpdateScheduled = false;
            if (_overlayHost is null)
            {
                return;
            }

            _overlayHost.SetRecordingZoomFrameState(_latestRecordingZoomFrameState);
        });
    }

    /// <summary>
    /// Builds the output path and a Video or GIF session without starting it. Audio flags can be
    /// set only for Video. When any audio is requested, the session writes to a temporary video
    /// file, the real path is kept as the final output, and two WAV siblings are reserved for the
    /// audio. For example, clip.mp4 gives clip.video.tmp.mp4, clip.system-audio.tmp.wav and
    /// clip.microphone-audio.tmp.wav in the same folder.
    /// </summary>
    private bool TryCreateRecordingSession(
        ScreenshotCaptureRequest request,
        out RecordingSessionBase? session,
        out string modeLabel,
        out string failureReason)
    {
        session = null;
        modeLabel = request.Mode == ScreenshotMode.Gif ? "GIF" : "Video";
        failureReason = string.Empty;

        DateTime now = DateTime.Now;
        string prefix = request.Mode == ScreenshotMode.Gif ? "gif" : "video";
        string extension = request.Mode == ScreenshotMode.Gif ? ".gif" : ".mp4";
        // The process name comes from the request first, then from the name saved when screenshot
        // mode began, then from a fresh lookup.
        string captureProcess = request.SelectionProcessName ?? _activeCaptureProcessName ?? ResolveCaptureProcessName();

        // A false return here leaves failureReason empty, so the caller shows its generic message.
        if (!_screenshotStorageService.TryCreateCaptureFilePath(now, prefix, extension, captureProcess, out string outputPath))
        {
            return false;
        }

        try
        {
            // These fields are set before the constructors run, so a constructor that throws
            // leaves them set; the caller clears audio state when this method returns false.
            _activeRecordingIncludesSystemAudio = request.Mode == ScreenshotMode.Video && request.IncludeSystemAudioInCapture;
            _activeRecordingIncludesMicrophoneAudio = request.Mode == ScreenshotMode.Video && request.IncludeMicrophoneAudioInCapture;
            bool includesAnyAudio = _activeRecordingIncludesSystemAudio || _activeRecordingIncludesMicrophoneAudio;
            _activeRecordingFinalOutputPath = includesAnyAudio ? outputPath : null;
            _activeRecordingTempSystemAudioPath = includesAnyAudio ? BuildSiblingPath(outputPath, ".system-audio.tmp.wav") : null;
            _activeRecordingTempMicrophoneAudioPath = includesAnyAudio ? BuildSiblingPath(outputPath, ".microphone-audio.tmp.wav") : null;
            string effectiveVideoOutputPath = includesAnyAudio
                ? Path.Combine(Path.GetDirectoryName(outputPath) ?? string.Empty, Path.GetFileNameWithoutExtension(outputPath) + ".video.tmp.mp4")
                : outputPath;

            session = request.Mode == ScreenshotMode.Gif
                ? new GifRecordingSession(request.Region, _screenCaptureService, effectiveVideoOutputPath, request.IncludeCursorInCapture, request.SpeedMultiplier)
                : new VideoRecordingSession(
                    request.Region,
                    _screenCaptureService,
                    effectiveVideoOutputPath,
                    ResolveVideoFps(region: request.Region),
                    request.IncludeCursorInCapture,
                    request.VideoQuality,
                    request.SpeedMultiplier);
            return true;
        }
        catch (Exception error)
        {
            // Any exception from a constructor becomes a false return, with the exception message
            // as the failure reason.
            AppLogger.Error("Failed to create recording session.", error);
            failureReason = error.Message;
            return false;
        }
    }

    /// <summary>
    /// Derives audio file paths for a recording that began without audio. With no final path yet,
    /// one is built beside the session's output with a .with-audio.mp4 suffix, so clip.mp4 gives
    /// clip.with-audio.mp4. The temp WAV paths are filled in only where they are still null.
    /// </summary>
    private void EnsureActiveRecordingAudioPaths()
    {
        if (_activeRecordingSession is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_activeRecordingFinalOutputPath))
        {
            var currentOutputPath = _activeRecordingSession.GetOutputPath();
            _activeRecordingFinalOutputPath = BuildSiblingPath(currentOutputPath, ".with-audio.mp4");
        }

        _activeRecordingTempSystemAudioPath ??= BuildSiblingPath(_activeRecordingFinalOutputPath, ".system-audio.tmp.wav");
        _activeRecordingTempMicrophoneAudioPath ??= BuildSiblingPath(_activeRecordingFinalOutputPath, ".microphone-audio.tmp.wav");
    }

    /// <summary>
    /// Replaces the extension with the suffix and keeps the same folder; for example, a.mp4 with
    /// .x.wav gives a.x.wav. A path with no directory part gives a bare file name.
    /// </summary>
    private static string BuildSiblingPath(string sourcePath, string suffix)
    {
        return Path.Combine(
            Path.GetDirectoryName(sourcePath) ?? string.Empty,
            Path.GetFileNameWithoutExtension(sourcePath) + suffix);
    }

    /// <summary>
    /// Chooses the capture frame rate from the refresh rate of the screen that contains the
    /// region's center, clamped to 15 to 60. For example, 144 Hz gives 60 and 10 Hz gives 15. A
    /// frequency of zero or less uses IdleTimeoutSeconds before the clamp. An exception returns
    /// IdleTimeoutSeconds without clamping.
    /// </summary>
    private int ResolveVideoFps(ScreenshotRegion region)
    {
        try
        {
            var centerPoint = new System.Drawing.Point(region.X + (region.Width / 2), region.Y + (region.Height / 2));
            var screen = System.Windows.Forms.Screen.FromPoint(centerPoint);
            int dynamicFrequency = NativeDisplayFrequencyResolver.ResolveDisplayFrequency(screen.DeviceName);
            int targetFps = dynamicFrequency <= 0 ? IdleTimeoutSeconds : dynamicFrequency;
            return Math.Clamp(targetFps, 15, 60);
        }
        catch
        {
            return IdleTimeoutSeconds;
        }
    }

    /// <summary>
    /// Starts system audio at the start of a recording, only for Video with the flag and temp path
    /// both set. Any earlier recorder is disposed first. A failed start disposes the new recorder,
    /// clears the flag and shows a notice under the mode label.
    /// </summary>
    private void StartSystemAudioCaptureIfEnabled(ScreenshotCaptureRequest request, string modeLabel)
    {
        if (request.Mode != ScreenshotMode.Video
            || !_activeRecordingIncludesSystemAudio
            || string.IsNullOrWhiteSpace(_activeRecordingTempSystemAudioPath))
        {
            return;
        }

        _activeSystemAudioRecorder?.Dispose();
        _activeSystemAudioRecorder = new SystemAudioLoopbackRecorder(_activeRecordingTempSystemAudioPath);
        if (_activeSystemAudioRecorder.Start())
        {
            return;
        }

        _activeSystemAudioRecorder.Dispose();
        _activeSystemAudioRecorder = null;
        _activeRecordingIncludesSystemAudio = false;
        _screenshotNotificationService?.ShowInfo(modeLabel, "System audio capture failed to start.");
    }
}
