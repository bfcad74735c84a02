/*
 * Applies modifier constraints to drag geometry, either squaring a drag or building a rectangle
 * around a center point.
 */
using System.Windows;

namespace QuickPen.App.Overlay.Shapes;

public static class ShapeConstraintUtility
{
    /// <summary>
    /// Makes both axis distances equal to the larger one while preserving drag direction.
    /// </summary>
    public static Point ApplyEqualAxisConstraint(Point start, Point current)
    {
        var dx = current.X - start.X;
        var dy = current.Y - start.Y;
        // Example: start (0,0) and current (3,-5) give a size of 5 and the result (5,-5).
        var minSize = Math.Max(Math.Abs(dx), Math.Abs(dy));

        var x = start.X + (dx >= 0 ? minSize : -minSize);
        var y = start.Y + (dy >= 0 ? minSize : -minSize);
        return new Point(x, y);
    }

    public static Rect BuildCenteredRect(Point center, Point edge, bool constrained)
    {
        // Example: center (10,10) and edge (13,14) give the rect (7,6,6,8), or (6,6,8,8) when
        // constrained.
        var halfWidth = Math.Abs(edge.X - center.X);
        var halfHeight = Math.Abs(edge.Y - center.Y);

        if (constrained)
        {
            halfWidth = halfHeight = Math.Max(halfWidth, halfHeight);
        }

        return new Rect(center.X - halfWidth, center.Y - halfHeight, halfWidth * 2, halfHeight * 2);
    }
}
