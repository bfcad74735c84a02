/*
 * Wraps a fixed rectangle as an ISnappable whose snap bounds never change.
 */
using System.Windows;

namespace QuickPen.App.Snapping;

public readonly struct SnapTarget : ISnappable
{
    public SnapTarget(Rect bounds)
    {
        Bounds = bounds;
    }

    public Rect Bounds { get; }

    public Rect GetSnapBounds() => Bounds;
}
