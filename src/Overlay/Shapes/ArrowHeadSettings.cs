/*
 * Holds arrowhead length, width and a minimum segment length, with default values.
 */
namespace QuickPen.App.Overlay.Shapes;

public readonly record struct ArrowHeadSettings(double Length, double Width, double MinSegmentLength)
{
    public static ArrowHeadSettings Default => new(18.0, 12.0, 6.0);
}
