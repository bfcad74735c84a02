/*
 * Immutable per-frame values: zoom level, recording region, camera viewport, overlay visibility
 * and opacity.
 */
namespace QuickPen.App.Domain;

public readonly record struct VideoRecordingZoomFrameState(
    VideoRecordingZoomLevel ZoomLevel,
    ZoomRect RecordingRegion,
    ZoomRect CameraViewport,
    bool OverlayVisible,
    double OverlayOpacity);
