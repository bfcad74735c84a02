/*
 * Owns the notification-area icon: its context menu, double-click, balloon notifications and icon
 * image. Start builds the menu and the NotifyIcon once, routing most items to the constructor's
 * actions and handling logs and third-party notices itself. Dispose hides and frees the NotifyIcon
 * and its icon image, after which Start can build them again. The overlay show/hide item's text
 * follows state pushed in through SetOverlayHiddenState, and a balloon's click action is kept
 * until it is clicked or replaced.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using QuickPen.App.Abstractions;
using QuickPen.App.Infrastructure;
using QuickPen.App.Localization;
using WinFormsIcon = System.Drawing.Icon;
using WinFormsApplication = System.Windows.Forms.Application;

namespace QuickPen.App.Tray;

public sealed class TrayIconHost : ITrayHost, IDisposable
{
    public TrayIconHost(Action openAction, Action settingsAction, Action checkForUpdatesAction, Action exitAction, Action toggleOverlayVisibilityAction, Action resetOverlayPositionAction, Action openManualAction, Action? doubleClickAction = null, ILocalizationService? localization = null)
    {
        _openAction = openAction;
        // Double-click falls back to the open action, and localization falls back to
        // AppLocalization.Current.
        _doubleClickAction = doubleClickAction ?? openAction;
        _settingsAction = settingsAction;
        _checkForUpdatesAction = checkForUpdatesAction;
        _exitAction = exitAction;
        _toggleOverlayVisibilityAction = toggleOverlayVisibilityAction;
        _resetOverlayPositionAction = resetOverlayPositionAction;
        _openManualAction = openManualAction;
        _localization = localization ?? AppLocalization.Current;
    }

    private const int NotificationTimeoutMilliseconds = 4_500;
    private readonly Action _openAction;
    private readonly Action _doubleClickAction;
    private readonly Action _settingsAction;
    private readonly Action _checkForUpdatesAction;
    private readonly Action _openManualAction;
    private readonly Action _exitAction;
    private NotifyIcon? _notifyIcon;
    private WinFormsIcon? _trayIcon;
    /// <summary>
    /// Click handler for the most recent balloon only; each ShowNotification replaces it, and it is
    /// cleared when run or on Dispose.
    /// </summary>
    private Action? _pendingNotificationClickAction;
    private ToolStripMenuItem? _overlayVisibilityMenuItem;
    private bool _overlayHidden;
    private readonly Action _toggleOverlayVisibilityAction;
    private readonly Action _resetOverlayPositionAction;
    private readonly ILocalizationService _localization;

    public void Start()
    {
        // Repeated calls are ignored while the icon exists, so menu items and handlers are never
        // added twice.
        if (_notifyIcon is not null)
        {
            return;
        }

        var menu = new ContextMenuStrip();
        menu.Items.Add(_localization.Get("tray.open"), null, (_, _) => _openAction());
        menu.Items.Add(_localization.Get("tray.settings"), null, (_, _) => _settingsAction());
        menu.Items.Add(_localization.Get("tray.check_updates"), null, (_, _) => _checkForUpdatesAction());

        var overlayMenu = new ToolStripMenuItem(_localization.Get("tray.overlay_icon"));
        // Created without text; RefreshOverlayMenuLabel below fills it in from _overlayHidden,
        // which SetOverlayHiddenState may have set before Start.
        _overlayVisibilityMenuItem = new ToolStripMenuItem();
        _overlayVisibilityMenuItem.Click += (_, _) => _toggleOverlayVisibilityAction();
        var resetPositionItem = new ToolStripMenuItem(_localization.Get("tray.reset_position"), null, (_, _) => _resetOverlayPositionAction());
        overlayMenu.DropDownItems.Add(_overlayVisibilityMenuItem);
        overlayMenu.DropDownItems.Add(resetPositionItem);
        menu.Items.Add(overlayMenu);

        menu.Items.Add(_localization.Get("tray.open_manual"), null, (_, _) => _openManualAction());
        menu.Items.Add(_localization.Get("tray.open_logs"), null, (_, _) => OpenLogs());
        menu.Items.Add(_localization.Get("tray.third_party"), null, (_, _) => OpenThirdPartyNotices());
        menu.Items.Add(_localization.Get("tray.exit"), null, (_, _) => _exitAction());

        RefreshOverlayMenuLabel();

        _trayIcon = ResolveTrayIcon();
        _notifyIcon = new NotifyIcon
        {
            Icon = _trayIcon,
            Text = "Quick Pen",
            Visible = true,
            ContextMenuStrip = menu
        };
        _notifyIcon.DoubleClick += (_, _) => _doubleClickAction();
        // The pending action is cleared before it runs, so a click runs it once and a notification
        // shown from inside the handler keeps its own action.
        _notifyIcon.BalloonTipClicked += (_, _) =>
        {
            var handler = _pendingNotificationClickAction;
            _pendingNotificationClickAction = null;
            handler?.Invoke();
        };

        AppLogger.Info("Tray icon started.");
    }

    /// <summary>
    /// Does nothing before Start or after Dispose; a null onClick still clears any earlier click
    /// action.
    /// </summary>
    public void ShowNotification(string title, string message, Action? onClick = null)
    {
        if (_notifyIcon is null)
        {
            return;
        }

        _pendingNotificationClickAction = onClick;
        _notifyIcon.ShowBalloonTip(NotificationTimeoutMilliseconds, title, message, ToolTipIcon.Info);
    }

    public void SetOverlayHiddenState(bool hidden)
    {
        // The state is stored even before Start, so the label is right when the menu is built.
        _overlayHidden = hidden;
        RefreshOverlayMenuLabel();
    }

    public void Dispose()
    {
        if (_notifyIcon is null)
        {
            return;
        }

        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _notifyIcon = null;
        _pendingNotificationClickAction = null;
        _trayIcon?.Dispose();
        _trayIcon = null;
        AppLogger.Info("Tray icon disposed.");
    }

    private static void OpenLogs()
    {
        // A failure to open the log is logged and not thrown out of the menu click handler.
        try
        {
            AppLogger.Info("Open Logs menu clicked.");
            AppLogger.OpenLogFile();
        }
        catch (Exception exception)
        {
            AppLogger.Error("Failed to open logs from tray menu.", exception);
        }
    }

    private static void OpenThirdPartyNotices()
    {
        try
        {
            // Opens SOURCE_INFO.txt if present, otherwise LICENSE.txt, from tools/ffmpeg under the
            // app folder with the shell's associated program; if neither exists, it only logs.
            // Exceptions are logged and not rethrown.
            var noticesPath = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg", "SOURCE_INFO.txt");
            var licensePath = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg", "LICENSE.txt");
            if (File.Exists(noticesPath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = noticesPath,
                    UseShellExecute = true
                });
                return;
            }

            if (File.Exists(licensePath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = licensePath,
                    UseShellExecute = true
                });
                return;
            }

            AppLogger.Info("Third-party notices file not found.");
        }
        catch (Exception exception)
        {
            AppLogger.Error("Failed to open third-party notices.", exception);
        }
    }

    private static WinFormsIcon ResolveTrayIcon()
    {
        // Tries the icon associated with the running executable, then assets/icon.ico beside the
        // app, then the stock application icon.
        var exePath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(exePath))
        {
            var exeIcon = WinFormsIcon.ExtractAssociatedIcon(exePath);
            if (exeIcon is not null)
            {
                return exeIcon;
            }
        }

        var externalIconPath = Path.Combine(AppContext.BaseDirectory, "assets", "icon.ico");
        if (File.Exists(externalIconPath))
        {
            return new WinFormsIcon(externalIconPath);
        }

        return SystemIcons.Application;
    }

    private void RefreshOverlayMenuLabel()
    {
        if (_overlayVisibilityMenuItem is null)
        {
            return;
        }

        // The item offers the opposite of the current state: show while hidden, hide while
        // visible.
        _overlayVisibilityMenuItem.Text = _overlayHidden
            ? _localization.Get("tray.show")
            : _localization.Get("tray.hide");
    }
}
