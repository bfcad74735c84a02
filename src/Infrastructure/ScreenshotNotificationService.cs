/*
 * Shows a notification for each saved capture and opens or reveals saved files from those
 * notifications. Screenshot and capture saves record the path and show a preview window on the WPF
 * dispatcher. Those windows stack upward from the bottom-right of the monitor under the cursor and
 * restack whenever one closes. Video saves and info messages go to the tray host as balloons
 * instead. Any failure to build a preview window falls back to a balloon with the same text and
 * click action, and errors from the tray host are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QuickPen.App.Abstractions;
using QuickPen.App.Infrastructure.Notifications;
using QuickPen.App.Localization;

namespace QuickPen.App.Infrastructure;

public sealed class ScreenshotNotificationService : IDisposable
{
    /// <summary>
    /// Names the video notification's click action in diagnostics: it reveals the file in its
    /// folder.
    /// </summary>
    public const string RevealBalloonActionValue = "reveal-in-folder";
    /// <summary>
    /// Gap in pixels between the bottom and right edges of the working area and the notification
    /// stack.
    /// </summary>
    private const int NotificationMargin = 14;
    /// <summary>
    /// Vertical gap between stacked preview windows.
    /// </summary>
    private const int NotificationSpacing = 10;
    private static readonly TimeSpan PreviewAutoDismiss = TimeSpan.FromSeconds(5);

    private readonly ITrayHost _trayHost;
    private readonly ILocalizationService _localization = AppLocalization.Current;
    /// <summary>
    /// Newest window first, so index 0 sits at the bottom of the stack; windows leave the list
    /// through their Closed handlers.
    /// </summary>
    private readonly List<ScreenshotPreviewNotificationWindow> _activeWindows = new();
    /// <summary>
    /// Kept only in memory and set by the two preview methods, so TryOpenLastSavedScreenshot
    /// ignores videos.
    /// </summary>
    private string? _lastSavedScreenshotPath;

    public ScreenshotNotificationService(ITrayHost trayHost)
    {
        _trayHost = trayHost;
    }

    public void ShowScreenshotSaved(string filePath)
    {
        _lastSavedScreenshotPath = filePath;
        ShowScreenshotPreviewNotification(
            _localization.Get("notification.screenshot_saved"),
            BuildSavedText(filePath),
            filePath,
            () => OpenFile(filePath));
    }

    public void ShowCaptureSaved(string captureKind, string filePath)
    {
        _lastSavedScreenshotPath = filePath;
        var title = string.IsNullOrWhiteSpace(captureKind)
            ? _localization.Get("notification.capture_saved")
            : _localization.Format("notification.capture_kind_saved", captureKind);
        ShowScreenshotPreviewNotification(title, BuildSavedText(filePath), filePath, () => OpenFile(filePath));
    }

    /// <summary>
    /// A video has no image preview, so a tray balloon tells of it; when opening is allowed, a click
    /// shows the file in its folder.
    /// </summary>
    public void ShowVideoSaved(string filePath, int? gifClipCount, bool canOpenPathInteraction)
    {
        var message = BuildSavedText(filePath);
        // Adds the count only when it is a positive number, so a count of 3 appends " (3 GIF)",
        // while null or 0 appends nothing.
        if (gifClipCount is > 0)
        {
            message += $" ({gifClipCount} GIF)";
        }

        ShowNotification(
            _localization.Get("notification.capture_saved"),
            message,
            canOpenPathInteraction ? () => RevealInFolder(filePath) : null);
    }

    public void ShowInfo(string title, string message)
    {
        ShowNotification(title, message);
    }

    public void Dispose()
    {
        // Iterates over a copy because each Close raises Closed, and that handler removes the
        // window from _activeWindows during the loop.
        foreach (var window in _activeWindows.ToArray())
        {
            window.Close();
        }

        _activeWindows.Clear();
        _lastSavedScreenshotPath = null;
    }

    public bool TryOpenLastSavedScreenshot()
    {
        // Returns false when nothing was saved this session or the file has since been moved or
        // deleted.
        if (string.IsNullOrWhiteSpace(_lastSavedScreenshotPath) ||
            !File.Exists(_lastSavedScreenshotPath))
        {
            return false;
        }

        return OpenFile(_lastSavedScreenshotPath);
    }

    /// <summary>
    /// Swallows and logs any tray host exception, so a failed notification never breaks the save
    /// flow that called it.
    /// </summary>
    private void ShowNotification(string title, string message, Action? onClick = null)
    {
        try
        {
            _trayHost.ShowNotification(title, message, onClick);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to show screenshot notification.", ex);
        }
    }

    private void ShowScreenshotPreviewNotification(string title, string message, string filePath, Action? onClick)
    {
        // With no WPF application running there is nothing to marshal the window to, so a tray
        // balloon is shown instead.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            AppLogger.Info("Preview notification fallback: no WPF dispatcher available.");
            ShowNotification(title, message, onClick);
            return;
        }

        // Queued at background priority, so this returns before the window exists and the caller
        // cannot observe its failures; those are handled inside the lambda.
        dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            () =>
            {
                try
                {
                    // The preview goes to the monitor that holds the cursor when the queued work
                    // runs.
                    var screen = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);
                    var workingArea = screen.WorkingArea;
                    var preview = new NotificationImagePreview
                    {
                        FilePath = filePath
                    };
                    var window = new ScreenshotPreviewNotificationWindow(
                        title,
                        message,
                        preview,
                        onClick,
                        PreviewAutoDismiss);

                    // Initial bottom-right placement, overwritten by the restack below once the
                    // window is visible.
                    window.Left = workingArea.Right - window.Width - NotificationMargin;
                    window.Top = workingArea.Bottom - window.Height - NotificationMargin;
                    // Closing by timer, click or Dispose drops the window and lets the rest slide
                    // down into the freed space.
                    window.Closed += (_, _) =>
                    {
                        _activeWindows.Remove(window);
                        RepositionNotifications();
                    };
                    _activeWindows.Insert(0, window);
                    // Shown first, so the restack counts it as visible and keeps its bottom slot.
                    window.Show();
                    // Example: a working-area bottom of 1040 with the 14-pixel margin puts the
                    // newest 120-pixel window's top at 906, and the next window's bottom at 896.
                    RepositionNotifications();
                    window.StartDismissTimer();
                    AppLogger.Info($"Preview notification shown for '{filePath}' on monitor '{screen.DeviceName}'.");
                }
                catch (Exception ex)
                {
                    AppLogger.Error(
                        $"Preview notification failed for '{filePath}'. Falling back to tray balloon.",
                        ex);
                    ShowNotification(title, message, onClick);
                }
            });
    }

    /// <summary>
    /// Recomputes every visible window's position from scratch, walking from the newest at the
    /// bottom up to the oldest. The monitor is taken from the cursor at restack time, so the whole
    /// stack moves to whichever monitor holds the cursor then.
    /// </summary>
    private void RepositionNotifications()
    {
        if (_activeWindows.Count == 0)
        {
            return;
        }

        var screen = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);
        var workingArea = screen.WorkingArea;
        double nextBottom = workingArea.Bottom - NotificationMargin;

        foreach (var window in _activeWindows)
        {
            // Hidden windows take no slot, so they leave no gap in the stack.
            if (!window.IsVisible)
            {
                continue;
            }

            window.Left = workingArea.Right - window.Width - NotificationMargin;
            window.Top = nextBottom - window.Height;
            nextBottom = window.Top - NotificationSpacing;
        }
    }

    private string BuildSavedText(string filePath)
    {
        var fileName = Path.GetFileName(filePath);
        // A path ending in a separator has no file name, so the generic saved title stands in for
        // the message.
        return string.IsNullOrWhiteSpace(fileName)
            ? _localization.Get("notification.capture_saved")
            : _localization.Format("notification.saved_file", fileName);
    }

    private static void RevealInFolder(string filePath)
    {
        try
        {
            // The path is quoted so Explorer's /select argument keeps paths that contain spaces or
            // commas intact.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{filePath}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to reveal saved video from notification click.", ex);
        }
    }

    /// <summary>
    /// Opens the file with the application the shell associates with it. Returns false when the
    /// file is missing or the process cannot be started.
    /// </summary>
    private static bool OpenFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to open screenshot file from notification click.", ex);
            return false;
        }
    }
}
