using QuickPen.App.Infrastructure;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace QuickPen.App.Overlay;

/// <summary>
/// Picks outline colours that stay visible on whatever is on screen: it samples the screen pixels
/// around a point (global pixels) and answers dark on a light background, light on a dark one.
/// </summary>
internal static class AdaptiveDashColorResolver
{
    private const double LightBackgroundLuminance = 128;
    private const int DefaultSampleOffsetPixels = 6;
    private static readonly ScreenCaptureService ScreenSampler = new();

    /// <summary>
    /// Black on a light background, white on a dark one or when nothing could be sampled.
    /// </summary>
    public static Color ResolveDashColor(Point globalPixels)
    {
        return TrySampleLuminance(globalPixels, DefaultSampleOffsetPixels, out var luminance) && luminance >= LightBackgroundLuminance
            ? Color.FromRgb(0, 0, 0)
            : Color.FromRgb(255, 255, 255);
    }

    /// <summary>
    /// A colour that contrasts with the pixels offsetPixels around the point: 255 less
    /// darkFallbackBrightness on a light background, pure white on a dark one, and a gray of
    /// lightFallbackBrightness only when nothing could be sampled. With 230 and 230 that is 25,
    /// 255 or 230.
    /// </summary>
    public static Color ResolveContrastColor(Point globalPixels, byte darkFallbackBrightness, byte lightFallbackBrightness, int offsetPixels)
    {
        if (!TrySampleLuminance(globalPixels, offsetPixels, out var luminance))
        {
            return Color.FromRgb(lightFallbackBrightness, lightFallbackBrightness, lightFallbackBrightness);
        }

        var shade = luminance >= LightBackgroundLuminance ? (byte)(255 - darkFallbackBrightness) : (byte)255;
        return Color.FromRgb(shade, shade, shade);
    }

    /// <summary>
    /// The mean luminance (0 to 255) of the four pixels offsetPixels left, right, above and below.
    /// </summary>
    private static bool TrySampleLuminance(Point globalPixels, int offsetPixels, out double luminance)
    {
        var x = (int)Math.Round(globalPixels.X);
        var y = (int)Math.Round(globalPixels.Y);
        var total = 0d;
        var count = 0;
        foreach (var (dx, dy) in new[] { (-offsetPixels, 0), (offsetPixels, 0), (0, -offsetPixels), (0, offsetPixels) })
        {
            if (ScreenSampler.TrySamplePixelColor(x + dx, y + dy, out var color))
            {
                total += (0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B);
                count++;
            }
        }

        luminance = count == 0 ? 0 : total / count;
        return count > 0;
    }
}
