/*
 * Integer capture rectangle, valid only when width and height are both positive.
 */
namespace QuickPen.App.Domain;

public readonly record struct ScreenshotRegion(int X, int Y, int Width, int Height)
{
    public bool IsValid => Width > 0 && Height > 0;
}
