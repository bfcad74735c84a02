/*
 * Selection rectangle hit zones: eight edge and corner handles, plus Inside and None.
 */
namespace QuickPen.App.Overlay;

internal enum ScreenshotHandle
{
    None,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
    Inside
}
