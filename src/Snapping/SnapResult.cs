/*
 * Immutable outcome of a snap query: per axis, whether a snap was found, the signed offset to add
 * to the moving object and the guide coordinate. None is the default value, with no snap, zero
 * offsets and null guides.
 */
namespace QuickPen.App.Snapping;

public readonly struct SnapResult
{
    public SnapResult(bool hasSnapX, bool hasSnapY, double offsetX, double offsetY, double? guideX, double? guideY)
    {
        HasSnapX = hasSnapX;
        HasSnapY = hasSnapY;
        OffsetX = offsetX;
        OffsetY = offsetY;
        GuideX = guideX;
        GuideY = guideY;
    }

    public bool HasSnapX { get; }
    public bool HasSnapY { get; }
    public double OffsetX { get; }
    public double OffsetY { get; }
    public double? GuideX { get; }
    public double? GuideY { get; }
    public static SnapResult None => default;
}
