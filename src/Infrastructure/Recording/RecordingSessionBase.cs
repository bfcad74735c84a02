using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;

namespace QuickPen.App.Infrastructure.Recording;

/// <summary>
/// Captures a screen region at the target rate on its own thread and hands each frame to the
/// encoder. A frame's duration in the output is its real duration divided by the speed multiplier;
/// paused time is neither captured nor counted in RecordedDuration.
/// </summary>
public abstract class RecordingSessionBase : IVideoRecordingSpeedSession, IDisposable
{
    private readonly object _sync = new();
    private readonly ScreenshotRegion _region;
    private readonly IScreenCaptureService _capture;
    private readonly IRecordingEncoder _encoder;
    private readonly TimeSpan _frameInterval;
    private readonly Stopwatch _recordedClock = new();
    private readonly List<RecordingSpeedSegment> _speedSegments = new();
    private readonly DateTime _createdUtc = DateTime.UtcNow;
    private Thread? _captureThread;
    private volatile bool _stopRequested;
    private volatile bool _includeCursorInCapture;
    private float _speedMultiplier;
    private double _speedSegmentStart;
    private bool _disposed;

    protected RecordingSessionBase(
        ScreenshotMode mode,
        ScreenshotRegion region,
        IScreenCaptureService capture,
        IRecordingEncoder encoder,
        int targetFps,
        bool includeCursorInCapture,
        float speedMultiplier)
    {
        Mode = mode;
        _region = region;
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _encoder = encoder ?? throw new ArgumentNullException(nameof(encoder));
        _frameInterval = TimeSpan.FromSeconds(1d / Math.Clamp(targetFps, 1, 120));
        _includeCursorInCapture = includeCursorInCapture;
        _speedMultiplier = RecordingSpeed.Clamp(speedMultiplier);
        State = RecordingWorkflowState.ReadyToRecord;
    }

    /// <summary>
    /// Raised from the capture thread with the recorded duration, about once per frame.
    /// </summary>
    public event Action<TimeSpan>? ElapsedChanged;

    public ScreenshotMode Mode { get; }

    public RecordingWorkflowState State { get; private set; }

    public TimeSpan RecordedDuration => _recordedClock.Elapsed;

    protected virtual bool RequiresEncodingBuffer => false;

    public string GetOutputPath() => _encoder.OutputPath;

    public void SetIncludeCursorInCapture(bool enabled) => _includeCursorInCapture = enabled;

    /// <summary>
    /// The new speed applies from the current recorded time on.
    /// </summary>
    public void SetSpeedMultiplier(float multiplier)
    {
        lock (_sync)
        {
            var now = RecordedDuration.TotalSeconds;
            if (now > _speedSegmentStart)
            {
                _speedSegments.Add(new RecordingSpeedSegment(_speedSegmentStart, now, _speedMultiplier));
            }

            _speedSegmentStart = now;
            _speedMultiplier = RecordingSpeed.Clamp(multiplier);
        }
    }

    public VideoRecordingSpeedTimeline GetSpeedTimeline()
    {
        lock (_sync)
        {
            var segments = new List<RecordingSpeedSegment>(_speedSegments);
            var now = RecordedDuration.TotalSeconds;
            if (now > _speedSegmentStart)
            {
                segments.Add(new RecordingSpeedSegment(_speedSegmentStart, now, _speedMultiplier));
            }

            return new VideoRecordingSpeedTimeline { StartTimestampUtc = _createdUtc, Segments = segments };
        }
    }

    public void Start()
    {
        if (State != RecordingWorkflowState.ReadyToRecord)
        {
            return;
        }

        State = RecordingWorkflowState.Recording;
        _recordedClock.Start();
        _captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "QuickPen recording capture" };
        _captureThread.Start();
    }

    public void Pause()
    {
        if (State == RecordingWorkflowState.Recording)
        {
            _recordedClock.Stop();
            State = RecordingWorkflowState.Paused;
        }
    }

    public void Resume()
    {
        if (State == RecordingWorkflowState.Paused)
        {
            State = RecordingWorkflowState.Recording;
            _recordedClock.Start();
        }
    }

    /// <summary>
    /// Stops capturing and finishes the file; returns its path, or null when nothing was produced.
    /// </summary>
    public async Task<string?> StopAndSaveAsync()
    {
        if (State is not (RecordingWorkflowState.Recording or RecordingWorkflowState.Paused))
        {
            return null;
        }

        State = RecordingWorkflowState.Finalizing;
        _recordedClock.Stop();
        var completed = await Task.Run(() =>
        {
            StopCaptureThread();
            return _encoder.Complete();
        });
        State = completed ? RecordingWorkflowState.Completed : RecordingWorkflowState.Cancelled;
        return completed && File.Exists(_encoder.OutputPath) ? _encoder.OutputPath : null;
    }

    /// <summary>
    /// Stops capturing, drops the output and deletes any partial file.
    /// </summary>
    public async Task CancelAsync()
    {
        _recordedClock.Stop();
        await Task.Run(() =>
        {
            StopCaptureThread();
            _encoder.Cancel();
        });
        State = RecordingWorkflowState.Cancelled;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopCaptureThread();
        _encoder.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Lets a subclass change the frame before it is encoded (the encoding buffer, when requested,
    /// is a second bitmap of the region's size to draw into); the default encodes the capture as is.
    /// </summary>
    protected virtual Bitmap PrepareFrameForEncoding(
        Bitmap captureFrame,
        Bitmap? encodingBuffer,
        TimeSpan frameDuration,
        TimeSpan simulationDelta,
        Point cursorGlobalPixels)
    {
        return captureFrame;
    }

    private void StopCaptureThread()
    {
        _stopRequested = true;
        if (_captureThread is { } thread && thread != Thread.CurrentThread)
        {
            thread.Join();
        }
    }

    private void CaptureLoop()
    {
        using var frame = new Bitmap(_region.Width, _region.Height, PixelFormat.Format32bppArgb);
        using var buffer = RequiresEncodingBuffer ? new Bitmap(_region.Width, _region.Height, PixelFormat.Format32bppArgb) : null;
        var lastFrameAt = RecordedDuration;
        var nextDue = Stopwatch.StartNew();
        while (!_stopRequested)
        {
            var sleep = _frameInterval - nextDue.Elapsed;
            if (sleep > TimeSpan.Zero)
            {
                Thread.Sleep(sleep);
                continue;
            }

            nextDue.Restart();
            if (State != RecordingWorkflowState.Recording)
            {
                continue;
            }

            try
            {
                if (!_capture.TryCaptureRegionBitmap(_region, frame))
                {
                    continue;
                }

                var cursor = System.Windows.Forms.Cursor.Position;
                if (_includeCursorInCapture)
                {
                    DrawCursor(frame, cursor);
                }

                var now = RecordedDuration;
                var realDuration = now - lastFrameAt;
                lastFrameAt = now;
                float speed;
                lock (_sync)
                {
                    speed = _speedMultiplier;
                }

                var outputDuration = realDuration / speed;
                var prepared = PrepareFrameForEncoding(frame, buffer, outputDuration, realDuration, cursor);
                _encoder.AddFrame(prepared, outputDuration);
                ElapsedChanged?.Invoke(now);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Recording frame capture failed.", ex);
            }
        }
    }

    private void DrawCursor(Bitmap frame, Point cursorGlobalPixels)
    {
        using var graphics = Graphics.FromImage(frame);
        var x = cursorGlobalPixels.X - _region.X;
        var y = cursorGlobalPixels.Y - _region.Y;
        System.Windows.Forms.Cursors.Arrow.Draw(graphics, new Rectangle(x, y, 32, 32));
    }
}
