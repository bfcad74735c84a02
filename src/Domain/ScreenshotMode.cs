/*
 * Capture kinds passed to IOverlayHost.StartScreenshotMode: still, OCR, video or GIF.
 */
namespace QuickPen.App.Domain;

public enum ScreenshotMode
{
    Printscreen,
    Ocr,
    Video,
    Gif
}
