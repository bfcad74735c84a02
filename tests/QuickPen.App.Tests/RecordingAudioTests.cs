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
    public void SpeedTimelineMapsRecordedTimeToOutputTime()
    {
        var timeline = new VideoRecordingSpeedTimeline
        {
            Segments = [new RecordingSpeedSegment(0, 10, 1f), new RecordingSpeedSegment(10, 20, 2f), new RecordingSpeedSegment(20, 22, 0.5f)]
        };

        Assert.Equal(5, timeline.MapRecordedToOutputSeconds(5));
        Assert.Equal(12.5, timeline.MapRecordedToOutputSeconds(15));
        Assert.Equal(19, timeline.MapRecordedToOutputSeconds(22));
        Assert.Equal(19, timeline.MapRecordedToOutputSeconds(30));
    }

    [Fact]
    public void MuxerPutsEveryWavIntoTheVideo()
    {
        Environment.SetEnvironmentVariable("QUICKPEN_FFMPEG_PATH", Ffmpeg);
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

    [Fact]
    public void MuxerRefusesWithoutFfmpeg()
    {
        var previous = Environment.GetEnvironmentVariable("QUICKPEN_FFMPEG_PATH");
        try
        {
            Environment.SetEnvironmentVariable("QUICKPEN_FFMPEG_PATH", Path.Combine(_folder, "no-ffmpeg"));
            Assert.False(new FfmpegAudioMuxer().TryMuxMp4WithWavAudioTracks("v.mp4", ["a.wav"], Path.Combine(_folder, "o.mp4"), out var reason));
            Assert.StartsWith("ffmpeg.exe not found.", reason);
            Assert.False(File.Exists(Path.Combine(_folder, "o.mp4")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("QUICKPEN_FFMPEG_PATH", previous);
        }
    }
}
