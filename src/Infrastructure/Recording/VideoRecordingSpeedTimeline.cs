using QuickPen.App.Domain;

namespace QuickPen.App.Infrastructure.Recording;

/// <summary>
/// A session whose playback speed can change while it records.
/// </summary>
public interface IVideoRecordingSpeedSession
{
    VideoRecordingSpeedTimeline GetSpeedTimeline();
}

/// <summary>
/// The speed of each stretch of a recording. Segment times are seconds of recorded time (pauses
/// left out) from StartTimestampUtc, so they line up with the audio tracks, which pause with it.
/// </summary>
public sealed class VideoRecordingSpeedTimeline
{
    public DateTime StartTimestampUtc { get; init; }

    public IReadOnlyList<RecordingSpeedSegment> Segments { get; init; } = Array.Empty<RecordingSpeedSegment>();
}
