/*
 * A drawing in progress that reports whether it is active and can be cancelled.
 */
namespace QuickPen.App.Overlay.Shapes;

public interface IDrawingSession
{
    bool IsActive { get; }
    void Cancel();
}
