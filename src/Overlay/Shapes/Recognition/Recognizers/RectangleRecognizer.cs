using System;
using System.Collections.Generic;
using System.Windows;

namespace QuickPen.App.Overlay.Shapes.Recognition.Recognizers;

/// <summary>
/// Rectangle recognizer. Requires the stroke's ink to actually lie along a
/// fitted rectangle's outline (tight mean distance to the outline) and to
/// enclose most of that rectangle, not merely roughly fill its bounds.
/// </summary>
public sealed class RectangleRecognizer : IShapeRecognizer
{
    private const double MaxFitRatio = 0.09d;

    public ShapeRecognitionResult TryRecognize(ProcessedStroke stroke)
    {
        // IsClosed is not required; the loop is re-derived from trimmed points with looser limits
        // below.
        if (stroke.IsDegenerate)
            return ShapeRecognitionResult.None;

        var trimmed = TrimToClosedLoop(stroke.Normalized, stroke.Diagonal);
        // Fewer than 8 points after trimming leaves too few per side to judge.
        if (trimmed.Count < 8)
            return ShapeRecognitionResult.None;

        var bounds = StrokeGeometry.Bounds(trimmed);
        if (bounds.Width <= double.Epsilon || bounds.Height <= double.Epsilon)
            return ShapeRecognitionResult.None;

        double diagonal = Math.Sqrt((bounds.Width * bounds.Width) + (bounds.Height * bounds.Height));

        double startEndGap = StrokeGeometry.Distance(trimmed[0], trimmed[^1]);
        // Allows a gap up to 30% of the trimmed diagonal, looser than the 20% used for IsClosed.
        if (startEndGap > diagonal * 0.3)
            return ShapeRecognitionResult.None;

        // A near-closed but barely-traced loop would otherwise pass the
        // rigid-ink fit (mean point distance is small for any small loop)
        // and masquerade as a rectangle.
        if (StrokeGeometry.PathLength(trimmed) < diagonal * 1.2)
            return ShapeRecognitionResult.None;

        // Same closure curve as ProcessedStroke, but against the trimmed loop's own diagonal.
        double closureQuality = Math.Clamp(1.15d - (startEndGap / diagonal), 0d, 1d);

        // "Rigid" fit: how far does the ink actually stray from the straight
        // outlines of its own fitted bounding rectangle?
        double fitRatio = MeanOutlineDistance(trimmed, bounds) / diagonal;
        double area = StrokeGeometry.PolygonArea(trimmed);
        // Uses the axis-aligned area as denominator until the oriented fit proves tighter.
        var fillRatio = area / (bounds.Width * bounds.Height);

        // Also try an oriented fit around the stroke's principal axis and keep
        // whichever fit is tighter.
        var centroid = StrokeGeometry.Centroid(trimmed);
        double angle = PrincipalAngle(trimmed, centroid);
        var (orientedWidth, orientedHeight, orientedOutlineDistance, orientedCorners) = OrientedFit(trimmed, centroid, angle);

        double orientedDiagonal = Math.Sqrt((orientedWidth * orientedWidth) + (orientedHeight * orientedHeight));
        if (orientedDiagonal <= double.Epsilon)
            return ShapeRecognitionResult.None;

        double orientedFitRatio = orientedOutlineDistance / orientedDiagonal;
        // Fill uses the same shoelace area with the oriented rectangle's area.
        double orientedFillRatio = area / (orientedWidth * orientedHeight);

        // The axis fit gives its top-left and bottom-right corners; a tighter oriented fit gives
        // its four corners in outline order, so the drawn rectangle keeps its rotation.
        IReadOnlyList<Point> controlPoints = new[] { new Point(bounds.Left, bounds.Top), new Point(bounds.Right, bounds.Bottom) };
        if (orientedFitRatio < fitRatio)
        {
            fitRatio = orientedFitRatio;
            fillRatio = orientedFillRatio;
            controlPoints = orientedCorners;
        }

        // A mean outline distance of 9% of the diagonal or more scores 0.
        double fitScore = Math.Clamp(1d - (fitRatio / MaxFitRatio), 0d, 1d);
        // A fill ratio close to 1 means the ink encloses its whole fitted rectangle.
        double squareness = Math.Clamp(1d - Math.Abs(fillRatio - 1d) / 0.35d, 0d, 1d);

        double confidence = ((0.55 * fitScore) + (0.45 * squareness)) * closureQuality;

        return new ShapeRecognitionResult(
            RecognizedShapeType.Rectangle,
            confidence,
            controlPoints);
    }

    /// <summary>
    /// Mean distance of each point to <em>its own nearest bounding-edge line</em>
    /// (not the bounding box itself).
    /// </summary>
    internal static double MeanOutlineDistance(IReadOnlyList<Point> points, Rect bounds)
    {
        if (points.Count == 0)
            return 0;

        double total = 0;
        foreach (var point in points)
        {
            double dLeft = Math.Abs(point.X - bounds.Left);
            double dRight = Math.Abs(point.X - bounds.Right);
            double dTop = Math.Abs(point.Y - bounds.Top);
            double dBottom = Math.Abs(point.Y - bounds.Bottom);
            total += Math.Min(Math.Min(dLeft, dRight), Math.Min(dTop, dBottom));
        }

        return total / points.Count;
    }

    /// <summary>
    /// Trims an overshot loop: when a point late in the stroke comes back close
    /// to a point early in the stroke, keep only the section between that
    /// closest pair. Strokes that never come back are returned unchanged.
    /// </summary>
    private static List<Point> TrimToClosedLoop(IReadOnlyList<Point> points, double diagonal)
    {
        int count = points.Count;
        if (count < 12 || diagonal <= double.Epsilon)
            return new List<Point>(points);

        // Find the closest pair between the first quarter and the last
        // quarter of the stroke.
        int firstScanFrom = Math.Max(1, count / 4);
        int lastScanTo = 3 * count / 4;

        double best = double.MaxValue;
        int bestFirst = 0;
        int bestLast = count - 1;
        for (int i = 0; i <= firstScanFrom; i++)
        {
            for (int j = lastScanTo; j < count; j++)
            {
                double d = StrokeGeometry.Distance(points[i], points[j]);
                if (d < best)
                {
                    best = d;
                    bestFirst = i;
                    bestLast = j;
                }
            }
        }

        // Only trim when that pair is clearly closer than the plain endpoints
        // and close relative to the stroke's size.
        double endpointGap = StrokeGeometry.Distance(points[0], points[count - 1]);
        // Trim only when the pair is under 75% of the endpoint gap and within 15% of the diagonal.
        if (best >= endpointGap * 0.75 || best > diagonal * 0.15)
            return new List<Point>(points);

        var trimmed = new List<Point>(bestLast - bestFirst + 1);
        for (int index = bestFirst; index <= bestLast; index++)
            trimmed.Add(points[index]);

        return trimmed;
    }

    /// <summary>
    /// Principal axis angle (radians) of the stroke's own 2x2 covariance.
    /// </summary>
    private static double PrincipalAngle(IReadOnlyList<Point> points, Point centroid)
    {
        double sxx = 0;
        double syy = 0;
        double sxy = 0;

        foreach (var point in points)
        {
            double dx = point.X - centroid.X;
            double dy = point.Y - centroid.Y;
            sxx += dx * dx;
            syy += dy * dy;
            sxy += dx * dy;
        }

        // Near-zero covariance with width dominant returns 0, so an axis-aligned stroke keeps its
        // axes.
        if (Math.Abs(sxy) < 1e-9 && sxx >= syy)
            return 0;

        // Standard orientation of the covariance's principal axis, in -pi/2 to pi/2.
        return 0.5 * Math.Atan2(2 * sxy, sxx - syy);
    }

    /// <summary>
    /// Width/height, rigidity and corners for the stroke rotated by <paramref name="angle"/>
    /// around its own centroid.
    /// </summary>
    private static (double Width, double Height, double OutlineMeanDistance, Point[] Corners) OrientedFit(
        IReadOnlyList<Point> points,
        Point centroid,
        double angle)
    {
        // Rotates by -angle so the principal axis lies along X.
        double cos = Math.Cos(-angle);
        double sin = Math.Sin(-angle);

        double minX = double.MaxValue;
        double maxX = double.MinValue;
        double minY = double.MaxValue;
        double maxY = double.MinValue;

        var rotated = new (double X, double Y)[points.Count];
        for (int index = 0; index < points.Count; index++)
        {
            double dx = points[index].X - centroid.X;
            double dy = points[index].Y - centroid.Y;
            double rx = (dx * cos) - (dy * sin);
            double ry = (dx * sin) + (dy * cos);
            rotated[index] = (rx, ry);

            if (rx < minX) minX = rx;
            if (rx > maxX) maxX = rx;
            if (ry < minY) minY = ry;
            if (ry > maxY) maxY = ry;
        }

        double width = maxX - minX;
        double height = maxY - minY;

        double totalOutlineDistance = 0;
        for (int index = 0; index < rotated.Length; index++)
        {
            var (rx, ry) = rotated[index];
            double dLeft = Math.Abs(rx - minX);
            double dRight = Math.Abs(rx - maxX);
            double dTop = Math.Abs(ry - minY);
            double dBottom = Math.Abs(ry - maxY);
            totalOutlineDistance += Math.Min(Math.Min(dLeft, dRight), Math.Min(dTop, dBottom));
        }

        // An empty list gives mean 0 with min/max left at their sentinel values.
        double mean = points.Count > 0 ? totalOutlineDistance / points.Count : 0;
        // The fitted box's corners, turned back by +angle around the centroid.
        Point Corner(double x, double y) => new(centroid.X + (x * cos) + (y * sin), centroid.Y - (x * sin) + (y * cos));
        return (width, height, mean, new[] { Corner(minX, minY), Corner(maxX, minY), Corner(maxX, maxY), Corner(minX, maxY) });
    }
}
