using System;
using System.Windows;

namespace QuickPen.App.Overlay.Shapes.Recognition.Recognizers;

/// <summary>
/// Closed stroke whose normalized radius in its bounding rect stays close to 1
/// everywhere (mean "radial error" against the fitted ellipse, rather
/// than area ratio, which over-rewards strokes that are merely compact and
/// round — e.g. rounded-rectangle corners).
/// </summary>
public sealed class EllipseRecognizer : IShapeRecognizer
{
    public ShapeRecognitionResult TryRecognize(ProcessedStroke stroke)
    {
        if (stroke.IsDegenerate || !stroke.IsClosed)
            return ShapeRecognitionResult.None;

        var bounds = stroke.Bounds;
        double a = bounds.Width / 2;
        double b = bounds.Height / 2;
        if (a <= double.Epsilon || b <= double.Epsilon)
            return ShapeRecognitionResult.None;

        double cx = bounds.X + a;
        double cy = bounds.Y + b;

        double radialError = 0;
        foreach (var point in stroke.Normalized)
        {
            double nx = (point.X - cx) / a;
            double ny = (point.Y - cy) / b;
            // This is the squared normalized radius; points exactly on the ellipse give 1.
            double r = (nx * nx) + (ny * ny);
            radialError += Math.Abs(r - 1d);
        }

        double meanError = radialError / stroke.Normalized.Count;
        // 0 mean error -> 1.0 quality; 0.45 mean error -> 0.
        double quality = Math.Clamp(1d - (meanError / 0.45), 0d, 1d);

        // Penalize strokes with sharp interior corners (e.g. rounded-rect corners)
        // — a genuine circle cycles evenly around, it never pivots abruptly.
        double turnDegrees = stroke.MaxCornerTurn * 180d / Math.PI;
        // Corners up to 45 degrees cost nothing; 90 degrees or more zeroes this half of the score.
        double smoothnessPenalty = 1d - Math.Clamp((turnDegrees - 45d) / 45d, 0d, 1d);

        // Even a perfect fit only reaches ClosureQuality; with no corner penalty, quality must be
        // at least about 0.44 for an accepted shape.
        double confidence = ((0.45 * quality) + (0.55 * smoothnessPenalty))
                          * stroke.ClosureQuality;

        return new ShapeRecognitionResult(
            RecognizedShapeType.Ellipse,
            confidence,
            new[]
            {
                new Point(bounds.Left, bounds.Top),
                new Point(bounds.Right, bounds.Bottom),
            });
    }
}
