using QuickPen.App.Domain;

namespace QuickPen.App.Overlay.Shapes;

/// <summary>
/// Tools that render using the continuous layer fill path (solid under strokes),
/// not fill-hatch UI. Keeps settings UI and overlay behavior consistent.
/// </summary>
public static class ShapeSolidFillToolPolicy
{
    /// <summary>
    /// Listed tools get a solid fill beneath their strokes instead of hatch lines; settings and
    /// rendering both read this one list.
    /// </summary>
    public static bool UsesContinuousFill(DrawingTool tool) =>
        tool is DrawingTool.Highlighter
            or DrawingTool.ShapeCircleFilled
            or DrawingTool.ShapeRectangleFilled
            or DrawingTool.ShapeMultiPointFilled
            or DrawingTool.HighlighterMultiPoint;
}
