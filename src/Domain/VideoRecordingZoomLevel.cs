/*
 * Each value equals its zoom factor, 1 to 4, so a default of zero matches no member.
 */
namespace QuickPen.App.Domain;

public enum VideoRecordingZoomLevel
{
    Zoom1x = 1,
    Zoom2x = 2,
    Zoom3x = 3,
    Zoom4x = 4
}
