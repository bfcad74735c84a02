/*
 * Every tool the overlay can be set to through IOverlayHost.SetTool. Members keep implicit values
 * from 0 upward in declaration order, so inserting one renumbers every member after it.
 */
using QuickPen.App.Overlay.Shapes;

namespace QuickPen.App.Domain;

public enum DrawingTool
{
    Pen,
    Highlighter,
    Eraser,
    Pointer,
    Counter,
    Text,
    LabelText,
    ArrowPen,
    ShapeCircle,
    ShapeRectangle,
    ShapeMultiPoint,
    ShapeLine,
    ShapeArrow,
    ShapeCircleFilled,
    ShapeRectangleFilled,
    ShapeMultiPointFilled,
    FocusBlur,
    FocusSpotlight,
    FocusMask,
    FocusSnapshot,
    Move,
    HighlighterMultiPoint,
    Zoom,
    InputLabel,
    Idle,
    BackgroundSolid,
    BackgroundPattern,
    BackgroundBlackCanvas,
    PostIt
}
