/*
 * Routes the overlay window's UI, timer and lifecycle events to the rest of the window's logic.
 * Editor and tool change callbacks register a global undo operation of the matching kind, and
 * snap-guide resets clear the guides. Screenshot and recording callbacks are forwarded unchanged
 * to the window's public events, so the window's owner handles them. The timer ticks stop their
 * own timer before acting, so each start yields a single action. Loaded shows the background layer
 * window and installs the message hook, and Closed removes the hook and releases what Loaded and
 * the tools set up.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using QuickPen.App.Domain;
using QuickPen.App.Snapping;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow : Window
{
    private static readonly TimeSpan FreehandDwellInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ShapeTextDynamicResampleInterval = TimeSpan.FromMilliseconds(600d);
    private static readonly TimeSpan LifetimeTickInterval = TimeSpan.FromMilliseconds(33);
    private static readonly TimeSpan DirectionalWipeTickInterval = TimeSpan.FromMilliseconds(16);
    private static readonly TimeSpan DrawableWheelCommitDebounce = TimeSpan.FromMilliseconds(220d);
    /// <summary>
    /// 1000/60 gives about 16.67 ms, one frame at 60 frames per second.
    /// </summary>
    private static readonly TimeSpan SelectionVisualFrameInterval = TimeSpan.FromMilliseconds(1000d / 60d);
    /// <summary>
    /// Alpha 228 of 255 makes the dash white about 89% opaque.
    /// </summary>
    private static readonly Color FixedSelectionDashColor = Color.FromArgb(228, 255, 255, 255);
    /// <summary>
    /// Alpha 26 of 255 gives a fill of about 10% white.
    /// </summary>
    private static readonly Color FixedSelectionFillColor = Color.FromArgb(26, 255, 255, 255);
    private static readonly SolidColorBrush DebugCanvasTintBrush = CreateDebugCanvasTintBrush();
    private static readonly TimeSpan InputObservationFastInterval = TimeSpan.FromMilliseconds(16);
    /// <summary>
    /// At 250 ms against the 16 ms fast interval, the idle rate is about 4 ticks per second instead
    /// of about 60.
    /// </summary>
    private static readonly TimeSpan InputObservationIdleInterval = TimeSpan.FromMilliseconds(250);

    private void OnDrawingStrokeChanged()
    {
        // Each stroke change becomes one undo entry of kind Stroke in the shared global undo
        // history.
        RegisterGlobalUndoOperation(GlobalUndoOperationKind.Stroke);
    }

    private void OnTextEditorChanged()
    {
        RegisterGlobalUndoOperation(GlobalUndoOperationKind.Text);
    }

    private void ResetTextSnapGuides()
    {
        // Passing SnapResult.None clears every visible snap guide rather than drawing new ones.
        UpdateSnapGuides(SnapResult.None);
    }

    private void ResetShapeTextSnapGuides()
    {
        UpdateSnapGuides(SnapResult.None);
    }

    private void OnShapeTextEditorChanged(object sender, TextChangedEventArgs e)
    {
        OnShapeTextEditorChanged();
    }

    private void OnShapeTextEditorFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The event arguments are not inspected, so any focus change this handler is attached to
        // commits the shape-text edit.
        CommitShapeTextEditing();
    }

    private void OnCounterNumberTextBoxChanged()
    {
        RegisterGlobalUndoOperation(GlobalUndoOperationKind.Counter);
    }

    private void ResetCounterSnapGuides()
    {
        UpdateSnapGuides(SnapResult.None);
    }

    private void OnFocusToolChanged()
    {
        RegisterGlobalUndoOperation(GlobalUndoOperationKind.Focus);
    }

    private void OnStatusTimerTick(object? sender, EventArgs e)
    {
        // The status panel stays visible until the first tick, and stopping the timer here makes
        // the hide a one-shot action per start.
        StatusPanel.Visibility = Visibility.Collapsed;
        _statusTimer.Stop();
    }

    private void OnScreenshotSlotToastTimerTick(object? sender, EventArgs e)
    {
        _screenshotSlotToastTimer.Stop();
        HideScreenshotSlotToast();
    }

    private void OnHoverTooltipTimerTick(object? sender, EventArgs e)
    {
        // The timer is stopped first, so the tooltip is shown or hidden once per start, whichever
        // branch runs.
        _hoverTooltipTimer.Stop();
        // Empty or whitespace text, or a hidden radial menu, hides any current tooltip instead of
        // showing a stale one.
        if (string.IsNullOrWhiteSpace(_pendingHoverTooltipText)
            || !_isRadialVisible)
        {
            HideHoverTooltip();
            return;
        }

        _activeHoverTooltipText = _pendingHoverTooltipText;
        HoverTooltipText.Text = _activeHoverTooltipText;
        // The panel is offset 14 px right and down from the last cursor point, so a cursor at
        // (100, 200) puts it at (114, 214).
        Canvas.SetLeft(HoverTooltipPanel, _lastHoverTooltipCursor.X + 14);
        Canvas.SetTop(HoverTooltipPanel, _lastHoverTooltipCursor.Y + 14);
        HoverTooltipPanel.Visibility = Visibility.Visible;
    }

    private void OnDrawableWheelCommitTimerTick(object? sender, EventArgs e)
    {
        // Stopping before the commit turns each tick into a single commit of whatever wheel
        // changes are pending.
        _drawableWheelCommitTimer.Stop();
        CommitPendingDrawableWheelHistory();
    }

    private void OnLifetimeTimerTick(object? sender, EventArgs e)
    {
        UpdateTimedStrokeLifetimes();
    }

    private void OnInputLabelObservationTimerTick(object? sender, EventArgs e)
    {
        OnInputLabelObservationTick();
    }

    private void OnScreenshotCaptureConfirmed(ScreenshotCaptureRequest request)
    {
        // The null-conditional call means that when nothing is subscribed the request is dropped
        // without error.
        ScreenshotCaptureConfirmed?.Invoke(request);
    }

    private void OnScreenshotCaptureCancelled()
    {
        ScreenshotCaptureCancelled?.Invoke();
    }

    private void OnScreenshotSelectionPendingConfirmationReached()
    {
        ScreenshotSelectionPendingConfirmationReached?.Invoke();
    }

    private void OnPendingScreenshotBackgroundClickRequested()
    {
        PendingScreenshotBackgroundClickRequested?.Invoke();
    }

    private void OnRecordingStartRequested(ScreenshotCaptureRequest request)
    {
        RecordingStartRequested?.Invoke(request);
    }

    private void OnRecordingPauseRequested()
    {
        RecordingPauseRequested?.Invoke();
    }

    private void OnRecordingResumeRequested()
    {
        RecordingResumeRequested?.Invoke();
    }

    private void OnRecordingStopRequested()
    {
        RecordingStopRequested?.Invoke();
    }

    private void OnRecordingCancelRequested()
    {
        RecordingCancelRequested?.Invoke();
    }

    private void OnRecordingFreezeToggleRequested()
    {
        // The recording freeze toggle is forwarded on ScreenshotFreezeToggleRequested, the same
        // event name used for the screenshot freeze.
        ScreenshotFreezeToggleRequested?.Invoke();
    }

    private void OnRecordingZoomLevelRequested(VideoRecordingZoomLevel level)
    {
        RecordingZoomLevelRequested?.Invoke(level);
    }

    private void OnRecordingCursorCaptureToggled(bool enabled)
    {
        RecordingCursorCaptureToggled?.Invoke(enabled);
    }

    private void OnRecordingSystemAudioCaptureToggled(bool enabled)
    {
        RecordingSystemAudioCaptureToggled?.Invoke(enabled);
    }

    private void OnRecordingMicrophoneCaptureToggled(bool enabled)
    {
        RecordingMicrophoneCaptureToggled?.Invoke(enabled);
    }

    private void OnRecordingVideoQualityChanged(VideoRecordingQuality quality)
    {
        RecordingVideoQualityChanged?.Invoke(quality);
    }

    private void OnRecordingSpeedMultiplierRequested(float multiplier)
    {
        RecordingSpeedMultiplierRequested?.Invoke(multiplier);
    }

    private void OnScreenshotCaptureModeChanged(ScreenshotMode mode)
    {
        ScreenshotCaptureModeChanged?.Invoke(mode);
    }

    private void OnCaptureSelectionBookmarksChanged()
    {
        CaptureSelectionBookmarksChanged?.Invoke();
    }

    private void OnScreenshotRecordingControlsClicked()
    {
        ScreenshotRecordingControlsClicked?.Invoke();
    }

    private void OnScreenshotAutoCaptureRunningChanged(bool isRunning)
    {
        ScreenshotAutoCaptureRunningChanged?.Invoke(isRunning);
    }

    private int OnSavedSelectionLimitRequested()
    {
        // Returns the stored limit as a callback value, so a caller sees the current field value
        // on each request.
        return _savedSelectionLimit;
    }

    private void OnSavedSelectionLimitReached()
    {
        SavedSelectionLimitReached?.Invoke();
    }

    private bool OnAutoCaptureAllowedRequested()
    {
        return _autoCaptureAllowed;
    }

    private void OnAutoCaptureBlocked()
    {
        AutoCaptureBlocked?.Invoke();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        SyncCounterLayerBounds();
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        // The tooltip is hidden only on minimize, but counter activation is reapplied on every
        // window state change.
        if (WindowState == WindowState.Minimized)
        {
            HideHoverTooltip();
        }

        ApplyCounterActivationState();
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        // Once the window is deactivated it no longer receives the key or button release, so both
        // temporary overrides are switched off here to keep them from staying active.
        SetTemporaryToolOverride(TemporaryToolOverrideKind.MiddleMove, false);
        SetTemporaryToolOverride(TemporaryToolOverrideKind.AltEraser, false);
        if (_isLayoutEditMode)
        {
            SetLayoutEditMode(false);
        }

        ResetInputLabelTransientState();
        // The cancel event is raised only while an eyedropper capture is active, so deactivation
        // with no capture raises nothing.
        if (_isEyedropperCaptureActive)
        {
            EyedropperCaptureCancelled?.Invoke();
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // The visibility animation is cancelled first, so no animation keeps running against a
        // closed window.
        _canvasVisibilityAnimator.Cancel();
        if (_hwndSource is not null)
        {
            // The hook is removed before the source reference is cleared, because the message
            // procedure cannot be unhooked once that reference is gone.
            _hwndSource.RemoveHook(OverlayWindowProc);
            _hwndSource = null;
        }

        if (_isBackgroundLayerWindowShown)
        {
            // The flag guards the close, and resetting it records that the background window is no
            // longer shown.
            _backgroundLayerWindow.Close();
            _isBackgroundLayerWindowShown = false;
        }

        _inputLabelObservationTimer.Stop();
        _drawableWheelCommitTimer.Stop();
        // Screen tracking is disabled and the zoom and focus tools are disposed last, after the
        // timers that could still call into them are stopped.
        _screenTracker.SetEnabled(false);
        _fullscreenZoom.Dispose();
        _focusTool.Dispose();
    }

    private void OnLoaded(object? sender, EventArgs e)
    {
        // The background layer window is shown and sized before the message hook is added and the
        // layer mode is applied.
        EnsureBackgroundLayerWindowShown();
        SyncBackgroundLayerWindowBounds();

        var interopHelper = new System.Windows.Interop.WindowInteropHelper(this);
        // The window handle exists by the time Loaded fires; FromHwnd can still return null, hence
        // the null-conditional AddHook.
        _hwndSource = System.Windows.Interop.HwndSource.FromHwnd(interopHelper.Handle);
        _hwndSource?.AddHook(OverlayWindowProc);

        // The active background's layer mode is applied only after the background layer window has
        // been shown and sized.
        ApplyBackgroundLayerMode(_activeBackground.LayerMode);
    }

    private sealed partial record ShapeTextSnapshot(
        Guid ElementId,
        string Text,
        double FontSize,
        DrawingFontId FontId,
        int TextColorMode,
        Color ColorSource,
        Rect Bounds
    );
}
