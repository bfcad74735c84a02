/*
 * Maps a zoom level to its numeric scale factor.
 */
namespace QuickPen.App.Domain;

public static class VideoRecordingZoomLevelExtensions
{
    public static double Factor(this VideoRecordingZoomLevel level)
    {
        // Any level not listed here, including undefined enum values, yields 1.0, an identity
        // scale.
        return level switch
        {
            VideoRecordingZoomLevel.Zoom2x => 1.4,
            VideoRecordingZoomLevel.Zoom3x => 2.4,
            VideoRecordingZoomLevel.Zoom4x => 4.0,
            _ => 1.0
        };
    }
}
