using NAudio.Wave;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure.Recording;
using QuickPen.App.Tests.Support;

namespace QuickPen.App.Tests;

[Collection(EnvironmentCollection.Name)]
public sealed class RecordingAudioTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"quickpen-audio-{Guid.NewGuid():N}");

    public RecordingAudioTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static string Ffmpeg => Environment.GetEnvironmentVariable("QUICKPEN_FFMPEG_PATH") is { Length: > 0 } path ? path : "/usr/bin/ffmpeg";

    private string WriteSineWav(string name, int seconds)
    {
        var path = Path.Combine(_folder, name);
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(8000, 1));
        var samples = Enumerable.Range(0, 8000 * seconds).Select(i => (float)Math.Sin(i / 10d)).ToArray();
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    private string RunFfmpeg(string arguments)
    {
        var result = new FfmpegProcessRunner().Run(Ffmpeg, arguments, TimeSpan.FromMinutes(1));
        return result.StandardError;
    }

    [Fact]
    public void DoubleSpeedSegmentHalvesTheAudio()
    {
        var source = WriteSineWav("source.wav", 4);
        var output = Path.Combine(_folder, "retimed.wav");
        var segments = new[] { new RecordingSpeedSegment(0, 2, 1f), new RecordingSpeedSegment(2, 4, 2f) };
        var retimer = new WavSpeedRetimer();

        Assert.True(retimer.NeedsRetiming(segments));
        Assert.False(retimer.NeedsRetiming(new[] { new RecordingSpeedSegment(0, 4, 1f), new RecordingSpeedSegment(4, 4, 8f) }));
        Assert.True(retimer.TryRetime(source, segments, output, out var reason), reason);
        using var reader = new WaveFileReader(output);
        Assert.Equal(3, reader.TotalTime.TotalSeconds, 2);

        Assert.False(retimer.TryRetime(Path.Combine(_folder, "missing.wav"), segments, output, out _));
    }

    [Fact]
    public void MuxerPutsEveryWavIntoTheVideo()
    {
        var previous = Environment.GetEnvironmentVariable("QUICKPEN_FFMPEG_PATH");
        Environment.SetEnvironmentVariable("QUICKPEN_FFMPEG_PATH", Ffmpeg);
        try
        {
            var video = Path.Combine(_folder, "silent.mp4");
            RunFfmpeg($"-hide_banner -f lavfi -i testsrc=size=64x64:rate=10 -t 2 -c:v mpeg4 -y \"{video}\"");
            var system = WriteSineWav("system.wav", 2);
            var microphone = WriteSineWav("microphone.wav", 2);
            var muxer = new FfmpegAudioMuxer();

            var single = Path.Combine(_folder, "single.mp4");
            Assert.True(muxer.TryMuxMp4WithWavAudioTracks(video, [system], single, out var reason), reason);
            Assert.Contains("Audio: aac", RunFfmpeg($"-hide_banner -i \"{single}\""));

            var mixed = Path.Combine(_folder, "mixed.mp4");
            Assert.True(muxer.TryMuxMp4WithWavAudioTracks(video, [system, microphone], mixed, out reason), reason);
            var probe = RunFfmpeg($"-hide_banner -i \"{mixed}\"");
            Assert.Contains("Video: mpeg4", probe);
            Assert.Contains("Audio: aac", probe);

            Assert.False(muxer.TryMuxMp4WithWavAudioTracks(Path.Combine(_folder, "none.mp4"), [system], Path.Combine(_folder, "bad.mp4"), out reason));
            Assert.Contains("ffmpeg exited", reason);
        }
        finally
        {
            Environment.SetEnvironmentVariable("QUICKPEN_FFMPEG_PATH", previous);
        }
    }

    [Fact]
    public void RecorderPadsQuietStretchesWithSilenceButNotPausedTime()
    {
        var path = Path.Combine(_folder, "loopback.wav");
        var device = new ScriptedCapture();
        var recorder = new ScriptedRecorder(path, device);
        Assert.True(recorder.Start());

        // 100 ms of sound, then a quiet stretch in which loopback delivers nothing.
        device.Deliver(100);
        Thread.Sleep(600);
        recorder.SetPaused(true);
        Thread.Sleep(500);
        device.Deliver(100);
        recorder.SetPaused(false);
        Thread.Sleep(200);
        recorder.StopCapture();

        Assert.True(recorder.HasAudioData());
        using var reader = new WaveFileReader(path);
        Assert.InRange(reader.TotalTime.TotalSeconds, 0.7, 1.15);
    }

    private sealed class ScriptedRecorder(string path, IWaveIn device) : WavCaptureRecorder(path)
    {
        protected override IWaveIn CreateCapture() => device;
    }

    /// <summary>
    /// A capture device that delivers only what the test hands it and stops at once.
    /// </summary>
    private sealed class ScriptedCapture : IWaveIn
    {
        public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void Deliver(int milliseconds)
        {
            var bytes = Enumerable.Repeat((byte)0x40, WaveFormat.AverageBytesPerSecond * milliseconds / 1000).ToArray();
            DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
        }

        public void StartRecording()
        {
        }

        public void StopRecording() => RecordingStopped?.Invoke(this, new StoppedEventArgs());

        public void Dispose()
        {
        }
    }
}
