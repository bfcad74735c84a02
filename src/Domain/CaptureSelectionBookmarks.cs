/*
 * Plain data holders for a named capture selection: its rectangle plus a snapshot of the monitor
 * it was taken on, recorded by device name, bounds, work area and primary flag.
 */
namespace QuickPen.App.Domain;

public sealed class CaptureSelectionBookmarkSnapshot
{
    public string Name { get; set; } = string.Empty;

    public CaptureSelectionRectSnapshot Rect { get; set; } = new();

    public CaptureSelectionMonitorSnapshot Monitor { get; set; } = new();
}

/// <summary>
/// Four integers reused for the selection rectangle and for the monitor's bounds and work area.
/// </summary>
public sealed class CaptureSelectionRectSnapshot
{
    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }
}

public sealed class CaptureSelectionMonitorSnapshot
{
    public string DeviceName { get; set; } = string.Empty;

    public CaptureSelectionRectSnapshot Bounds { get; set; } = new();

    public CaptureSelectionRectSnapshot WorkArea { get; set; } = new();

    public bool IsPrimary { get; set; }
}
