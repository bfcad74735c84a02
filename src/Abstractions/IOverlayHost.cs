/*
 * Contract between the app's controller and the on-screen overlay. The controller pushes state and
 * commands in through the setters and the Show, Hide and Start calls. The overlay reports user
 * input and workflow outcomes back through the events. Has, Is and Can methods answer queries, and
 * Try methods attempt an action and return whether it happened, some handing data out through an
 * out parameter. Radial menu, eyedropper, screenshot and recording capture, annotation sessions,
 * drawing slots and undo history all run through this single IDisposable object, so whoever
 * creates it owns its disposal.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using QuickPen.App.Domain;
using QuickPen.App.RadialMenu;
using QuickPen.App.Overlay.Shapes;

namespace QuickPen.App.Abstractions;

public interface IOverlayHost : IDisposable
{
    /// <summary>
    /// The adjustment events pass an int amount to the owner, which can push the resulting value
    /// back through SetToolSizes or SetFocusBlurPercent.
    /// </summary>
    event Action<int> ToolSizeAdjustmentRequested;
    event Action<int> FocusBlurAdjustmentRequested;
    event Action<Point, bool> RadialMenuClickRequested;
    event Action<RadialStyleSelectionRequest>? RadialStyleSelectionRequested;
    event Action<System.Windows.Media.Color>? EyedropperColorCaptureConfirmed;
    event Action? EyedropperCaptureCancelled;
    event Action PointerModeEscapeRequested;
    event Action PinnedRadialPointerHoverRequested;
    event Action<Point> PinnedRadialHoverRequested;
    event Action<Point> PinnedRadialDragRequested;
    event Action MoveModeRequested;
    event Action<ToolShortcutAction>? ToolShortcutRequested;
    event Action<string>? ShortcutActionRequested;
    /// <summary>
    /// A confirmed region arrives as a ScreenshotCaptureRequest, the same type
    /// RecordingStartRequested carries, so one selection can feed either a still capture or a
    /// recording.
    /// </summary>
    event Action<ScreenshotCaptureRequest> ScreenshotCaptureConfirmed;
    event Action ScreenshotCaptureCancelled;
    event Action? ScreenshotSelectionPendingConfirmationReached;
    event Action<ScreenshotCaptureRequest> RecordingStartRequested;
    /// <summary>
    /// These recording events let overlay controls drive the recorder, and the owner sends the
    /// resulting state back through SetRecordingState, SetRecordingVideoQuality and
    /// SetRecordingZoomLevel.
    /// </summary>
    event Action RecordingPauseRequested;
    event Action RecordingResumeRequested;
    event Action RecordingStopRequested;
    event Action RecordingCancelRequested;
    event Action ScreenshotFreezeToggleRequested;
    event Action<VideoRecordingZoomLevel> RecordingZoomLevelRequested;
    event Action<bool> RecordingCursorCaptureToggled;
    event Action<bool> RecordingSystemAudioCaptureToggled;
    event Action<bool> RecordingMicrophoneCaptureToggled;
    event Action<VideoRecordingQuality> RecordingVideoQualityChanged;
    event Action<float> RecordingSpeedMultiplierRequested;
    event Action<ScreenshotMode>? ScreenshotCaptureModeChanged;
    event Action<bool>? LayoutEditModeChanged;
    event Action? LayoutResetRequested;
    event Action? InteractionObserved;
    event Action? IdleCanvasPrimaryClickRequested;
    event Action<IdleSecondaryInputKind, int>? IdleCanvasSecondaryInputRequested;
    event Action<bool>? BatchDeleteCompleted;
    event Action? PendingScreenshotBackgroundClickRequested;
    event Action ScreenshotSelectionEditExitRequested;
    event Action? ScreenshotRecordingControlsClicked;
    event Action<bool>? ScreenshotAutoCaptureRunningChanged;
    event Action<int>? OverlayBoundsRecoveryFailed;
    event Action? CaptureSelectionBookmarksChanged;
    void Start();
    void ShowAnchor(Point position);
    void HideAnchor();
    void ShowRadialMenu(Point origin);
    void ShowRadialMenuAnchored(Point origin);
    void SetRadialMenuPosition(Point origin);
    void HideRadialMenu();
    void HideRadialMenuImmediate();
    /// <summary>
    /// Hovered and selected sectors are separate arguments, so one sector can show as selected
    /// while another is hovered; null means no sector in that role.
    /// </summary>
    void HighlightSelection(RadialMenuSector? hoveredSector, RadialMenuSector? selectedSector = null);
    /// <summary>
    /// Options are later addressed by their string ids, the same ids that HighlightSubmenuSelection
    /// and SetLayoutVisibility's hidden-option set take.
    /// </summary>
    void ShowSubmenu(RadialMenuSector mainSector, IReadOnlyList<RadialSubOption> options);
    void HideSubmenu();
    void HighlightSubmenuSelection(string? selectedOptionId, string? hoveredOptionId = null, IReadOnlyCollection<string>? enabledOptionIds = null);
    void SetCenterFontPreview(DrawingFontId? fontId, bool bold = false, bool italic = false, bool underline = false);
    void UpdateRadialHoverTooltip(string? text, Point cursorPosition);
    void ShowStatusMessage(string text, TimeSpan? duration = null);
    void ShowActionFeedbackNearCursor(string text, Point cursorPosition);
    void SetTool(DrawingTool tool);
    void SetTemporaryToolOverride(TemporaryToolOverrideKind kind, bool active);
    void SetForceNativeMouseCursor(bool forceNativeMouseCursor);
    void SetDrawingLifetime(DrawingLifetimeOption lifetime);
    void SetTimedExpirationSuppressed(bool suppressed);
    void SetTextAlignment(TextAlignmentMode alignment);
    void SetMouseHighlightEnabled(bool enabled);
    void SetPointerSpotlightEnabled(bool enabled);
    void SetPointerSpotlightActive(bool active);
    void SetMainIcon(RadialMenuSector sector, string iconAssetPath);
    void SetMainSectorOrder(IReadOnlyList<RadialMenuSector> orderedSectors);
    void SetLayoutVisibility(bool isLayoutEditMode, IReadOnlyCollection<RadialMenuSector> hiddenMainSectors, IReadOnlyCollection<string> hiddenSubmenuOptionIds, bool isColorPaletteHidden);
    void SetToolSizes(double penSize, double highlighterSize, double shapeSize);
    void SetPostItToolState(double defaultSize, bool isLayerVisible);
    void SetStrokeStyleDashed(bool isDashed);
    void SetFocusBlurPercent(int percent);
    void SetRadialStyle(System.Windows.Media.Color color, double opacity, double brightness);
    void SetEyedropperSlotPreviewColor(System.Windows.Media.Color color);
    void SetRadialPinned(bool pinned);
    /// <summary>
    /// Starts a capture whose result comes back through EyedropperColorCaptureConfirmed or
    /// EyedropperCaptureCancelled, while StopEyedropperCapture ends it from the caller's side.
    /// </summary>
    void StartEyedropperCapture();
    void StopEyedropperCapture();
    void EmphasizeToolPreview(string? temporaryFeedback);
    void SetDrawingsVisible(bool visible);
    void SetScreenFreezeBackground(ScreenFreezeCapture? capture);
    void SetCaptureSuppressed(bool suppressed);
    /// <summary>
    /// The outcome returns through ScreenshotCaptureConfirmed or ScreenshotCaptureCancelled, and
    /// TryConfirmScreenshotCapture can confirm a pending selection from the caller's side.
    /// </summary>
    void StartScreenshotMode(ScreenshotMode mode);
    void CancelScreenshotMode();
    /// <summary>
    /// This setter and ExportCaptureSelectionBookmarks exchange the same snapshot type, so an
    /// exported snapshot can be handed back later; CaptureSelectionBookmarksChanged signals when a
    /// fresh export is worth taking.
    /// </summary>
    void SetCaptureSelectionBookmarks(CaptureSelectionBookmarksSnapshot snapshot);
    CaptureSelectionBookmarksSnapshot ExportCaptureSelectionBookmarks();
    void CompleteCaptureSelectionWorkflow(bool succeeded, bool commitIfCancelledWithBookmark = false);
    void SetScreenshotSelectionEditable(bool editable);
    void SetScreenshotCaptureWireframeSuppressed(bool suppressed);
    void SetScreenshotCaptureSelectionPadding(int paddingPixels);
    void SetRecordingState(RecordingWorkflowState state, TimeSpan effectiveDuration);
    void SetScreenshotFreezeLocked(bool isLocked);
    void SetRecordingVideoQuality(VideoRecordingQuality quality);
    void SetRecordingZoomLevel(VideoRecordingZoomLevel zoomLevel);
    void SetRecordingZoomFrameState(VideoRecordingZoomFrameState? frameState);
    void RegisterGlobalInputLabelWheel(int delta);
    /// <summary>
    /// Read the out bounds only after a true return.
    /// </summary>
    bool TryGetRecordingControlsBoundsGlobal(out Rect boundsGlobalPixels);
    bool HasPendingScreenshotSelection();
    bool TryConfirmScreenshotCapture();
    bool HasPendingPrintscreenSelection();
    bool HasPendingPrintscreenBookmarkPreviewSelection();
    bool IsScreenshotAutoCaptureRunning();
    bool IsAnyTextEditingActive();
    bool IsSelectionOrPointWorkflowActive();
    void StopScreenshotAutoCapture();
    bool HasInputLabelElement();
    bool RemoveAllInputLabelElements();
    /// <summary>
    /// The returned Guid is the token that AnchorScreenshotAnnotationSession and
    /// EndScreenshotAnnotationSession take, so keep it from Begin and pass that same value to both.
    /// </summary>
    Guid BeginScreenshotAnnotationSession();
    void AnchorScreenshotAnnotationSession(Guid sessionToken);
    void EndScreenshotAnnotationSession(Guid sessionToken, bool restore);
    bool TryCaptureAnnotationRegion(ScreenshotRegion region, out byte[] pngBytes);
    /// <summary>
    /// Both take a global point, so a caller can check HasZoomLevelAtPoint before
    /// TryStepOutZoomAtPoint, whose bool reports whether a step out happened.
    /// </summary>
    bool HasZoomLevelAtPoint(Point globalPoint);
    bool TryStepOutZoomAtPoint(Point globalPoint);
    /// <summary>
    /// Slots are addressed by an int index throughout, and ExportSlotDocuments keys its documents
    /// by that same index.
    /// </summary>
    void LoadSlotsState(SlotsState state);
    void SwitchToSlot(int slotIndex);
    int GetActiveSlotIndex();
    IReadOnlyDictionary<int, SlotDocument> ExportSlotDocuments();
    bool SlotHasContent(int slotIndex);
    bool SlotHasBackground(int slotIndex);
    bool RemoveActiveSlotBackground();
    bool HasPostItElements();
    void SetPostItLayerVisible(bool visible);
    void ClearPostIts();
    void ClearDrawings();
    void ClearFocusRegions();
    void ClearUndoRedoHistory();
    void UndoDrawings();
    void RedoDrawings();
    /// <summary>
    /// Selection edits report through their bool whether they acted; HasInternalSelectionClipboard
    /// tells whether TryPasteInternalSelection has anything to paste.
    /// </summary>
    bool TryDeleteSelection();
    bool TryToggleDashedOnSelection();
    bool TryPasteClipboardImageAsSnapshot();
    bool TryDuplicateSelection();
    bool TryCopySelection();
    bool HasInternalSelectionClipboard { get; }
    bool TryPasteInternalSelection();
    bool CanSafelyAutoEnterIdle();
    void EnsureKeyboardFocusForIdleShortcuts();
    double GetRadialPerMonitorScale();
}
