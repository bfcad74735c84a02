/*
 * Finds ffmpeg.exe by checking fixed locations in order and returning the first file that exists.
 * It tries the path named by the QUICKPEN_FFMPEG_PATH environment variable, then tools\ffmpeg
 * under the application's base directory. It then tries tools\ffmpeg and third_party\ffmpeg\bin in
 * that directory and in each parent up to the root. Every path tried is recorded, so a failure can
 * report them all.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuickPen.App.Infrastructure.Recording;

/// <summary>
/// 定位 ffmpeg 可执行文件。
/// </summary>
public sealed class FfmpegLocator
{
    private const string RelativeToolsPath = @"tools\ffmpeg\ffmpeg.exe";
    private const string RelativeThirdPartyPath = @"third_party\ffmpeg\bin\ffmpeg.exe";
    private const string EnvOverridePath = "QUICKPEN_FFMPEG_PATH";

    /// <summary>
    /// On success executablePath is an absolute path; on failure it stays empty and failureReason
    /// lists every candidate.
    /// </summary>
    public bool TryResolve(out string executablePath, out string failureReason)
    {
        executablePath = string.Empty;
        var candidates = new List<string>();

        var envOverride = Environment.GetEnvironmentVariable(EnvOverridePath);
        if (!string.IsNullOrWhiteSpace(envOverride))
        {
            // A relative override resolves against the current working directory; if no file is
            // there, the search continues with the other locations.
            var full = Path.GetFullPath(envOverride);
            candidates.Add(full);
            if (File.Exists(full))
            {
                executablePath = full;
                failureReason = string.Empty;
                return true;
            }
        }

        var baseDir = AppContext.BaseDirectory;
        var localToolsDirect = Path.Combine(baseDir, "tools", "ffmpeg", "ffmpeg.exe");
        candidates.Add(localToolsDirect);
        if (File.Exists(localToolsDirect))
        {
            executablePath = localToolsDirect;
            failureReason = string.Empty;
            return true;
        }

        // At each level the tools path is checked before the third_party path, and nearer
        // directories are checked before farther ones.
        var dir = new DirectoryInfo(baseDir);
        while (dir != null)
        {
            var root = dir.FullName;
            var toolsPath = Path.Combine(root, RelativeToolsPath);
            candidates.Add(toolsPath);
            if (File.Exists(toolsPath))
            {
                executablePath = toolsPath;
                failureReason = string.Empty;
                return true;
            }

            var thirdPartyPath = Path.Combine(root, RelativeThirdPartyPath);
            candidates.Add(thirdPartyPath);
            if (File.Exists(thirdPartyPath))
            {
                executablePath = thirdPartyPath;
                failureReason = string.Empty;
                return true;
            }

            dir = dir.Parent;
        }

        // Candidates are joined with " | " in the order they were tried.
        failureReason = "ffmpeg.exe not found. Searched: " + string.Join(" | ", candidates);
        return false;
    }
}
