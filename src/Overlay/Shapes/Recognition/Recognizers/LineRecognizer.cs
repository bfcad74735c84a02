using System;
using System.Windows;

namespace QuickPen.App.Overlay.Shapes.Recognition.Recognizers;

/// <summary>
/// Open stroke whose ends are far apart relative to its path length, and whose
/// interior deviation from the idealized chord stays small.
/// </summary>
public sealed class LineRecognizer : IShapeRecognizer
{
    public ShapeRecognitionResult TryRecognize(ProcessedStroke stroke)
    {
        if (stroke.IsDegenerate || stroke.IsClosed || stroke.PathLength <= double.Epsilon)
            return ShapeRecognitionResult.None;

        var start = stroke.Start;
        var end = stroke.End;
        var chord = stroke.StartEndGap;
        if (chord <= double.Epsilon)
            return ShapeRecognitionResult.None;

        double openness = chord / stroke.PathLength;
        // Path no more than 25% longer than the chord; anything curvier is left to other
        // recognizers.
        if (openness < 0.8)
            return ShapeRecognitionResult.None;

        // Peak deviation from the straight chord, relative to the chord
        // length. A drawn straight line rarely exceeds a few percent of its
        // own length in perpendicular wiggle.
        double maxDeviation = 0;
        foreach (var point in stroke.Normalized)
        {
            var d = StrokeGeometry.PerpendicularDistance(point, start, end);
            maxDeviation = Math.Max(maxDeviation, d);
        }

        double deviationRatio = maxDeviation / chord;

        // Openness 0.85 or below scores 0 and 0.98 or above scores 1, so the 0.8 gate alone never
        // makes a line.
        double opennessScore = Math.Clamp((openness - 0.85) / 0.13, 0d, 1d);
        // Peak wiggle of 12% of the chord scores 0; 3% scores 0.75.
        double straightnessScore = Math.Clamp(1d - (deviationRatio / 0.12), 0d, 1d);

        double confidence = opennessScore * straightnessScore;

        return new ShapeRecognitionResult(
            RecognizedShapeType.Line,
            confidence,
            new[] { start, end });
    }
}
