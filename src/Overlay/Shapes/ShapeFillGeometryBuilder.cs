/*
 * Fills a polygon with horizontal hatch lines. The polygon is closed, and scanlines are stepped
 * down its height at the given spacing. On each scanline, the crossings with the edges are sorted
 * and taken in pairs, and each pair becomes a two-point segment. Pairing crossings this way
 * follows the even-odd rule, so regions where the outline overlaps itself an even number of times
 * stay empty.
 */
using System.Windows;
using System.Collections.Generic;

namespace QuickPen.App.Overlay.Shapes;

public static class ShapeFillGeometryBuilder
{
    public static IReadOnlyList<IReadOnlyList<Point>> BuildFillSegments(IReadOnlyList<Point> polygon, double spacing)
    {
        if (polygon.Count < 3 || spacing <= 0)
        {
            return Array.Empty<IReadOnlyList<Point>>();
        }

        var normalized = NormalizePolygon(polygon);
        // Fewer than four points after closing means fewer than three distinct corners.
        if (normalized.Count < 4)
        {
            return Array.Empty<IReadOnlyList<Point>>();
        }

        var minY = normalized[0].Y;
        var maxY = minY;
        for (var i = 1; i < normalized.Count; i++)
        {
            minY = Math.Min(minY, normalized[i].Y);
            maxY = Math.Max(maxY, normalized[i].Y);
        }

        if (maxY - minY < double.Epsilon)
        {
            return Array.Empty<IReadOnlyList<Point>>();
        }

        var output = new List<IReadOnlyList<Point>>();
        var intersections = new List<double>(16);

        // Starting half a spacing in centers each line in its band. Example: a square spanning y 0
        // to 10 with spacing 4 gets scanlines at y 2 and y 6.
        for (double y = minY + (spacing / 2d); y < maxY; y += spacing)
        {
            intersections.Clear();

            for (var i = 0; i < normalized.Count - 1; i++)
            {
                var p1 = normalized[i];
                var p2 = normalized[i + 1];

                if (!IntersectsScanline(p1, p2, y))
                {
                    continue;
                }

                // Cannot divide by zero, because horizontal edges never pass IntersectsScanline.
                var x = p1.X + ((y - p1.Y) * (p2.X - p1.X) / (p2.Y - p1.Y));
                intersections.Add(x);
            }

            intersections.Sort();

            // With an odd crossing count, the last crossing stays unpaired and produces no
            // segment.
            for (var i = 0; i + 1 < intersections.Count; i += 2)
            {
                var x1 = intersections[i];
                var x2 = intersections[i + 1];
                if (x2 - x1 < double.Epsilon)
                {
                    continue;
                }

                output.Add(new[] { new Point(x1, y), new Point(x2, y) });
            }
        }

        return output;
    }

    private static List<Point> NormalizePolygon(IReadOnlyList<Point> polygon)
    {
        var list = new List<Point>(polygon.Count + 1);
        foreach (var p in polygon)
        {
            list.Add(p);
        }

        if (list.Count > 0 && list[0] != list[^1])
        {
            list.Add(list[0]);
        }

        return list;
    }

    private static bool IntersectsScanline(Point p1, Point p2, double y)
    {
        if (Math.Abs(p1.Y - p2.Y) < double.Epsilon)
        {
            return false;
        }

        // The half-open test counts a vertex where the outline passes through the scanline only
        // once.
        return (p1.Y <= y && p2.Y > y) || (p2.Y <= y && p1.Y > y);
    }
}
