using System;
using System.Collections.Generic;
using System.Windows;

namespace QuickPen.App.Overlay.Shapes.Recognition.Recognizers;

/// <summary>
/// Open ink that is kept as a smooth curve along its simplified polyline.
/// Confidence grows with how evenly the stroke bends.
/// </summary>
public sealed class CurvedLineRecognizer : IShapeRecognizer
{
    public ShapeRecognitionResult TryRecognize(ProcessedStroke stroke)
    {
        if (stroke.IsDegenerate || stroke.IsClosed)
            return ShapeRecognitionResult.None;

        var simplified = stroke.Simplified;
        if (simplified.Count < 2)
            return ShapeRecognitionResult.None;

        double smoothness = Smoothness(stroke.Normalized);
        // Ranges 0.55 to 0.87, so acceptance needs smoothness of at least 0.625.
        double confidence = 0.55 + (0.32 * smoothness);

        return new ShapeRecognitionResult(RecognizedShapeType.CurvedLine, confidence, simplified, 0);
    }

    /// <summary>
    /// 1 for a stroke whose signed turn angle changes evenly along its length,
    /// falling toward 0 as the turning becomes jittery.
    /// </summary>
    internal static double Smoothness(IReadOnlyList<Point> points)
    {
        if (points.Count < 5)
            return 1;

        var turns = new List<double>(points.Count);
        // Uses the same 2-sample stride as the corner metric; Atan2 keeps the turn direction, so
        // an S-curve's sign flip counts as change.
        for (int i = 2; i < points.Count - 2; i++)
        {
            var before = points[i] - points[i - 2];
            var after = points[i + 2] - points[i];
            if (before.Length <= double.Epsilon || after.Length <= double.Epsilon)
                continue;

            double cross = (before.X * after.Y) - (before.Y * after.X);
            double dot = (before.X * after.X) + (before.Y * after.Y);
            turns.Add(Math.Atan2(cross, dot));
        }

        if (turns.Count < 2)
            return 1;

        double totalChange = 0;
        for (int i = 1; i < turns.Count; i++)
            totalChange += Math.Abs(turns[i] - turns[i - 1]);

        double meanChange = totalChange / (turns.Count - 1);
        // A mean change of 0.6 radians between neighbouring turns or more scores 0.
        return Math.Clamp(1d - (meanChange / 0.6), 0d, 1d);
    }
}
