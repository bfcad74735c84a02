/*
 * Anything that can supply a rectangle to snap against.
 */
using System.Windows;

namespace QuickPen.App.Snapping;

public interface ISnappable
{
    Rect GetSnapBounds();
}
