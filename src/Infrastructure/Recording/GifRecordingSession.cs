using QuickPen.App.Abstractions;
using QuickPen.App.Domain;

namespace QuickPen.App.Infrastructure.Recording;

/// <summary>
/// Records a region to an animated GIF at 15 frames per second.
/// </summary>
public sealed class GifRecordingSession : RecordingSessionBase
{
    private const int GifFps = 15;

    public GifRecordingSession(
        ScreenshotRegion region,
        IScreenCaptureService screenCaptureService,
        string outputPath,
        bool includeCursorInCapture,
        float speedMultiplier = 1f)
        : base(
            ScreenshotMode.Gif,
            region,
            screenCaptureService,
            new GifRecordingEncoder(outputPath, region.Width, region.Height),
            GifFps,
            includeCursorInCapture,
            speedMultiplier)
    {
    }
}
