/*
 * Double-precision rectangle stored as left, top, width and height, with edges and center derived
 * from them.
 */
namespace QuickPen.App.Domain;

public readonly record struct ZoomRect(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;

    public double CenterX => Left + (Width / 2.0);
    public double CenterY => Top + (Height / 2.0);

    public static ZoomRect FromEdges(double left, double top, double right, double bottom)
    {
        // Example: edges (10, 20, 110, 70) give width 100 and height 50; a right edge below left
        // gives a negative width.
        return new ZoomRect(left, top, right - left, bottom - top);
    }
}
