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
/// Writes a capture device's data to a WAV file; data that arrives while paused is dropped.
/// </summary>
public abstract class WavCaptureRecorder : IDisposable
{
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(3);
    private readonly string _outputPath;
    private readonly object _sync = new();
    private readonly ManualResetEventSlim _stopped = new(true);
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
            _capture = CreateCapture();
            _writer = new WaveFileWriter(_outputPath, _capture.WaveFormat);
            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += OnRecordingStopped;
            _stopped.Reset();
            _capture.StartRecording();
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

    public void SetPaused(bool paused) => _paused = paused;

    public bool HasAudioData() => Interlocked.Read(ref _bytesWritten) > 0;

    /// <summary>
    /// Asks the device to stop; the file is closed once it has.
    /// </summary>
    public void StopCapture()
    {
        try
        {
            _capture?.StopRecording();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Audio capture failed to stop.", ex);
            _stopped.Set();
        }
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
        _stopped.Wait(StopTimeout);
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
            _writer?.Write(e.Buffer, 0, e.BytesRecorded);
        }

        Interlocked.Add(ref _bytesWritten, e.BytesRecorded);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null)
        {
            AppLogger.Error("Audio capture stopped with an error.", e.Exception);
        }

        CloseWriter();
        _stopped.Set();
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
