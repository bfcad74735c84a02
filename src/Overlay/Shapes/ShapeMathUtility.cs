/*
 * Shared geometry helpers for the shapes: rectangle normalization, distance, 8-way line snapping,
 * and three ways of finding the heading at the end of a stroke. The heading helpers walk the
 * points backward from the last one. They skip segments shorter than minSegmentLength, so jitter
 * at the end of a stroke does not decide the direction. They report failure through their bool
 * result, with a default vector.
 */
using System.Windows;
using System.Collections.Generic;

namespace QuickPen.App.Overlay.Shapes;

public static class ShapeMathUtility
{
    /// <summary>
    /// Accepts the two corners in any order. Example: (5,2) and (1,8) give a rect at (1,2) of size
    /// 4 by 6.
    /// </summary>
    public static Rect NormalizeDragRect(Point a, Point b)
    {
        var left = Math.Min(a.X, b.X);
        var top = Math.Min(a.Y, b.Y);
        var right = Math.Max(a.X, b.X);
        var bottom = Math.Max(a.Y, b.Y);
        return new Rect(left, top, right - left, bottom - top);
    }

    public static double Distance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    public static Point SnapLineTo8Directions(Point start, Point current)
    {
        var delta = current - start;
        var length = delta.Length;
        if (length <= double.Epsilon)
        {
            // A zero-length drag has no angle, so it is returned unchanged.
            return current;
        }

        // The angle is rounded to the nearest multiple of 45 degrees, and the original length is
        // kept. Example: delta (10,3) is about 16.7 degrees and rounds to 0, giving an end about
        // 10.44 to the right of start at the same y. Math.Round's default rounds exact midpoints
        // to even.
        var angle = Math.Atan2(delta.Y, delta.X);
        const double step = Math.PI / 4;
        var snapped = Math.Round(angle / step) * step;
        return new Point(start.X + (Math.Cos(snapped) * length), start.Y + (Math.Sin(snapped) * length));
    }

    public static bool TryGetLastValidDirection(IReadOnlyList<Point> points, double minSegmentLength, out Vector direction)
    {
        // Returns the unit direction of the last segment that is long enough. Fails with fewer
        // than two points or when every segment is short.
        for (var i = points.Count - 1; i > 0; i--)
        {
            var delta = points[i] - points[i - 1];
            if (delta.Length < minSegmentLength)
            {
                continue;
            }

            delta.Normalize();
            direction = delta;
            return true;
        }

        direction = default;
        return false;
    }

    /// <summary>
    /// Direction of the tail using a fixed total distance. See also <see cref="TryGetTailDirectionFromLastPercent"/>.
    /// </summary>
    public static bool TryGetTailDirection(IReadOnlyList<Point> points, double tailSampleLength, double minSegmentLength, out Vector direction)
    {
        if (points.Count < 2 || tailSampleLength <= 0)
        {
            direction = default;
            return false;
        }

        var end = points[^1];
        var tailAccum = 0d;
        var start = end;

        // Short segments add nothing to the running length, and start moves back only past long
        // ones. The chord from start to end therefore still spans any short segments in between.
        for (var i = points.Count - 1; i > 0; i--)
        {
            var segDelta = points[i] - points[i - 1];
            var seg = segDelta.Length;
            if (seg < minSegmentLength)
            {
                continue;
            }

            tailAccum += seg;
            start = points[i - 1];

            if (tailAccum >= tailSampleLength)
            {
                break;
            }
        }

        // The heading is the chord from start to the last point. If the tail doubles back and the
        // chord is shorter than minSegmentLength, the last long segment is used instead.
        var delta = end - start;
        if (delta.Length < minSegmentLength)
        {
            return TryGetLastValidDirection(points, minSegmentLength, out direction);
        }

        delta.Normalize();
        direction = delta;
        return true;
    }

    /// <summary>
    /// Tail direction based on a percentage of total stroke length: walks from the end until
    /// accumulated length reaches max(totalLength * tailPercent, minSegmentLength); the direction returned
    /// is that of the last segment at least minSegmentLength long.
    /// </summary>
    /// <param name="tailPercent">e.g. 0.01 for 1% of total arc length.</param>
    public static bool TryGetTailDirectionFromLastPercent(IReadOnlyList<Point> points, double tailPercent, double minSegmentLength, out Vector direction)
    {
        if (points.Count < 2 || tailPercent <= 0)
        {
            direction = default;
            return false;
        }

        // Total arc length counts every segment, short ones included.
        var total = 0d;
        for (var i = 1; i < points.Count; i++)
        {
            var seg = (points[i] - points[i - 1]).Length;
            total += seg;
        }

        // A stroke shorter than minSegmentLength overall has no usable tail.
        if (total < minSegmentLength)
        {
            direction = default;
            return false;
        }

        // Example: a total of 500 with tailPercent 0.01 gives a target of 5, raised to
        // minSegmentLength when that is larger.
        var targetArc = Math.Max(total * tailPercent, minSegmentLength);
        var end = points[^1];
        var accum = 0d;
        Vector? acc = null;

        for (var i = points.Count - 1; i > 0; i--)
        {
            var segDelta = points[i] - points[i - 1];
            var seg = segDelta.Length;
            if (seg < minSegmentLength)
            {
                continue;
            }

            if (acc is null)
            {
                // Normalized here, so the returned direction is a unit vector.
                segDelta.Normalize();
                acc = segDelta;
            }

            accum += seg;

            if (accum >= targetArc)
            {
                break;
            }
        }

        // Reached when every segment is short even though the total is not, for example a stroke
        // made of many tiny steps.
        if (acc is null)
        {
            direction = default;
            return false;
        }

        direction = acc.Value;
        return true;
    }
}
