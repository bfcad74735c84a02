/*
 * Turns a pointer drag into a selection rectangle that is locked to the monitor's width-to-height
 * ratio and kept inside the monitor bounds. BuildSelection anchors one corner at the drag start,
 * and BuildSelectionFromCenter anchors the rectangle's center. Both build two aspect-correct
 * candidates, one sized by the horizontal drag and one by the vertical drag. They keep the
 * candidate whose far corner lies nearer the pointer, then scale it down uniformly so that it
 * fits. An empty monitor or a near-zero drag yields a zero-size rectangle at the anchor.
 */
using System;

namespace QuickPen.App.Domain;

public static class ZoomSelectionAspectConstraint
{
    /// <summary>
    /// Example: monitor 0,0,1600x900 (aspect 1.78), start (100,100), pointer (500,200). The X
    /// candidate is 400x225 with corner (500,325), squared distance 15625. The Y candidate is
    /// 177.8x100 with corner (277.8,200), squared distance about 49383. The X candidate wins, and
    /// it fits inside the 1500x800 of room, so the result spans 100,100 to 500,325.
    /// </summary>
    public static ZoomRect BuildSelection(ZoomRect monitorBounds, double startX, double startY, double currentX, double currentY)
    {
        if (monitorBounds.Width <= 0 || monitorBounds.Height <= 0)
        {
            return new ZoomRect(startX, startY, 0, 0);
        }

        var targetAspect = monitorBounds.Width / monitorBounds.Height;
        // Falls back to a square ratio when the monitor is so tall and narrow that the ratio is
        // effectively zero.
        if (targetAspect <= 0.0001)
        {
            targetAspect = 1d;
        }

        var dragX = currentX - startX;
        var dragY = currentY - startY;
        if (Math.Abs(dragX) < 0.0001 && Math.Abs(dragY) < 0.0001)
        {
            return new ZoomRect(startX, startY, 0, 0);
        }

        // A drag of exactly zero on one axis counts as the positive direction.
        var directionX = dragX >= 0 ? 1d : -1d;
        var directionY = dragY >= 0 ? 1d : -1d;

        var absDx = Math.Abs(dragX);
        var absDy = Math.Abs(dragY);

        // Preserve the drag direction while forcing monitor aspect ratio.
        var widthFromX = absDx;
        var heightFromXByAspect = widthFromX / targetAspect;

        var heightFromY = absDy;
        var widthFromYByAspect = heightFromY * targetAspect;

        // Both candidates already have the exact aspect; comparing the squared distance from each
        // far corner to the pointer picks the one that tracks the pointer more closely, and ties
        // go to the X candidate.
        var candidateXDistance = DistanceSquared(startX + directionX * widthFromX, startY + directionY * heightFromXByAspect, currentX, currentY);
        var candidateYDistance = DistanceSquared(startX + directionX * widthFromYByAspect, startY + directionY * heightFromY, currentX, currentY);

        var width = candidateXDistance <= candidateYDistance ? widthFromX : widthFromYByAspect;
        var height = candidateXDistance <= candidateYDistance ? heightFromXByAspect : heightFromY;

        // Room from the start point to the monitor edge in the drag direction; this is negative
        // when the start lies outside the bounds, and it is floored at zero below.
        var maxWidth = directionX > 0
            ? (monitorBounds.Right - startX)
            : (startX - monitorBounds.Left);
        var maxHeight = directionY > 0
            ? (monitorBounds.Bottom - startY)
            : (startY - monitorBounds.Top);

        maxWidth = Math.Max(0d, maxWidth);
        maxHeight = Math.Max(0d, maxHeight);

        if (width > maxWidth || height > maxHeight)
        {
            // Multiplying both sides by the smaller of the two ratios keeps the aspect while
            // meeting both limits. For example, 400x225 with 300 of width room and 800 of height
            // room scales by 0.75 to 300x168.75.
            var scaleDown = width <= 0.0001 ? 1d : maxWidth / width;
            var scaleUp = height <= 0.0001 ? 1d : maxHeight / height;
            var clampScale = Math.Max(0d, Math.Min(scaleDown, scaleUp));
            width *= clampScale;
            height *= clampScale;
        }

        var endX = startX + (directionX * width);
        var endY = startY + (directionY * height);

        // Taking the min and max of start and end gives a leftward or upward drag a non-negative
        // width and height.
        var selectionLeft = Math.Min(startX, endX);
        var selectionTop = Math.Min(startY, endY);
        var selectionRight = Math.Max(startX, endX);
        var selectionBottom = Math.Max(startY, endY);

        return ZoomRect.FromEdges(selectionLeft, selectionTop, selectionRight, selectionBottom);
    }

    /// <summary>
    /// Treats the pointer offset from the center as a half-width or half-height. Example: monitor
    /// 0,0,1600x900, center (800,450), pointer (900,500). Candidate A is 200x112.5 with a
    /// half-corner at (100,56.25), squared distance 39. Candidate B is 177.8x100 with squared
    /// distance about 123. A wins, so the result spans 700,393.75 to 900,506.25.
    /// </summary>
    public static ZoomRect BuildSelectionFromCenter(ZoomRect monitorBounds, double centerX, double centerY, double currentX, double currentY)
    {
        if (monitorBounds.Width <= 0 || monitorBounds.Height <= 0)
        {
            return new ZoomRect(centerX, centerY, 0, 0);
        }

        var targetAspect = monitorBounds.Width / monitorBounds.Height;
        if (targetAspect <= 0.0001)
        {
            targetAspect = 1d;
        }

        var dragX = currentX - centerX;
        var dragY = currentY - centerY;
        if (Math.Abs(dragX) < 0.0001 && Math.Abs(dragY) < 0.0001)
        {
            return new ZoomRect(centerX, centerY, 0, 0);
        }

        var directionX = dragX >= 0 ? 1d : -1d;
        var directionY = dragY >= 0 ? 1d : -1d;

        // Compute candidate sizes using the drag as half-width / half-height for a center-anchored rect.
        var absDx = Math.Abs(dragX);
        var absDy = Math.Abs(dragY);

        // Candidate A: follow X; compute width as 2*absDx then adjust height to match aspect
        var candidateAWidth = absDx * 2d;
        var candidateAHeight = candidateAWidth / targetAspect;

        // Candidate B: follow Y; compute height as 2*absDy then adjust width to match aspect
        var candidateBHeight = absDy * 2d;
        var candidateBWidth = candidateBHeight * targetAspect;

        // Distances are measured relative to the center, so the direction signs only matter for
        // this comparison; the final rectangle is symmetric around the center.
        var candidateADistance = DistanceSquared(directionX * (candidateAWidth / 2d), directionY * (candidateAHeight / 2d), dragX, dragY);
        var candidateBDistance = DistanceSquared(directionX * (candidateBWidth / 2d), directionY * (candidateBHeight / 2d), dragX, dragY);

        var width = candidateADistance <= candidateBDistance ? candidateAWidth : candidateBWidth;
        var height = candidateADistance <= candidateBDistance ? candidateAHeight : candidateBHeight;

        // Each half-extent is capped by the nearer monitor edge, so the rectangle stays centered
        // and still fits. For example, a center 100 px from the left edge caps the width at 200.
        var maxHalfWidth = Math.Max(0d, Math.Min(centerX - monitorBounds.Left, monitorBounds.Right - centerX));
        var maxHalfHeight = Math.Max(0d, Math.Min(centerY - monitorBounds.Top, monitorBounds.Bottom - centerY));

        var maxFullWidth = maxHalfWidth * 2d;
        var maxFullHeight = maxHalfHeight * 2d;

        if (width > maxFullWidth || height > maxFullHeight)
        {
            var scaleDown = width <= 0.0001 ? 1d : maxFullWidth / width;
            var scaleUp = height <= 0.0001 ? 1d : maxFullHeight / height;
            var clampScale = Math.Max(0d, Math.Min(scaleDown, scaleUp));
            width *= clampScale;
            height *= clampScale;
        }

        var left = centerX - (width / 2d);
        var top = centerY - (height / 2d);
        var right = centerX + (width / 2d);
        var bottom = centerY + (height / 2d);

        return ZoomRect.FromEdges(left, top, right, bottom);
    }

    /// <summary>
    /// Squared distance is enough for comparing the candidates, so no square root is taken.
    /// </summary>
    private static double DistanceSquared(double x1, double y1, double x2, double y2)
    {
        var dx = x1 - x2;
        var dy = y1 - y2;
        return (dx * dx) + (dy * dy);
    }
}
