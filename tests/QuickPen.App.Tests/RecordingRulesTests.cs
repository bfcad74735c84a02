using QuickPen.App.Domain;
using QuickPen.App.Infrastructure.Recording;
using QuickPen.App.Tests.Support;

namespace QuickPen.App.Tests;

[Collection(EnvironmentCollection.Name)]
public class RecordingRulesTests
{
    [Theory]
    [InlineData(float.NaN, 1f)]
    [InlineData(-2f, 1f)]
    [InlineData(0.1f, 0.25f)]
    [InlineData(3f, 2f)]
    [InlineData(1.4f, 1f)]
    [InlineData(100f, 16f)]
    public void SpeedNormalizesToNearestPreset(float requested, float expected)
    {
        Assert.Equal(expected, RecordingSpeed.Normalize(requested));
    }

    [Fact]
    public void SpeedSegmentOutputDurationScalesWithSpeed()
    {
        Assert.Equal(5, new RecordingSpeedSegment(10, 20, 2f).OutputDuration);
        Assert.Equal(0, new RecordingSpeedSegment(10, 20, 0f).OutputDuration);
        Assert.Equal("0.5x", RecordingSpeed.FormatLabel(0.5f));
    }

    [Fact]
    public void RawVideoArgsClampFpsAndBitrate()
    {
        var builder = new FfmpegCommandBuilder();

        var args = builder.BuildRawVideoToMp4Args("C:\\out \"a\".mp4", 1920, 1080, 30, VideoRecordingQuality.Mid);
        Assert.Contains("-video_size 1920x1080 -framerate 30 -i pipe:0", args);
        Assert.Contains("-b:v 7464k -maxrate 11196k -bufsize 14928k", args);
        Assert.EndsWith("\"C:\\out \\\"a\\\".mp4\"", args);

        var tiny = builder.BuildRawVideoToMp4Args("o.mp4", 10, 10, 200, VideoRecordingQuality.Low);
        Assert.Contains("-framerate 60 ", tiny);
        Assert.Contains("-b:v 800k", tiny);
    }

    [Fact]
    public void AudioMuxArgsRefuseWhatTheyCannotMux()
    {
        var builder = new FfmpegCommandBuilder();
        Assert.Contains("-c:v copy -c:a aac", builder.BuildMp4WithWavAudioMuxArgs("v.mp4", "a.wav", "o.mp4", AudioCaptureOption.SystemLoopback));
        Assert.Throws<InvalidOperationException>(() => builder.BuildMp4WithWavAudioMuxArgs("v.mp4", "a.wav", "o.mp4", AudioCaptureOption.Microphone));

        var mix = builder.BuildMp4WithWavAudioMixMuxArgs("v.mp4", new[] { "s.wav", "m.wav" }, "o.mp4");
        Assert.Contains("\"[1:a][2:a]amix=inputs=2:duration=longest:normalize=0[a]\"", mix);
        Assert.Throws<InvalidOperationException>(() => builder.BuildMp4WithWavAudioMixMuxArgs("v.mp4", new[] { "s.wav" }, "o.mp4"));
    }

    [Fact]
    public void FfmpegLocatorHonoursEnvironmentOverride()
    {
        var previous = Environment.GetEnvironmentVariable("QUICKPEN_FFMPEG_PATH");
        var fake = Path.Combine(Path.GetTempPath(), $"quickpen-ffmpeg-{Guid.NewGuid():N}");
        try
        {
            File.WriteAllText(fake, string.Empty);
            Environment.SetEnvironmentVariable("QUICKPEN_FFMPEG_PATH", fake);
            Assert.True(new FfmpegLocator().TryResolve(out var found, out _));
            Assert.Equal(fake, found);

            File.Delete(fake);
            Assert.False(new FfmpegLocator().TryResolve(out _, out var reason));
            Assert.Contains(fake, reason);
        }
        finally
        {
            Environment.SetEnvironmentVariable("QUICKPEN_FFMPEG_PATH", previous);
            File.Delete(fake);
        }
    }
}
