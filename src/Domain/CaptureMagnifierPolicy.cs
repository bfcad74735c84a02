namespace QuickPen.App.Domain;

/// <summary>
/// Small state machine for QuickPen's built-in capture magnifier.
///
/// It decides when the magnifier should appear and which zoom factor it uses,
/// while Shift remains handled by CaptureService as precise selection stepping.
/// </summary>
public static class CaptureMagnifierPolicy
{
    public const int DefaultZoomFactor = 4;

    public static bool IsSupportedMode(ScreenshotMode mode)
    {
        return mode is ScreenshotMode.Printscreen or ScreenshotMode.Ocr or ScreenshotMode.Gif;
    }

    public static bool ShouldShow(
        ScreenshotMode mode,
        CaptureMagnifierPhase phase,
        bool isShiftPressed)
    {
        if (!IsSupportedMode(mode))
        {
            return false;
        }

        // While Shift is held the lens is hidden in every phase and every supported mode.
        if (isShiftPressed)
        {
            // Keep the lens out of the way while Shift + Arrows are nudging the
            // current selection edge.
            return false;
        }

        return phase
            is CaptureMagnifierPhase.AwaitingFirstClick
            or CaptureMagnifierPhase.DraggingSelection
            or CaptureMagnifierPhase.AdjustingSelection;
    }

    /// <summary>
    /// Always returns DefaultZoomFactor; both arguments are ignored.
    /// </summary>
    public static int ResolveZoomFactor(bool isShiftPressed, CaptureMagnifierPhase phase)
    {
        return DefaultZoomFactor;
    }

    /// <summary>
    /// Top-left corner for the lens. By default it sits below-left of the cursor
    /// with the given offset. If it would clip the monitor's bottom,
    /// we flip it above the cursor by the same offset.
    /// </summary>
    public static (double X, double Y) ResolveTopLeft(
        double cursorX,
        double cursorY,
        double monitorLeft,
        double monitorTop,
        double monitorWidth,
        double monitorHeight,
        double lensSize,
        double offset)
    {
        // Size and monitor extents are floored at 1 and the offset at 0, so zero or negative
        // inputs still give a valid position.
        var size = Math.Max(1, lensSize);
        var pad = Math.Max(0, offset);
        var monitorRight = monitorLeft + Math.Max(1, monitorWidth);
        var monitorBottom = monitorTop + Math.Max(1, monitorHeight);

        // The lens sits left of the cursor, so its right edge stops pad pixels before the cursor.
        var defaultX = cursorX - pad - size;
        var defaultY = cursorY + pad;
        // Example: lens 100, pad 20, cursor Y 950, monitor bottom 1000: 970+100 exceeds 1000, so Y
        // flips to 950-20-100 = 830.
        if (defaultY + size > monitorBottom)
        {
            defaultY = cursorY - pad - size;
        }

        // Taking the Max keeps the clamp range valid when the lens is larger than the monitor; the
        // lens then pins to the top-left edge.
        var maxX = Math.Max(monitorLeft, monitorRight - size);
        var maxY = Math.Max(monitorTop, monitorBottom - size);

        var clampedX = Math.Clamp(defaultX, monitorLeft, maxX);
        var clampedY = Math.Clamp(defaultY, monitorTop, maxY);

        return (clampedX, clampedY);
    }
}
