/*
 * Names an image file to preview, decoded 360 pixels wide unless set.
 */
namespace QuickPen.App.Infrastructure.Notifications;

public sealed class NotificationImagePreview
{
    public required string FilePath { get; init; }

    public int DecodePixelWidth { get; init; } = 360;
}
