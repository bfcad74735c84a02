/*
 * Picks an integer downscale divisor from a frame's width and height.
 */
namespace QuickPen.App.Domain;

public static class GifDownscalePolicy
{
    public static int ResolveDivisor(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return 1;
        }

        // For example, 2560x1440 gives 4 because the width exceeds 2048, 1920x1080 gives 2,
        // 800x600 gives 1, and any non-positive size gives 1.
        if (width > 2048 || height > 1536)
        {
            return 4;
        }

        if (width >= 1024 || height >= 768)
        {
            return 2;
        }

        return 1;
    }
}
