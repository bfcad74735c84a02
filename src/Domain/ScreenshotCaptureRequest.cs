/*
 * Immutable description of one capture. Mode and region are required, and the optional values
 * default to cursor included, both audio sources off, selection not kept, high video quality and
 * 1x speed.
 */
namespace QuickPen.App.Domain;

public readonly record struct ScreenshotCaptureRequest(
    ScreenshotMode Mode,
    ScreenshotRegion Region,
    bool KeepSelectionActive = false,
    bool IsAutoCapture = false,
    bool IncludeCursorInCapture = true,
    bool IncludeSystemAudioInCapture = false,
    bool IncludeMicrophoneAudioInCapture = false,
    VideoRecordingQuality VideoQuality = VideoRecordingQuality.High,
    float SpeedMultiplier = 1f,
    string? SelectionProcessName = null);
