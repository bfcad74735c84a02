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
}
