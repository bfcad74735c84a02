/*
 * Checks zoom behaviour on a 1920x1080 monitor at the origin. ZoomStackService pushes and pops
 * zoom levels per monitor name. ZoomSelectionAspectConstraint turns a drag into a selection with
 * the monitor's aspect ratio. VideoZoomViewportFollower moves a recording viewport after the
 * cursor. The expected numbers follow from the 16:9 ratio.
 */
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure.Recording;

namespace QuickPen.App.Tests;

public class ZoomTests
{
    private static readonly ZoomRect Monitor = new(0, 0, 1920, 1080);

    [Fact]
    public void PushFitsSelectionToMonitorAspectAndPopReturnsToIdentity()
    {
        var zoom = new ZoomStackService();

        // The 100x100 selection is widened to 16:9, giving a width of 100*1920/1080 = 177.78.
        // Keeping it centred gives left = 100 + (100 - 177.78)/2 = 61.11, and the scale is
        // 1080/100 = 10.8.
        Assert.True(zoom.TryPush("A", Monitor, new ZoomRect(100, 100, 100, 100), out var pushed));
        Assert.Equal(new ZoomRect(61.111111111111114, 100, 177.77777777777777, 100), pushed.VisibleWorldRect);
        Assert.Equal(10.8, pushed.Scale, 6);
        // Looking up "a" after pushing "A" expects monitor names to match ignoring case.
        Assert.True(zoom.HasZoom("a"));

        // The viewport origin maps to the visible rect's top-left corner.
        var (worldX, worldY) = zoom.MapViewportToWorld("A", Monitor, 0, 0);
        Assert.Equal(61.111, worldX, 3);
        Assert.Equal(100, worldY, 6);

        Assert.True(zoom.TryPop("A", Monitor, out var popped));
        // Popping the only level brings the scale back to 1, and a further pop finds nothing.
        Assert.Equal(1, popped.Scale);
        Assert.False(zoom.TryPop("A", Monitor, out _));
        Assert.False(zoom.HasAnyZoom());
    }

    [Fact]
    public void PushRefusesPastMaxDepthAndEmptySelections()
    {
        var zoom = new ZoomStackService(maxDepth: 1);
        // A selection that lies entirely off the monitor is refused. The 960x540 selection gives a
        // scale of 2 and fills the single allowed level.
        Assert.False(zoom.TryPush("A", Monitor, new ZoomRect(3000, 3000, 10, 10), out _));
        Assert.True(zoom.TryPush("A", Monitor, new ZoomRect(0, 0, 960, 540), out _));
        Assert.False(zoom.TryPush("A", Monitor, new ZoomRect(0, 0, 100, 100), out var unchanged));
        // Even though the push is refused, the out value reports the current state, which is still
        // scale 2.
        Assert.Equal(2, unchanged.Scale, 6);
        Assert.False(zoom.HasZoom("B"));
    }

    [Fact]
    public void SelectionKeepsMonitorAspectAndStaysOnTheMonitor()
    {
        // The drag spans 160x200. The width is kept and the height derived from it: 160*9/16 = 90.
        var selection = ZoomSelectionAspectConstraint.BuildSelection(Monitor, 100, 100, 260, 300);
        Assert.Equal(16d / 9d, selection.Width / selection.Height, 6);
        Assert.Equal(90, selection.Height, 6);

        // A drag past the bottom-right corner is expected to clamp inside the monitor.
        var clamped = ZoomSelectionAspectConstraint.BuildSelection(Monitor, 1900, 1000, 2500, 1500);
        Assert.True(clamped.Right <= Monitor.Right + 1e-6 && clamped.Bottom <= Monitor.Bottom + 1e-6);

        // A zero-length drag yields an empty rect at the start point.
        Assert.Equal(new ZoomRect(5, 5, 0, 0), ZoomSelectionAspectConstraint.BuildSelection(Monitor, 5, 5, 5, 5));
    }

    [Fact]
    public void RecordingViewportFollowsCursorOutOfSafeZoneAndStaysInRegion()
    {
        var follower = new VideoZoomViewportFollower();
        var viewport = new ZoomRect(0, 0, 960, 540);

        // A cursor at the viewport's centre is inside the safe zone, so the viewport stays where
        // it is.
        var resting = follower.ComputeDesiredViewport(viewport, Monitor, 480, 270, 0, 0, VideoRecordingZoomLevel.Zoom2x);
        Assert.Equal(viewport, resting.DesiredViewport);
        Assert.False(resting.CursorOutsideSafeZone);

        // A cursor at x 950, near the right edge, should shift the viewport right without moving
        // it vertically.
        var moved = follower.ComputeDesiredViewport(viewport, Monitor, 950, 270, 500, 0, VideoRecordingZoomLevel.Zoom2x);
        Assert.True(moved.CursorOutsideSafeZone);
        Assert.True(moved.DesiredViewport.Left > 0);
        Assert.Equal(0, moved.DesiredViewport.Top);

        // The viewport already covers the bottom-right quarter, so following the cursor into the
        // corner cannot move it off the monitor.
        var atEdge = follower.ComputeDesiredViewport(new ZoomRect(960, 540, 960, 540), Monitor, 1919, 1079, 500, 500, VideoRecordingZoomLevel.Zoom2x);
        Assert.Equal(new ZoomRect(960, 540, 960, 540), atEdge.DesiredViewport);
    }
}
