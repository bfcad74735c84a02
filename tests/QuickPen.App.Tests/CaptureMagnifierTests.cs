/*
 * Checks when the capture magnifier lens is shown and where it sits beside the cursor, calling
 * CaptureMagnifierPolicy's static methods with fixed screen numbers.
 */
using QuickPen.App.Domain;

namespace QuickPen.App.Tests;

public class CaptureMagnifierTests
{
    [Theory]
    [InlineData(ScreenshotMode.Printscreen, CaptureMagnifierPhase.DraggingSelection, false, true)]
    [InlineData(ScreenshotMode.Ocr, CaptureMagnifierPhase.AwaitingFirstClick, false, true)]
    [InlineData(ScreenshotMode.Video, CaptureMagnifierPhase.DraggingSelection, false, false)]
    [InlineData(ScreenshotMode.Printscreen, CaptureMagnifierPhase.DraggingSelection, true, false)]
    [InlineData(ScreenshotMode.Gif, CaptureMagnifierPhase.PendingConfirmation, false, false)]
    public void LensShowsOnlyWhilePickingAStillOrGifRegion(ScreenshotMode mode, CaptureMagnifierPhase phase, bool shift, bool expected)
    {
        Assert.Equal(expected, CaptureMagnifierPolicy.ShouldShow(mode, phase, shift));
    }

    [Fact]
    public void LensSitsBelowLeftAndFlipsOrClampsAtMonitorEdges()
    {
        // With 100 and 20 as the last two arguments, the expected values fit left = x - 120 and
        // top = y + 20. At y 950 the lens would reach 1070, past the 1000-high monitor, so it
        // flips above to 830. At x 50 the left would be -70, so it is clamped to 0.
        Assert.Equal((380d, 520d), CaptureMagnifierPolicy.ResolveTopLeft(500, 500, 0, 0, 1920, 1080, 100, 20));
        Assert.Equal((380d, 830d), CaptureMagnifierPolicy.ResolveTopLeft(500, 950, 0, 0, 1920, 1000, 100, 20));
        Assert.Equal((0d, 520d), CaptureMagnifierPolicy.ResolveTopLeft(50, 500, 0, 0, 1920, 1080, 100, 20));
    }
}
