/*
 * Turns a raw point list into a fixed 64-point stroke plus shape measurements, all computed once
 * in the constructor so every recognizer reads the same values. Points are deduped, resampled at
 * equal arc length and smoothed, and every later measure derives from that smoothed list.
 */
using System.Collections.Generic;
using System.Windows;

namespace QuickPen.App.Overlay.Shapes.Recognition;

public sealed class ProcessedStroke
{
    public const int ResampleCount = 64;

    public ProcessedStroke(IReadOnlyList<Point> rawPoints)
    {
        RawPoints = StrokeGeometry.Dedupe(rawPoints);

        var resampled = StrokeGeometry.Resample(RawPoints, ResampleCount);
        Normalized = StrokeGeometry.Smooth(resampled);

        Bounds = StrokeGeometry.Bounds(Normalized);
        Diagonal = System.Math.Sqrt((Bounds.Width * Bounds.Width) + (Bounds.Height * Bounds.Height));
        PathLength = StrokeGeometry.PathLength(Normalized);
        Centroid = StrokeGeometry.Centroid(Normalized);

        // Simplification tolerance is 4% of the diagonal with a floor of 2, e.g. a diagonal of 100
        // gives 4 while a diagonal of 30 gives 2.
        SimplifyEpsilon = System.Math.Max(2.0, Diagonal * 0.04);
        Simplified = StrokeGeometry.RamerDouglasPeucker(Normalized, SimplifyEpsilon);

        Start = Normalized.Count > 0 ? Normalized[0] : default;
        End = Normalized.Count > 0 ? Normalized[^1] : default;
        StartEndGap = StrokeGeometry.Distance(Start, End);

        // Falls from 1 as the end gap grows: a gap of 15% of the diagonal or less scores 1, and
        // half the diagonal scores 0.65.
        ClosureQuality = Diagonal <= double.Epsilon
            ? 0
            : System.Math.Clamp(1.15d - (StartEndGap / Diagonal), 0d, 1d);
        // Closed needs the ends within 20% of the diagonal and a path of at least 1.2 diagonals.
        IsClosed = Diagonal > double.Epsilon &&
                   StartEndGap <= Diagonal * 0.2 &&
                   PathLength >= Diagonal * 1.2;

        IsDegenerate = Normalized.Count < 3 || Diagonal < 8;

        MaxCornerTurn = ComputeMaxCornerTurn(Normalized, 2);
    }

    public IReadOnlyList<Point> RawPoints { get; }
    public IReadOnlyList<Point> Normalized { get; }
    public IReadOnlyList<Point> Simplified { get; }
    public Rect Bounds { get; }
    public double Diagonal { get; }
    public double PathLength { get; }
    public Point Centroid { get; }
    public Point Start { get; }
    public Point End { get; }
    public double StartEndGap { get; }
    public double SimplifyEpsilon { get; }
    public double ClosureQuality { get; }
    public bool IsClosed { get; }
    public bool IsDegenerate { get; }
    public double MaxCornerTurn { get; }

    private static double ComputeMaxCornerTurn(IReadOnlyList<Point> points, int stride)
    {
        // Measures the turn between vectors stride samples before and after each point, 0 when
        // straight and π for a full reversal, so at least 2*stride+1 points are needed.
        if (points.Count < 2 * stride + 1)
            return 0;

        double maxTurn = 0;
        for (int index = stride; index < points.Count - stride; index++)
        {
            var a = points[index] - points[index - stride];
            var b = points[index + stride] - points[index];
            if (a.Length <= double.Epsilon || b.Length <= double.Epsilon)
                continue;

            var cos = ((a.X * b.X) + (a.Y * b.Y)) / (a.Length * b.Length);
            var angle = System.Math.Acos(System.Math.Clamp(cos, -1d, 1d));
            maxTurn = System.Math.Max(maxTurn, angle);
        }

        return maxTurn;
    }
}
