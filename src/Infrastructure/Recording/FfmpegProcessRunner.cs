/*
 * Launches ffmpeg with standard input, output and error redirected, and wraps the process so
 * callers can stream frame bytes in, close the input and wait for a result. Output is gathered
 * asynchronously from the moment the wrapper is built. A streaming caller writes frames, calls
 * CloseInput, then WaitForExit. Run does the same for commands with no input, closing stdin at
 * once, and reports the outcome as an FfmpegProcessResult.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace QuickPen.App.Infrastructure.Recording;

/// <summary>
/// 运行 ffmpeg，并捕获标准输出/错误与退出码。
/// </summary>
public sealed class FfmpegProcessRunner
{
    /// <summary>
    /// Throws if Process.Start returns null; the returned wrapper owns the process and must be
    /// disposed.
    /// </summary>
    public RunningFfmpegProcess StartWithPipedInput(string ffmpegPath, string arguments, string? workingDirectory = null)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            Arguments = arguments,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };

        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            psi.WorkingDirectory = workingDirectory;
        }

        var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start ffmpeg process.");
        return new RunningFfmpegProcess(process);
    }

    public FfmpegProcessResult Run(string ffmpegPath, string arguments, TimeSpan timeout, string? workingDirectory = null)
    {
        using var running = StartWithPipedInput(ffmpegPath, arguments, workingDirectory);
        // Input is closed before waiting so ffmpeg sees end of input at once; disposal at the end
        // of the method releases the process.
        running.CloseInput();
        var completed = running.WaitForExit(timeout, out var stderr, out var stdout, out var exitCode, out var timedOut);
        return new FfmpegProcessResult(completed, timedOut, exitCode, stderr, stdout);
    }
}

/// <summary>
/// 正在运行的 ffmpeg 进程，支持通过标准输入写入帧数据。
/// </summary>
public sealed class RunningFfmpegProcess : IDisposable
{
    private readonly Process _process;
    private bool _disposed;
    /// <summary>
    /// Both buffers are filled by event handlers as lines arrive; blank lines are dropped.
    /// </summary>
    private readonly StringBuilder _stderr = new();
    private readonly StringBuilder _stdout = new();

    public RunningFfmpegProcess(Process process)
    {
        _process = process;
        _process.ErrorDataReceived += (_, args) =>
        {
            if (!string.IsNullOrWhiteSpace(args.Data))
            {
                _stderr.AppendLine(args.Data);
            }
        };
        _process.OutputDataReceived += (_, args) =>
        {
            if (!string.IsNullOrWhiteSpace(args.Data))
            {
                _stdout.AppendLine(args.Data);
            }
        };
        // Asynchronous reading starts only after both handlers are attached.
        _process.BeginErrorReadLine();
        _process.BeginOutputReadLine();
    }

    public void WriteFrameBytes(byte[] buffer, int count)
    {
        if (_disposed || count <= 0)
        {
            return;
        }

        // Bytes go straight to the underlying stream, bypassing the text writer; writes after
        // disposal or with a non-positive count do nothing.
        _process.StandardInput.BaseStream.Write(buffer, 0, count);
    }

    public void CloseInput()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            _process.StandardInput.Flush();
            // Closing the pipe signals end of input so ffmpeg can finish; any exception here is
            // ignored.
            _process.StandardInput.Close();
        }
        catch
        {
        }
    }

    public bool WaitForExit(TimeSpan timeout, out string stderr, out string stdout, out int exitCode, out bool timedOut)
    {
        // The timeout is passed as whole milliseconds; on expiry the whole process tree is killed.
        timedOut = !_process.WaitForExit((int)timeout.TotalMilliseconds);
        if (timedOut)
        {
            try
            {
                _process.Kill(true);
            }
            catch
            {
            }
        }

        // Waiting without a timeout lets the asynchronous output handlers finish before the
        // buffers are read.
        _process.WaitForExit();
        stderr = _stderr.ToString().Trim();
        stdout = _stdout.ToString().Trim();
        exitCode = _process.ExitCode;
        // True only when the process finished in time with exit code 0; e.g. exit code 1 within
        // the timeout returns false with timedOut false.
        return !timedOut && exitCode == 0;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            CloseInput();
        }
        catch
        {
        }

        // The flag is set after CloseInput, because CloseInput does nothing once disposed.
        _disposed = true;

        try
        {
            // A process still running gets 300 ms to exit on its own; then its tree is killed and
            // given up to 2 s more.
            if (!_process.HasExited && !_process.WaitForExit(300))
            {
                _process.Kill(true);
                _process.WaitForExit(2000);
            }
        }
        catch
        {
        }

        _process.Dispose();
    }
}

/// <summary>
/// Succeeded is true only for exit code 0 without a timeout.
/// </summary>
public sealed record FfmpegProcessResult(bool Succeeded, bool TimedOut, int ExitCode, string StandardError, string StandardOutput);
