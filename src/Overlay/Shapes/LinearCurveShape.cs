/*
 * Describes a line between two points that becomes a quadratic Bezier curve when a control point
 * is set. It evaluates points and unit tangents along the line or curve and flattens it into a
 * polyline for drawing. In both forms, t runs from 0 at Start to 1 at End.
 */
using System.Windows;
using System.Collections.Generic;

namespace QuickPen.App.Overlay.Shapes;

internal readonly record struct LinearCurveShape(Point Start, Point End, Point? ControlPoint = null)
{
    private const int DefaultFlattenSegments = 24;

    public bool IsCurved => ControlPoint.HasValue;

    /// <summary>
    /// Without a control point the handle sits at the midpoint. Example: (0,0)-(10,4) gives (5,2),
    /// which lies on the straight line.
    /// </summary>
    public Point HandlePoint => ControlPoint ?? new Point((Start.X + End.X) / 2d, (Start.Y + End.Y) / 2d);

    public Point GetPointAt(double t)
    {
        // Values outside 0 to 1 are clamped, so they return the endpoints instead of extrapolating
        // past them.
        t = Math.Clamp(t, 0d, 1d);
        if (!ControlPoint.HasValue)
        {
            return new Point(
                Start.X + ((End.X - Start.X) * t),
                Start.Y + ((End.Y - Start.Y) * t));
        }

        var p1 = ControlPoint.Value;
        var oneMinusT = 1d - t;

        // Quadratic Bezier: B(t) = (1-t)^2 * P0 + 2(1-t)t * P1 + t^2 * P2
        return new Point(
            (oneMinusT * oneMinusT * Start.X) + (2d * oneMinusT * t * p1.X) + (t * t * End.X),
            (oneMinusT * oneMinusT * Start.Y) + (2d * oneMinusT * t * p1.Y) + (t * t * End.Y));
    }

    public Vector GetTangentAt(double t)
    {
        t = Math.Clamp(t, 0d, 1d);

        // For a straight line, tangent is constant and equals the direction vector
        Vector tangent;
        if (!ControlPoint.HasValue)
        {
            tangent = End - Start;
        }
        else
        {
            // For Bezier: B'(t) = 2(1-t) * (P1 - P0) + 2t * (P2 - P1)
            var p1 = ControlPoint.Value;
            tangent = 2d * (1d - t) * (p1 - Start) + 2d * t * (End - p1);
        }

        // Example: a control point equal to Start makes the derivative zero at t = 0, so the chord
        // direction is used instead.
        if (tangent.Length <= double.Epsilon)
        {
            // Fallback for degenerate Bezier curves - use straight line direction
            tangent = End - Start;
        }

        // When Start equals End, no direction can be found, and a zero vector is returned without
        // normalizing.
        if (tangent.Length > double.Epsilon)
        {
            tangent.Normalize();
        }

        return tangent;
    }

    public IReadOnlyList<Point> BuildFlattenedPath(int segments = DefaultFlattenSegments)
    {
        if (!IsCurved)
        {
            return new[] { Start, End };
        }

        // Curves get at least two segments; the default of 24 gives 25 evenly spaced samples, both
        // ends included. Straight lines skip sampling and return only their endpoints.
        segments = Math.Max(2, segments);
        var points = new List<Point>(segments + 1);
        for (var i = 0; i <= segments; i++)
        {
            points.Add(GetPointAt(i / (double)segments));
        }

        return points;
    }

    public static LinearCurveShape FromPath(IReadOnlyList<Point> path, Point? controlPoint)
    {
        if (path.Count < 2)
        {
            // Fewer than two points give the default value: both ends at the origin and no control
            // point.
            return default;
        }

        // Only the first and last points are kept; interior points are dropped.
        return new LinearCurveShape(path[0], path[^1], controlPoint);
    }
}
