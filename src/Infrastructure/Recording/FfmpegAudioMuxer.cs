using System.IO;

namespace QuickPen.App.Infrastructure.Recording;

/// <summary>
/// Puts WAV audio into a silent MP4 with ffmpeg, copying the video: one WAV is muxed as it is,
/// several are mixed into one track first.
/// </summary>
public sealed class FfmpegAudioMuxer
{
    private static readonly TimeSpan MuxTimeout = TimeSpan.FromMinutes(10);
    private readonly FfmpegLocator _locator = new();
    private readonly FfmpegCommandBuilder _commandBuilder = new();
    private readonly FfmpegProcessRunner _runner = new();

    public bool TryMuxMp4WithWavAudioTracks(
        string silentVideoPath,
        IReadOnlyList<string> wavPaths,
        string outputPath,
        out string failureReason)
    {
        if (wavPaths.Count == 0)
        {
            failureReason = "No audio tracks to mux.";
            return false;
        }

        if (!_locator.TryResolve(out var ffmpegPath, out failureReason))
        {
            return false;
        }

        var arguments = wavPaths.Count == 1
            ? _commandBuilder.BuildMp4WithWavAudioMuxArgs(silentVideoPath, wavPaths[0], outputPath, AudioCaptureOption.SystemLoopback)
            : _commandBuilder.BuildMp4WithWavAudioMixMuxArgs(silentVideoPath, wavPaths, outputPath);
        var result = _runner.Run(ffmpegPath, arguments, MuxTimeout);
        if (!result.Succeeded || !File.Exists(outputPath))
        {
            failureReason = result.TimedOut
                ? "ffmpeg timed out."
                : $"ffmpeg exited with code {result.ExitCode}: {result.StandardError}";
            return false;
        }

        failureReason = string.Empty;
        return true;
    }
}
