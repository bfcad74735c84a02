/*
 * Produces the point lists for drag shapes and click-placed polygons. Ellipse and rectangle first
 * resolve a bounding rectangle, either centered on the start point or spanned from start to the
 * current point, optionally squared. They return an empty path when that rectangle has no width or
 * no height. Lines can optionally snap to 45-degree steps.
 */
using System.Windows;
using System.Collections.Generic;
using System.Linq;

namespace QuickPen.App.Overlay.Shapes;

public sealed class ShapeGeometryBuilder
{
    public IReadOnlyList<Point> BuildEllipse(Point start, Point current, bool constrained = false, bool centeredFromStart = false)
    {
        var rect = centeredFromStart
            ? ShapeConstraintUtility.BuildCenteredRect(start, current, constrained)
            : ShapeMathUtility.NormalizeDragRect(start, constrained ? ShapeConstraintUtility.ApplyEqualAxisConstraint(start, current) : current);
        if (rect.Width < double.Epsilon || rect.Height < double.Epsilon)
        {
            return Array.Empty<Point>();
        }

        var center = new Point(rect.X + (rect.Width / 2d), rect.Y + (rect.Height / 2d));
        var rx = rect.Width / 2d;
        var ry = rect.Height / 2d;
        const int segments = 72;
        var points = new List<Point>(segments + 1);

        // 72 steps of 5 degrees give 73 points, the last equal to the first, so the outline is
        // closed.
        for (var i = 0; i <= segments; i++)
        {
            var angle = (2 * Math.PI * i) / segments;
            points.Add(new Point(
                center.X + (Math.Cos(angle) * rx),
                center.Y + (Math.Sin(angle) * ry)));
        }

        return points;
    }

    public IReadOnlyList<Point> BuildRectangle(Point start, Point current, bool constrained = false, bool centeredFromStart = false)
    {
        var rect = centeredFromStart
            ? ShapeConstraintUtility.BuildCenteredRect(start, current, constrained)
            : ShapeMathUtility.NormalizeDragRect(start, constrained ? ShapeConstraintUtility.ApplyEqualAxisConstraint(start, current) : current);
        if (rect.Width < double.Epsilon || rect.Height < double.Epsilon)
        {
            return Array.Empty<Point>();
        }

        // Five points with the first repeated, so the outline closes. Corners run top-left,
        // top-right, bottom-right, bottom-left.
        return new[]
        {
            new Point(rect.Left, rect.Top),
            new Point(rect.Right, rect.Top),
            new Point(rect.Right, rect.Bottom),
            new Point(rect.Left, rect.Bottom),
            new Point(rect.Left, rect.Top)
        };
    }

    public IReadOnlyList<Point> BuildLine(Point start, Point current, bool snap)
    {
        var end = snap ? ShapeMathUtility.SnapLineTo8Directions(start, current) : current;
        // Always returns two points, even when start and end coincide.
        return new[] { start, end };
    }

    public IReadOnlyList<Point> BuildPoly(IReadOnlyList<Point> points, bool close)
    {
        if (points.Count == 0)
        {
            return Array.Empty<Point>();
        }

        // Fewer than three points cannot close, so they are returned open. Non-empty results are
        // new lists, separate from the input.
        if (!close || points.Count < 3)
        {
            return points.ToList();
        }

        var shaped = points.ToList();
        shaped.Add(points[0]);
        return shaped;
    }
}
