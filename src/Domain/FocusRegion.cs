/*
 * Data for one focus region: a mode, a polygon of double-precision points, the integer bounds and
 * id of its monitor, an optional mask colour and a blur amount. It also holds an optional PNG
 * snapshot with its placement, original size, transform flag and opacity, plus a z-order and a UTC
 * creation time.
 */
using System.Drawing;

namespace QuickPen.App.Domain;

public readonly record struct FocusPoint(double X, double Y);

public readonly record struct FocusMonitorBounds(int Left, int Top, int Width, int Height);

public sealed class FocusRegion
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public FocusMode Mode { get; set; }

    public List<FocusPoint> PolygonPoints { get; set; } = [];

    public FocusMonitorBounds MonitorBounds { get; set; }

    public string MonitorId { get; set; } = string.Empty;

    public Color? MaskColor { get; set; }

    /// <summary>
    /// Starts at 50, and this type applies no range check to it.
    /// </summary>
    public int BlurPercent { get; set; } = 50;

    public byte[]? SnapshotPngBytes { get; set; }

    public double SnapshotX { get; set; }

    public double SnapshotY { get; set; }

    public double SnapshotWidth { get; set; }

    public double SnapshotHeight { get; set; }

    public double SnapshotOriginalWidth { get; set; }

    public double SnapshotOriginalHeight { get; set; }

    public bool SnapshotTransformEnabled { get; set; }

    /// <summary>
    /// Starts fully opaque at 1, and nothing here limits its range.
    /// </summary>
    public double SnapshotAlpha { get; set; } = 1;

    public int ZOrder { get; set; }

    public DateTime CreationTimeUtc { get; set; } = DateTime.UtcNow;
}
