using System;
using System.Collections.Generic;
using System.Windows;

namespace QuickPen.App.Overlay.Shapes.Recognition.Recognizers;

/// <summary>
/// Fallback for closed strokes that didn't clean up into a more specific
/// shape. Replaces the raw ink with its simplified polygon outline, but its
/// confidence is capped because the underlying shape is arbitrary.
/// </summary>
public sealed class GenericClosedShapeRecognizer : IShapeRecognizer
{
    private const double MaxConfidence = 0.8;

    public ShapeRecognitionResult TryRecognize(ProcessedStroke stroke)
    {
        if (stroke.IsDegenerate || !stroke.IsClosed)
            return ShapeRecognitionResult.None;

        var polygon = BuildClosedPolygon(stroke.Simplified);
        if (polygon.Count < 3)
            return ShapeRecognitionResult.None;

        double boundsArea = stroke.Bounds.Width * stroke.Bounds.Height;
        // Outlines that enclose little of their bounding rect score low.
        double areaRatio = boundsArea <= double.Epsilon
            ? 0
            : StrokeGeometry.PolygonArea(polygon) / boundsArea;
        // Enclosing 35% or more of the bounding rect scores full; thin or crossing outlines score
        // low.
        double areaScore = Math.Clamp(areaRatio / 0.35, 0d, 1d);

        double turnDegrees = stroke.MaxCornerTurn * 180d / Math.PI;
        // A pronounced corner makes the outline read as a drawn shape.
        double cornerScore = Math.Clamp((turnDegrees - 45d) / 35d, 0d, 1d);

        // 0.8 cap means this only passes the 0.75 threshold with strong corners, full area and
        // good closure.
        double confidence = Math.Min(MaxConfidence, (0.45 + (0.35 * cornerScore)) * stroke.ClosureQuality * areaScore);

        return new ShapeRecognitionResult(RecognizedShapeType.GenericClosedShape, confidence, polygon);
    }

    private static IReadOnlyList<Point> BuildClosedPolygon(IReadOnlyList<Point> simplified)
    {
        // Fewer than 2 points are returned as is and then rejected by the count check.
        if (simplified.Count < 2)
            return simplified;

        // Drop a duplicated final point that trails back onto the first one --
        // the simplifier tends to leave that in place once the gesture closes.
        var list = new System.Collections.Generic.List<Point>(simplified);
        // Closing point within 1 unit of the start is dropped, since PolygonArea already wraps.
        if (StrokeGeometry.Distance(list[0], list[^1]) < 1)
            list.RemoveAt(list.Count - 1);

        return list;
    }
}
