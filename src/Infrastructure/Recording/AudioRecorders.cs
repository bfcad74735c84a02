using System.IO;
using NAudio.Wave;

namespace QuickPen.App.Infrastructure.Recording;

/// <summary>
/// Records the default microphone to a WAV file.
/// </summary>
public sealed class MicrophoneAudioRecorder(string outputPath) : WavCaptureRecorder(outputPath)
{
    protected override IWaveIn CreateCapture() => new WaveInEvent { WaveFormat = new WaveFormat(48000, 16, 2) };
}

/// <summary>
/// Records what the default output device plays (WASAPI loopback) to a WAV file.
/// </summary>
public sealed class SystemAudioLoopbackRecorder(string outputPath) : WavCaptureRecorder(outputPath)
{
    protected override IWaveIn CreateCapture() => new WasapiLoopbackCapture();
}

/// <summary>
/// Writes a capture device's data to a WAV file; data that arrives while paused is dropped. The
/// file stays as long as the time recorded: where the device delivers nothing (loopback while
/// nothing plays), silence is written, and paused time adds nothing.
/// </summary>
public abstract class WavCaptureRecorder : IDisposable
{
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan SilenceGapThreshold = TimeSpan.FromMilliseconds(50);
    // Packets that arrive closer together than this are one burst handed over from the device's
    // buffer.
    private static readonly TimeSpan BurstGap = TimeSpan.FromMilliseconds(20);
    private readonly System.Diagnostics.Stopwatch _recordedClock = new();
    private readonly string _outputPath;
    private readonly object _sync = new();
    private readonly ManualResetEventSlim _stopped = new(true);
    private readonly MemoryStream _burst = new();
    private TimeSpan _burstEnd;
    private IWaveIn? _capture;
    private WaveFileWriter? _writer;
    private long _bytesWritten;
    private volatile bool _paused;

    protected WavCaptureRecorder(string outputPath)
    {
        _outputPath = outputPath;
    }

    protected abstract IWaveIn CreateCapture();

    /// <summary>
    /// Returns false, leaving nothing open, when the device cannot be opened.
    /// </summary>
    public bool Start()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_outputPath) ?? string.Empty);
            // Made without the caller's SynchronizationContext, so the device raises RecordingStopped
            // on its own thread and a stop on the UI thread can wait for it.
            var callerContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                _capture = CreateCapture();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(callerContext);
            }

            _writer = new WaveFileWriter(_outputPath, _capture.WaveFormat);
            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += OnRecordingStopped;
            _stopped.Reset();
            _capture.StartRecording();
            _recordedClock.Restart();
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Audio capture failed to start for '{_outputPath}'.", ex);
            _stopped.Set();
            CloseWriter();
            _capture?.Dispose();
            _capture = null;
            return false;
        }
    }

    public void SetPaused(bool paused)
    {
        lock (_sync)
        {
            _paused = paused;
            if (paused)
            {
                _recordedClock.Stop();
            }
            else if (_writer is not null)
            {
                _recordedClock.Start();
            }
        }
    }

    public bool HasAudioData() => Interlocked.Read(ref _bytesWritten) > 0;

    /// <summary>
    /// Stops the device and waits until the WAV file, padded to the time recorded, is complete and
    /// closed.
    /// </summary>
    public void StopCapture()
    {
        lock (_sync)
        {
            _recordedClock.Stop();
        }

        try
        {
            _capture?.StopRecording();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Audio capture failed to stop.", ex);
            _stopped.Set();
        }

        _stopped.Wait(StopTimeout);
    }

    public void CancelAndDelete()
    {
        BlockingDispose();
        try
        {
            File.Delete(_outputPath);
        }
        catch (IOException ex)
        {
            AppLogger.Error($"Failed to delete audio file '{_outputPath}'.", ex);
        }
    }

    /// <summary>
    /// Stops the device and waits until the WAV file is complete and closed.
    /// </summary>
    public void BlockingDispose()
    {
        StopCapture();
        Dispose();
    }

    public void Dispose()
    {
        CloseWriter();
        _capture?.Dispose();
        _capture = null;
        GC.SuppressFinalize(this);
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (_paused || e.BytesRecorded <= 0)
        {
            return;
        }

        lock (_sync)
        {
            if (_writer is null)
            {
                return;
            }

            // A late device hands over its backlog in a burst of packets, and only the last one
            // ends now; so a burst is written once the next one starts, after the silence up to
            // where its length says it began. It ended no later than the next packet began.
            var now = _recordedClock.Elapsed;
            if (now - _burstEnd > BurstGap)
            {
                var packetStart = now - TimeSpan.FromSeconds((double)e.BytesRecorded / _writer.WaveFormat.AverageBytesPerSecond);
                if (packetStart < _burstEnd)
                {
                    _burstEnd = packetStart;
                }

                WriteBurst();
            }

            _burst.Write(e.Buffer, 0, e.BytesRecorded);
            _burstEnd = now;
        }

        Interlocked.Add(ref _bytesWritten, e.BytesRecorded);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null)
        {
            AppLogger.Error("Audio capture stopped with an error.", e.Exception);
        }

        lock (_sync)
        {
            WriteBurst();
            WriteSilenceUpTo(_recordedClock.Elapsed);
        }

        CloseWriter();
        _stopped.Set();
    }

    private void WriteBurst()
    {
        if (_writer is null || _burst.Length == 0)
        {
            return;
        }

        WriteSilenceUpTo(_burstEnd - TimeSpan.FromSeconds((double)_burst.Length / _writer.WaveFormat.AverageBytesPerSecond));
        _writer.Write(_burst.GetBuffer(), 0, (int)_burst.Length);
        _burst.SetLength(0);
    }

    /// <summary>
    /// Pads the file with silence (zero samples) up to the given recorded time; gaps shorter than
    /// the threshold are left to the device's own jitter.
    /// </summary>
    private void WriteSilenceUpTo(TimeSpan recordedTime)
    {
        if (_writer is null)
        {
            return;
        }

        var format = _writer.WaveFormat;
        var missing = (long)(recordedTime.TotalSeconds * format.AverageBytesPerSecond) - _writer.Length;
        if (missing < (long)(SilenceGapThreshold.TotalSeconds * format.AverageBytesPerSecond))
        {
            return;
        }

        var silence = new byte[format.AverageBytesPerSecond];
        for (missing -= missing % format.BlockAlign; missing > 0; missing -= silence.Length)
        {
            _writer.Write(silence, 0, (int)Math.Min(missing, silence.Length));
        }
    }

    private void CloseWriter()
    {
        lock (_sync)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
