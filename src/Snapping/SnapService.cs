/*
 * Finds how far a moving rectangle should shift so one of its edges or its center lines up with a
 * nearby target, or optionally with a canvas center. The left, center and right of the moving
 * bounds are compared with those of every target, and top, middle and bottom likewise. On each
 * axis the smallest distance within the threshold wins, and its target coordinate becomes the
 * guide.
 */
using System.Windows;

namespace QuickPen.App.Snapping;

public sealed class SnapService
{
    /// <summary>
    /// Computes optional snap adjustments for <paramref name="movingObject"/> against <paramref name="snapTargets"/>.
    /// </summary>
    /// <param name="canvasCenter">When set (e.g. selection snapping), align X/Y to this canvas-space center when within threshold.</param>
    public SnapResult GetSnapOffset(
        ISnappable movingObject,
        IEnumerable<ISnappable> snapTargets,
        SnapSettings settings,
        Point? canvasCenter = null)
    {
        if (movingObject is null || snapTargets is null || settings is null || !settings.Enabled)
        {
            return SnapResult.None;
        }

        var threshold = settings.ThresholdPixels;
        if (threshold <= 0)
        {
            return SnapResult.None;
        }

        var boundsA = movingObject.GetSnapBounds();
        if (boundsA.IsEmpty)
        {
            return SnapResult.None;
        }

        // Offsets are signed, target minus moving, so adding them to the moving object aligns it;
        // infinity means no candidate yet. minVerticalDistance holds the X offset and
        // minHorizontalDistance the Y offset.
        double minVerticalDistance = double.PositiveInfinity;
        double minHorizontalDistance = double.PositiveInfinity;
        double? guideX = null;
        double? guideY = null;

        Span<double> movingXPoints = stackalloc double[3]
        {
            boundsA.Left,
            boundsA.Left + boundsA.Width / 2,
            boundsA.Right
        };

        Span<double> movingYPoints = stackalloc double[3]
        {
            boundsA.Top,
            boundsA.Top + boundsA.Height / 2,
            boundsA.Bottom
        };

        foreach (var target in snapTargets)
        {
            // The moving object is skipped by reference, so the full object list can be passed as
            // targets.
            if (target is null || ReferenceEquals(target, movingObject))
            {
                continue;
            }

            var boundsB = target.GetSnapBounds();
            // Targets need a positive size, while the moving bounds only need to be non-empty.
            if (boundsB.IsEmpty || boundsB.Width <= 0 || boundsB.Height <= 0)
            {
                continue;
            }

            Span<double> targetXPoints = stackalloc double[3]
            {
                boundsB.Left,
                boundsB.Left + boundsB.Width / 2,
                boundsB.Right
            };

            Span<double> targetYPoints = stackalloc double[3]
            {
                boundsB.Top,
                boundsB.Top + boundsB.Height / 2,
                boundsB.Bottom
            };

            foreach (var mx in movingXPoints)
            {
                foreach (var tx in targetXPoints)
                {
                    var distance = tx - mx;
                    var absolute = Math.Abs(distance);
                    // Strict less-than keeps the first of equally close candidates, in target
                    // order, then left, center and right. Example: moving Left 100 Width 50 gives
                    // 100, 125 and 150; a target at Left 153 gives 153 - 150 = 3, within a
                    // threshold of 8, so the X offset is 3 and guideX is 153.
                    if (absolute <= threshold && absolute < Math.Abs(minVerticalDistance))
                    {
                        minVerticalDistance = distance;
                        guideX = tx;
                    }
                }
            }

            foreach (var my in movingYPoints)
            {
                foreach (var ty in targetYPoints)
                {
                    var distance = ty - my;
                    var absolute = Math.Abs(distance);
                    if (absolute <= threshold && absolute < Math.Abs(minHorizontalDistance))
                    {
                        minHorizontalDistance = distance;
                        guideY = ty;
                    }
                }
            }
        }

        if (canvasCenter is not null)
        {
            var cx = canvasCenter.Value.X;
            var cy = canvasCenter.Value.Y;
            var movingCenterX = boundsA.Left + boundsA.Width / 2;
            var movingCenterY = boundsA.Top + boundsA.Height / 2;

            var dx = cx - movingCenterX;
            // The canvas center is tried after all targets and replaces their match only when
            // strictly closer; only the center of the moving bounds is compared with it.
            if (Math.Abs(dx) <= threshold && Math.Abs(dx) < Math.Abs(minVerticalDistance))
            {
                minVerticalDistance = dx;
                guideX = cx;
            }

            var dy = cy - movingCenterY;
            if (Math.Abs(dy) <= threshold && Math.Abs(dy) < Math.Abs(minHorizontalDistance))
            {
                minHorizontalDistance = dy;
                guideY = cy;
            }
        }

        // Offset and guide are set together, so an axis with no snap reports offset 0 and a null
        // guide.
        var hasSnapX = !double.IsPositiveInfinity(minVerticalDistance);
        var hasSnapY = !double.IsPositiveInfinity(minHorizontalDistance);
        return new SnapResult(
            hasSnapX,
            hasSnapY,
            hasSnapX ? minVerticalDistance : 0d,
            hasSnapY ? minHorizontalDistance : 0d,
            guideX,
            guideY);
    }
}
