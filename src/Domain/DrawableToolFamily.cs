/*
 * Drawing tool families; None is the zero, default value.
 */
namespace QuickPen.App.Domain;

public enum DrawableToolFamily
{
    None,
    Brush,
    Marker,
    Arrow,
    Shapes,
    Counter
}
