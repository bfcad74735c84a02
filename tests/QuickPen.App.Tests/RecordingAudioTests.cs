/*
 * Runs the recording audio pipeline against a real ffmpeg, found through QUICKPEN_FFMPEG_PATH or a
 * fixed fallback path, and against NAudio WAV files. Sine-wave WAVs are written to a per-test temp
 * folder. The tests check that speed retiming shortens audio, that the muxer adds one or two mixed
 * tracks, and the capture recorder's timing, driven by a scripted capture device that takes
 * byte-filled packets on demand. Decoded samples and peak levels, not file sizes, check the
 * results.
 */
using NAudio.Wave;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure.Recording;
using QuickPen.App.Tests.Support;

namespace QuickPen.App.Tests;

/// <summary>
/// Shares the collection with the other tests that change QUICKPEN_FFMPEG_PATH, so xUnit does not
/// run them in parallel.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class RecordingAudioTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"quickpen-audio-{Guid.NewGuid():N}");

    public RecordingAudioTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static string Ffmpeg => Environment.GetEnvironmentVariable("QUICKPEN_FFMPEG_PATH") is { Length: > 0 } path ? path : "/usr/bin/ffmpeg";

    /// <summary>
    /// Writes 8000 Hz mono float samples of sin(i / 10), full scale. Four seconds gives 32000
    /// samples.
    /// </summary>
    private string WriteSineWav(string name, int seconds)
    {
        var path = Path.Combine(_folder, name);
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(8000, 1));
        var samples = Enumerable.Range(0, 8000 * seconds).Select(i => (float)Math.Sin(i / 10d)).ToArray();
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    /// <summary>
    /// ffmpeg prints stream details to standard error, so that text is returned for the tests to
    /// search; the exit code is not checked.
    /// </summary>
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

        // 2 s at 1x plus 2 s at 2x should become 2 + 1 = 3 s. A set whose only non-1x segment is
        // empty, from 4 to 4, needs no retiming.
        Assert.True(retimer.NeedsRetiming(segments));
        Assert.False(retimer.NeedsRetiming(new[] { new RecordingSpeedSegment(0, 4, 1f), new RecordingSpeedSegment(4, 4, 8f) }));
        Assert.True(retimer.TryRetime(source, segments, output, out var reason), reason);
        using var reader = new WaveFileReader(output);
        Assert.Equal(3, reader.TotalTime.TotalSeconds, 2);

        // A missing source file makes TryRetime return false.
        Assert.False(retimer.TryRetime(Path.Combine(_folder, "missing.wav"), segments, output, out _));
    }

    /// <summary>
    /// Decodes a file's audio to float samples; returns them with the samples per second (all
    /// channels) and what ffmpeg printed about the input.
    /// </summary>
    private (float[] Samples, int Rate, string Probe) DecodeAudio(string media)
    {
        var wav = media + ".wav";
        // -map 0:a takes only the audio streams and -c:a pcm_f32le decodes them to float WAV, so
        // NAudio can read them back.
        var probe = RunFfmpeg($"-hide_banner -i \"{media}\" -map 0:a -c:a pcm_f32le -y \"{wav}\"");
        using var reader = new WaveFileReader(wav);
        var samples = new float[reader.SampleCount * reader.WaveFormat.Channels];
        reader.ToSampleProvider().Read(samples);
        // The rate is multiplied by the channel count, so Length / rate gives seconds whatever the
        // channel layout.
        return (samples, reader.WaveFormat.SampleRate * reader.WaveFormat.Channels, probe);
    }

    [Fact]
    public void MuxerPutsEveryWavIntoTheVideo()
    {
        var previous = Environment.GetEnvironmentVariable("QUICKPEN_FFMPEG_PATH");
        // The muxer is given no ffmpeg path, so the variable is pinned to the binary used here and
        // restored in finally.
        Environment.SetEnvironmentVariable("QUICKPEN_FFMPEG_PATH", Ffmpeg);
        try
        {
            var video = Path.Combine(_folder, "silent.mp4");
            // A 2-second, 10 fps test-pattern video with no audio.
            RunFfmpeg($"-hide_banner -f lavfi -i testsrc=size=64x64:rate=10 -t 2 -c:v mpeg4 -y \"{video}\"");
            var system = WriteSineWav("system.wav", 1);
            var microphone = WriteSineWav("microphone.wav", 2);
            var muxer = new FfmpegAudioMuxer();

            var single = Path.Combine(_folder, "single.mp4");
            Assert.True(muxer.TryMuxMp4WithWavAudioTracks(video, [system], single, out var reason), reason);
            var (alone, rate, probe) = DecodeAudio(single);
            Assert.Contains("Audio: aac", probe);
            // One 1-second track should give about one second of AAC audio.
            Assert.InRange(alone.Length / (double)rate, 0.9, 1.15);

            // Both tracks: as long as the longer one, and twice as loud while both play.
            var mixed = Path.Combine(_folder, "mixed.mp4");
            Assert.True(muxer.TryMuxMp4WithWavAudioTracks(video, [system, microphone], mixed, out reason), reason);
            (var both, rate, probe) = DecodeAudio(mixed);
            Assert.Contains("Video: mpeg4", probe);
            Assert.InRange(both.Length / (double)rate, 1.9, 2.15);
            float Peak(double from, double to) => both[(int)(from * rate)..(int)(to * rate)].Max(Math.Abs);
            // The two sine waves are identical and in phase, so while both play they add up to
            // about twice the peak of the microphone track alone.
            Assert.True(Peak(0.2, 0.8) > 1.5 * Peak(1.2, 1.8));

            // A missing input video makes ffmpeg fail, and the reason reports its exit.
            Assert.False(muxer.TryMuxMp4WithWavAudioTracks(Path.Combine(_folder, "none.mp4"), [system], Path.Combine(_folder, "bad.mp4"), out reason));
            Assert.Contains("ffmpeg exited", reason);
        }
        finally
        {
            Environment.SetEnvironmentVariable("QUICKPEN_FFMPEG_PATH", previous);
        }
    }

    [Fact]
    public void RecorderPadsQuietStretchesButNotLateDeliveriesOrPausedTime()
    {
        var path = Path.Combine(_folder, "loopback.wav");
        // The scripted device runs at 8000 Hz, 16-bit mono, 16000 bytes per second, so each 100 ms
        // packet is 1600 bytes. The marker values 1 to 5 stand out from zero-byte silence padding.
        var device = new ScriptedCapture();
        var recorder = new ScriptedRecorder(path, device);
        Assert.True(recorder.Start());
        var clock = System.Diagnostics.Stopwatch.StartNew();

        // Sound, a quiet stretch in which loopback delivers nothing, then sound handed over late
        // as a backlog of two packets that ends now.
        device.Deliver(100, 1);
        Thread.Sleep(500);
        var backlogEnd = clock.Elapsed.TotalSeconds;
        device.Deliver(100, 2);
        device.Deliver(100, 2);
        // The next 100 ms packet 60 ms late, then one on time: both follow the backlog at once.
        Thread.Sleep(160);
        device.Deliver(100, 4);
        Thread.Sleep(40);
        device.Deliver(100, 5);
        Thread.Sleep(100);
        var pause = System.Diagnostics.Stopwatch.StartNew();
        recorder.SetPaused(true);
        Thread.Sleep(300);
        device.Deliver(100, 3);
        recorder.SetPaused(false);
        pause.Stop();
        Thread.Sleep(100);
        var recorded = (clock.Elapsed - pause.Elapsed).TotalSeconds;
        recorder.StopCapture();

        Assert.True(recorder.HasAudioData());
        using var reader = new WaveFileReader(path);
        var bytes = new byte[reader.Length];
        reader.ReadExactly(bytes);
        var bytesPerSecond = reader.WaveFormat.AverageBytesPerSecond;
        Assert.Equal(0, Array.IndexOf(bytes, (byte)1));
        // The two 100 ms backlog packets are placed to end when they arrived, so the first starts
        // about 0.2 s before backlogEnd; the quiet stretch before it is padded with silence.
        Assert.InRange(Array.IndexOf(bytes, (byte)2) / (double)bytesPerSecond, backlogEnd - 0.24, backlogEnd - 0.16);
        // Packets 4 and 5 follow the backlog directly, so 5 starts 200 ms of backlog plus 100 ms
        // of packet 4, about 0.3 s, after the first 2.
        Assert.InRange((Array.IndexOf(bytes, (byte)5) - Array.IndexOf(bytes, (byte)2)) / (double)bytesPerSecond, 0.29, 0.33);
        // The packet delivered while paused is dropped entirely.
        Assert.DoesNotContain((byte)3, bytes);
        // The file length tracks wall-clock time minus the paused span, so trailing quiet time is
        // also padded.
        Assert.InRange(reader.TotalTime.TotalSeconds, recorded - 0.05, recorded + 0.05);
    }

    /// <summary>
    /// Overrides CreateCapture to hand the recorder the scripted device instead of a real one.
    /// </summary>
    private sealed class ScriptedRecorder(string path, IWaveIn device) : WavCaptureRecorder(path)
    {
        protected override IWaveIn CreateCapture() => device;
    }

    /// <summary>
    /// A capture device that delivers only what the test hands it and, like a real one, reports
    /// the stop a little later on its own thread.
    /// </summary>
    private sealed class ScriptedCapture : IWaveIn
    {
        public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void Deliver(int milliseconds, byte value)
        {
            // 16000 bytes per second times 100 ms / 1000 gives 1600 bytes, all set to the marker
            // value.
            var bytes = Enumerable.Repeat(value, WaveFormat.AverageBytesPerSecond * milliseconds / 1000).ToArray();
            DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
        }

        public void StartRecording()
        {
        }

        /// <summary>
        /// Returns at once and raises RecordingStopped 100 ms later on a pool thread, so the
        /// recorder must cope with the stop notice arriving late and elsewhere.
        /// </summary>
        public void StopRecording() => ThreadPool.QueueUserWorkItem(_ =>
        {
            Thread.Sleep(100);
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        });

        public void Dispose()
        {
        }
    }
}
