/*
 * Computes where a zoomed viewport of fixed size should move so the cursor stays in view. Two
 * regions come from the current viewport and the tuning for the zoom level: a centered safe zone
 * and a comfort zone inset by danger margins. The distances by which the cursor lies past each
 * region add into one shift. That shift is cancelled for a slow cursor inside the safe zone,
 * dropped when tiny, and clamped to the recording region. Edge flags and distances are measured
 * against the current viewport.
 */
using QuickPen.App.Domain;

namespace QuickPen.App.Infrastructure.Recording;

public sealed class VideoZoomViewportFollower
{
    public VideoZoomFollowResult ComputeDesiredViewport(
        ZoomRect currentViewport,
        ZoomRect recordingRegion,
        double cursorX,
        double cursorY,
        double cursorVelocityX,
        double cursorVelocityY,
        VideoRecordingZoomLevel zoomLevel)
    {
        VideoZoomLevelTuning tuning = VideoZoomTuning.ResolveLevel(zoomLevel);
        ZoomRect safeZone = ResolveSafeZone(currentViewport, tuning);
        ZoomRect comfortZone = ResolveComfortZone(currentViewport, tuning);
        double cursorSpeed = Math.Sqrt((cursorVelocityX * cursorVelocityX) + (cursorVelocityY * cursorVelocityY));
        bool cursorInSafeZone = ContainsPoint(safeZone, cursorX, cursorY);
        bool cursorOutsideViewport = !ContainsPoint(currentViewport, cursorX, cursorY);
        bool cursorNearViewportEdge = IsNearViewportEdge(currentViewport, cursorX, cursorY);

        double deltaX = 0d;
        double deltaY = 0d;
        double maxSafeZoneViolationPx = 0d;

        // On each axis the shift grows by how far the cursor lies outside the safe zone, and
        // maxSafeZoneViolationPx keeps the largest single-axis distance.
        if (!cursorInSafeZone)
        {
            if (cursorX < safeZone.Left)
            {
                double violation = safeZone.Left - cursorX;
                deltaX -= violation;
                maxSafeZoneViolationPx = Math.Max(maxSafeZoneViolationPx, violation);
            }
            else if (cursorX > safeZone.Right)
            {
                double violation = cursorX - safeZone.Right;
                deltaX += violation;
                maxSafeZoneViolationPx = Math.Max(maxSafeZoneViolationPx, violation);
            }

            if (cursorY < safeZone.Top)
            {
                double violation = safeZone.Top - cursorY;
                deltaY -= violation;
                maxSafeZoneViolationPx = Math.Max(maxSafeZoneViolationPx, violation);
            }
            else if (cursorY > safeZone.Bottom)
            {
                double violation = cursorY - safeZone.Bottom;
                deltaY += violation;
                maxSafeZoneViolationPx = Math.Max(maxSafeZoneViolationPx, violation);
            }
        }

        // Distances past the comfort zone add on top. For example, a safe right edge of 300, a
        // comfort right edge of 360 and cursor x 380 give deltaX 80 + 20 = 100.
        if (cursorX < comfortZone.Left)
        {
            deltaX -= comfortZone.Left - cursorX;
        }
        else if (cursorX > comfortZone.Right)
        {
            deltaX += cursorX - comfortZone.Right;
        }

        if (cursorY < comfortZone.Top)
        {
            deltaY -= comfortZone.Top - cursorY;
        }
        else if (cursorY > comfortZone.Bottom)
        {
            deltaY += cursorY - comfortZone.Bottom;
        }

        // A cursor inside the safe zone at speed 30 or less keeps the viewport still, even when it
        // lies outside the comfort zone.
        if (cursorInSafeZone && cursorSpeed <= 30d)
        {
            deltaX = 0d;
            deltaY = 0d;
        }

        // A shift under 0.2 on an axis is dropped, so 0.15 becomes 0 while -0.25 is kept.
        if (Math.Abs(deltaX) < 0.2d)
        {
            deltaX = 0d;
        }

        if (Math.Abs(deltaY) < 0.2d)
        {
            deltaY = 0d;
        }

        ZoomRect desiredViewport = new(
            currentViewport.Left + deltaX,
            currentViewport.Top + deltaY,
            currentViewport.Width,
            currentViewport.Height);
        desiredViewport = ClampViewport(desiredViewport, recordingRegion);

        return new VideoZoomFollowResult(
            desiredViewport,
            cursorOutsideViewport,
            cursorNearViewportEdge,
            !cursorInSafeZone,
            maxSafeZoneViolationPx,
            ResolveDistanceToNearestViewportEdge(currentViewport, cursorX, cursorY));
    }

    private static ZoomRect ResolveSafeZone(ZoomRect viewport, VideoZoomLevelTuning tuning)
    {
        // Each side has a floor of 8, so the safe zone never shrinks below 8 by 8 for a tiny
        // viewport or fraction.
        double safeWidth = Math.Max(8d, viewport.Width * tuning.SafeZoneWidthFraction);
        double safeHeight = Math.Max(8d, viewport.Height * tuning.SafeZoneHeightFraction);
        return new ZoomRect(
            viewport.CenterX - (safeWidth / 2d),
            viewport.CenterY - (safeHeight / 2d),
            safeWidth,
            safeHeight);
    }

    private static ZoomRect ResolveComfortZone(ZoomRect viewport, VideoZoomLevelTuning tuning)
    {
        double horizontalMargin = viewport.Width * tuning.DangerMarginHorizontalFraction;
        double verticalMargin = viewport.Height * tuning.DangerMarginVerticalFraction;
        // Margins are taken from both sides. The size never drops below 2, even when the margins
        // exceed half the viewport.
        double width = Math.Max(2d, viewport.Width - (2d * horizontalMargin));
        double height = Math.Max(2d, viewport.Height - (2d * verticalMargin));
        return new ZoomRect(
            viewport.Left + horizontalMargin,
            viewport.Top + verticalMargin,
            width,
            height);
    }

    private static double ResolveDistanceToNearestViewportEdge(ZoomRect viewport, double x, double y)
    {
        // Absolute distances to the four edge lines are used, so for a point outside the viewport
        // this measures to the nearest line, not to the rectangle.
        double leftDistance = Math.Abs(x - viewport.Left);
        double rightDistance = Math.Abs(viewport.Right - x);
        double topDistance = Math.Abs(y - viewport.Top);
        double bottomDistance = Math.Abs(viewport.Bottom - y);
        return Math.Min(Math.Min(leftDistance, rightDistance), Math.Min(topDistance, bottomDistance));
    }

    private static bool IsNearViewportEdge(ZoomRect viewport, double x, double y)
    {
        // The threshold is 3% of the smaller side, so a 400 by 300 viewport counts the cursor as
        // near an edge within 9.
        double threshold = Math.Min(viewport.Width, viewport.Height) * 0.03d;
        return ResolveDistanceToNearestViewportEdge(viewport, x, y) <= threshold;
    }

    private static bool ContainsPoint(ZoomRect rect, double x, double y)
    {
        return x >= rect.Left && x <= rect.Right && y >= rect.Top && y <= rect.Bottom;
    }

    private static ZoomRect ClampViewport(ZoomRect viewport, ZoomRect recordingRegion)
    {
        // Size is bounded to between 1 and the region size, so the region must be at least 1 wide
        // and tall, since Math.Clamp throws when min exceeds max. Example: a region right edge of
        // 1000, width 400 and left 700 give maxLeft 600 and left 600.
        double width = Math.Clamp(viewport.Width, 1d, recordingRegion.Width);
        double height = Math.Clamp(viewport.Height, 1d, recordingRegion.Height);
        double maxLeft = recordingRegion.Right - width;
        double maxTop = recordingRegion.Bottom - height;
        double left = Math.Clamp(viewport.Left, recordingRegion.Left, maxLeft);
        double top = Math.Clamp(viewport.Top, recordingRegion.Top, maxTop);
        return new ZoomRect(left, top, width, height);
    }
}
