namespace QuickPen.App.Domain;

public sealed class CaptureSelectionBookmarksSnapshot
{
    /// <summary>Canonical <see cref="ScreenshotMode"/> enum name -> bookmark rect.</summary>
    public Dictionary<string, CaptureSelectionBookmarkSnapshot> Fixed { get; set; } = [];

    /// <summary>
    /// Recent bookmarks are kept in list order.
    /// </summary>
    public List<CaptureSelectionBookmarkSnapshot> Recent { get; set; } = [];
}
