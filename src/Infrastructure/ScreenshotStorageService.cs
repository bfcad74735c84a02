/*
 * Decides where captures are written and remembers the most recent screenshot. Files go under the
 * local application data folder, in the QuickPen Screenshots folder, inside a subfolder per year
 * and month. Each file is named after the day, the time to the second and a cleaned token for the
 * active process. The last screenshot path is kept in memory and also written to a text file
 * beside the Screenshots folder, so it survives restarts. The constructor reads that file,
 * TrySaveScreenshot and SetLastScreenshotPath update it, and TryGetLastScreenshotPath re-reads it
 * when the remembered file is gone.
 */
using System;
using System.Globalization;
using System.IO;

namespace QuickPen.App.Infrastructure;

public sealed class ScreenshotStorageService
{
    private const string AppFolderName = "QuickPen";
    private const string ScreenshotsFolderName = "Screenshots";
    private const string LastScreenshotFileName = "last-screenshot.txt";

    /// <summary>
    /// Static paths resolved once per process; the folders themselves are created only when a save
    /// or path request needs them.
    /// </summary>
    private static readonly string BaseDirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppFolderName);

    private static readonly string ScreenshotsRootPath = Path.Combine(
        BaseDirectoryPath,
        ScreenshotsFolderName);

    private static readonly string LastScreenshotFilePath = Path.Combine(
        BaseDirectoryPath,
        LastScreenshotFileName);

    private string? _lastScreenshotPath;

    public ScreenshotStorageService()
    {
        _lastScreenshotPath = TryReadLastPathFromDisk();
    }

    public string GetRootFolderPath()
    {
        Directory.CreateDirectory(ScreenshotsRootPath);
        return ScreenshotsRootPath;
    }

    /// <summary>
    /// Creates the root folder but not the month folder; callers that write files create it
    /// themselves. Invariant culture keeps the folder name as a four-digit year, a hyphen and a
    /// two-digit month in every locale.
    /// </summary>
    public string GetMonthFolderPath(DateTime nowLocal)
    {
        var root = GetRootFolderPath();
        var monthFolderName = nowLocal.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var monthFolderPath = Path.Combine(root, monthFolderName);
        return monthFolderPath;
    }

    public bool TrySaveScreenshot(byte[] pngBytes, DateTime nowLocal, string? activeProcessName, out string filePath)
    {
        filePath = string.Empty;
        // An empty buffer is rejected before any folder is created or the last path is changed.
        if (pngBytes.Length == 0)
        {
            return false;
        }

        try
        {
            var monthFolderPath = GetMonthFolderPath(nowLocal);
            Directory.CreateDirectory(monthFolderPath);

            var fileName = BuildCaptureFileName(nowLocal, activeProcessName, null, ".png");
            filePath = Path.Combine(monthFolderPath, fileName);
            File.WriteAllBytes(filePath, pngBytes);
            // Only a completed write updates the last path, so a failed save leaves the previous
            // screenshot as the last one.
            SetLastScreenshotPath(filePath);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Screenshot save failed.", ex);
            filePath = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Checks the in-memory path first, then falls back to the persisted file, for example after
    /// the remembered file was deleted. A path read from disk is cached only if that file still
    /// exists.
    /// </summary>
    public bool TryGetLastScreenshotPath(out string filePath)
    {
        var path = _lastScreenshotPath;
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            filePath = path;
            return true;
        }

        path = TryReadLastPathFromDisk();
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            _lastScreenshotPath = path;
            filePath = path;
            return true;
        }

        filePath = string.Empty;
        return false;
    }

    public void SetLastScreenshotPath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        // The in-memory value is updated even when persisting fails, so this session still sees
        // the new path.
        _lastScreenshotPath = filePath;
        try
        {
            Directory.CreateDirectory(BaseDirectoryPath);
            File.WriteAllText(LastScreenshotFilePath, filePath);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to persist last screenshot path.", ex);
        }
    }

    /// <summary>
    /// Creates the month folder and builds a path, but does not create the file; the caller writes
    /// to the returned path. Blank capture types or extensions return false.
    /// </summary>
    public bool TryCreateCaptureFilePath(
        DateTime nowLocal,
        string captureType,
        string extension,
        string? activeProcessName,
        out string filePath)
    {
        filePath = string.Empty;
        if (string.IsNullOrWhiteSpace(captureType) ||
            string.IsNullOrWhiteSpace(extension))
        {
            return false;
        }

        try
        {
            var monthFolderPath = GetMonthFolderPath(nowLocal);
            Directory.CreateDirectory(monthFolderPath);

            var fileName = BuildCaptureFileName(nowLocal, activeProcessName, captureType, extension);
            filePath = Path.Combine(monthFolderPath, fileName);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to create capture file path.", ex);
            filePath = string.Empty;
            return false;
        }
    }

    public static string BuildCaptureFileName(
        DateTime nowLocal,
        string? activeProcessName,
        string? captureType,
        string extension)
    {
        var appToken = NormalizeNameToken(activeProcessName, "desktop");
        // Accepts an extension with or without a leading dot, so "mp4" and ".MP4" both end as
        // ".mp4".
        var normalizedExtension = extension.StartsWith(".", StringComparison.Ordinal)
            ? extension
            : "." + extension;

        // Example: day 07 at 09:05:03 with process "chrome.exe" gives "07_09-05-03-chrome.png".
        // The year and month come from the folder, not the name.
        var datePart = nowLocal.ToString("dd_HH-mm-ss", CultureInfo.InvariantCulture);
        var file = $"{datePart}-{appToken}{normalizedExtension.ToLowerInvariant()}";
        return file;
    }

    /// <summary>
    /// Lowercases and strips a trailing ".exe", keeps letters and digits, and collapses each run of
    /// other characters into one hyphen. Edge hyphens are then trimmed, so " My App.exe " becomes
    /// "my-app". A value with no letters or digits, such as "__", returns the fallback.
    /// </summary>
    private static string NormalizeNameToken(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var raw = value.Trim().ToLowerInvariant();
        if (raw.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw[..^4];
        }

        var builder = new System.Text.StringBuilder(raw.Length);
        var previousWasSeparator = false;
        foreach (var ch in raw)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(ch);
                previousWasSeparator = false;
                continue;
            }

            if (!previousWasSeparator)
            {
                builder.Append('-');
                previousWasSeparator = true;
            }
        }

        var normalized = builder.ToString().Trim('-');
        return string.IsNullOrWhiteSpace(normalized) ? fallback : normalized;
    }

    private static string? TryReadLastPathFromDisk()
    {
        try
        {
            if (!File.Exists(LastScreenshotFilePath))
            {
                return null;
            }

            // Trimmed so a trailing newline from manual edits does not end up in the path;
            // missing, blank or unreadable files yield null.
            var value = File.ReadAllText(LastScreenshotFilePath).Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to read last screenshot path.", ex);
            return null;
        }
    }
}
