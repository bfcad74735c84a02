/*
 * Native ink is chosen only for Pen or ArrowPen while the radial is not logically visible.
 */
using QuickPen.App.Domain;

namespace QuickPen.App.Overlay;

internal static class FreehandInputModePolicy
{
    public static bool ShouldUseNativeInk(DrawingTool tool, bool isRadialLogicallyVisible)
    {
        return !isRadialLogicallyVisible &&
            tool is DrawingTool.Pen or DrawingTool.ArrowPen;
    }
}
