/*
 * Input kinds reported by IdleCanvasSecondaryInputRequested: right click, middle click or wheel.
 */
namespace QuickPen.App.Domain;

public enum IdleSecondaryInputKind
{
    RightClick,
    MiddleClick,
    MouseWheel
}
