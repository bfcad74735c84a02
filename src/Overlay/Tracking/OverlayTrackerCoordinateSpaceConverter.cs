/*
 * Implements the tracker coordinate-converter interface and takes the overlay window and two
 * point-conversion delegates between global pixels and window DIPs, but keeps none of them.
 */
using System.Windows;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Interop;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace QuickPen.App.Overlay.Tracking;

public sealed class OverlayTrackerCoordinateSpaceConverter : ITrackerCoordinateSpaceConverter
{
    public OverlayTrackerCoordinateSpaceConverter(
        FrameworkElement overlayWindow,
        Func<Point, Point> globalPixelsToWindowDip,
        Func<Point, Point> windowDipToGlobalPixels)
    {
        _ = overlayWindow;
        _ = globalPixelsToWindowDip;
        _ = windowDipToGlobalPixels;
    }
}
