/*
 * Wraps one overlay window so the rest of the app can drive it before it exists and after it is
 * gone. Start creates the window lazily, subscribes to every window event, pushes the cached
 * settings into it and then shows it. Until Start and after Dispose, command calls are dropped and
 * queries return neutral defaults. A few setters also cache their value, so a window created by a
 * later Start begins in the same state. Window events are re-raised unchanged as host events, and
 * capture-selection bookmarks are deep-copied whenever they cross the host boundary.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.RadialMenu;

namespace QuickPen.App.Overlay;

/// <summary>
/// The host owns the window reference: it is null before Start and after Dispose, and every member
/// checks it, so callers never have to know whether a window is live.
/// </summary>
public sealed class OverlayWindowHost : IOverlayHost
{
    private readonly ShortcutManager _shortcutManager;
    /// <summary>
    /// Created by Start and cleared by Dispose; a Start after Dispose builds a fresh window, which
    /// then receives the cached fields below.
    /// </summary>
    private OverlayWindow? _window;
    /// <summary>
    /// Set by SetTool even when no window exists, and read only by the ink undo/redo hotkey
    /// properties; Start does not push it into a new window.
    /// </summary>
    private DrawingTool _activeTool = DrawingTool.Idle;
    /// <summary>
    /// Holds a slots state passed to LoadSlotsState while no window existed; Start applies it once
    /// and then clears it.
    /// </summary>
    private SlotsState? _pendingSlotsState;
    private bool _isRadialPinned;
    /// <summary>
    /// Host-side copy of the bookmarks, refreshed from the window on export and on change
    /// notifications, so a recreated window can be seeded with the latest set.
    /// </summary>
    private CaptureSelectionBookmarksSnapshot _captureSelectionBookmarks = new();
    private VideoRecordingQuality _recordingVideoQuality = VideoRecordingQuality.High;
    /// <summary>
    /// Default preview colour used until SetEyedropperSlotPreviewColor runs; it only matters when
    /// Start seeds a new window.
    /// </summary>
    private Color _eyedropperSlotPreviewColor = Color.FromRgb(229, 57, 53);
    /// <summary>
    /// Defaults to int.MaxValue, so no limit applies until SetSavedSelectionLimit runs; the setter
    /// clamps negative values to zero.
    /// </summary>
    private int _savedSelectionLimit = int.MaxValue;
    private bool _autoCaptureAllowed = true;
    private IReadOnlyList<string> _lockedRadialOptionIds = Array.Empty<string>();
    private IReadOnlyList<RadialMenuSector> _lockedRadialSectors = Array.Empty<RadialMenuSector>();

    public OverlayWindowHost(ShortcutManager shortcutManager)
    {
        _shortcutManager = shortcutManager;
    }

    /// <summary>
    /// Each of these events is raised only by the matching private handler below, which re-raises
    /// the same-named window event with the same arguments.
    /// </summary>
    public event Action<int>? ToolSizeAdjustmentRequested;
    public event Action<int>? FocusBlurAdjustmentRequested;
    public event Action<Point, bool>? RadialMenuClickRequested;
    public event Action<RadialStyleSelectionRequest>? RadialStyleSelectionRequested;
    public event Action<Color>? EyedropperColorCaptureConfirmed;
    public event Action? EyedropperCaptureCancelled;
    public event Action? PointerModeEscapeRequested;
    public event Action? PinnedRadialPointerHoverRequested;
    public event Action<Point>? PinnedRadialHoverRequested;
    public event Action<Point>? PinnedRadialDragRequested;
    public event Action? MoveModeRequested;
    public event Action<ToolShortcutAction>? ToolShortcutRequested;
    public event Action<string>? ShortcutActionRequested;
    public event Action<ScreenshotCaptureRequest>? ScreenshotCaptureConfirmed;
    public event Action? ScreenshotCaptureCancelled;
    public event Action? ScreenshotSelectionPendingConfirmationReached;
    public event Action<ScreenshotCaptureRequest>? RecordingStartRequested;
    public event Action? RecordingPauseRequested;
    public event Action? RecordingResumeRequested;
    public event Action? RecordingStopRequested;
    public event Action? RecordingCancelRequested;
    public event Action? ScreenshotFreezeToggleRequested;
    public event Action<VideoRecordingZoomLevel>? RecordingZoomLevelRequested;
    public event Action<bool>? RecordingCursorCaptureToggled;
    public event Action<bool>? RecordingSystemAudioCaptureToggled;
    public event Action<bool>? RecordingMicrophoneCaptureToggled;
    public event Action<VideoRecordingQuality>? RecordingVideoQualityChanged;
    public event Action<float>? RecordingSpeedMultiplierRequested;
    public event Action<ScreenshotMode>? ScreenshotCaptureModeChanged;
    public event Action<bool>? LayoutEditModeChanged;
    public event Action? LayoutResetRequested;
    public event Action? InteractionObserved;
    public event Action? IdleCanvasPrimaryClickRequested;
    public event Action<IdleSecondaryInputKind, int>? IdleCanvasSecondaryInputRequested;
    public event Action<bool>? BatchDeleteCompleted;
    public event Action? PendingScreenshotBackgroundClickRequested;
    public event Action? ScreenshotSelectionEditExitRequested;
    public event Action? ScreenshotRecordingControlsClicked;
    public event Action<bool>? ScreenshotAutoCaptureRunningChanged;
    public event Action? SavedSelectionLimitReached;
    public event Action? AutoCaptureBlocked;
    public event Action<int>? OverlayBoundsRecoveryFailed;
    public event Action? CaptureSelectionBookmarksChanged;

    /// <summary>
    /// Returns zero before Start and after Dispose; WindowInteropHelper.Handle is also zero while
    /// the window has not yet created its native handle.
    /// </summary>
    public nint WindowHandle => _window is null ? IntPtr.Zero : new WindowInteropHelper(_window).Handle;

    /// <summary>
    /// Calling Start again while a window exists does nothing, so repeated calls cannot create a
    /// second window or subscribe twice.
    /// </summary>
    public void Start()
    {
        if (_window is not null)
        {
            return;
        }

        _window = new OverlayWindow(_shortcutManager);
        // Subscriptions are attached before any setter or Show runs, so an event the window raises
        // while it is being configured or shown already reaches the host handlers.
        _window.ToolSizeAdjustmentRequested += OnToolSizeAdjustmentRequested;
        _window.FocusBlurAdjustmentRequested += OnFocusBlurAdjustmentRequested;
        _window.RadialMenuClickRequested += OnRadialMenuClickRequested;
        _window.RadialStyleSelectionRequested += OnRadialStyleSelectionRequested;
        _window.EyedropperColorCaptureConfirmed += OnEyedropperColorCaptureConfirmed;
        _window.EyedropperCaptureCancelled += OnEyedropperCaptureCancelled;
        _window.PointerModeEscapeRequested += OnPointerModeEscapeRequested;
        _window.PinnedRadialPointerHoverRequested += OnPinnedRadialPointerHoverRequested;
        _window.PinnedRadialHoverRequested += OnPinnedRadialHoverRequested;
        _window.PinnedRadialDragRequested += OnPinnedRadialDragRequested;
        _window.MoveModeRequested += OnMoveModeRequested;
        _window.ToolShortcutRequested += OnToolShortcutRequested;
        _window.ShortcutActionRequested += OnShortcutActionRequested;
        _window.ScreenshotCaptureConfirmed += OnScreenshotCaptureConfirmed;
        _window.ScreenshotCaptureCancelled += OnScreenshotCaptureCancelled;
        _window.ScreenshotSelectionPendingConfirmationReached += OnScreenshotSelectionPendingConfirmationReached;
        _window.RecordingStartRequested += OnRecordingStartRequested;
        _window.RecordingPauseRequested += OnRecordingPauseRequested;
        _window.RecordingResumeRequested += OnRecordingResumeRequested;
        _window.RecordingStopRequested += OnRecordingStopRequested;
        _window.RecordingCancelRequested += OnRecordingCancelRequested;
        _window.ScreenshotFreezeToggleRequested += OnScreenshotFreezeToggleRequested;
        _window.RecordingZoomLevelRequested += OnRecordingZoomLevelRequested;
        _window.RecordingCursorCaptureToggled += OnRecordingCursorCaptureToggled;
        _window.RecordingSystemAudioCaptureToggled += OnRecordingSystemAudioCaptureToggled;
        _window.RecordingMicrophoneCaptureToggled += OnRecordingMicrophoneCaptureToggled;
        _window.RecordingVideoQualityChanged += OnRecordingVideoQualityChanged;
        _window.RecordingSpeedMultiplierRequested += OnRecordingSpeedMultiplierRequested;
        _window.ScreenshotCaptureModeChanged += OnScreenshotCaptureModeChanged;
        _window.LayoutEditModeChanged += OnLayoutEditModeChanged;
        _window.LayoutResetRequested += OnLayoutResetRequested;
        _window.InteractionObserved += OnInteractionObserved;
        _window.IdleCanvasPrimaryClickRequested += OnIdleCanvasPrimaryClickRequested;
        _window.IdleCanvasSecondaryInputRequested += OnIdleCanvasSecondaryInputRequested;
        _window.BatchDeleteCompleted += OnBatchDeleteCompleted;
        _window.PendingScreenshotBackgroundClickRequested += OnPendingScreenshotBackgroundClickRequested;
        _window.ScreenshotSelectionEditExitRequested += OnScreenshotSelectionEditExitRequested;
        _window.ScreenshotRecordingControlsClicked += OnScreenshotRecordingControlsClicked;
        _window.ScreenshotAutoCaptureRunningChanged += OnScreenshotAutoCaptureRunningChanged;
        _window.SavedSelectionLimitReached += OnSavedSelectionLimitReached;
        _window.AutoCaptureBlocked += OnAutoCaptureBlocked;
        _window.OverlayBoundsRecoveryFailed += OnOverlayBoundsRecoveryFailed;
        _window.CaptureSelectionBookmarksChanged += OnCaptureSelectionBookmarksChanged;
        // Seeds the new window from the cached state, which may come from setter calls made before
        // Start or from a window closed by an earlier Dispose.
        _window.SetCaptureSelectionBookmarks(_captureSelectionBookmarks);
        _window.SetSavedSelectionLimit(_savedSelectionLimit);
        _window.SetAutoCaptureAllowed(_autoCaptureAllowed);
        _window.SetLockedRadialItems(_lockedRadialOptionIds, _lockedRadialSectors);
        _window.SetRecordingVideoQuality(_recordingVideoQuality);
        _window.SetEyedropperSlotPreviewColor(_eyedropperSlotPreviewColor);
        _window.SetRadialPinned(_isRadialPinned);
        // A state queued by LoadSlotsState before the window existed is loaded before the window
        // is shown and then dropped, so a later Start cannot load it again.
        if (_pendingSlotsState is not null)
        {
            _window.LoadSlotsState(_pendingSlotsState);
            _pendingSlotsState = null;
        }
        _window.Show();
        AppLogger.Info("Overlay window started.");
    }

    /// <summary>
    /// Like most forwarding members, this uses a null-conditional call, so a call made before Start
    /// or after Dispose is dropped and nothing is remembered for later.
    /// </summary>
    public void ShowAnchor(Point position)
    {
        _window?.ShowAnchor(position);
    }

    public void HideAnchor()
    {
        _window?.HideAnchor();
    }

    public void ShowRadialMenu(Point origin)
    {
        // F0 rounds the coordinates for the log, so an origin of (812.6, 40.2) is logged as X=813,
        // Y=40.
        AppLogger.Info($"ShowRadialMenu at X={origin.X:F0}, Y={origin.Y:F0}");
        _window?.ShowRadialMenu(origin);
    }

    public void ShowRadialMenuAnchored(Point origin)
    {
        AppLogger.Info($"ShowRadialMenuAnchored at X={origin.X:F0}, Y={origin.Y:F0}");
        _window?.ShowRadialMenuAnchored(origin);
    }

    public void SetRadialMenuPosition(Point origin)
    {
        _window?.SetRadialMenuPosition(origin);
    }

    public void HideRadialMenu()
    {
        AppLogger.Info("HideRadialMenu requested.");
        _window?.HideRadialMenu();
    }

    public void HideRadialMenuImmediate()
    {
        AppLogger.Info("HideRadialMenuImmediate requested.");
        _window?.HideRadialMenuImmediate();
    }

    public void HighlightSelection(RadialMenuSector? hoveredSector, RadialMenuSector? selectedSector = null)
    {
        _window?.HighlightSelection(hoveredSector, selectedSector);
    }

    public void ShowSubmenu(RadialMenuSector mainSector, IReadOnlyList<RadialSubOption> options)
    {
        // options must not be null: its Count is read for the log before the window check, even
        // when no window exists.
        AppLogger.Info($"ShowSubmenu for {mainSector} with {options.Count} options.");
        _window?.ShowSubmenu(mainSector, options);
    }

    public void HideSubmenu()
    {
        AppLogger.Info("HideSubmenu requested.");
        _window?.HideSubmenu();
    }

    public void HighlightSubmenuSelection(string? selectedOptionId, string? hoveredOptionId = null, IReadOnlyCollection<string>? enabledOptionIds = null)
    {
        _window?.HighlightSubmenuSelection(selectedOptionId, hoveredOptionId, enabledOptionIds);
    }

    public void SetCenterFontPreview(DrawingFontId? fontId, bool bold = false, bool italic = false, bool underline = false)
    {
        _window?.SetCenterFontPreview(fontId, bold, italic, underline);
    }

    public void UpdateRadialHoverTooltip(string? text, Point cursorPosition)
    {
        _window?.UpdateRadialHoverTooltip(text, cursorPosition);
    }

    public void ShowStatusMessage(string text, TimeSpan? duration = null)
    {
        _window?.ShowStatusMessage(text, duration);
    }

    public void ShowActionFeedbackNearCursor(string text, Point cursorPosition)
    {
        AppLogger.Info("Feedback near cursor: " + text);
        _window?.ShowActionFeedbackNearCursor(text, cursorPosition);
    }

    public void SetTool(DrawingTool tool)
    {
        // The tool is stored first so the hotkey properties see it even when the window call is
        // skipped.
        _activeTool = tool;
        _window?.SetTool(tool);
    }

    /// <summary>
    /// While the overlay is shown with a drawing tool active and none of its editors takes typed
    /// text, the global undo and redo hotkeys act on its ink even when another application has the
    /// focus.
    /// </summary>
    public bool AllowsInkUndoHotkeyFromOtherApps =>
        _window is { IsVisible: true } && _activeTool is not (DrawingTool.Idle or DrawingTool.Pointer) && !IsAnyTextEditingActive();

    /// <summary>
    /// Redo follows exactly the same rule as undo, so the two global hotkeys are always enabled
    /// together.
    /// </summary>
    public bool AllowsInkRedoHotkeyFromOtherApps => AllowsInkUndoHotkeyFromOtherApps;

    public void SetTemporaryToolOverride(TemporaryToolOverrideKind kind, bool active)
    {
        _window?.SetTemporaryToolOverride(kind, active);
    }

    public void SetForceNativeMouseCursor(bool forceNativeMouseCursor)
    {
        _window?.SetForceNativeMouseCursor(forceNativeMouseCursor);
    }

    public void SetDrawingLifetime(DrawingLifetimeOption lifetime)
    {
        _window?.SetDrawingLifetime(lifetime);
    }

    public void SetTimedExpirationSuppressed(bool suppressed)
    {
        _window?.SetTimedExpirationSuppressed(suppressed);
    }

    public void SetTextAlignment(TextAlignmentMode alignment)
    {
        _window?.SetTextAlignment(alignment);
    }

    public void SetMouseHighlightEnabled(bool enabled)
    {
        _window?.SetMouseHighlightEnabled(enabled);
    }

    public void SetPointerSpotlightEnabled(bool enabled)
    {
        _window?.SetPointerSpotlightEnabled(enabled);
    }

    public void SetPointerSpotlightActive(bool active)
    {
        _window?.SetPointerSpotlightActive(active);
    }

    public void SetMainIcon(RadialMenuSector sector, string? iconAssetPath)
    {
        _window?.SetMainIcon(sector, iconAssetPath);
    }

    public void SetMainSectorOrder(IReadOnlyList<RadialMenuSector> orderedSectors)
    {
        _window?.SetMainSectorOrder(orderedSectors);
    }

    public void SetLayoutVisibility(
        bool isLayoutEditMode,
        IReadOnlyCollection<RadialMenuSector> hiddenMainSectors,
        IReadOnlyCollection<string> hiddenSubmenuOptionIds,
        bool isColorPaletteHidden)
    {
        _window?.SetLayoutVisibility(isLayoutEditMode, hiddenMainSectors, hiddenSubmenuOptionIds, isColorPaletteHidden);
    }

    public void SetToolSizes(double penSize, double highlighterSize, double shapeSize)
    {
        _window?.SetToolSizes(penSize, highlighterSize, shapeSize);
    }

    public void SetPostItToolState(double defaultSize, bool isLayerVisible)
    {
        _window?.SetPostItToolState(defaultSize, isLayerVisible);
    }

    public void SetStrokeStyleDashed(bool isDashed)
    {
        _window?.SetStrokeStyleDashed(isDashed);
    }

    public void SetFocusBlurPercent(int percent)
    {
        _window?.SetFocusBlurPercent(percent);
    }

    public void SetRadialStyle(Color color, double opacity, double brightness)
    {
        _window?.SetRadialStyle(color, opacity, brightness);
    }

    public void SetEyedropperSlotPreviewColor(Color color)
    {
        // The cached copy keeps only the red, green and blue channels with full opacity, while the
        // live window receives the colour as given. A colour with alpha 128 reaches the current
        // window unchanged, but a window created later by Start is seeded with alpha 255.
        _eyedropperSlotPreviewColor = Color.FromRgb(color.R, color.G, color.B);
        _window?.SetEyedropperSlotPreviewColor(color);
    }

    public void SetRadialPinned(bool pinned)
    {
        // Cached so that Start can restore the pinned state on a recreated window.
        _isRadialPinned = pinned;
        _window?.SetRadialPinned(pinned);
    }

    public void StartEyedropperCapture()
    {
        _window?.StartEyedropperCapture();
    }

    public void StopEyedropperCapture()
    {
        _window?.StopEyedropperCapture();
    }

    public void EmphasizeToolPreview(string? temporaryFeedback)
    {
        _window?.EmphasizeToolPreview(temporaryFeedback);
    }

    public void SetDrawingsVisible(bool visible)
    {
        _window?.SetDrawingsVisible(visible);
    }

    public void SetScreenFreezeBackground(ScreenFreezeCapture? capture)
    {
        _window?.SetScreenFreezeBackground(capture);
    }

    public void SetCaptureSuppressed(bool suppressed)
    {
        _window?.SetCaptureSuppressed(suppressed);
    }

    public void StartScreenshotMode(ScreenshotMode mode)
    {
        _window?.StartScreenshotMode(mode);
    }

    public void CancelScreenshotMode()
    {
        _window?.CancelScreenshotMode();
    }

    public void SetCaptureSelectionBookmarks(CaptureSelectionBookmarksSnapshot snapshot)
    {
        // The caller's snapshot is cloned, so later changes the caller makes to its own object do
        // not reach the cache; that same cloned instance is then handed to the window.
        _captureSelectionBookmarks = CloneCaptureSelectionBookmarks(snapshot);
        _window?.SetCaptureSelectionBookmarks(_captureSelectionBookmarks);
    }

    public CaptureSelectionBookmarksSnapshot ExportCaptureSelectionBookmarks()
    {
        // The window's current bookmarks replace the cache before copying, so the result reflects
        // edits made in the overlay. Without a window, the last cached set is returned.
        if (_window is not null)
        {
            _captureSelectionBookmarks = _window.ExportCaptureSelectionBookmarks();
        }

        // A clone is returned so the caller cannot modify the host's cached snapshot.
        return CloneCaptureSelectionBookmarks(_captureSelectionBookmarks);
    }

    public void CompleteCaptureSelectionWorkflow(bool succeeded, bool commitIfCancelledWithBookmark = false)
    {
        _window?.CompleteCaptureSelectionWorkflow(succeeded, commitIfCancelledWithBookmark);
    }

    public void SetScreenshotSelectionEditable(bool editable)
    {
        _window?.SetScreenshotSelectionEditable(editable);
    }

    public void SetScreenshotCaptureWireframeSuppressed(bool suppressed)
    {
        _window?.SetScreenshotCaptureWireframeSuppressed(suppressed);
    }

    public void SetScreenshotCaptureSelectionPadding(int paddingPixels)
    {
        _window?.SetScreenshotCaptureSelectionPadding(paddingPixels);
    }

    public void SetRecordingState(RecordingWorkflowState state, TimeSpan effectiveDuration)
    {
        _window?.SetRecordingState(state, effectiveDuration);
    }

    public void SetScreenshotFreezeLocked(bool isLocked)
    {
        _window?.SetScreenshotFreezeLocked(isLocked);
    }

    public void SetRecordingVideoQuality(VideoRecordingQuality quality)
    {
        _recordingVideoQuality = quality;
        _window?.SetRecordingVideoQuality(quality);
    }

    public void SetRecordingZoomLevel(VideoRecordingZoomLevel zoomLevel)
    {
        _window?.SetRecordingZoomLevel(zoomLevel);
    }

    public void SetRecordingZoomFrameState(VideoRecordingZoomFrameState? frameState)
    {
        _window?.SetRecordingZoomFrameState(frameState);
    }

    public void RegisterGlobalInputLabelWheel(int delta)
    {
        _window?.RegisterGlobalInputLabelWheel(delta);
    }

    public bool TryGetRecordingControlsBoundsGlobal(out Rect boundsGlobalPixels)
    {
        // An out parameter must be assigned on every path, so without a window this reports
        // Rect.Empty and false.
        if (_window is null)
        {
            boundsGlobalPixels = Rect.Empty;
            return false;
        }

        return _window.TryGetRecordingControlsBoundsGlobal(out boundsGlobalPixels);
    }

    public bool HasPendingScreenshotSelection()
    {
        // Without a window, every query of this form answers false, so callers treat "no window"
        // as "nothing pending or active".
        return _window?.HasPendingScreenshotSelection() ?? false;
    }

    public bool TryConfirmScreenshotCapture()
    {
        return _window?.TryConfirmScreenshotCapture() ?? false;
    }

    public bool HasPendingPrintscreenSelection()
    {
        return _window?.HasPendingPrintscreenSelection() ?? false;
    }

    public bool HasPendingPrintscreenBookmarkPreviewSelection()
    {
        return _window?.HasPendingPrintscreenBookmarkPreviewSelection() ?? false;
    }

    public bool IsScreenshotAutoCaptureRunning()
    {
        return _window?.IsScreenshotAutoCaptureRunning() ?? false;
    }

    public bool IsAnyTextEditingActive()
    {
        return _window?.IsAnyTextEditingActive() ?? false;
    }

    public bool IsSelectionOrPointWorkflowActive()
    {
        return _window?.IsSelectionOrPointWorkflowActive() ?? false;
    }

    public void StopScreenshotAutoCapture()
    {
        _window?.StopScreenshotAutoCapture();
    }

    public void SetSavedSelectionLimit(int limit)
    {
        // Negative limits are stored as zero: -5 becomes 0, 3 stays 3. The clamped value is what
        // reaches the window and what Start reapplies later.
        _savedSelectionLimit = limit < 0 ? 0 : limit;
        _window?.SetSavedSelectionLimit(_savedSelectionLimit);
    }

    public void SetAutoCaptureAllowed(bool allowed)
    {
        // Cached so a recreated window starts with the same permission.
        _autoCaptureAllowed = allowed;
        _window?.SetAutoCaptureAllowed(allowed);
    }

    public void SetLockedRadialItems(
        IReadOnlyList<string> optionIds,
        IReadOnlyList<RadialMenuSector> sectors)
    {
        // Null arguments are replaced by empty arrays, so the cache and the window never receive
        // null even though the parameters are declared non-nullable.
        _lockedRadialOptionIds = optionIds ?? Array.Empty<string>();
        _lockedRadialSectors = sectors ?? Array.Empty<RadialMenuSector>();
        _window?.SetLockedRadialItems(_lockedRadialOptionIds, _lockedRadialSectors);
    }

    /// <summary>
    /// Re-raises the window's notification with no change to host state.
    /// </summary>
    private void OnSavedSelectionLimitReached()
    {
        SavedSelectionLimitReached?.Invoke();
    }

    private void OnAutoCaptureBlocked()
    {
        AutoCaptureBlocked?.Invoke();
    }

    public bool HasInputLabelElement()
    {
        return _window?.HasInputLabelElement() ?? false;
    }

    public bool RemoveAllInputLabelElements()
    {
        return _window?.RemoveAllInputLabelElements() ?? false;
    }

    public Guid BeginScreenshotAnnotationSession()
    {
        // Guid.Empty means no session was started because no window exists. The End and Anchor
        // calls below are silently ignored in that case.
        return _window?.BeginScreenshotAnnotationSession() ?? Guid.Empty;
    }

    public void EndScreenshotAnnotationSession(Guid sessionToken, bool restore)
    {
        _window?.EndScreenshotAnnotationSession(sessionToken, restore);
    }

    public void AnchorScreenshotAnnotationSession(Guid sessionToken)
    {
        _window?.AnchorScreenshotAnnotationSession(sessionToken);
    }

    public bool TryCaptureAnnotationRegion(ScreenshotRegion region, out byte[] pngBytes)
    {
        if (_window is null)
        {
            // Without a window the out value is an empty array rather than null, so callers can
            // read its length safely.
            pngBytes = Array.Empty<byte>();
            return false;
        }

        return _window.TryCaptureAnnotationRegion(region, out pngBytes);
    }

    public bool HasZoomLevelAtPoint(Point globalPoint)
    {
        return _window?.HasZoomLevelAtPoint(globalPoint) ?? false;
    }

    public bool TryStepOutZoomAtPoint(Point globalPoint)
    {
        return _window?.TryStepOutZoomAtPoint(globalPoint) ?? false;
    }

    public void LoadSlotsState(SlotsState state)
    {
        // Only the most recent state is kept: two calls before Start leave just the second one
        // pending.
        if (_window is null)
        {
            _pendingSlotsState = state;
            return;
        }

        _window.LoadSlotsState(state);
    }

    public void SwitchToSlot(int slotIndex)
    {
        _window?.SwitchToSlot(slotIndex);
    }

    public int GetActiveSlotIndex()
    {
        // Reports slot 0 when no window exists, which callers cannot tell apart from a real active
        // slot 0.
        return _window?.GetActiveSlotIndex() ?? 0;
    }

    public IReadOnlyDictionary<int, SlotDocument> ExportSlotDocuments()
    {
        // A new empty dictionary is returned without a window, so callers never receive null.
        return _window?.ExportSlotDocuments() ?? new Dictionary<int, SlotDocument>();
    }

    public bool SlotHasContent(int slotIndex)
    {
        return _window?.SlotHasContent(slotIndex) ?? false;
    }

    public bool SlotHasBackground(int slotIndex)
    {
        return _window?.SlotHasBackground(slotIndex) ?? false;
    }

    public bool RemoveActiveSlotBackground()
    {
        return _window?.RemoveActiveSlotBackground() ?? false;
    }

    public bool HasPostItElements()
    {
        return _window?.HasPostItElements() ?? false;
    }

    public void SetPostItLayerVisible(bool visible)
    {
        _window?.SetPostItLayerVisible(visible);
    }

    public void ClearPostIts()
    {
        _window?.ClearPostIts();
    }

    public void ClearDrawings()
    {
        _window?.ClearDrawings();
    }

    public void ClearFocusRegions()
    {
        _window?.ClearFocusRegions();
    }

    public void ClearUndoRedoHistory()
    {
        _window?.ClearUndoRedoHistory();
    }

    public void UndoDrawings()
    {
        _window?.UndoDrawings();
    }

    public void RedoDrawings()
    {
        _window?.RedoDrawings();
    }

    public bool TryDeleteSelection()
    {
        return _window?.TryDeleteSelection() ?? false;
    }

    public bool TryToggleDashedOnSelection()
    {
        return _window?.TryToggleDashedOnSelection() ?? false;
    }

    public bool TryPasteClipboardImageAsSnapshot()
    {
        return _window?.TryPasteClipboardImageAsSnapshot() ?? false;
    }

    public bool TryDuplicateSelection()
    {
        return _window?.TryDuplicateSelection() ?? false;
    }

    // Internal selection copy/paste.
    public bool TryCopySelection()
    {
        return _window?.TryCopySelection() ?? false;
    }

    /// <summary>
    /// False without a window, even if a window that existed earlier held copied content.
    /// </summary>
    public bool HasInternalSelectionClipboard => _window?.HasInternalSelectionClipboard ?? false;


    public bool TryPasteInternalSelection()
    {
        return _window?.TryPasteInternalSelection() ?? false;
    }


    public bool CanSafelyAutoEnterIdle()
    {
        // Without a window this answers false, so auto-idle logic does not proceed on an overlay
        // that does not exist.
        return _window?.CanSafelyAutoEnterIdle() ?? false;
    }

    public void EnsureKeyboardFocusForIdleShortcuts()
    {
        _window?.EnsureKeyboardFocusForIdleShortcuts();
    }

    public double GetRadialPerMonitorScale()
    {
        // Falls back to a neutral scale of 1.0 when no window exists.
        return _window?.RadialPerMonitorScale ?? 1.0;
    }

    /// <summary>
    /// Safe to call more than once: once the window is gone it returns at once. The cached fields
    /// are kept so a later Start can reuse them.
    /// </summary>
    public void Dispose()
    {
        if (_window is null)
        {
            return;
        }

        // Removes exactly the handlers Start added, before closing, so the closed window no longer
        // holds references to this host.
        _window.ToolSizeAdjustmentRequested -= OnToolSizeAdjustmentRequested;
        _window.FocusBlurAdjustmentRequested -= OnFocusBlurAdjustmentRequested;
        _window.RadialMenuClickRequested -= OnRadialMenuClickRequested;
        _window.RadialStyleSelectionRequested -= OnRadialStyleSelectionRequested;
        _window.EyedropperColorCaptureConfirmed -= OnEyedropperColorCaptureConfirmed;
        _window.EyedropperCaptureCancelled -= OnEyedropperCaptureCancelled;
        _window.PointerModeEscapeRequested -= OnPointerModeEscapeRequested;
        _window.PinnedRadialPointerHoverRequested -= OnPinnedRadialPointerHoverRequested;
        _window.PinnedRadialHoverRequested -= OnPinnedRadialHoverRequested;
        _window.PinnedRadialDragRequested -= OnPinnedRadialDragRequested;
        _window.MoveModeRequested -= OnMoveModeRequested;
        _window.ToolShortcutRequested -= OnToolShortcutRequested;
        _window.ShortcutActionRequested -= OnShortcutActionRequested;
        _window.ScreenshotCaptureConfirmed -= OnScreenshotCaptureConfirmed;
        _window.ScreenshotCaptureCancelled -= OnScreenshotCaptureCancelled;
        _window.ScreenshotSelectionPendingConfirmationReached -= OnScreenshotSelectionPendingConfirmationReached;
        _window.RecordingStartRequested -= OnRecordingStartRequested;
        _window.RecordingPauseRequested -= OnRecordingPauseRequested;
        _window.RecordingResumeRequested -= OnRecordingResumeRequested;
        _window.RecordingStopRequested -= OnRecordingStopRequested;
        _window.RecordingCancelRequested -= OnRecordingCancelRequested;
        _window.ScreenshotFreezeToggleRequested -= OnScreenshotFreezeToggleRequested;
        _window.RecordingZoomLevelRequested -= OnRecordingZoomLevelRequested;
        _window.RecordingCursorCaptureToggled -= OnRecordingCursorCaptureToggled;
        _window.RecordingSystemAudioCaptureToggled -= OnRecordingSystemAudioCaptureToggled;
        _window.RecordingMicrophoneCaptureToggled -= OnRecordingMicrophoneCaptureToggled;
        _window.RecordingVideoQualityChanged -= OnRecordingVideoQualityChanged;
        _window.RecordingSpeedMultiplierRequested -= OnRecordingSpeedMultiplierRequested;
        _window.ScreenshotCaptureModeChanged -= OnScreenshotCaptureModeChanged;
        _window.LayoutEditModeChanged -= OnLayoutEditModeChanged;
        _window.LayoutResetRequested -= OnLayoutResetRequested;
        _window.InteractionObserved -= OnInteractionObserved;
        _window.IdleCanvasPrimaryClickRequested -= OnIdleCanvasPrimaryClickRequested;
        _window.IdleCanvasSecondaryInputRequested -= OnIdleCanvasSecondaryInputRequested;
        _window.BatchDeleteCompleted -= OnBatchDeleteCompleted;
        _window.PendingScreenshotBackgroundClickRequested -= OnPendingScreenshotBackgroundClickRequested;
        _window.ScreenshotSelectionEditExitRequested -= OnScreenshotSelectionEditExitRequested;
        _window.ScreenshotRecordingControlsClicked -= OnScreenshotRecordingControlsClicked;
        _window.ScreenshotAutoCaptureRunningChanged -= OnScreenshotAutoCaptureRunningChanged;
        _window.SavedSelectionLimitReached -= OnSavedSelectionLimitReached;
        _window.AutoCaptureBlocked -= OnAutoCaptureBlocked;
        _window.OverlayBoundsRecoveryFailed -= OnOverlayBoundsRecoveryFailed;
        _window.CaptureSelectionBookmarksChanged -= OnCaptureSelectionBookmarksChanged;
        _window.Close();
        // Clearing the field makes every later member fall back to its no-window behaviour and
        // lets Start create a new window.
        _window = null;
        AppLogger.Info("Overlay window disposed.");
    }

    /// <summary>
    /// These handlers re-raise the window event with the same arguments. The null-conditional
    /// Invoke makes them do nothing when no one is subscribed.
    /// </summary>
    private void OnToolSizeAdjustmentRequested(int direction)
    {
        ToolSizeAdjustmentRequested?.Invoke(direction);
    }

    private void OnFocusBlurAdjustmentRequested(int direction)
    {
        FocusBlurAdjustmentRequested?.Invoke(direction);
    }

    private void OnRadialMenuClickRequested(Point cursorPoint, bool isRightClick)
    {
        RadialMenuClickRequested?.Invoke(cursorPoint, isRightClick);
    }

    private void OnRadialStyleSelectionRequested(RadialStyleSelectionRequest selection)
    {
        RadialStyleSelectionRequested?.Invoke(selection);
    }

    private void OnEyedropperColorCaptureConfirmed(Color color)
    {
        EyedropperColorCaptureConfirmed?.Invoke(color);
    }

    private void OnEyedropperCaptureCancelled()
    {
        EyedropperCaptureCancelled?.Invoke();
    }

    private void OnPointerModeEscapeRequested()
    {
        PointerModeEscapeRequested?.Invoke();
    }

    private void OnPinnedRadialPointerHoverRequested()
    {
        PinnedRadialPointerHoverRequested?.Invoke();
    }

    private void OnPinnedRadialHoverRequested(Point point)
    {
        PinnedRadialHoverRequested?.Invoke(point);
    }

    private void OnPinnedRadialDragRequested(Point center)
    {
        PinnedRadialDragRequested?.Invoke(center);
    }

    private void OnMoveModeRequested()
    {
        MoveModeRequested?.Invoke();
    }

    private void OnToolShortcutRequested(ToolShortcutAction action)
    {
        ToolShortcutRequested?.Invoke(action);
    }

    private void OnShortcutActionRequested(string actionId)
    {
        ShortcutActionRequested?.Invoke(actionId);
    }

    private void OnScreenshotCaptureConfirmed(ScreenshotCaptureRequest request)
    {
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

    private void OnRecordingStartRequested(ScreenshotCaptureRequest request)
    {
        RecordingStartRequested?.Invoke(request);
    }

    private void OnRecordingPauseRequested() => RecordingPauseRequested?.Invoke();
    private void OnRecordingResumeRequested() => RecordingResumeRequested?.Invoke();
    private void OnRecordingStopRequested() => RecordingStopRequested?.Invoke();
    private void OnRecordingCancelRequested() => RecordingCancelRequested?.Invoke();

    private void OnScreenshotFreezeToggleRequested()
    {
        ScreenshotFreezeToggleRequested?.Invoke();
    }

    private void OnRecordingZoomLevelRequested(VideoRecordingZoomLevel zoomLevel)
    {
        RecordingZoomLevelRequested?.Invoke(zoomLevel);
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
        // The cache is updated before the event is raised, so a window recreated later by Start
        // keeps the quality the user picked in the overlay.
        _recordingVideoQuality = quality;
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

    private void OnLayoutEditModeChanged(bool isActive)
    {
        LayoutEditModeChanged?.Invoke(isActive);
    }

    private void OnLayoutResetRequested()
    {
        LayoutResetRequested?.Invoke();
    }

    private void OnInteractionObserved()
    {
        InteractionObserved?.Invoke();
    }

    private void OnIdleCanvasPrimaryClickRequested()
    {
        IdleCanvasPrimaryClickRequested?.Invoke();
    }

    private void OnIdleCanvasSecondaryInputRequested(IdleSecondaryInputKind kind, int wheelDelta)
    {
        IdleCanvasSecondaryInputRequested?.Invoke(kind, wheelDelta);
    }

    private void OnBatchDeleteCompleted(bool canvasEmpty)
    {
        BatchDeleteCompleted?.Invoke(canvasEmpty);
    }

    private void OnPendingScreenshotBackgroundClickRequested()
    {
        PendingScreenshotBackgroundClickRequested?.Invoke();
    }

    private void OnScreenshotSelectionEditExitRequested()
    {
        ScreenshotSelectionEditExitRequested?.Invoke();
    }

    private void OnScreenshotRecordingControlsClicked()
    {
        ScreenshotRecordingControlsClicked?.Invoke();
    }

    private void OnScreenshotAutoCaptureRunningChanged(bool isRunning)
    {
        ScreenshotAutoCaptureRunningChanged?.Invoke(isRunning);
    }

    private void OnOverlayBoundsRecoveryFailed(int consecutiveFailures)
    {
        OverlayBoundsRecoveryFailed?.Invoke(consecutiveFailures);
    }

    private void OnCaptureSelectionBookmarksChanged()
    {
        // The cache is refreshed before subscribers run, so the cache already matches the window
        // when they react, and a later Start restores the same bookmarks.
        if (_window is not null)
        {
            _captureSelectionBookmarks = _window.ExportCaptureSelectionBookmarks();
        }

        CaptureSelectionBookmarksChanged?.Invoke();
    }

    /// <summary>
    /// Builds a deep copy: each bookmark, rectangle and monitor entry is a new object, so neither
    /// side can change the other's data. A null source yields an empty snapshot.
    /// </summary>
    private static CaptureSelectionBookmarksSnapshot CloneCaptureSelectionBookmarks(CaptureSelectionBookmarksSnapshot? source)
    {
        CaptureSelectionBookmarksSnapshot clone = new();
        if (source is null)
        {
            return clone;
        }

        // A null Fixed or Recent collection is skipped, which leaves the fresh snapshot's own
        // empty collection in place.
        if (source.Fixed is not null)
        {
            foreach (KeyValuePair<string, CaptureSelectionBookmarkSnapshot> fixedEntry in source.Fixed)
            {
                // Entries are written by key, so the clone holds the same keys as the source, each
                // mapped to its own copy.
                clone.Fixed[fixedEntry.Key] = CloneBookmark(fixedEntry.Value);
            }
        }

        if (source.Recent is not null)
        {
            // Recent bookmarks are appended in source order, so the clone keeps their order.
            foreach (CaptureSelectionBookmarkSnapshot recent in source.Recent)
            {
                clone.Recent.Add(CloneBookmark(recent));
            }
        }

        return clone;
    }

    private static CaptureSelectionBookmarkSnapshot CloneBookmark(CaptureSelectionBookmarkSnapshot? source)
    {
        // A null bookmark becomes a default-constructed one instead of staying null, so the copy
        // contains no null entries.
        if (source is null)
        {
            return new CaptureSelectionBookmarkSnapshot();
        }

        // A null name is stored as an empty string, and the nested rectangle and monitor are
        // cloned recursively.
        return new CaptureSelectionBookmarkSnapshot
        {
            Name = source.Name ?? string.Empty,
            Rect = CloneRect(source.Rect),
            Monitor = CloneMonitor(source.Monitor),
        };
    }

    private static CaptureSelectionRectSnapshot CloneRect(CaptureSelectionRectSnapshot? source)
    {
        // A missing rectangle becomes a default-constructed one rather than null.
        if (source is null)
        {
            return new CaptureSelectionRectSnapshot();
        }

        return new CaptureSelectionRectSnapshot
        {
            X = source.X,
            Y = source.Y,
            Width = source.Width,
            Height = source.Height,
        };
    }

    private static CaptureSelectionMonitorSnapshot CloneMonitor(CaptureSelectionMonitorSnapshot? source)
    {
        if (source is null)
        {
            // A missing monitor becomes a default-constructed one. Otherwise both of its
            // rectangles are deep-copied and a null device name becomes empty.
            return new CaptureSelectionMonitorSnapshot();
        }

        return new CaptureSelectionMonitorSnapshot
        {
            DeviceName = source.DeviceName ?? string.Empty,
            Bounds = CloneRect(source.Bounds),
            WorkArea = CloneRect(source.WorkArea),
            IsPrimary = source.IsPrimary,
        };
    }
}
