using System.Windows;

namespace QuickPen.App.Overlay.Shapes.Recognition.Recognizers;

/// <summary>
/// Scores a closed stroke as a rounded rectangle spanning its bounds. Confidence needs a good
/// outline fit plus either an area ratio near 0.9 or a moderate gap at the sharp corners.
/// </summary>
public sealed class RoundedRectangleRecognizer : IShapeRecognizer
{
    private const double FourMinusPi = 0.8584073464102069; // 4 - π: area lost to four quarter-circle corners of radius r is (4 - π) · r².

    public ShapeRecognitionResult TryRecognize(ProcessedStroke stroke)
    {
        if (stroke.IsDegenerate || !stroke.IsClosed)
        {
            return ShapeRecognitionResult.None;
        }

        Rect bounds = stroke.Bounds;
        // A zero-width or zero-height box would divide by zero in the area ratio and pin the
        // corner radius at 0.
        if (bounds.Width <= double.Epsilon || bounds.Height <= double.Epsilon)
        {
            return ShapeRecognitionResult.None;
        }

        double outlineError = RectangleRecognizer.MeanOutlineDistance(stroke.Normalized, bounds) / stroke.Diagonal;
        // Outline error is relative to the diagonal: 0 scores 1, 0.03 scores 0.5, and 0.06 or more
        // scores 0.
        double outlineScore = Math.Clamp(1d - (outlineError / 0.06), 0d, 1d);

        double areaRatio = StrokeGeometry.PolygonArea(stroke.Normalized) / (bounds.Width * bounds.Height);
        // A ratio of 0.9 scores 1 and falls to 0 at 0.76 or 1.04. For example, a 100 × 100 box
        // with r = 15 gives 1 - 0.858 · 225 / 10000 ≈ 0.98.
        double areaScore = Math.Clamp(1d - Math.Abs(areaRatio - 0.9) / 0.14, 0d, 1d);

        double underDrawScore = SmoothBand(MeanCornerGap(stroke.Normalized, bounds) / stroke.Diagonal, 0.02, 0.06, 0.18, 0.30);

        // The outline fit and closure quality multiply the score, so either one at 0 vetoes the
        // shape, whatever the corner evidence.
        double confidence = outlineScore * ((0.5 * areaScore) + (0.5 * underDrawScore)) * stroke.ClosureQuality;
        double cornerRadius = EstimateCornerRadius(bounds, areaRatio);

        return new ShapeRecognitionResult(
            RecognizedShapeType.RoundedRectangle,
            confidence,
            [new Point(bounds.Left, bounds.Top), new Point(bounds.Right, bounds.Bottom)],
            cornerRadius);
    }

    /// Mean distance from the ideal sharp-corner positions to the stroke. A real rounded rectangle never meets
    /// its outline there (it cuts each corner by the radius); a sloppily drawn rectangle passes over them.
    private static double MeanCornerGap(IReadOnlyList<Point> points, Rect bounds)
    {
        Span<Point> corners = stackalloc Point[]
        {
            new Point(bounds.Left, bounds.Top),
            new Point(bounds.Right, bounds.Top),
            new Point(bounds.Right, bounds.Bottom),
            new Point(bounds.Left, bounds.Bottom)
        };

        double total = 0;
        foreach (Point corner in corners)
        {
            double nearest = double.MaxValue;
            foreach (Point point in points)
            {
                nearest = Math.Min(nearest, StrokeGeometry.Distance(point, corner));
            }

            total += nearest;
        }

        return total / corners.Length;
    }

    private static double EstimateCornerRadius(Rect bounds, double areaRatio)
    {
        // Area of the stroke is area of the outer rectangle minus what four quarter-circle corners of the
        // stroke's radius cut away ((4 - π) · r² in total).
        double loss = (1d - Math.Clamp(areaRatio, 0d, 1d)) * bounds.Width * bounds.Height;
        // With loss = 0.0858 · 10000 = 858 in a 100 × 100 box, r = √(858 / 0.858) ≈ 31.6.
        double radius = Math.Sqrt(Math.Max(0d, loss) / FourMinusPi);
        // A radius over half the shorter side would make the opposite corner arcs overlap.
        return Math.Clamp(radius, 0d, Math.Min(bounds.Width, bounds.Height) / 2d);
    }

    /// 0 outside (lo, hi), 1 on the (loPlateau, hiPlateau) plateau, and a linear ramp up and back down between them.
    private static double SmoothBand(double value, double lo, double loPlateau, double hiPlateau, double hi)
    {
        if (value <= lo || value >= hi)
        {
            return 0d;
        }

        // Only reached once lo < value < hi, so neither ramp can divide by zero unless the band
        // edges coincide.
        if (value < loPlateau)
        {
            return (value - lo) / (loPlateau - lo);
        }

        if (value > hiPlateau)
        {
            return (hi - value) / (hi - hiPlateau);
        }

        return 1d;
    }
}
