/*
 * What a zoom click does: nothing, step back, exit to identity, or restore the last root.
 */
namespace QuickPen.App.Infrastructure;

public enum ZoomClickAction
{
    None,
    StepBack,
    ExitToIdentity,
    RestoreLastRoot
}
