namespace QuickPen.App.Overlay.Tracking;

/// <summary>
/// Converts between the overlay's window coordinates and global screen pixels for the screen
/// tracker; the tracker asks nothing of it yet.
/// </summary>
public interface ITrackerCoordinateSpaceConverter
{
}
