/*
 * Actions a shortcut can trigger through IOverlayHost.ToolShortcutRequested: tool picks, timer
 * lengths, dashed mode, canvas visibility, clear all and the screenshot tool.
 */
namespace QuickPen.App.Domain;

public enum ToolShortcutAction
{
    Counter,
    Move,
    PostIt,
    Pen,
    ArrowPen,
    Highlighter,
    HighlighterMultiPoint,
    Text,
    LabelText,
    Eraser,
    FocusBlur,
    ShapeArrow,
    TimerDisabled,
    TimerOneSecond,
    TimerTwoSeconds,
    TimerThreeSeconds,
    TimerFourSeconds,
    TimerFiveSeconds,
    ShapeCircle,
    ShapeCircleFilled,
    ShapeRectangle,
    ShapeRectangleFilled,
    ShapeMultiPoint,
    ShapeMultiPointFilled,
    ShapeLine,
    ToggleDashedMode,
    ToggleCanvasVisibility,
    ClearAll,
    ActivateScreenshotTool
}
