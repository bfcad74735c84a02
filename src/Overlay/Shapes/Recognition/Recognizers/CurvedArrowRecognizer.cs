using System;
using System.Collections.Generic;
using System.Windows;

namespace QuickPen.App.Overlay.Shapes.Recognition.Recognizers;

/// <summary>
/// Open gesture: a stroke that sharply turns back near its end,
/// forming the barb of a handwritten arrowhead.
/// Looks for a pronounced corner in the tail of the stroke followed by
/// a short barb.
/// </summary>
public sealed class CurvedArrowRecognizer : IShapeRecognizer
{
    private const int Stride = 2;
    private const double TailFraction = 0.55;
    private const double MinTipTurnDegrees = 70;
    private const double MinBarbFraction = 0.03;
    private const double MaxBarbFraction = 0.4;

    public ShapeRecognitionResult TryRecognize(ProcessedStroke stroke)
    {
        if (stroke.IsDegenerate || stroke.IsClosed)
            return ShapeRecognitionResult.None;

        var pts = stroke.Normalized;
        // Needs room for the Stride window on both sides of a candidate tip.
        if (pts.Count < 6 || stroke.PathLength <= double.Epsilon)
            return ShapeRecognitionResult.None;

        // Cumulative arc length from the start so we can reason about "the
        // last part of the stroke" independently of sample density.
        var cumulative = new double[pts.Count];
        for (int i = 1; i < pts.Count; i++)
            cumulative[i] = cumulative[i - 1] + StrokeGeometry.Distance(pts[i - 1], pts[i]);
        double total = cumulative[^1];

        // Only corners past 55% of the path length count, so a bend early in the shaft is ignored.
        double tailStart = total * TailFraction;

        // Search for the single sharpest corner inside the tail. A curved
        // hook produces a pronounced, localized turn; a gentle bend doesn't.
        int bestIndex = -1;
        double bestTurn = 0;
        for (int i = Stride; i < pts.Count - Stride; i++)
        {
            if (cumulative[i] < tailStart)
                continue;

            var v1 = pts[i] - pts[i - Stride];
            var v2 = pts[i + Stride] - pts[i];
            if (v1.Length <= double.Epsilon || v2.Length <= double.Epsilon)
                continue;

            double cos = ((v1.X * v2.X) + (v1.Y * v2.Y)) / (v1.Length * v2.Length);
            double turn = Math.Acos(Math.Clamp(cos, -1d, 1d));
            // Strictly greater keeps the earliest of equally sharp corners.
            if (turn > bestTurn)
            {
                bestTurn = turn;
                bestIndex = i;
            }
        }

        if (bestIndex < 0)
            return ShapeRecognitionResult.None;

        double turnDegrees = bestTurn * 180d / Math.PI;
        if (turnDegrees < MinTipTurnDegrees)
            return ShapeRecognitionResult.None;

        // Barb is everything after the tip: 3% to 40% of the path. A 300-unit stroke needs a barb
        // between 9 and 120.
        var barbLength = total - cumulative[bestIndex];
        var barbFraction = barbLength / total;
        if (barbFraction < MinBarbFraction || barbFraction > MaxBarbFraction)
            return ShapeRecognitionResult.None;

        // The shaft runs from the start up to the tip; its simplified
        // polyline becomes the arrow's control points.
        var shaft = new List<Point>(bestIndex + 1);
        for (int i = 0; i <= bestIndex; i++)
            shaft.Add(pts[i]);

        var simplifiedShaft = StrokeGeometry.RamerDouglasPeucker(shaft, stroke.SimplifyEpsilon);
        if (simplifiedShaft.Count < 2)
            return ShapeRecognitionResult.None;

        // Confidence scales with how sharp the tip turn is, clamped into the
        // valid range.
        var turnScore = Math.Clamp((turnDegrees - MinTipTurnDegrees) / 80d, 0d, 1d);
        // 70 degrees gives 0.8; 150 degrees or more gives 0.95, so the 0.97 cap is never reached.
        var confidence = Math.Clamp(0.8 + (0.15 * turnScore), 0d, 0.97);

        return new ShapeRecognitionResult(
            RecognizedShapeType.CurvedArrow,
            confidence,
            simplifiedShaft);
    }
}
