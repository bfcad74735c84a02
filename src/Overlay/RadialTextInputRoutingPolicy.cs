/*
 * Sends text input to the text tool only while the radial is not visible.
 */
namespace QuickPen.App.Overlay;

internal static class RadialTextInputRoutingPolicy
{
    public static bool ShouldRouteToTextTool(bool radialVisible)
    {
        return !radialVisible;
    }
}
