/*
 * Move-drag axis: none, horizontal or vertical; None is the zero default.
 */
namespace QuickPen.App.Domain;

public enum MoveDragAxis
{
    None,
    Horizontal,
    Vertical
}
