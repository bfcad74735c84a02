/*
 * Drives the end of a capture: stopping, merging and saving screen video recordings, and
 * confirming, cropping, composing and saving still screenshots or OCR captures. A recording stops
 * its audio recorders first, then the video session, and then muxes the WAV temp files into the
 * final MP4 through FFmpeg, retiming audio to the session's speed segments when needed. If no
 * audio can be merged, the silent video is moved to the final path instead. All paths end by
 * resetting shared state (the active session, the recorder fields, the temp audio paths, the
 * screenshot-mode flags and the annotation session token) and by returning the overlay to idle, so
 * later captures start clean. Screenshot handlers keep the screen-freeze snapshot in step with the
 * freeze mode, the capture mode and auto-capture, and confirmation crops either that frozen frame
 * or a fresh capture before overlaying annotations.
 */
using System.Windows;
using System.Windows.Threading;
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Infrastructure.Recording;
using QuickPen.App.Overlay;
using QuickPen.App.RadialMenu;
using System.IO;

namespace QuickPen.App;

public partial class App
{
    /// <summary>
    /// Starts microphone capture for a video recording. It needs three things: the request is in
    /// Video mode, microphone audio was chosen, and a temp WAV path was set. If any one is missing
    /// it does nothing.
    /// </summary>
    private void StartMicrophoneAudioCaptureIfEnabled(ScreenshotCaptureRequest request, string modeLabel)
    {
        if (request.Mode != ScreenshotMode.Video ||
            !_activeRecordingIncludesMicrophoneAudio ||
            string.IsNullOrWhiteSpace(_activeRecordingTempMicrophoneAudioPath))
        {
            return;
        }

        // A recorder left over from an earlier attempt is disposed before being replaced, so only
        // one recorder writes to the temp path.
        _activeMicrophoneAudioRecorder?.Dispose();
        _activeMicrophoneAudioRecorder = new MicrophoneAudioRecorder(_activeRecordingTempMicrophoneAudioPath);
        if (_activeMicrophoneAudioRecorder.Start())
        {
            return;
        }

        // If Start fails, the microphone flag is cleared so finalization will not look for a
        // microphone track, and the recording goes on without it.
        _activeMicrophoneAudioRecorder.Dispose();
        _activeMicrophoneAudioRecorder = null;
        _activeRecordingIncludesMicrophoneAudio = false;
        _screenshotNotificationService?.ShowInfo(modeLabel, "Microphone capture failed to start.");
    }

    /// <summary>
    /// Builds the final MP4 from the silent video and whichever audio temp files actually hold
    /// data. It returns the merged path on success, or null with a reason. On either outcome it
    /// deletes the audio temp files and any retimed copies. The silent video is deleted only on
    /// success, so on failure the caller can still promote it.
    /// </summary>
    private string? TryFinalizeRecordingWithAudio(
        string silentVideoPath,
        string mergedOutputPath,
        IReadOnlyList<RecordingSpeedSegment> speedSegments,
        out string? failureReason)
    {
        failureReason = null;
        var filteredInputs = new List<string>();
        // System audio is added before microphone audio, so when both exist the system track comes
        // first in the mux input order.
        if (_activeRecordingIncludesSystemAudio &&
            _activeSystemAudioRecorder is not null &&
            _activeSystemAudioRecorder.HasAudioData() &&
            !string.IsNullOrWhiteSpace(_activeRecordingTempSystemAudioPath))
        {
            filteredInputs.Add(_activeRecordingTempSystemAudioPath);
        }

        if (_activeRecordingIncludesMicrophoneAudio &&
            _activeMicrophoneAudioRecorder is not null &&
            _activeMicrophoneAudioRecorder.HasAudioData() &&
            !string.IsNullOrWhiteSpace(_activeRecordingTempMicrophoneAudioPath))
        {
            filteredInputs.Add(_activeRecordingTempMicrophoneAudioPath);
        }

        // Nothing usable was captured, so both temp paths are cleaned up. SafeDeleteFile ignores
        // null or missing files, which makes this safe even when only one source was enabled.
        if (filteredInputs.Count == 0)
        {
            SafeDeleteFile(_activeRecordingTempSystemAudioPath);
            SafeDeleteFile(_activeRecordingTempMicrophoneAudioPath);
            failureReason = "No audio data captured.";
            return null;
        }

        var audioInputsForMerge = new List<string>(filteredInputs.Count);
        var retimedArtifactsToDelete = new List<string>();
        var wavRetimer = new WavSpeedRetimer();

        // Each source is retimed on its own to match the video's speed segments. A failed retime
        // falls back to the unmodified WAV rather than dropping the track.
        foreach (var sourceAudioPath in filteredInputs)
        {
            var needsRetiming = wavRetimer.NeedsRetiming(speedSegments);
            if (needsRetiming)
            {
                var retimedPath = BuildRetimedAudioPath(sourceAudioPath);
                string? retimeFailureReason;
                if (wavRetimer.TryRetime(sourceAudioPath, speedSegments, retimedPath, out retimeFailureReason))
                {
                    audioInputsForMerge.Add(retimedPath);
                    // Retimed files are tracked apart from the sources so both sets can be deleted
                    // once the mux ends.
                    retimedArtifactsToDelete.Add(retimedPath);
                    continue;
                }

                AppLogger.Info(
                    $"Audio speed retime skipped for {Path.GetFileName(sourceAudioPath)}, muxing original audio: {retimeFailureReason}");
                // Removes any partial retimed output before falling back to the original source
                // audio.
                SafeDeleteFile(retimedPath);
            }

            audioInputsForMerge.Add(sourceAudioPath);
        }

        if (!_ffmpegAudioMuxer.TryMuxMp4WithWavAudioTracks(
                silentVideoPath,
                audioInputsForMerge,
                mergedOutputPath,
                out var ffmpegFailureReason))
        {
            // A failed mux may leave a partial merged file at the final path, so it is removed.
            // The silent video is kept so the caller can move it into place.
            SafeDeleteFile(mergedOutputPath);
            foreach (var sourceAudio in filteredInputs)
            {
                SafeDeleteFile(sourceAudio);
            }

            foreach (var retimedAudioPath in retimedArtifactsToDelete)
            {
                SafeDeleteFile(retimedAudioPath);
            }

            // A blank FFmpeg reason gives the generic message, and otherwise the reason is
            // appended, e.g. "FFmpeg mux failed: exit code 1".
            failureReason = string.IsNullOrWhiteSpace(ffmpegFailureReason)
                ? "FFmpeg mux failed."
                : $"FFmpeg mux failed: {ffmpegFailureReason}";
            return null;
        }

        // Success path: silent video is replaced by merged MP4 output.
        SafeDeleteFile(silentVideoPath);
        // Once the merged MP4 exists, the source WAVs and retimed copies are no longer needed.
        foreach (var sourceAudio in filteredInputs)
        {
            SafeDeleteFile(sourceAudio);
        }

        foreach (var retimedAudioPath in retimedArtifactsToDelete)
        {
            SafeDeleteFile(retimedAudioPath);
        }
        return mergedOutputPath;
    }

    /// <summary>
    /// Places the retimed WAV beside its source, swapping the extension, e.g. "C:\tmp\rec_sys.wav"
    /// becomes "C:\tmp\rec_sys.retimed.wav".
    /// </summary>
    private static string BuildRetimedAudioPath(string tempAudioPath)
    {
        var directory = Path.GetDirectoryName(tempAudioPath) ?? string.Empty;
        var withoutExt = Path.GetFileNameWithoutExtension(tempAudioPath);
        return Path.Combine(directory, withoutExt + ".retimed.wav");
    }

    /// <summary>
    /// Moves the silent video to the final output path when the audio merge gave no result. On any
    /// exception it returns false and promotedPath still holds the original temp path.
    /// </summary>
    private static bool TryPromoteSilentVideoToFinalPath(
        string silentVideoPath,
        string finalOutputPath,
        out string promotedPath)
    {
        promotedPath = silentVideoPath;
        try
        {
            // Paths are compared without regard to case. If they are equal the file is already in
            // place, so no delete or move happens; deleting here would destroy the recording
            // itself.
            if (string.Equals(silentVideoPath, finalOutputPath, StringComparison.OrdinalIgnoreCase))
            {
                promotedPath = finalOutputPath;
                return true;
            }

            // File.Move does not overwrite, so any existing file at the destination is removed
            // first.
            SafeDeleteFile(finalOutputPath);
            File.Move(silentVideoPath, finalOutputPath);
            promotedPath = finalOutputPath;
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to promote silent video recording to final output path.", ex);
            return false;
        }
    }

    /// <summary>
    /// Resets the per-recording audio fields. When deleteTemporaryFiles is true it also removes the
    /// temp WAVs. This must run before the session is disposed, because it reads the session's
    /// output path.
    /// </summary>
    private void ClearActiveRecordingAudioState(bool deleteTemporaryFiles)
    {
        if (deleteTemporaryFiles)
        {
            SafeDeleteFile(_activeRecordingTempSystemAudioPath);
            SafeDeleteFile(_activeRecordingTempMicrophoneAudioPath);
            // When audio was requested, the session's own output is only the silent companion
            // video, not the final file, so it is removed along with the WAVs. Without audio, that
            // output is the user's recording and is left alone.
            if ((_activeRecordingIncludesSystemAudio ||
                 _activeRecordingIncludesMicrophoneAudio) &&
                _activeRecordingSession is not null)
            {
                // Delete silent companion source only when we know it was produced for merge.
                SafeDeleteFile(_activeRecordingSession.GetOutputPath());
            }
        }

        // The flags and paths are always cleared, even when files are kept, so the next recording
        // cannot inherit this one's audio settings.
        _activeRecordingIncludesSystemAudio = false;
        _activeRecordingIncludesMicrophoneAudio = false;
        _activeRecordingFinalOutputPath = null;
        _activeRecordingTempSystemAudioPath = null;
        _activeRecordingTempMicrophoneAudioPath = null;
    }

    /// <summary>
    /// Best-effort delete. Null, empty or missing paths are ignored, and IO or permission
    /// exceptions are logged instead of thrown, so cleanup sequences continue past a single
    /// failure.
    /// </summary>
    private static void SafeDeleteFile(string? path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to delete temporary file: {path}", ex);
        }
    }

    /// <summary>
    /// Stops the active recording, saves it with any merged audio, tears down the recorders and
    /// session, then restores the overlay to idle and announces the saved file. It does nothing
    /// when no session is active.
    /// </summary>
    private async Task FinalizeActiveRecordingAsync(IOverlayHost overlayHost)
    {
        if (_activeRecordingSession is null)
        {
            return;
        }

        _recordingControlsHoverTimer.Stop();

        string? savedPath = null;
        int? sessionGifClipCount = null;
        var zoomTimeline = _activeRecordingSession is IVideoRecordingZoomSession zoomSession
            ? zoomSession.GetZoomTimeline()
            : null;
        // Sessions without speed support give a null timeline, which is replaced below by an empty
        // one.
        var speedTimeline = _activeRecordingSession is IVideoRecordingSpeedSession speedSession
            ? speedSession.GetSpeedTimeline()
            : null;
        try
        {
            // Stop audio capture before stopping video capture
            _activeSystemAudioRecorder?.StopCapture();
            // Audio capture is stopped before the video session so both audio files are closed
            // before the merge reads them.
            _activeMicrophoneAudioRecorder?.StopCapture();

            savedPath = await _activeRecordingSession.StopAndSaveAsync();
            if (!string.IsNullOrWhiteSpace(savedPath))
            {
                // An empty segment list stands in when the session has no speed timeline, so the
                // merge always gets a non-null list.
                var speedTimelineForMerge = speedTimeline ?? new VideoRecordingSpeedTimeline
                {
                    StartTimestampUtc = DateTime.MinValue,
                    Segments = Array.Empty<RecordingSpeedSegment>()
                };

                if (_activeRecordingIncludesSystemAudio ||
                    _activeRecordingIncludesMicrophoneAudio)
                {
                    // The final output path was set when the recording began with audio enabled,
                    // which is why it is dereferenced without a null check.
                    var mergedPath = TryFinalizeRecordingWithAudio(
                        savedPath,
                        _activeRecordingFinalOutputPath!,
                        speedTimelineForMerge.Segments,
                        out var failureReason);
                    if (mergedPath is not null)
                    {
                        savedPath = mergedPath;
                    }
                    else
                    {
                        AppLogger.Info(
                            $"Video had no compatible system or microphone audio, saving video only: {failureReason}");
                        // A soft merge failure still keeps the video: it is moved to the final
                        // path without audio. If even that move fails, savedPath still points to
                        // the temp copy, which is what gets announced.
                        if (TryPromoteSilentVideoToFinalPath(savedPath, _activeRecordingFinalOutputPath!, out var promotedSilentVideoPath))
                        {
                            savedPath = promotedSilentVideoPath;
                        }
                        else
                        {
                            AppLogger.Error(
                                "Failed to preserve silent video recording after soft audio merge failure.",
                                new InvalidOperationException(
                                    $"Silent video recording remained at temp path: {savedPath}"));
                        }
                    }
                }

                // The temp files were already handled by the merge or the promotion, so only the
                // fields are reset here.
                if (_activeRecordingIncludesSystemAudio || _activeRecordingIncludesMicrophoneAudio)
                {
                    ClearActiveRecordingAudioState(deleteTemporaryFiles: false);
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Recording stop/save failed.", ex);
            _screenshotNotificationService?.ShowInfo("Recording", "Failed to save recording.");
            // Clearing savedPath suppresses the saved notification below after a failure.
            savedPath = null;
            overlayHost.ShowActionFeedbackNearCursor("Recording save failed", _lastCursorPoint);
        }
        finally
        {
            // Blocking synchronous call to ensure thread and WASAPI device are completely shutdown
            // before disposing them
            _activeSystemAudioRecorder?.BlockingDispose();
            // Nulling each recorder after BlockingDispose keeps DisposeActiveRecordingSession from
            // disposing it a second time.
            _activeSystemAudioRecorder = null;

            _activeMicrophoneAudioRecorder?.BlockingDispose();
            _activeMicrophoneAudioRecorder = null;

            // The GIF clip count must be read here, because DisposeActiveRecordingSession nulls
            // the session on the next line.
            sessionGifClipCount = (_activeRecordingSession as VideoRecordingSession)?.GifExportClipCount;
            DisposeActiveRecordingSession();
        }

        // From here the overlay and mode flags are reset, whatever the outcome of the save.
        overlayHost.CompleteCaptureSelectionWorkflow(false, false);
        _isScreenshotModeActive = false;
        _isMultiCapturePassiveSelectionActive = false;
        // The clip count was read from the session before DisposeActiveRecordingSession set it to
        // null.
        int? gifClipCount = savedPath is not null ? sessionGifClipCount : null;
        _activeCaptureProcessName = null;
        _latestRecordingZoomFrameState = null;
        _recordingZoomUiUpdateScheduled = false;
        overlayHost.SetTimedExpirationSuppressed(false);
        overlayHost.SetRecordingZoomFrameState(null);
        overlayHost.SetRecordingZoomLevel(VideoRecordingZoomLevel.Zoom1x);
        overlayHost.CancelScreenshotMode();
        RestoreScreenshotAnnotationSession(overlayHost, true);
        EnterIdle("CaptureCompleted", true);
        RefreshRecordingControlsRadialUi();

        // The notification carries the GIF clip count and whether the saved path can be opened. A
        // diagnostic event is emitted only when a reveal action is offered.
        if (!string.IsNullOrWhiteSpace(savedPath))
        {
            var canOpenPathInteraction = CanOpenScreenshotPathInteraction();
            _screenshotNotificationService?.ShowVideoSaved(savedPath, gifClipCount, canOpenPathInteraction);
            if (canOpenPathInteraction)
            {
                EmitDiagnosticEvent(
                    "ScreenshotSavedConfirmationShown",
                    new Dictionary<string, string?>
                    {
                        ["revealAction"] = ScreenshotNotificationService.RevealBalloonActionValue,
                        ["kind"] = "VideoSaved"
                    });
            }
        }
    }

    /// <summary>
    /// Cancels the recording, discards its files and resets the overlay to idle with a "Recording
    /// cancelled" cue. The UI reset matches the one in FinalizeActiveRecordingAsync, minus the
    /// saved notification.
    /// </summary>
    private async Task CancelRecordingAndRestoreUiAsync(IOverlayHost overlayHost)
    {
        await CancelActiveRecordingAsync();
        overlayHost.CompleteCaptureSelectionWorkflow(false, false);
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
        overlayHost.ShowActionFeedbackNearCursor("Recording cancelled", _lastCursorPoint);
        EnterIdle("CaptureCancelled", true);
        RefreshRecordingControlsRadialUi();
    }

    /// <summary>
    /// Cancels the active session and discards every partial artifact. The finally block runs
    /// cleanup even when CancelAsync throws.
    /// </summary>
    private async Task CancelActiveRecordingAsync()
    {
        if (_activeRecordingSession is null)
        {
            return;
        }

        try
        {
            await _activeRecordingSession.CancelAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Recording cancel failed.", ex);
        }
        finally
        {
            // The recorders discard their own output first. Then the audio state is cleared with
            // file deletion, while the session still exists, so its silent companion output can be
            // found. The session is disposed last.
            _activeSystemAudioRecorder?.CancelAndDelete();
            _activeMicrophoneAudioRecorder?.CancelAndDelete();
            ClearActiveRecordingAudioState(deleteTemporaryFiles: true);
            DisposeActiveRecordingSession();
        }
    }

    /// <summary>
    /// Disposes any remaining recorders and the session, and unhooks the zoom-frame handler so a
    /// disposed session cannot call back into the UI. The finally block guarantees the session
    /// field is null even if disposal throws.
    /// </summary>
    private void DisposeActiveRecordingSession()
    {
        try
        {
            _activeSystemAudioRecorder?.Dispose();
            _activeSystemAudioRecorder = null;
            _activeMicrophoneAudioRecorder?.Dispose();
            _activeMicrophoneAudioRecorder = null;

            if (_activeRecordingSession is IVideoRecordingZoomSession zoomSession)
            {
                zoomSession.ZoomFrameStateChanged -= OnRecordingZoomFrameStateChanged;
            }

            _activeRecordingSession?.Dispose();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to dispose recording session.", ex);
        }
        finally
        {
            _activeRecordingSession = null;
        }
    }

    /// <summary>
    /// A session counts as in progress during the start countdown, while recording, and during the
    /// stop cooldown. Any other state, or no session at all, returns false.
    /// </summary>
    private bool IsRecordingInProgress()
    {
        return _activeRecordingSession is { State: RecordingWorkflowState.Recording or RecordingWorkflowState.StartSoonCountdown or RecordingWorkflowState.StopSoonCooldown };
    }

    /// <summary>
    /// Refreshes the main radial icons and layout after a recording state change. The selection
    /// highlight and hover tooltip are redrawn only while the radial menu is visible.
    /// </summary>
    private void RefreshRecordingControlsRadialUi()
    {
        if (_overlayHost is null)
        {
            return;
        }

        ApplyMainIcons();
        ApplyLayoutVisibility();
        if (!IsRadialSessionVisible())
        {
            return;
        }

        RefreshRadialSelectionUi(_overlayHost);
        _overlayHost.UpdateRadialHoverTooltip(GetHoverTooltipText(_currentSelection), _lastCursorPoint);
    }

    private void RefreshLastExternalProcessName()
    {
        // Resolves the foreground window's process name, passing the excluded name "quickpen". A
        // blank result keeps the last known external name, so focusing the app's own windows does
        // not erase it.
        var resolved = ActiveWindowProcessNameResolver.TryResolve(["quickpen"]);
        if (!string.IsNullOrWhiteSpace(resolved))
        {
            _lastExternalProcessName = resolved;
        }
    }

    /// <summary>
    /// Gives the process name used to label screenshots, refreshed first so it reflects the current
    /// foreground window where possible.
    /// </summary>
    private string? ResolveCaptureProcessName()
    {
        RefreshLastExternalProcessName();
        return _lastExternalProcessName;
    }

    /// <summary>
    /// Runs when a selection reaches pending confirmation. It does nothing without an active
    /// annotation session token. It anchors the annotation session, and then either goes idle for
    /// video or GIF, or re-activates the Printscreen tool.
    /// </summary>
    private void OnScreenshotSelectionPendingConfirmationReached(IOverlayHost overlayHost)
    {
        if (_activeScreenshotSessionToken == Guid.Empty)
        {
            return;
        }

        SetPendingScreenshotSelectionInteractionEnabled(true);
        overlayHost.AnchorScreenshotAnnotationSession(_activeScreenshotSessionToken);

        // Video and GIF selections wait for the user to start recording, so the app goes idle and
        // timed expiry is allowed again.
        if (_toolSelectionState.TryGetActiveChild(ToolId.Screenshot, out var activeChild) &&
            activeChild is ToolId.ScreenshotVideo or ToolId.ScreenshotGif)
        {
            EnterIdle("CaptureSelectionCompleted");
            overlayHost.SetTimedExpirationSuppressed(false);
            return;
        }

        if (_toolSelectionState.TryGetActiveChild(ToolId.Screenshot, out activeChild) &&
            activeChild == ToolId.ScreenshotPrintscreen)
        {
            // For Printscreen the tool selection and the overlay and pointer modes are re-applied.
            // Timed expiry is suppressed so the pending selection is not dismissed while the user
            // decides.
            _toolSelectionState.SetActiveChild(ToolId.Screenshot, ToolId.ScreenshotPrintscreen);
            _toolSelectionState.SetActiveTool(ToolId.Screenshot);
            ApplyOverlayMode();
            ApplyPointerMode();
            overlayHost.SetTimedExpirationSuppressed(true);
        }
    }

    /// <summary>
    /// A background click during a pending video or GIF selection hands input back to the desktop:
    /// selection interaction is disabled and pointer mode is entered. Other capture modes ignore
    /// it.
    /// </summary>
    private void OnPendingScreenshotBackgroundClickRequested(IOverlayHost overlayHost)
    {
        if (!_isScreenshotModeActive ||
            !_toolSelectionState.TryGetActiveChild(ToolId.Screenshot, out var activeChild) ||
            activeChild is not (ToolId.ScreenshotVideo or ToolId.ScreenshotGif))
        {
            return;
        }

        SetPendingScreenshotSelectionInteractionEnabled(false);
        EnterPointer("ScreenshotBackgroundClick");
    }

    /// <summary>
    /// Leaving edit mode on a pending selection only disables interaction with it. The selection
    /// stays pending.
    /// </summary>
    private void OnScreenshotSelectionEditExitRequested(IOverlayHost overlayHost)
    {
        if (!_isScreenshotModeActive ||
            !overlayHost.HasPendingScreenshotSelection())
        {
            return;
        }

        SetPendingScreenshotSelectionInteractionEnabled(false);
    }

    /// <summary>
    /// Clicking the recording controls brings a pending selection back into the active state. Video
    /// and GIF keep their mode, and any other child falls back to Printscreen before the overlay
    /// and pointer modes are re-applied.
    /// </summary>
    private void OnScreenshotRecordingControlsClicked(IOverlayHost overlayHost)
    {
        if (!_isScreenshotModeActive || !overlayHost.HasPendingScreenshotSelection())
        {
            return;
        }

        _isMultiCapturePassiveSelectionActive = false;
        SetPendingScreenshotSelectionInteractionEnabled(true);

        if (_toolSelectionState.TryGetActiveChild(ToolId.Screenshot, out var activeChild) &&
            activeChild is ToolId.ScreenshotVideo or ToolId.ScreenshotGif)
        {
            _toolSelectionState.SetActiveChild(ToolId.Screenshot, activeChild);
        }
        else
        {
            _toolSelectionState.SetActiveChild(ToolId.Screenshot, ToolId.ScreenshotPrintscreen);
        }

        _toolSelectionState.SetActiveTool(ToolId.Screenshot);
        ApplyOverlayMode();
        ApplyPointerMode();
    }

    /// <summary>
    /// Keeps the pending selection and the screen freeze in step with auto-capture. Without
    /// screenshot mode or a pending selection, only the radial UI is refreshed.
    /// </summary>
    private void OnScreenshotAutoCaptureRunningChanged(bool isRunning, IOverlayHost overlayHost)
    {
        if (!_isScreenshotModeActive || !overlayHost.HasPendingScreenshotSelection())
        {
            RefreshRecordingControlsRadialUi();
            return;
        }

        if (isRunning)
        {
            // While auto-capture runs the selection is passive and can't be edited, and any frozen
            // background is dropped, since repeated captures need the live screen.
            SetPendingScreenshotSelectionInteractionEnabled(false);
            _isMultiCapturePassiveSelectionActive = true;
            overlayHost.SetScreenshotSelectionEditable(false);
            overlayHost.SetScreenshotFreezeLocked(false);
            ClearActiveScreenFreezeCapture();
            EnterPointer("ScreenshotAutoCaptureRunning");
            ApplyPointerMode();
            RefreshRecordingControlsRadialUi();
            return;
        }

        _isMultiCapturePassiveSelectionActive = false;
        SetPendingScreenshotSelectionInteractionEnabled(true);
        overlayHost.SetScreenshotSelectionEditable(CanEditPendingScreenshotSelection());

        // When auto-capture stops, the freeze is restored if it is effectively locked. A fresh
        // clean snapshot is taken only for a Printscreen selection, and a failed snapshot leaves
        // the freeze cleared.
        var shouldLockFreeze = IsEffectiveScreenshotFreezeLocked(overlayHost);
        overlayHost.SetScreenshotFreezeLocked(shouldLockFreeze);

        if (shouldLockFreeze &&
            overlayHost.HasPendingPrintscreenSelection())
        {
            if (TryCaptureCleanScreenBackground(out var freezeCapture) &&
                freezeCapture is not null)
            {
                _activeScreenFreezeCapture = freezeCapture;
                ApplyScreenFreezeBackground();
            }
            else
            {
                ClearActiveScreenFreezeCapture();
            }
        }
        else
        {
            ClearActiveScreenFreezeCapture();
        }

        ApplyPointerMode();
        RefreshRecordingControlsRadialUi();
    }

    /// <summary>
    /// Toggles the freeze lock, but never while auto-capture is running. After the toggle, a
    /// Printscreen selection gets a new frozen snapshot when locking, or loses it when unlocking.
    /// </summary>
    private void OnScreenshotFreezeToggleRequested(IOverlayHost overlayHost)
    {
        if (overlayHost.IsScreenshotAutoCaptureRunning())
        {
            return;
        }

        ToggleScreenshotLockSelection();

        if (!_isScreenshotModeActive || !overlayHost.HasPendingPrintscreenSelection())
        {
            return;
        }

        if (_appModeStore.State.ScreenFreezeMode == ScreenFreezeMode.Locked)
        {
            // If the snapshot fails, the lock is reverted to Unlocked, so the stored mode never
            // claims a freeze that has no image behind it.
            if (!TryCaptureCleanScreenBackground(out var freezeCapture) || freezeCapture is null)
            {
                _appModeStore.SetScreenFreezeMode(ScreenFreezeMode.Unlocked);
                overlayHost.SetScreenshotFreezeLocked(false);
                overlayHost.ShowActionFeedbackNearCursor("Printscreen freeze failed", _lastCursorPoint);
                return;
            }

            _activeScreenFreezeCapture = freezeCapture;
            ApplyScreenFreezeBackground();
        }
        else
        {
            ClearActiveScreenFreezeCapture();
        }
    }

    /// <summary>
    /// Only Printscreen and OCR modes can use a frozen background. Switching to any other mode, or
    /// having no effective lock, drops the snapshot. A snapshot is taken only for a Printscreen
    /// selection.
    /// </summary>
    private void OnScreenshotCaptureModeChanged(ScreenshotMode mode, IOverlayHost overlayHost)
    {
        if (!_isScreenshotModeActive || !overlayHost.HasPendingScreenshotSelection())
        {
            return;
        }

        if (mode is not (ScreenshotMode.Printscreen or ScreenshotMode.Ocr))
        {
            ClearActiveScreenFreezeCapture();
            return;
        }

        if (!IsEffectiveScreenshotFreezeLocked(overlayHost))
        {
            ClearActiveScreenFreezeCapture();
            return;
        }

        if (!overlayHost.HasPendingPrintscreenSelection())
        {
            return;
        }

        if (!TryCaptureCleanScreenBackground(out var freezeCapture) || freezeCapture is null)
        {
            overlayHost.ShowActionFeedbackNearCursor("Printscreen freeze failed", _lastCursorPoint);
            ClearActiveScreenFreezeCapture();
            return;
        }

        _activeScreenFreezeCapture = freezeCapture;
        ApplyScreenFreezeBackground();
    }

    /// <summary>
    /// Handles a confirmed capture: it crops the frozen frame or takes a clean capture, then runs
    /// OCR or composes annotations and saves and copies the image. Finally it either keeps the
    /// selection for further captures or ends screenshot mode.
    /// </summary>
    private void OnScreenshotCaptureConfirmed(ScreenshotCaptureRequest request, IOverlayHost overlayHost)
    {
        var captureSaved = false;
        // The selection is kept only for Printscreen requests that ask for it. Auto-capture is a
        // special case of this that also skips the idle transition afterward.
        var keepPendingSelection = request.KeepSelectionActive &&
                                   request.Mode is ScreenshotMode.Printscreen;
        var keepSelectionForAutoCapture = keepPendingSelection && request.IsAutoCapture;
        // The frozen frame is used only when the selection is being dismissed, the mode is
        // Printscreen or OCR, and a snapshot exists. The reference is taken now because the
        // snapshot field can be cleared later.
        var useFrozenFrame = !keepPendingSelection &&
                             request.Mode is ScreenshotMode.Printscreen or ScreenshotMode.Ocr &&
                             _activeScreenFreezeCapture is not null;
        var frozenCapture = useFrozenFrame ? _activeScreenFreezeCapture : null;

        if (!keepPendingSelection)
        {
            _recordingControlsHoverTimer.Stop();
        }

        if (!keepPendingSelection)
        {
            _isScreenshotModeActive = false;
            _isMultiCapturePassiveSelectionActive = false;
            overlayHost.SetTimedExpirationSuppressed(false);
            overlayHost.CancelScreenshotMode();
            // An empty Render-priority dispatcher call flushes pending render work, so the
            // cancelled selection UI is gone from screen before any pixels are grabbed.
            Dispatcher.Invoke(static () => { }, DispatcherPriority.Render);
            // The snapshot is kept when it is about to be cropped, and released otherwise.
            if (!useFrozenFrame)
            {
                ClearActiveScreenFreezeCapture();
            }
        }

        if (!request.Region.IsValid)
        {
            overlayHost.ShowActionFeedbackNearCursor("Invalid selection", _lastCursorPoint);
            overlayHost.CompleteCaptureSelectionWorkflow(false, false);
            if (!keepPendingSelection)
            {
                RestoreScreenshotAnnotationSession(overlayHost, true);
                EnterIdle("CaptureCompleted");
            }

            return;
        }

        // The overlay is hidden during capture for every mode except Printscreen. Kept selections
        // also hide their wireframe, and the finally block restores it even if capture throws.
        var suppressOverlayDuringCapture = request.Mode != ScreenshotMode.Printscreen;
        var suppressedCaptureVisuals = keepPendingSelection;
        if (suppressedCaptureVisuals)
        {
            overlayHost.SetScreenshotCaptureWireframeSuppressed(true);
        }

        try
        {
            if (!(useFrozenFrame && frozenCapture is not null
                    ? TryCaptureRegionFromFrozenFrame(request.Region, frozenCapture, out var frozenBytes)
                    : TryCaptureCleanRegion(
                        request.Region,
                        keepPendingSelection,
                        suppressOverlayDuringCapture,
                        out frozenBytes)))
            {
                _screenshotNotificationService?.ShowInfo("Screenshot", "Capture failed.");
                overlayHost.CompleteCaptureSelectionWorkflow(false, false);
                if (!keepPendingSelection)
                {
                    RestoreScreenshotAnnotationSession(overlayHost, true);
                    EnterIdle("CaptureCompleted");
                }

                return;
            }

            // OCR ends here: the base image goes to OCR and the clipboard without annotations
            // being composed or a file being saved.
            if (request.Mode == ScreenshotMode.Ocr)
            {
                HandleOcrConfirmation(frozenBytes, overlayHost);
                overlayHost.CompleteCaptureSelectionWorkflow(true, false);
                RestoreScreenshotAnnotationSession(overlayHost, true);
                DisableScreenshotFreezeAfterCapture(overlayHost);
                EnterIdle("CaptureCompleted");
                return;
            }

            byte[] annotationBytes;
            overlayHost.TryCaptureAnnotationRegion(request.Region, out annotationBytes);

            var composedBytes = ComposeScreenshotWithAnnotations(frozenBytes, request.Region, overlayHost);
            // The process name comes from the request first, then from the name captured when the
            // session began, then from the current foreground window.
            var captureProcessName = request.SelectionProcessName ?? _activeCaptureProcessName ?? ResolveCaptureProcessName();
            var saveSucceeded = _screenshotStorageService.TrySaveScreenshot(
                composedBytes,
                DateTime.Now,
                captureProcessName,
                out var savedScreenshotPath);
            var copySucceeded = false;
            // The clipboard copy is skipped while the selection is kept for repeated captures, so
            // those rely on the saved file alone.
            if (!keepPendingSelection)
            {
                copySucceeded = _screenshotClipboardService.TryCopyImageBytes(
                    composedBytes,
                    saveSucceeded ? savedScreenshotPath : null);
                if (!copySucceeded)
                {
                    _screenshotNotificationService?.ShowInfo(
                        "Screenshot",
                        saveSucceeded
                            ? "Capture saved but clipboard copy failed."
                            : "Clipboard copy failed.");
                }
            }

            if (saveSucceeded)
            {
                if (!keepPendingSelection)
                {
                    _screenshotNotificationService?.ShowScreenshotSaved(savedScreenshotPath!);
                }
            }
            else
            {
                _screenshotNotificationService?.ShowInfo("Screenshot", "Failed to save screenshot.");
            }

            // A capture counts as saved when either the file or the clipboard copy succeeded. This
            // controls the workflow completion flag and whether the freeze is released.
            captureSaved = saveSucceeded || copySucceeded;
            overlayHost.CompleteCaptureSelectionWorkflow(captureSaved, false);
        }
        finally
        {
            if (suppressedCaptureVisuals)
            {
                overlayHost.SetScreenshotCaptureWireframeSuppressed(false);
            }
        }

        _activeCaptureProcessName = null;

        // A kept selection restarts the hover timer. After a manual successful save it becomes
        // non-editable and the app goes idle. Auto-capture only re-applies pointer mode so the
        // next automatic shot can follow.
        if (keepPendingSelection)
        {
            _recordingControlsHoverTimer.Start();
            if (captureSaved && !keepSelectionForAutoCapture)
            {
                _isMultiCapturePassiveSelectionActive = false;
                _isPendingScreenshotSelectionInteractionEnabled = true;
                overlayHost.SetScreenshotSelectionEditable(false);
                DisableScreenshotFreezeAfterCapture(overlayHost);
                EnterIdle("CaptureCompletedKeepSelection");
            }
            else if (keepSelectionForAutoCapture)
            {
                ApplyPointerMode();
            }

            return;
        }

        // A dismissed selection always ends the annotation session. The freeze is released only
        // when something was saved, so a failed capture keeps the lock for a retry.
        RestoreScreenshotAnnotationSession(overlayHost, true);
        if (captureSaved)
        {
            DisableScreenshotFreezeAfterCapture(overlayHost);
        }

        _isPendingScreenshotSelectionInteractionEnabled = true;
        EnterIdle("CaptureCompleted");
    }

    /// <summary>
    /// Unlocks the stored freeze mode when it was locked, clears the overlay's freeze flag and
    /// releases the snapshot, so a later capture uses the live screen.
    /// </summary>
    private void DisableScreenshotFreezeAfterCapture(IOverlayHost overlayHost)
    {
        if (_appModeStore.State.ScreenFreezeMode == ScreenFreezeMode.Locked)
        {
            _appModeStore.SetScreenFreezeMode(ScreenFreezeMode.Unlocked);
        }

        overlayHost.SetScreenshotFreezeLocked(false);
        ClearActiveScreenFreezeCapture();
    }

    /// <summary>
    /// Ends the active annotation session, with restore passed through to the overlay. Resetting
    /// the token to Guid.Empty makes repeated calls no-ops.
    /// </summary>
    private void RestoreScreenshotAnnotationSession(IOverlayHost overlayHost, bool restore)
    {
        if (_activeScreenshotSessionToken == Guid.Empty)
        {
            return;
        }

        overlayHost.SetTimedExpirationSuppressed(false);
        overlayHost.EndScreenshotAnnotationSession(_activeScreenshotSessionToken, restore);
        _activeScreenshotSessionToken = Guid.Empty;
    }

    /// <summary>
    /// Copies the captured image to the clipboard, then tries OCR and replaces the clipboard with
    /// the extracted text. Blank or failed OCR leaves only the image behind.
    /// </summary>
    private void HandleOcrConfirmation(byte[] basePngBytes, IOverlayHost overlayHost)
    {
        var copiedImage = basePngBytes.Length > 0 && _screenshotClipboardService.TryCopyImageBytes(basePngBytes, null);
        if (!_ocrService.TryExtractText(basePngBytes, out var extractedText) || string.IsNullOrWhiteSpace(extractedText))
        {
            _screenshotNotificationService?.ShowInfo("OCR", "No text found. Image copied to clipboard.");
            overlayHost.ShowActionFeedbackNearCursor("OCR failed (image copied)", _lastCursorPoint);
            return;
        }

        if (copiedImage)
        {
            // After a successful image copy the code waits 250 ms before the text copy, so the two
            // clipboard writes are spaced apart.
            Thread.Sleep(250);
        }

        if (_screenshotClipboardService.TryCopyText(extractedText))
        {
            _screenshotNotificationService?.ShowInfo("OCR", "Image + text copied to clipboard.");
            overlayHost.ShowActionFeedbackNearCursor("OCR copied", _lastCursorPoint);
            return;
        }

        _screenshotNotificationService?.ShowInfo("OCR", "Failed to copy OCR text.");
    }

    /// <summary>
    /// Crops the selection out of the frozen full-monitor snapshot. Screen coordinates are shifted
    /// by the monitor origin and the crop is clipped to the bitmap bounds. For example, region
    /// (1930,100,400,300) on a monitor at left 1920 gives crop (10,100,400,300).
    /// </summary>
    private static bool TryCaptureRegionFromFrozenFrame(
        ScreenshotRegion region,
        Domain.ScreenFreezeCapture frozenCapture,
        out byte[] basePngBytes)
    {
        basePngBytes = Array.Empty<byte>();
        if (!region.IsValid)
        {
            return false;
        }

        try
        {
            using var stream = new MemoryStream(frozenCapture.ImageBytes);
            using var frozenBitmap = new System.Drawing.Bitmap(stream);
            var crop = new System.Drawing.Rectangle(
                Math.Max(0, region.X - frozenCapture.MonitorLeft),
                Math.Max(0, region.Y - frozenCapture.MonitorTop),
                region.Width,
                region.Height);
            // Clipping keeps Clone from failing when the region runs past the snapshot edge. A
            // region entirely outside it yields zero size and returns false.
            crop.Intersect(new System.Drawing.Rectangle(0, 0, frozenBitmap.Width, frozenBitmap.Height));
            if (crop.Width <= 0 || crop.Height <= 0)
            {
                return false;
            }

            using var cropped = frozenBitmap.Clone(crop, frozenBitmap.PixelFormat);
            using var outputStream = new MemoryStream();
            cropped.Save(outputStream, System.Drawing.Imaging.ImageFormat.Png);
            basePngBytes = outputStream.ToArray();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Captures the region from the live screen with the app's own visuals hidden. It optionally
    /// suppresses the overlay and makes the main window fully transparent and click-through, then
    /// restores both in the finally block whatever the capture result.
    /// </summary>
    private bool TryCaptureCleanRegion(
        ScreenshotRegion region,
        bool requireSuppressionSettleDelay,
        bool suppressCaptureVisuals,
        out byte[] basePngBytes)
    {
        var captureSw = System.Diagnostics.Stopwatch.GetTimestamp();
        basePngBytes = Array.Empty<byte>();
        var overlay = _overlayHost;
        var mainWindow = System.Windows.Application.Current.MainWindow;
        // The window's prior opacity and hit-testing are recorded so they can be restored exactly.
        // A window that was not visible is left untouched.
        var wasMainWindowVisible = mainWindow?.IsVisible == true;
        var previousMainWindowOpacity = mainWindow?.Opacity ?? 1.0;
        var previousMainWindowHitTestVisible = mainWindow?.IsHitTestVisible ?? true;
        try
        {
            if (suppressCaptureVisuals)
            {
                overlay?.SetCaptureSuppressed(true);
            }

            if (wasMainWindowVisible && mainWindow is not null)
            {
                mainWindow.Opacity = 0.0;
                mainWindow.IsHitTestVisible = false;
            }

            // The Render-priority flush applies the opacity and suppression changes on screen. The
            // Background-priority flush then lets lower-priority dispatcher work run before the
            // pixels are grabbed.
            Dispatcher.Invoke(static () => { }, DispatcherPriority.Render);
            if (!requireSuppressionSettleDelay)
            {
                Thread.Sleep(20);
            }

            Dispatcher.Invoke(static () => { }, DispatcherPriority.Background);
            var ok = _screenCaptureService.TryCaptureRegion(region, out basePngBytes);
            AppLogger.Info(
                $"UiWork capture-clean-region durationMs={System.Diagnostics.Stopwatch.GetElapsedTime(captureSw).TotalMilliseconds:F0} result={ok} " +
                $"suppressVisuals={suppressCaptureVisuals} settleDelay={requireSuppressionSettleDelay}");
            return ok;
        }
        finally
        {
            if (suppressCaptureVisuals)
            {
                overlay?.SetCaptureSuppressed(false);
            }

            if (wasMainWindowVisible && mainWindow is not null)
            {
                mainWindow.Opacity = previousMainWindowOpacity;
                mainWindow.IsHitTestVisible = previousMainWindowHitTestVisible;
            }
        }
    }

    /// <summary>
    /// Overlays the annotation layer onto the captured image and returns PNG bytes. If no
    /// annotations are captured, or composition throws, the base image is returned unchanged.
    /// </summary>
    private static byte[] ComposeScreenshotWithAnnotations(
        byte[] basePngBytes,
        ScreenshotRegion region,
        IOverlayHost overlayHost)
    {
        if (!overlayHost.TryCaptureAnnotationRegion(region, out var annotationBytes) ||
            annotationBytes.Length == 0)
        {
            return basePngBytes;
        }

        try
        {
            using var baseStream = new MemoryStream(basePngBytes);
            using var annotationStream = new MemoryStream(annotationBytes);
            using var baseBitmap = new System.Drawing.Bitmap(baseStream);
            using var annotationBitmap = new System.Drawing.Bitmap(annotationStream);

            // The base image's size sets the output size, clamped to at least 1 pixel. The
            // annotation layer is scaled to fit it.
            var width = Math.Max(1, baseBitmap.Width);
            var height = Math.Max(1, baseBitmap.Height);

            using var composedBitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = System.Drawing.Graphics.FromImage(composedBitmap))
            {
                graphics.Clear(System.Drawing.Color.Transparent);
                // SourceCopy writes the base pixels exactly, alpha included. SourceOver then
                // alpha-blends the annotations on top, so transparent annotation areas leave the
                // screenshot visible.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.DrawImage(baseBitmap,
                    new System.Drawing.Rectangle(0, 0, width, height),
                    new System.Drawing.Rectangle(0, 0, baseBitmap.Width, baseBitmap.Height),
                    System.Drawing.GraphicsUnit.Pixel);

                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                graphics.DrawImage(annotationBitmap,
                    new System.Drawing.Rectangle(0, 0, width, height),
                    new System.Drawing.Rectangle(0, 0, annotationBitmap.Width, annotationBitmap.Height),
                    System.Drawing.GraphicsUnit.Pixel);

                using var outputStream = new MemoryStream();
                composedBitmap.Save(outputStream, System.Drawing.Imaging.ImageFormat.Png);
                return outputStream.ToArray();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to compose screenshot with annotations.", ex);
            return basePngBytes;
        }
    }
}
