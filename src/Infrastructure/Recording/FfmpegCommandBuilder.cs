/*
 * Assembles ffmpeg command-line argument strings for three recording stages: encoding raw BGRA
 * frames piped on standard input into an H.264 MP4, muxing that silent MP4 with one WAV, or mixing
 * several WAVs into one AAC track over it. A fourth method returns fixed arguments that print the
 * version and build configuration. Every path goes through Quote, and no state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuickPen.App.Domain;

namespace QuickPen.App.Infrastructure.Recording;

/// <summary>
/// 构建 ffmpeg 常用参数串。
/// </summary>
public sealed class FfmpegCommandBuilder
{
    /// <summary>
    /// 生成原始帧到 MP4 的编码参数。
    /// </summary>
    public string BuildRawVideoToMp4Args(string outputPath, int width, int height, double fps, VideoRecordingQuality quality)
    {
        // Frame rate is held to 8–60 before it feeds both the -framerate text and the bitrate
        // math; "0.###" with the invariant culture keeps a dot as the decimal mark, so 29.97 stays
        // "29.97".
        var normalizedFps = Math.Clamp(fps, 8, 60);
        var fpsText = normalizedFps.ToString("0.###", CultureInfo.InvariantCulture);
        var pixelCountPerSecond = (long)width * (long)height * normalizedFps;
        // Any value other than Low or Mid, including an undefined one, falls to 0.200.
        var bitsPerPixelPerFrame = quality switch
        {
            VideoRecordingQuality.Low => 0.060d,
            VideoRecordingQuality.Mid => 0.120d,
            _ => 0.200d
        };
        // Target kilobits per second is pixels per second times bits per pixel per frame over
        // 1000, clamped to 800–20000; e.g. 1920x1080 at 30 fps on Mid gives 62,208,000 × 0.12 /
        // 1000 ≈ 7464k.
        var bitrate = (int)Math.Clamp((pixelCountPerSecond * bitsPerPixelPerFrame) / 1000d, 800, 20000);
        // Peak rate is 1.5 times the target, capped at 30000k, and the buffer is twice the target;
        // for 7464k that gives 11196k and 14928k.
        var maxRate = (int)Math.Min(bitrate * 1.5, 30000);
        var bufferSize = bitrate * 2;
        // ffmpeg reads headerless BGRA frames of exactly width×height from standard input, so
        // every piped frame must match that size; the filter rounds each dimension down to an even
        // number before converting to yuv420p.
        var parts = new[]
        {
            "-hide_banner",
            "-loglevel warning",
            "-nostdin",
            "-f rawvideo",
            "-pix_fmt bgra",
            $"-video_size {width}x{height}",
            $"-framerate {fpsText}",
            "-i pipe:0",
            "-an",
            "-c:v libopenh264",
            $"-b:v {bitrate.ToString(CultureInfo.InvariantCulture)}k",
            $"-maxrate {maxRate.ToString(CultureInfo.InvariantCulture)}k",
            $"-bufsize {bufferSize.ToString(CultureInfo.InvariantCulture)}k",
            "-g 60",
            "-vf \"scale=trunc(iw/2)*2:trunc(ih/2)*2,format=yuv420p\"",
            "-movflags +faststart",
            "-y",
            Quote(outputPath)
        };

        return string.Join(" ", parts);
    }

    /// <summary>
    /// 生成 silent mp4 + wav 的混流参数。
    /// </summary>
    public string BuildMp4WithWavAudioMuxArgs(string silentVideoPath, string wavPath, string outputPath, AudioCaptureOption audioCaptureOption)
    {
        // Only system loopback audio is accepted here; any other option throws before any argument
        // is built.
        if (audioCaptureOption != AudioCaptureOption.SystemLoopback)
        {
            throw new InvalidOperationException($"Unsupported audio capture option for mux: {audioCaptureOption}");
        }

        // Video is copied without re-encoding, and -shortest ends the output at the shorter of the
        // video and audio streams.
        var parts = new[]
        {
            "-hide_banner",
            "-loglevel warning",
            "-nostdin",
            "-i", Quote(silentVideoPath),
            "-i", Quote(wavPath),
            "-c:v copy",
            "-c:a aac",
            "-b:a 160k",
            "-ar 48000",
            "-movflags +faststart",
            "-shortest",
            "-y", Quote(outputPath)
        };

        return string.Join(" ", parts);
    }

    /// <summary>
    /// 生成 silent mp4 + 多段 wav 的混音混流参数（system + mic）。
    /// </summary>
    public string BuildMp4WithWavAudioMixMuxArgs(string silentVideoPath, IReadOnlyList<string> wavPaths, string outputPath)
    {
        // Fewer than two WAV inputs throws InvalidOperationException.
        if (wavPaths.Count < 2)
        {
            throw new InvalidOperationException("At least two audio inputs are required for audio mix mux.");
        }

        var quotedWavPaths = wavPaths.Select(Quote).ToArray();
        // Input 0 is the video, so audio indexes start at 1: two WAVs give
        // "[1:a][2:a]amix=inputs=2:duration=longest:normalize=0[a]", and normalize=0 sums the
        // inputs without scaling them down.
        var audioInputReferences = string.Concat(Enumerable.Range(1, wavPaths.Count).Select(index => $"[{index}:a]"));
        var filterComplex = Quote($"{audioInputReferences}amix=inputs={wavPaths.Count}:duration=longest:normalize=0[a]");

        // The first video stream of input 0 and the mixed stream [a] are mapped explicitly, so
        // only these two streams reach the output.
        var parts = new[]
        {
            "-hide_banner",
            "-loglevel warning",
            "-nostdin",
            "-i", Quote(silentVideoPath),
            string.Join(" ", quotedWavPaths.Select(path => $"-i {path}")),
            "-filter_complex", filterComplex,
            "-map 0:v:0",
            "-map [a]",
            "-c:v copy",
            "-c:a aac",
            "-b:a 160k",
            "-ar 48000",
            "-movflags +faststart",
            "-shortest",
            "-y", Quote(outputPath)
        };

        return string.Join(" ", parts);
    }

    /// <summary>
    /// 获取构建参数校验命令。
    /// </summary>
    public string BuildBuildConfArgs()
    {
        return "-hide_banner -version -buildconf";
    }

    /// <summary>
    /// Wraps a value in double quotes and backslash-escapes any embedded double quote.
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }
}
