/*
 * Mutable snap options read by SnapService; a threshold of zero or less turns snapping off.
 */
namespace QuickPen.App.Snapping;

public sealed class SnapSettings
{
    public double ThresholdPixels { get; set; } = 8;
    public bool Enabled { get; set; } = true;
}
