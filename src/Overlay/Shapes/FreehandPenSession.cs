/*
 * Adds an arrow head to the end of a freehand stroke, aimed along the direction of the stroke's
 * last 1% of length.
 */
using System.Windows;
using System.Collections.Generic;

namespace QuickPen.App.Overlay.Shapes;

public sealed class FreehandPenSession
{
    private const double TailPercent = 0.01;

    public bool TryBuildArrowHead(
        IReadOnlyList<Point> strokePoints,
        ArrowHeadSettings settings,
        ArrowGeometryBuilder builder,
        out IReadOnlyList<IReadOnlyList<Point>> headSegments)
    {
        // Fails with an empty result when the stroke is too short or no segment reaches
        // settings.MinSegmentLength.
        if (!ShapeMathUtility.TryGetTailDirectionFromLastPercent(strokePoints, TailPercent, settings.MinSegmentLength, out var direction))
        {
            headSegments = Array.Empty<IReadOnlyList<Point>>();
            return false;
        }

        // Once a direction is found, the stroke has at least two points, so its last point exists.
        // An empty head from the builder still counts as failure.
        headSegments = builder.BuildArrowHead(strokePoints[^1], direction, settings);
        return headSegments.Count > 0;
    }
}
