using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using QuickPen.App.Domain;
using Point = System.Windows.Point;

namespace QuickPen.App.Overlay;

/// <summary>
/// The capture magnifier lens: a zoomed copy of the screen around the cursor, shown beside it
/// while a capture selection is made (CaptureMagnifierPolicy decides when), with the centre pixel
/// outlined.
/// </summary>
internal sealed class CaptureMagnifierRenderer
{
    private const int LensSizePixels = 128;
    private const double LensOffsetPixels = 24;

    private readonly Canvas _layer;
    private readonly Border _host;
    private readonly Image _image;
    private readonly Rectangle _centerPixel;
    private readonly Func<Point, Point> _globalPixelsToWindowDip;
    private DateTime _suppressedUntilUtc = DateTime.MinValue;

    public CaptureMagnifierRenderer(
        Canvas layer,
        Border host,
        Image image,
        Rectangle centerPixel,
        Func<Point, Point> globalPixelsToWindowDip)
    {
        _layer = layer;
        _host = host;
        _image = image;
        _centerPixel = centerPixel;
        _globalPixelsToWindowDip = globalPixelsToWindowDip;
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);
    }

    public void Update(ScreenshotMode mode, CaptureMagnifierPhase phase, Point cursorGlobalPixels, bool isShiftPressed)
    {
        if (DateTime.UtcNow < _suppressedUntilUtc || !CaptureMagnifierPolicy.ShouldShow(mode, phase, isShiftPressed))
        {
            Hide();
            return;
        }

        var zoom = CaptureMagnifierPolicy.ResolveZoomFactor(isShiftPressed, phase);
        var sourceSize = Math.Max(1, LensSizePixels / zoom);
        var cursorX = (int)Math.Round(cursorGlobalPixels.X);
        var cursorY = (int)Math.Round(cursorGlobalPixels.Y);
        var source = CaptureAround(cursorX - (sourceSize / 2), cursorY - (sourceSize / 2), sourceSize);
        if (source is null)
        {
            Hide();
            return;
        }

        var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(cursorX, cursorY)).Bounds;
        var (left, top) = CaptureMagnifierPolicy.ResolveTopLeft(
            cursorX, cursorY, screen.Left, screen.Top, screen.Width, screen.Height, LensSizePixels, LensOffsetPixels);
        var topLeftDip = _globalPixelsToWindowDip(new Point(left, top));
        var bottomRightDip = _globalPixelsToWindowDip(new Point(left + LensSizePixels, top + LensSizePixels));
        var lensDip = Math.Max(1, bottomRightDip.X - topLeftDip.X);

        _image.Source = source;
        _image.Width = lensDip;
        _image.Height = lensDip;
        _centerPixel.Width = lensDip / sourceSize;
        _centerPixel.Height = lensDip / sourceSize;
        Canvas.SetLeft(_host, topLeftDip.X);
        Canvas.SetTop(_host, topLeftDip.Y);
        _layer.Visibility = Visibility.Visible;
        _host.Visibility = Visibility.Visible;
    }

    public void Hide()
    {
        _host.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Keeps the lens hidden for a while, so it is not in a capture taken just now.
    /// </summary>
    public void SuppressFor(TimeSpan duration)
    {
        _suppressedUntilUtc = DateTime.UtcNow + duration;
        Hide();
    }

    private static BitmapSource? CaptureAround(int left, int top, int size)
    {
        try
        {
            using var bitmap = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(left, top, 0, 0, new System.Drawing.Size(size, size));
            }

            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, size, size), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                var source = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, data.Scan0, data.Stride * size, data.Stride);
                source.Freeze();
                return source;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or ArgumentException)
        {
            return null;
        }
    }
}
