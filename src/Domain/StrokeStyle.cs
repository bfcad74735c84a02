/*
 * Stroke line style, solid or dashed; Solid is the zero default.
 */
namespace QuickPen.App.Domain;

public enum StrokeStyle
{
    Solid,
    Dashed
}
