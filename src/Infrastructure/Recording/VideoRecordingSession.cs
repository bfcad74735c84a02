/*
 * Encodes a screen region to MP4 and applies an animated zoom that follows the cursor to each
 * frame before encoding. The constructor builds an Mp4RecordingEncoder and a VideoZoomController,
 * both sized to the same region. PrepareFrameForEncoding advances that controller with each
 * frame's simulation delta and cursor position. It then passes the capture through unchanged, or
 * crops and rescales it into the encoding buffer. Each changed zoom state, and every SetZoomLevel
 * request, is added to a lock-guarded timeline stamped with RecordedDuration and raised through
 * ZoomFrameStateChanged.
 */
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;
using System;
using System.Drawing;

namespace QuickPen.App.Infrastructure.Recording;

public sealed class VideoRecordingSession : RecordingSessionBase, IVideoRecordingZoomSession
{
    private readonly ZoomRect _recordingRegion;
    private readonly VideoZoomController _zoomController;
    private readonly VideoZoomRecordingTransform _zoomTransform = new();
    private VideoRecordingZoomFrameState _lastZoomState;
    private readonly List<(TimeSpan RecordedAt, VideoRecordingZoomFrameState State)> _zoomTimeline = new();

    public VideoRecordingSession(
        ScreenshotRegion region,
        IScreenCaptureService screenCaptureService,
        string outputPath,
        int targetFps,
        bool includeCursorInCapture,
        VideoRecordingQuality videoQuality,
        float speedMultiplier = 1f)
        : base(
            ScreenshotMode.Video,
            region,
            screenCaptureService,
            new Mp4RecordingEncoder(outputPath, region.Width, region.Height, targetFps, videoQuality),
            targetFps,
            includeCursorInCapture,
            speedMultiplier)
    {
        _recordingRegion = new ZoomRect(region.X, region.Y, region.Width, region.Height);
        _zoomController = new VideoZoomController(_recordingRegion);
        // Seeded with the controller's initial full-region state, so the first Update is published
        // only if it differs from that state.
        _lastZoomState = _zoomController.CurrentState;
    }

    public VideoRecordingZoomLevel CurrentZoomLevel => _zoomController.CurrentZoomLevel;

    public event Action<VideoRecordingZoomFrameState>? ZoomFrameStateChanged;

    /// <summary>
    /// An MP4 session exports no GIF clips.
    /// </summary>
    public int? GifExportClipCount => null;

    public IReadOnlyList<(TimeSpan RecordedAt, VideoRecordingZoomFrameState State)> GetZoomTimeline()
    {
        // The copy is taken under the same lock used when adding, so callers get a stable snapshot
        // while recording continues.
        lock (_zoomTimeline)
        {
            return _zoomTimeline.ToList();
        }
    }

    protected override bool RequiresEncodingBuffer => true;

    public void SetZoomLevel(VideoRecordingZoomLevel zoomLevel)
    {
        // Uses the live pointer position in screen pixels, the same global coordinate space the
        // recording region uses.
        var pointer = System.Windows.Forms.Cursor.Position;
        _zoomController.SetZoomLevel(zoomLevel, pointer.X, pointer.Y);
        // Forced so that every request adds a timeline entry and raises the event. The state
        // recorded here is the controller's last computed one, because the new level only shows up
        // once Update runs.
        PublishZoomStateIfNeeded(_zoomController.CurrentState, force: true);
    }

    protected override Bitmap PrepareFrameForEncoding(
        Bitmap captureFrame,
        Bitmap? encodingBuffer,
        TimeSpan frameDuration,
        TimeSpan simulationDelta,
        Point cursorGlobalPixels)
    {
        if (encodingBuffer is null)
        {
            // With no buffer the controller is not advanced, so no zoom is applied or published
            // for this frame.
            return captureFrame;
        }

        var state = _zoomController.Update(simulationDelta, cursorGlobalPixels.X, cursorGlobalPixels.Y);
        PublishZoomStateIfNeeded(state, force: false);

        // When the viewport is within 0.6 px of the full region, the raw capture is returned and
        // the resample into the buffer is skipped.
        if (CoversFullRegion(state.CameraViewport))
        {
            return captureFrame;
        }

        _zoomTransform.Apply(captureFrame, encodingBuffer, _recordingRegion, state.CameraViewport);
        return encodingBuffer;
    }

    private bool CoversFullRegion(ZoomRect viewport)
    {
        return Math.Abs(viewport.Left - _recordingRegion.Left) <= 0.6 &&
               Math.Abs(viewport.Top - _recordingRegion.Top) <= 0.6 &&
               Math.Abs(viewport.Width - _recordingRegion.Width) <= 0.6 &&
               Math.Abs(viewport.Height - _recordingRegion.Height) <= 0.6;
    }

    private void PublishZoomStateIfNeeded(VideoRecordingZoomFrameState state, bool force)
    {
        if (!force && state.Equals(_lastZoomState))
        {
            return;
        }

        _lastZoomState = state;
        lock (_zoomTimeline)
        {
            _zoomTimeline.Add((RecordedDuration, state));
        }

        ZoomFrameStateChanged?.Invoke(state);
    }
}
