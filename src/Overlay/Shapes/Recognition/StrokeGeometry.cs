using System;
using System.Collections.Generic;
using System.Windows;

namespace QuickPen.App.Overlay.Shapes.Recognition;

/// <summary>
/// Pure geometry helpers used by the shape recognizers. All functions operate on
/// ordered point sequences captured during overlay drawing.
/// Coordinates are in WPF DIPs.
/// </summary>
public static class StrokeGeometry
{
    /// <summary>
    /// Removes consecutive duplicate points (within an epsilon) so downstream
    /// operations don't degenerate when WPF reports several samples at the same
    /// mouse location within a frame.
    /// </summary>
    public static List<Point> Dedupe(IReadOnlyList<Point> points, double minDistance = 0.5)
    {
        var result = new List<Point>(points.Count);
        foreach (var point in points)
        {
            // Compares with the last kept point, not the last raw one, so a slow drift of many
            // sub-0.5 steps is thinned rather than kept whole.
            if (result.Count == 0 || Distance(result[^1], point) >= minDistance)
                result.Add(point);
        }

        // This fallback only runs for a non-empty input, since the first point is always kept.
        if (result.Count == 0 && points.Count > 0)
            result.Add(points[0]);

        return result;
    }

    /// <summary>
    /// Re-samples a polyline to a fixed number of points distributed at
    /// equal arc-length intervals. The first and last input points are preserved.
    /// </summary>
    public static List<Point> Resample(IReadOnlyList<Point> points, int sampleCount)
    {
        // At least 2 samples so that interval below never divides by zero.
        sampleCount = Math.Max(2, sampleCount);
        var output = new List<Point>(sampleCount);
        if (points.Count == 0)
            return output;

        // A single point or a zero-length path is repeated sampleCount times, so callers always
        // get the requested count.
        if (points.Count == 1)
        {
            for (int i = 0; i < sampleCount; i++)
                output.Add(points[0]);
            return output;
        }

        var totalLength = PathLength(points);
        if (totalLength <= double.Epsilon)
        {
            for (int i = 0; i < sampleCount; i++)
                output.Add(points[0]);
            return output;
        }

        // sampleCount-1 gaps between sampleCount samples: a 630-unit path at 64 samples gives an
        // interval of 10.
        var interval = totalLength / (sampleCount - 1);
        output.Add(points[0]);

        double accumulated = 0;
        int srcIndex = 1;
        Point prev = points[0];

        // Stops one short of sampleCount; the last slot is filled with the true end point below,
        // so float drift cannot drop it.
        while (srcIndex < points.Count && output.Count < sampleCount - 1)
        {
            var current = points[srcIndex];
            var segment = Distance(prev, current);

            if (accumulated + segment >= interval)
            {
                // Interpolate the next sample inside the current segment.
                var ratio = (interval - accumulated) / segment;
                if (segment <= double.Epsilon)
                    ratio = 0;

                var sample = new Point(
                    prev.X + ((current.X - prev.X) * ratio),
                    prev.Y + ((current.Y - prev.Y) * ratio));
                output.Add(sample);
                // The new sample becomes prev without advancing srcIndex, so one long segment can
                // yield several samples.
                prev = sample;
                accumulated = 0;
            }
            else
            {
                accumulated += segment;
                prev = current;
                srcIndex++;
            }
        }

        // Pads with the final input point, which also covers rounding that leaves the loop short.
        while (output.Count < sampleCount)
            output.Add(points[^1]);

        return output;
    }

    /// <summary>
    /// Lightweight moving-average smoother used to knock out hand jitter
    /// without distorting the overall stroke shape.
    /// </summary>
    public static List<Point> Smooth(IReadOnlyList<Point> points, int radius = 1)
    {
        // Two or fewer points are copied unchanged because both would be endpoints anyway.
        if (radius <= 0 || points.Count <= 2)
            return new List<Point>(points);

        var output = new List<Point>(points.Count);
        for (int i = 0; i < points.Count; i++)
        {
            // Endpoints stay fixed so start, end and closure gap are not pulled inward.
            if (i == 0 || i == points.Count - 1)
            {
                output.Add(points[i]);
                continue;
            }

            // With radius 1 each interior point becomes the mean of itself and its two neighbours.
            int lo = Math.Max(0, i - radius);
            int hi = Math.Min(points.Count - 1, i + radius);
            double sumX = 0;
            double sumY = 0;
            for (int j = lo; j <= hi; j++)
            {
                sumX += points[j].X;
                sumY += points[j].Y;
            }

            int count = hi - lo + 1;
            output.Add(new Point(sumX / count, sumY / count));
        }

        return output;
    }

    /// <summary>
    /// Ramer-Douglas-Peucker simplification. Keeps points whose perpendicular
    /// distance from the simplified polyline exceeds <paramref name="epsilon"/>.
    /// </summary>
    public static List<Point> RamerDouglasPeucker(IReadOnlyList<Point> points, double epsilon)
    {
        // Fewer than 3 points cannot lose anything, so a copy is returned.
        if (points.Count < 3)
            return new List<Point>(points);

        var keep = new bool[points.Count];
        // Endpoints are always kept regardless of epsilon.
        keep[0] = true;
        keep[^1] = true;

        SimplifySection(points, 0, points.Count - 1, epsilon, keep);

        var result = new List<Point>();
        for (int i = 0; i < points.Count; i++)
        {
            if (keep[i])
                result.Add(points[i]);
        }

        return result;
    }

    private static void SimplifySection(
        IReadOnlyList<Point> points,
        int first,
        int last,
        double epsilon,
        bool[] keep)
    {
        // Sections with no interior point have nothing to test.
        if (last <= first + 1)
            return;

        double maxDistance = 0;
        int splitIndex = first;

        for (int i = first + 1; i < last; i++)
        {
            double distance = PerpendicularDistance(points[i], points[first], points[last]);
            if (distance > maxDistance)
            {
                maxDistance = distance;
                splitIndex = i;
            }
        }

        // Only deviations strictly above epsilon split the section; recursion depth grows with the
        // number of kept points.
        if (maxDistance > epsilon)
        {
            keep[splitIndex] = true;
            SimplifySection(points, first, splitIndex, epsilon, keep);
            SimplifySection(points, splitIndex, last, epsilon, keep);
        }
    }

    /// <summary>
    /// Perpendicular distance from a point to the segment defined by its endpoints,
    /// clamping to the segment to avoid extrapolating outside the shape.
    /// </summary>
    public static double PerpendicularDistance(Point point, Point a, Point b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double lengthSquared = (dx * dx) + (dy * dy);

        // A zero-length segment falls back to plain point distance, which is what closed loops hit
        // when first and last coincide.
        if (lengthSquared <= double.Epsilon)
            return Distance(point, a);

        double t = (((point.X - a.X) * dx) + ((point.Y - a.Y) * dy)) / lengthSquared;
        // Clamping measures to the nearest point on the segment rather than the infinite line.
        t = Math.Clamp(t, 0, 1);

        var projection = new Point(a.X + (t * dx), a.Y + (t * dy));
        return Distance(point, projection);
    }

    public static double Distance(Point a, Point b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    public static double PathLength(IReadOnlyList<Point> points)
    {
        double length = 0;
        for (int i = 1; i < points.Count; i++)
            length += Distance(points[i - 1], points[i]);
        return length;
    }

    public static Rect Bounds(IReadOnlyList<Point> points)
    {
        // Rect.Empty has infinite/negative size, so callers must not rely on Width for an empty
        // list.
        if (points.Count == 0)
            return Rect.Empty;

        double left = points[0].X;
        double top = points[0].Y;
        double right = points[0].X;
        double bottom = points[0].Y;

        foreach (var point in points)
        {
            left = Math.Min(left, point.X);
            top = Math.Min(top, point.Y);
            right = Math.Max(right, point.X);
            bottom = Math.Max(bottom, point.Y);
        }

        return new Rect(left, top, right - left, bottom - top);
    }

    public static Point Centroid(IReadOnlyList<Point> points)
    {
        // An empty list gives the origin.
        if (points.Count == 0)
            return default;

        double sumX = 0;
        double sumY = 0;
        foreach (var point in points)
        {
            sumX += point.X;
            sumY += point.Y;
        }

        return new Point(sumX / points.Count, sumY / points.Count);
    }

    /// <summary>
    /// Absolute shoelace area of the polygon formed by the points.
    /// </summary>
    public static double PolygonArea(IReadOnlyList<Point> points)
    {
        if (points.Count < 3)
            return 0;

        double twiceArea = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            // Wraps to the first point, so the polygon is closed implicitly and need not repeat
            // its start.
            var q = points[(i + 1) % points.Count];
            twiceArea += (p.X * q.Y) - (q.X * p.Y);
        }

        // Absolute value makes the result independent of drawing direction; self-intersecting
        // outlines can cancel out and shrink it.
        return Math.Abs(twiceArea) / 2d;
    }

    /// <summary>
    /// Angle (radians) at <paramref name="b"/> formed between <paramref name="a"/>-b and b-<paramref name="c"/>.
    /// </summary>
    public static double AngleAt(Point a, Point b, Point c)
    {
        var v1 = new Vector(a.X - b.X, a.Y - b.Y);
        var v2 = new Vector(c.X - b.X, c.Y - b.Y);
        // A zero-length arm is treated as a straight angle, pi.
        if (v1.Length <= double.Epsilon || v2.Length <= double.Epsilon)
            return Math.PI;

        double cos = ((v1.X * v2.X) + (v1.Y * v2.Y)) / (v1.Length * v2.Length);
        return Math.Acos(Math.Clamp(cos, -1d, 1d));
    }
}
