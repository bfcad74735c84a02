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

    /// <summary>
    /// Where a moment of recorded time lands in the output: each segment before it counts at its own
    /// speed. 10 s at 1x then 10 s at 2x put recorded second 15 at output second 12.5.
    /// </summary>
    public double MapRecordedToOutputSeconds(double recordedSeconds)
    {
        double output = 0;
        foreach (var segment in Segments)
        {
            if (recordedSeconds <= segment.RealStartTime)
            {
                break;
            }

            var end = Math.Min(recordedSeconds, segment.RealEndTime);
            output += new RecordingSpeedSegment(segment.RealStartTime, end, segment.SpeedMultiplier).OutputDuration;
        }

        return output;
    }
}
