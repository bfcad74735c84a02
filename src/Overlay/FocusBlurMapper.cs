/*
 * Maps a blur percent, clamped to 10–100, linearly onto radius 2–28.
 */
namespace QuickPen.App.Overlay;

internal static class FocusBlurMapper
{
    public static double ToRadius(int percent)
    {
        var clamped = Math.Clamp(percent, 10, 100);
        return 2d + ((clamped - 10) / 90d) * 26d;
    }
}
