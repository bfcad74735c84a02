/*
 * Stores the recording workflow state with a never-negative elapsed time and formats durations as
 * minutes:seconds; two record structs carry a selection session and a recording outcome.
 */
using QuickPen.App.Domain;

namespace QuickPen.App.Overlay.Recording;

public readonly record struct CaptureRegionSelectionSession(ScreenshotMode Mode, ScreenshotRegion Region);

public readonly record struct RecordingCompleteInfo(
    ScreenshotMode Mode,
    bool Succeeded,
    bool Cancelled,
    string? FilePath,
    string? FailureReason);

public sealed class RecordingOverlayController
{
    private TimeSpan _elapsed = TimeSpan.Zero;

    public RecordingWorkflowState State { get; private set; }

    public TimeSpan Elapsed => _elapsed;

    public void SetState(RecordingWorkflowState state, TimeSpan elapsed)
    {
        State = state;
        _elapsed = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
    }

    public static string FormatElapsed(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // Minutes are whole total minutes and do not wrap at an hour, so 1 h 2 min 5 s gives
        // 62:05.
        return $"{Math.Floor(elapsed.TotalMinutes):00}:{elapsed.Seconds:00}";
    }
}
