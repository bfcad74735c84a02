/*
 * Copies screen pixels with GDI+ CopyFromScreen: the whole monitor under the cursor, a region as
 * PNG, a region into a caller's bitmap, or one pixel. Each path goes through TryBitBltCapture. The
 * region and pixel paths switch the calling thread to per-monitor-v2 DPI awareness through
 * DpiAwarenessScope for the duration of the call, and restore the previous context on dispose.
 * Errors are logged and reported as false instead of thrown.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using QuickPen.App.Domain;
using ScreenBounds = System.Drawing.Rectangle;
using ScreenPixelColor = System.Drawing.Color;

namespace QuickPen.App.Infrastructure;

public sealed class ScreenCaptureService : QuickPen.App.Abstractions.IScreenCaptureService
{
    public bool TryCaptureMonitorUnderCursor(out ScreenFreezeCapture? capture)
    {
        capture = null;

        try
        {
            // This path enters no DPI scope, so the cursor position and monitor bounds follow
            // whatever awareness the thread already has.
            var cursorPosition = System.Windows.Forms.Cursor.Position;
            var screen = System.Windows.Forms.Screen.FromPoint(cursorPosition);
            var bounds = screen.Bounds;
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                AppLogger.Info($"Screen capture skipped: invalid monitor bounds {bounds}.");
                return false;
            }

            using var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppPArgb);

            if (!TryBitBltCapture(bounds.Left, bounds.Top, bounds.Width, bounds.Height, bitmap))
            {
                return false;
            }

            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);

            // Stores the PNG together with the monitor's origin, size and device name, so pixels
            // in the frozen image can be related to that monitor's screen coordinates.
            capture = new ScreenFreezeCapture
            {
                ImageBytes = stream.ToArray(),
                MonitorLeft = bounds.Left,
                MonitorTop = bounds.Top,
                MonitorWidth = bounds.Width,
                MonitorHeight = bounds.Height,
                MonitorDeviceName = screen.DeviceName
            };
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Screen capture failed.", ex);
            return false;
        }
    }

    public bool TryCaptureRegion(ScreenshotRegion region, out byte[] pngBytes)
    {
        pngBytes = Array.Empty<byte>();
        if (!region.IsValid)
        {
            return false;
        }

        // Disposed at method end, after the capture, which restores the thread's earlier DPI
        // context.
        using var dpiScope = DpiAwarenessScope.TryEnterPerMonitorV2();

        try
        {
            using var bitmap = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppPArgb);

            if (!TryBitBltCapture(region.X, region.Y, region.Width, region.Height, bitmap))
            {
                return false;
            }

            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            pngBytes = stream.ToArray();
            // An empty encoding counts as failure.
            return pngBytes.Length > 0;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Region screen capture failed.", ex);
            return false;
        }
    }

    /// <summary>
    /// The caller owns targetBitmap, which must match the region size exactly; it is filled in
    /// place and never disposed here.
    /// </summary>
    public bool TryCaptureRegionBitmap(ScreenshotRegion region, Bitmap targetBitmap)
    {
        if (!region.IsValid
            || targetBitmap.Width != region.Width
            || targetBitmap.Height != region.Height)
        {
            return false;
        }

        using var dpiScope = DpiAwarenessScope.TryEnterPerMonitorV2();

        try
        {
            return TryBitBltCapture(region.X, region.Y, region.Width, region.Height, targetBitmap);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Region bitmap capture failed.", ex);
            return false;
        }
    }

    public bool TrySamplePixelColor(int screenX, int screenY, out ScreenPixelColor color)
    {
        // Left as Color.Empty whenever the method returns false.
        color = ScreenPixelColor.Empty;

        using var dpiScope = DpiAwarenessScope.TryEnterPerMonitorV2();

        try
        {
            using var bitmap = new Bitmap(1, 1, PixelFormat.Format32bppPArgb);
            if (!TryBitBltCapture(screenX, screenY, 1, 1, bitmap))
            {
                return false;
            }

            // Bitmap.GetPixel returns the color in the bitmap's color space (typically sRGB), not a physical display primary.
            color = bitmap.GetPixel(0, 0);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Pixel color sample failed.", ex);
            return false;
        }
    }

    /// <summary>
    /// Copies the screen block starting at the source point into the target's top-left corner;
    /// SourceCopy writes the pixels without blending them with existing content.
    /// </summary>
    private static bool TryBitBltCapture(int sourceX, int sourceY, int width, int height, Bitmap targetBitmap)
    {
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        using var graphics = Graphics.FromImage(targetBitmap);

        graphics.CopyFromScreen(
            sourceX,
            sourceY,
            destinationX: 0,
            destinationY: 0,
            blockRegionSize: new Size(width, height),
            copyPixelOperation: CopyPixelOperation.SourceCopy);

        return true;
    }

    private static class NativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern nint SetThreadDpiAwarenessContext(nint value);

        /// <summary>
        /// The Win32 pseudo-handle value for DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.
        /// </summary>
        public static readonly nint DpiAwarenessContextPerMonitorAwareV2 = new(-4);
    }

    /// <summary>
    /// Restores the thread's previous DPI awareness on Dispose, but only when the switch actually
    /// happened.
    /// </summary>
    private sealed class DpiAwarenessScope : IDisposable
    {
        private readonly nint _previous;
        private readonly bool _active;

        private DpiAwarenessScope(nint previous, bool active)
        {
            _previous = previous;
            _active = active;
        }

        public static DpiAwarenessScope TryEnterPerMonitorV2()
        {
            try
            {
                var previous = NativeMethods.SetThreadDpiAwarenessContext(
                    NativeMethods.DpiAwarenessContextPerMonitorAwareV2);
                // SetThreadDpiAwarenessContext returns the prior context, or zero on failure; zero
                // marks the scope inactive so Dispose does nothing.
                return new DpiAwarenessScope(previous, previous != nint.Zero);
            }
            catch
            {
                // Covers cases such as the function not being exported by user32, leaving the
                // thread's awareness unchanged.
                return new DpiAwarenessScope(nint.Zero, active: false);
            }
        }

        public void Dispose()
        {
            if (!_active)
            {
                return;
            }

            NativeMethods.SetThreadDpiAwarenessContext(_previous);
        }
    }
}
