/*
 * Checks pure recording rules: snapping a requested speed to a preset and its label, and the exact
 * ffmpeg arguments built for raw video and for one or two audio tracks, including clamping,
 * quoting and refusals. Last, it checks that FfmpegLocator takes an existing file from
 * QUICKPEN_FFMPEG_PATH and reports the path once the file is gone.
 */
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure.Recording;
using QuickPen.App.Tests.Support;

namespace QuickPen.App.Tests;

[Collection(EnvironmentCollection.Name)]
public class RecordingRulesTests
{
    [Theory]
    [InlineData(float.NaN, 1f, "1x")]
    [InlineData(-2f, 1f, "1x")]
    [InlineData(0.1f, 0.25f, "0.25x")]
    [InlineData(3f, 2f, "2x")]
    [InlineData(1.4f, 1f, "1x")]
    [InlineData(100f, 16f, "16x")]
    public void SpeedNormalizesToNearestPresetAndItsButtonLabel(float requested, float expected, string label)
    {
        // NaN and negative speeds become 1, and other values snap to the nearest preset: 0.1 to
        // 0.25, 3 to 2, 1.4 to 1 and 100 to 16.
        Assert.Equal(expected, RecordingSpeed.Normalize(requested));
        Assert.Equal(label, RecordingSpeed.FormatLabel(RecordingSpeed.Normalize(requested)));
    }

    [Fact]
    public void RawVideoArgsClampFpsAndBitrate()
    {
        var builder = new FfmpegCommandBuilder();

        var args = builder.BuildRawVideoToMp4Args("C:\\out \"a\".mp4", 1920, 1080, 30, VideoRecordingQuality.Mid);
        Assert.Contains("-video_size 1920x1080 -framerate 30 -i pipe:0", args);
        // For 1920x1080 at 30 fps Mid, maxrate is 1.5 times the 7464k bitrate (11196k) and bufsize
        // twice it (14928k).
        Assert.Contains("-b:v 7464k -maxrate 11196k -bufsize 14928k", args);
        // The output path is wrapped in quotes with its inner quotes backslash-escaped.
        Assert.EndsWith("\"C:\\out \\\"a\\\".mp4\"", args);

        // 200 fps is clamped to 60, and a 10x10 frame at Low is raised to an 800k bitrate.
        var tiny = builder.BuildRawVideoToMp4Args("o.mp4", 10, 10, 200, VideoRecordingQuality.Low);
        Assert.Contains("-framerate 60 ", tiny);
        Assert.Contains("-b:v 800k", tiny);
    }

    [Fact]
    public void AudioMuxArgsRefuseWhatTheyCannotMux()
    {
        var builder = new FfmpegCommandBuilder();
        Assert.Contains("-c:v copy -c:a aac", builder.BuildMp4WithWavAudioMuxArgs("v.mp4", "a.wav", "o.mp4", AudioCaptureOption.SystemLoopback));
        // Single-track muxing accepts system loopback audio but throws for the microphone option.
        Assert.Throws<InvalidOperationException>(() => builder.BuildMp4WithWavAudioMuxArgs("v.mp4", "a.wav", "o.mp4", AudioCaptureOption.Microphone));

        var mix = builder.BuildMp4WithWavAudioMixMuxArgs("v.mp4", new[] { "s.wav", "m.wav" }, "o.mp4");
        // normalize=0 makes amix sum the inputs without scaling, and duration=longest keeps the
        // mix as long as the longest track.
        Assert.Contains("\"[1:a][2:a]amix=inputs=2:duration=longest:normalize=0[a]\"", mix);
        // The mix builder refuses a single WAV.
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

            // Once the file is gone, the override is not used; resolution fails and the reason
            // names the missing path.
            File.Delete(fake);
            Assert.False(new FfmpegLocator().TryResolve(out _, out var reason));
            Assert.Contains(fake, reason);
        }
        finally
        {
            // Restores the variable and removes the fake file even if an assertion failed;
            // File.Delete on a missing file does not throw.
            Environment.SetEnvironmentVariable("QUICKPEN_FFMPEG_PATH", previous);
            File.Delete(fake);
        }
    }
}
