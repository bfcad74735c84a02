/*
 * Mouse icons an input label can show; None is the zero default.
 */
namespace QuickPen.App.Domain;

public enum InputLabelMouseIconKind
{
    None,
    LeftClick,
    RightClick,
    MiddleClick,
    ScrollUp,
    ScrollDown
}
