/*
 * Splits a polyline into dash pieces by walking each segment and alternating between a dash length
 * and a gap length. What is left of the current dash or gap carries across vertices, so the
 * pattern runs on around corners without restarting. Each returned piece is its own point list. A
 * dash that crosses a vertex keeps that vertex, so the dash bends with the path.
 */
using System.Windows;

namespace QuickPen.App.Overlay.Shapes;

internal static class DashedStrokeBuilder
{
    private const double Epsilon = 0.0001;

    public static IReadOnlyList<IReadOnlyList<Point>> BuildDashedSegments(IReadOnlyList<Point> path, double dashLength, double gapLength)
    {
        if (path.Count < 2)
        {
            return Array.Empty<IReadOnlyList<Point>>();
        }

        // Clamping to Epsilon keeps every step positive, so zero or negative lengths cannot stall
        // the inner loop.
        dashLength = Math.Max(Epsilon, dashLength);
        gapLength = Math.Max(Epsilon, gapLength);

        var output = new List<IReadOnlyList<Point>>();
        var isDash = true;
        var remaining = dashLength;
        List<Point>? current = null;

        for (var i = 1; i < path.Count; i++)
        {
            var from = path[i - 1];
            var to = path[i];
            var segmentLength = ShapeMathUtility.Distance(from, to);
            // Zero-length segments are skipped, so the ratio below never divides by a near-zero
            // distance.
            if (segmentLength < Epsilon)
            {
                continue;
            }

            var traveled = 0.0;
            var cursor = from;

            while (traveled < segmentLength - Epsilon)
            {
                var step = Math.Min(remaining, segmentLength - traveled);
                // The ratio is taken against what is left of the segment from the cursor, not the
                // whole segment. Example: path (0,0)-(10,0) with dash 4 and gap 2 yields the
                // dashes (0,0)-(4,0) and (6,0)-(10,0).
                var ratio = step / (segmentLength - traveled);
                var next = new Point(cursor.X + ((to.X - cursor.X) * ratio), cursor.Y + ((to.Y - cursor.Y) * ratio));

                if (isDash)
                {
                    // Opens the very first dash at the cursor; later dashes are opened at the
                    // point where a gap ends.
                    current ??= [cursor];
                    current.Add(next);
                }

                traveled += step;
                remaining -= step;
                cursor = next;

                if (remaining <= Epsilon)
                {
                    if (isDash && current is { Count: > 1 })
                    {
                        output.Add(current);
                        current = null;
                    }

                    isDash = !isDash;
                    remaining = isDash ? dashLength : gapLength;

                    if (isDash)
                    {
                        current = [cursor];
                    }
                }
            }
        }

        // Flushes a dash that the end of the path cut short.
        if (current is { Count: > 1 })
        {
            output.Add(current);
        }

        return output;
    }
}
