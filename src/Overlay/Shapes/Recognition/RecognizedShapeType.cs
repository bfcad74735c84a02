/*
 * Shape kinds a recognizer can report; None is the zero default.
 */
namespace QuickPen.App.Overlay.Shapes.Recognition;

public enum RecognizedShapeType
{
    None,
    Line,
    Ellipse,
    Rectangle,
    RoundedRectangle,
    CurvedLine,
    CurvedArrow,
    GenericClosedShape
}
