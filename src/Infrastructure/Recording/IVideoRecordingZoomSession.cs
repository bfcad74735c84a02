using System;
using QuickPen.App.Domain;

namespace QuickPen.App.Infrastructure.Recording;

public interface IVideoRecordingZoomSession
{
    /// <summary>
    /// Raised with the new frame state. A change of level through SetZoomLevel is the input that
    /// drives it.
    /// </summary>
    event Action<VideoRecordingZoomFrameState> ZoomFrameStateChanged;

    VideoRecordingZoomLevel CurrentZoomLevel { get; }

    void SetZoomLevel(VideoRecordingZoomLevel zoomLevel);

    /// <summary>
    /// Every published frame state with the recorded time it was published at, in order.
    /// </summary>
    IReadOnlyList<(TimeSpan RecordedAt, VideoRecordingZoomFrameState State)> GetZoomTimeline();
}
