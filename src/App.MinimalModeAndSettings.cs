/*
 * Connects the settings window, the tray and the floating minimal-mode launcher to the app's state
 * store, the overlay host and the update service. Licence, tool-layout, general and update
 * settings arrive as event handlers; each writes the store or a service, then pushes the result
 * back to the main window when one is open. The launcher and a pinned radial menu take turns on
 * screen: opening the radial sets _minimalModeRadialSessionActive and hides the launcher, and
 * closing it clears the flag and brings the launcher back. Because the main window can close at
 * any time, including during awaits, each step looks it up again through
 * Application.Current.MainWindow. Restarts after display or overlay failures start a delayed
 * relaunch and then shut down this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Localization;
using QuickPen.App.Overlay;
using QuickPen.App.RadialMenu;
using QuickPen.App.Updates;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace QuickPen.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Returns a success flag and a localized message rather than throwing. Keys containing a dot,
    /// such as "abc.def", go to the synchronous activation use case; any other key, such as
    /// "ABCD-1234", is awaited on the asynchronous one. Both paths share the same success text and
    /// error mapping.
    /// </summary>
    private async System.Threading.Tasks.Task<(bool Success, string Message)> ActivateLicenseAnyAsync(string licenseKey)
    {
        // A null key becomes empty here, so null, "" and whitespace all end at the empty-key
        // message below.
        string normalized = (licenseKey ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return (false, AppLocalization.Current.Get("license.feedback.empty"));
        }

        string activatedMessage = AppLocalization.Current.Get("license.feedback.activated");
        if (normalized.Contains('.'))
        {
            QuickPen.App.Application.Licensing.ActivateLicenseResult result = _activateLicenseUseCase.Execute(normalized, DateTimeOffset.UtcNow);
            return result.IsValid
                ? (true, activatedMessage)
                : (false, DescribeActivationError(result.ErrorCode));
        }

        QuickPen.App.Application.Licensing.ActivateLicenseResult gumroadResult = await _activateGumroadLicenseUseCase.ExecuteAsync(normalized, DateTimeOffset.UtcNow, default);
        return gumroadResult.IsValid
            ? (true, activatedMessage)
            : (false, DescribeActivationError(gumroadResult.ErrorCode));
    }

    /// <summary>
    /// Clears the stored licence first, so the status pushed to the window afterwards reads the
    /// cleared state.
    /// </summary>
    private void OnLicenseRemovalRequested()
    {
        _clearLicenseUseCase.Execute(DateTimeOffset.UtcNow);
        if (System.Windows.Application.Current.MainWindow is MainWindow window)
        {
            window.ShowLicenseFeedback(AppLocalization.Current.Get("license.feedback.removed"), isError: false);
            PushLicenseStatusToWindow(window);
        }
    }

    /// <summary>
    /// Shell execution is required so the operating system opens the URL in the default browser; a
    /// failure is logged and not shown to the user.
    /// </summary>
    private void OnBuyProRequested()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://store.example/l/quick-pen-pro",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to open buy page from Settings.", ex);
        }
    }

    private void OnOpenManualRequested()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = OpenManualUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to open manual.", ex);
        }
    }

    /// <summary>
    /// The email is null whenever the licence state has no payload, for example after removal.
    /// </summary>
    private void PushLicenseStatusToWindow(MainWindow window)
    {
        QuickPen.App.Domain.Licensing.LicenseState current = _licenseStateProvider.Current;
        window.SetLicenseStatus(isPro: current.IsPro, email: current.Payload?.Email);
    }

    /// <summary>
    /// Order matters: the layout is saved, its visibility is copied into the mode store, derived
    /// visibility state is refreshed and applied, and only then is the overlay re-ordered and its
    /// selection UI redrawn from the new layout.
    /// </summary>
    private void OnToolLayoutChanged(ToolLayoutSettings layout)
    {
        _toolLayoutSettings = layout;
        _toolLayoutService.Save(_toolLayoutSettings);
        SyncLayoutVisibilityFromToolLayout();
        RefreshLayoutVisibilityState();
        ApplyLayoutVisibility();
        if (_overlayHost != null)
        {
            ApplyCurrentToolLayoutOrder(_overlayHost);
            RefreshRadialSelectionUi(_overlayHost);
        }
    }

    /// <summary>
    /// Unlike a change made in the window, a reset starts here, so the rebuilt default layout is
    /// also pushed back to the settings window to keep its editor in step.
    /// </summary>
    private void OnToolLayoutResetRequested()
    {
        _toolLayoutSettings = _toolLayoutService.CreateDefault(MainSectorOrder, _submenuMap, _toolHierarchy);
        _toolLayoutService.Save(_toolLayoutSettings);
        SyncLayoutVisibilityFromToolLayout();
        RefreshLayoutVisibilityState();
        ApplyLayoutVisibility();
        if (System.Windows.Application.Current.MainWindow is MainWindow window)
        {
            window.SetToolLayout(_toolLayoutSettings);
        }

        if (_overlayHost != null)
        {
            ApplyCurrentToolLayoutOrder(_overlayHost);
            RefreshRadialSelectionUi(_overlayHost);
        }
    }

    private void ApplyCurrentToolLayoutOrder(IOverlayHost overlayHost)
    {
        overlayHost.SetMainSectorOrder(GetOrderedMainSectorsFromToolLayout());
    }

    /// <summary>
    /// Translates per-tool visibility into hidden flags in the mode store. A main item is hidden
    /// when its tool is hidden, or when it has subtools and none are visible; for example a visible
    /// tool whose two subtools are both hidden is still hidden. A subtool is hidden when it or its
    /// parent tool is hidden. Tools or subtools the catalog cannot map are skipped.
    /// </summary>
    private void SyncLayoutVisibilityFromToolLayout()
    {
        foreach (ToolLayoutItem tool in _toolLayoutSettings.Tools)
        {
            if (LayoutVisibilityCatalog.TryGetMainSector(tool.Id, out RadialMenuSector mainSector) &&
                LayoutVisibilityCatalog.TryGetMainId(mainSector, out string mainId))
            {
                bool hasSubmenu = tool.Subtools.Count > 0;
                bool anySubtoolVisible = tool.Subtools.Count == 0 || tool.Subtools.Any(subtool => subtool.IsVisible);
                bool hideMainItem = !tool.IsVisible || (hasSubmenu && !anySubtoolVisible);
                _appModeStore.SetLayoutItemHidden(mainId, hideMainItem);
            }

            foreach (SubtoolLayoutItem subtool in tool.Subtools)
            {
                if (LayoutVisibilityCatalog.TryGetMainSector(tool.Id, out RadialMenuSector subtoolSector) &&
                    LayoutVisibilityCatalog.TryGetSubmenuId(subtoolSector, subtool.Id, out string subtoolId))
                {
                    bool hideSubtoolItem = !tool.IsVisible || !subtool.IsVisible;
                    _appModeStore.SetLayoutItemHidden(subtoolId, hideSubtoolItem);
                }
            }
        }
    }

    /// <summary>
    /// Sorts tools by their Order value, maps ids to sectors and drops ids the catalog does not
    /// know. Any sector from MainSectorOrder still absent is appended in default order, so the
    /// overlay gets every main sector even if the saved layout omits some.
    /// </summary>
    private IReadOnlyList<RadialMenuSector> GetOrderedMainSectorsFromToolLayout()
    {
        List<RadialMenuSector> ordered = _toolLayoutSettings.Tools
            .OrderBy(item => item.Order)
            .Select(item => LayoutVisibilityCatalog.TryGetMainSector(item.Id, out RadialMenuSector sector) ? sector : (RadialMenuSector?)null)
            .Where(item => item.HasValue)
            .Select(item => item!.Value)
            .ToList();

        foreach (RadialMenuSector sector in MainSectorOrder)
        {
            if (!ordered.Contains(sector))
            {
                ordered.Add(sector);
            }
        }

        return ordered;
    }

    /// <summary>
    /// Subscribes to the launcher's events, then places it from the stored dock monitor, side and
    /// vertical fraction. Dock changes only update the fields, while position changes also persist
    /// preferences and redraw. The window is shown only when the user has not hidden it.
    /// </summary>
    private void InitializeMinimalModeWindow()
    {
        _minimalModeWindow = new MinimalModeWindow();
        _minimalModeWindow.OpenRequested += OpenRadialFromMinimalMode;
        _minimalModeWindow.HoverDelayElapsed += OnMinimalModeHoverDelayElapsed;
        _minimalModeWindow.HideRequested += HideMinimalModeWindow;
        _minimalModeWindow.CloseRequested += Shutdown;
        _minimalModeWindow.DockPlacementChanged += placement =>
        {
            _minimalModeDockMonitorId = placement.MonitorDeviceName;
            _minimalModeDockSide = placement.Side;
            _minimalModeDockYNormalized = placement.YNormalized;
        };
        _minimalModeWindow.PositionChanged += center =>
        {
            _minimalModeCenterPixels = center;
            PersistPreferences();
            RefreshMinimalModeVisual();
        };

        _minimalModeWindow.ApplyDockedPlacement(_minimalModeDockMonitorId, _minimalModeDockSide, _minimalModeDockYNormalized);
        // The center is read after the docked placement has been applied, so it matches where the
        // window actually sits.
        _minimalModeCenterPixels = _minimalModeWindow.GetCenterInGlobalPixels();
        _minimalModeWindow.SetLauncherInteractiveEnabled(true);
        _minimalModeWindow.SetVisibilityLockEnabled(!_minimalModeHidden);
        _minimalModeWindow.SetDockPlacement(_minimalModeDockMonitorId, _minimalModeDockSide, _minimalModeDockYNormalized);
        RefreshMinimalModeVisual();
        // The tray host is optional; the null-conditional call skips the sync when there is no
        // tray.
        _trayHost?.SetOverlayHiddenState(_minimalModeHidden);
        if (!_minimalModeHidden)
        {
            _minimalModeWindow.Show();
        }
    }

    /// <summary>
    /// Does nothing while a radial session owns the screen or the launcher is hidden by the user.
    /// Otherwise it re-applies the stored dock placement, refreshes the cached center, shows the
    /// window, restarts visibility polling and queues keyboard focus for the overlay.
    /// </summary>
    private void ShowMinimalModeWindow()
    {
        if (_minimalModeWindow == null || _minimalModeRadialSessionActive || _minimalModeHidden)
        {
            return;
        }

        _minimalModeWindow.ApplyDockedPlacement(_minimalModeDockMonitorId, _minimalModeDockSide, _minimalModeDockYNormalized);
        _minimalModeWindow.SetDockPlacement(_minimalModeDockMonitorId, _minimalModeDockSide, _minimalModeDockYNormalized);
        _minimalModeCenterPixels = _minimalModeWindow.GetCenterInGlobalPixels();
        _minimalModeWindow.SetLauncherInteractiveEnabled(true);

        if (!_minimalModeWindow.IsVisible)
        {
            _minimalModeWindow.Show();
        }

        _minimalModeWindow.SetVisibilityLockEnabled(true);
        RefreshMinimalModeVisual();
        UpdateMinimalModeVisibilityTimerState();
        RestoreOverlayKeyboardFocusForActiveTool();
    }

    /// <summary>
    /// Unlike closing a radial session, this is a user choice: the hidden flag is set, mirrored to
    /// the tray and persisted, so the launcher stays hidden until settings or the tray bring it
    /// back.
    /// </summary>
    private void HideMinimalModeWindow()
    {
        _minimalModeHidden = true;
        _trayHost?.SetOverlayHiddenState(_minimalModeHidden);
        _minimalModeWindow?.SetLauncherInteractiveEnabled(false);
        _minimalModeWindow?.SetVisibilityLockEnabled(false);
        _minimalModeWindow?.Hide();
        UpdateMinimalModeVisibilityTimerState();
        PersistPreferences();
    }

    /// <summary>
    /// Hides the launcher and opens the radial menu pinned at a point offset from the launcher
    /// toward the screen interior. The session flag set here makes ShowMinimalModeWindow and
    /// EvaluateMinimalModeVisibility stand aside until CloseMinimalRadialSession clears it.
    /// </summary>
    private void OpenRadialFromMinimalMode()
    {
        if (_overlayHost == null || _minimalModeWindow == null)
        {
            return;
        }

        _minimalModeCenterPixels = _minimalModeWindow.GetCenterInGlobalPixels();
        _minimalModeWindow.SetLauncherInteractiveEnabled(false);
        _minimalModeWindow.SetVisibilityLockEnabled(false);
        _minimalModeWindow.Hide();

        _minimalModeRadialSessionActive = true;
        _isPinnedRadialVisible = true;
        _radialOrigin = ResolveMinimalModeOpenOrigin(_minimalModeCenterPixels.Value, _minimalModeDockSide);
        _lastCursorPoint = _radialOrigin;
        // Starting in the dead zone means no sector is selected, which matches the cleared
        // highlights and hidden submenu below.
        _currentSelection = new RadialSelectionResult { IsInDeadZone = true };
        UpdateSelectionState(_currentSelection);

        _overlayHost.SetRadialPinned(true);
        // The overlay must stop passing clicks through or the pinned menu could not be used.
        SetOverlayClickThrough(false, "MinimalModeOpen");
        // The sector order is applied before showing so the menu opens in the current layout
        // order.
        ApplyCurrentToolLayoutOrder(_overlayHost);
        _overlayHost.ShowRadialMenuAnchored(_radialOrigin);
        _overlayHost.HighlightSelection(null, null);
        _overlayHost.HideSubmenu();
        _overlayHost.HighlightSubmenuSelection(null, null, null);
    }

    /// <summary>
    /// A hover only opens the radial when no other radial or main-window interaction is in progress
    /// and a real drawing tool is active; with Pointer or Idle the launcher stays closed.
    /// </summary>
    private void OnMinimalModeHoverDelayElapsed()
    {
        if (_overlayHost == null || _minimalModeRadialSessionActive || _isRadialGestureActive || IsMainWindowInteractionVisible())
        {
            return;
        }

        if (_appModeStore.State.CurrentTool == DrawingTool.Pointer)
        {
            return;
        }

        if (_appModeStore.State.CurrentTool == DrawingTool.Idle)
        {
            return;
        }

        OpenRadialFromMinimalMode();
    }

    /// <summary>
    /// Moves 200 pixels inward from the dock side, left for a right dock and right otherwise, then
    /// keeps the point at least 80 pixels inside the monitor under the launcher. Example on a
    /// 1920x1080 screen: a center of (1900, 500) docked right gives x = 1700, inside [80, 1840], so
    /// (1700, 500); a center of (10, 40) docked left gives (210, 80).
    /// </summary>
    private static System.Windows.Point ResolveMinimalModeOpenOrigin(System.Windows.Point overlayCenter, string dockSide)
    {
        Forms.Screen screen = Forms.Screen.FromPoint(new Drawing.Point((int)Math.Round(overlayCenter.X), (int)Math.Round(overlayCenter.Y)));
        double direction = string.Equals(dockSide, "right", StringComparison.OrdinalIgnoreCase) ? -1d : 1d;
        double x = overlayCenter.X + (direction * 200d);
        x = Math.Clamp(x, screen.Bounds.Left + 80d, screen.Bounds.Right - 80d);
        double y = Math.Clamp(overlayCenter.Y, screen.Bounds.Top + 80d, screen.Bounds.Bottom - 80d);
        return new System.Windows.Point(x, y);
    }

    /// <summary>
    /// Skipped while screenshot mode or a recording is running.
    /// </summary>
    private void RestoreLastToolForRadialOpenIfNeeded()
    {
        if (_isScreenshotModeActive || IsRecordingInProgress())
        {
            return;
        }

        // Pointer is first moved to Idle; when that leaves the current tool as Idle, the next
        // check in this same call restores the last non-idle tool.
        if (_appModeStore.State.CurrentTool == DrawingTool.Pointer)
        {
            EnterIdle("PointerActivationStarted");
        }

        if (_appModeStore.State.CurrentTool == DrawingTool.Idle && _lastNonIdleTool.HasValue)
        {
            DrawingTool toRestore = _lastNonIdleTool.Value;
            TransitionTool(
                toRestore,
                "IdleActivationRestoreLastTool",
                true,
                toRestore == DrawingTool.Pointer,
                toRestore == DrawingTool.Move);
        }
    }

    /// <summary>
    /// Only acts during a launcher-started radial session. It unpins the menu, resets the radial UI
    /// and pointer mode, and brings the launcher back unless the user hid it.
    /// </summary>
    private void CloseMinimalRadialSession()
    {
        if (!_minimalModeRadialSessionActive || _overlayHost == null)
        {
            return;
        }

        _minimalModeRadialSessionActive = false;
        _isPinnedRadialVisible = false;
        _overlayHost.SetRadialPinned(false);
        ResetRadialUiState(_overlayHost);
        ApplyPointerMode();

        // The radial origin becomes the cached launcher center; ShowMinimalModeWindow then
        // replaces it with the window's real center when the launcher is shown again.
        _minimalModeCenterPixels = _radialOrigin;
        if (!_minimalModeHidden)
        {
            ShowMinimalModeWindow();
        }
    }

    private void RestoreMinimalModeLauncherAfterPinnedRadialClose()
    {
        if (_minimalModeHidden || _minimalModeRadialSessionActive || _minimalModeWindow == null)
        {
            return;
        }

        ShowMinimalModeWindow();
    }

    /// <summary>
    /// The timer runs only while a launcher exists and is not hidden by the user; otherwise it is
    /// stopped. The IsEnabled checks keep repeated calls from restarting it.
    /// </summary>
    private void UpdateMinimalModeVisibilityTimerState()
    {
        if (_minimalModeWindow != null && !_minimalModeHidden)
        {
            if (!_minimalModeVisibilityTimer.IsEnabled)
            {
                _minimalModeVisibilityTimer.Start();
            }

            return;
        }

        if (_minimalModeVisibilityTimer.IsEnabled)
        {
            _minimalModeVisibilityTimer.Stop();
        }
    }

    /// <summary>
    /// Decides whether the launcher reacts to the mouse or stays passive. It is reactive when the
    /// cursor moved within the last 220 ms while a drawing tool is active, or while the overlay is
    /// editing text or running a selection or point workflow. With Pointer or Idle active, cursor
    /// movement alone never counts.
    /// </summary>
    private void EvaluateMinimalModeVisibility()
    {
        if (_minimalModeWindow == null || _minimalModeHidden || _minimalModeRadialSessionActive)
        {
            return;
        }

        Drawing.Point cursorDrawing = Forms.Cursor.Position;
        System.Windows.Point cursor = new(cursorDrawing.X, cursorDrawing.Y);
        // The move timestamp is updated only when the cursor position really changes, so a still
        // cursor ages past 220 ms.
        if (!cursor.Equals(_lastMinimalModeCursorPoint))
        {
            _lastMinimalModeCursorPoint = cursor;
            _lastMinimalModeCursorMoveUtc = DateTime.UtcNow;
        }

        bool idleOrPointer = _appModeStore.State.CurrentTool is DrawingTool.Pointer or DrawingTool.Idle;
        bool hasRecentCursorMove = !idleOrPointer && DateTime.UtcNow - _lastMinimalModeCursorMoveUtc <= TimeSpan.FromMilliseconds(220);
        bool hasInteractiveSelectionOrEditingWork = _overlayHost?.IsAnyTextEditingActive() == true ||
                                                    _overlayHost?.IsSelectionOrPointWorkflowActive() == true;
        bool shouldStayReactive = hasRecentCursorMove || hasInteractiveSelectionOrEditingWork;
        _minimalModeWindow.SetPassiveMode(!shouldStayReactive);
    }

    /// <summary>
    /// Pointer and Idle do not need overlay keyboard focus, so nothing is queued for them.
    /// </summary>
    private void RestoreOverlayKeyboardFocusForActiveTool()
    {
        if (_overlayHost == null)
        {
            return;
        }

        DrawingTool activeTool = _appModeStore.State.CurrentTool;
        if (activeTool is DrawingTool.Pointer or DrawingTool.Idle)
        {
            return;
        }

        // Background priority runs the focus request after dispatcher work already queued, such as
        // showing the launcher.
        Dispatcher.BeginInvoke(() => _overlayHost.EnsureKeyboardFocusForIdleShortcuts(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Minimizing, restoring, showing or hiding the settings window re-decides whether the overlay
    /// forces the native cursor, and restarts the idle timeout.
    /// </summary>
    private void OnMainWindowStateChanged(object? sender, EventArgs e)
    {
        if (sender is MainWindow window)
        {
            ApplyMainWindowCursorPolicy(window);
            ResetIdleTimeout();
        }
    }

    private void OnMainWindowIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is MainWindow window)
        {
            ApplyMainWindowCursorPolicy(window);
            ResetIdleTimeout();
        }
    }

    /// <summary>
    /// Detaches every handler attached to the window, clears Application.Current.MainWindow if it
    /// still points here, so the MainWindow checks elsewhere stop finding a closed window, and
    /// releases the forced native cursor.
    /// </summary>
    private void OnMainWindowClosed(object? sender, EventArgs e)
    {
        if (sender is not MainWindow window)
        {
            return;
        }

        window.StateChanged -= OnMainWindowStateChanged;
        window.IsVisibleChanged -= OnMainWindowIsVisibleChanged;
        window.Closed -= OnMainWindowClosed;
        window.UpdateSettingsSaved -= OnUpdateSettingsSaved;
        window.GeneralSettingsSaved -= OnGeneralSettingsSaved;
        window.CheckForUpdatesRequested -= OnManualCheckForUpdatesRequestedAsync;

        if (System.Windows.Application.Current.MainWindow == window)
        {
            System.Windows.Application.Current.MainWindow = null;
        }

        _overlayHost?.SetForceNativeMouseCursor(false);
        ResetIdleTimeout();
    }

    /// <summary>
    /// The native cursor is forced only while the settings window is visible and not minimized.
    /// </summary>
    private void ApplyMainWindowCursorPolicy(MainWindow window)
    {
        bool shouldForceNativeCursor = window.IsVisible && window.WindowState != WindowState.Minimized;
        _overlayHost?.SetForceNativeMouseCursor(shouldForceNativeCursor);
    }

    private bool IsMainWindowInteractionVisible()
    {
        return System.Windows.Application.Current.MainWindow is MainWindow window &&
               window.IsVisible &&
               window.WindowState != WindowState.Minimized;
    }

    /// <summary>
    /// Stricter than IsMainWindowInteractionVisible: the window must also be the active, focused
    /// window.
    /// </summary>
    private bool ShouldBlockGlobalShortcutsWhileSettingsForeground()
    {
        return System.Windows.Application.Current.MainWindow is MainWindow window &&
               window.IsVisible &&
               window.WindowState != WindowState.Minimized &&
               window.IsActive;
    }

    /// <summary>
    /// The pre-save values are read before the store is written, because after the writes both
    /// comparisons would always be false. A check runs only when alpha or beta releases were
    /// switched from off to on; it is not awaited and counts as automatic.
    /// </summary>
    private void OnUpdateSettingsSaved(UpdateSettingsSnapshot settings)
    {
        bool shouldCheckAlpha = settings.InstallAlphaReleases && !_appModeStore.State.InstallAlphaReleases;
        bool shouldCheckBeta = settings.InstallBetaReleases && !_appModeStore.State.InstallBetaReleases;

        _appModeStore.SetAutoUpdateOnStartup(settings.AutoUpdateOnStartup);
        _appModeStore.SetInstallAlphaReleases(settings.InstallAlphaReleases);
        _appModeStore.SetInstallBetaReleases(settings.InstallBetaReleases);

        if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
        {
            mainWindow.SetUpdateStatus(_localizationService.Get("status.saved"));
        }

        if (shouldCheckAlpha || shouldCheckBeta)
        {
            _ = CheckForUpdatesAsync(settings, false);
        }
    }

    /// <summary>
    /// Applies the startup shortcut, the overlay icon visibility and the language, then sends the
    /// window a snapshot built from the values that actually took effect. If the shortcut or
    /// language could not be changed, the window shows the old value. A startup shortcut failure is
    /// logged and the rest still runs.
    /// </summary>
    private void OnGeneralSettingsSaved(GeneralSettingsSnapshot settings)
    {
        try
        {
            StartupShortcutService.SetEnabled(settings.StartWithWindows);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to update startup shortcut setting.", ex);
        }

        var shouldHideOverlayIcon = !settings.ShowOverlayIcon;
        // Only a real change in visibility hides or shows the launcher and is persisted; saving
        // without changing it skips this block.
        if (_minimalModeHidden != shouldHideOverlayIcon)
        {
            _minimalModeHidden = shouldHideOverlayIcon;
            if (_minimalModeHidden)
            {
                _minimalModeWindow?.SetVisibilityLockEnabled(false);
                _minimalModeWindow?.Hide();
            }
            else
            {
                ShowMinimalModeWindow();
            }
            _trayHost?.SetOverlayHiddenState(_minimalModeHidden);
            PersistPreferences();
        }

        if (System.Windows.Application.Current.MainWindow is MainWindow window)
        {
            // The language is applied only when the settings window is the main window.
            _localizationService.TrySetLanguageByCode(settings.LanguageCode);
            window.SetGeneralSettings(new GeneralSettingsSnapshot(
                StartupShortcutService.IsEnabled(),
                !_minimalModeHidden,
                LocalizationService.ToCode(_localizationService.CurrentLanguage)));
        }
    }

    /// <summary>
    /// Settings-window checks are manual, so a failed install sets the error status again at the
    /// end of CheckForUpdatesAsync.
    /// </summary>
    private Task OnManualCheckForUpdatesRequestedAsync(UpdateSettingsSnapshot settings)
    {
        return CheckForUpdatesAsync(settings, true);
    }

    /// <summary>
    /// Tray checks use the saved store settings and also count as manual.
    /// </summary>
    private void OnTrayCheckForUpdatesRequested()
    {
        _ = CheckForUpdatesAsync(new UpdateSettingsSnapshot(
            _appModeStore.State.AutoUpdateOnStartup,
            _appModeStore.State.InstallAlphaReleases,
            _appModeStore.State.InstallBetaReleases), true);
    }

    /// <summary>
    /// Startup checks depend on StartupUpdatePolicy and count as automatic.
    /// </summary>
    private async Task RunStartupUpdateCheckAsync()
    {
        if (!StartupUpdatePolicy.ShouldCheckOnStartup(_appModeStore.State.AutoUpdateOnStartup))
        {
            return;
        }

        await CheckForUpdatesAsync(new UpdateSettingsSnapshot(
            _appModeStore.State.AutoUpdateOnStartup,
            _appModeStore.State.InstallAlphaReleases,
            _appModeStore.State.InstallBetaReleases), false);
    }

    /// <summary>
    /// Reports each stage to the main window: checking, then error, up to date or available. If the
    /// user picks see changes, the release notes open and the status goes back to available. If the
    /// user picks update, the status moves to downloading and then to installing or error, and a
    /// successful install shuts the app down. Any other choice leaves the status at available.
    /// </summary>
    private async Task CheckForUpdatesAsync(UpdateSettingsSnapshot settings, bool isManual)
    {
        if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
        {
            mainWindow.SetUpdateStatus(_localizationService.Get("status.checking"));
        }

        UpdateCheckResult result;
        // A failed check is logged and shown as an error status; it does not throw to the caller,
        // including fire-and-forget callers.
        try
        {
            result = await _updateService.CheckForUpdatesAsync(
                new UpdateChannelPreferences(settings.InstallAlphaReleases, settings.InstallBetaReleases));
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to check for updates.", ex);
            if (System.Windows.Application.Current.MainWindow is MainWindow errorWindow)
            {
                errorWindow.SetUpdateStatus(_localizationService.Get("status.error"));
            }

            return;
        }

        if (!result.IsUpdateAvailable || result.SelectedRelease is null)
        {
            if (System.Windows.Application.Current.MainWindow is MainWindow currentWindow)
            {
                currentWindow.SetUpdateStatus(_localizationService.Get("status.up_to_date"));
            }

            return;
        }

        if (System.Windows.Application.Current.MainWindow is MainWindow availableWindow)
        {
            availableWindow.SetUpdateStatus(_localizationService.Get("status.available"));
        }

        UpdatePromptChoice choice = UpdatePromptDialog.Show(result.SelectedRelease.Version);
        if (choice == UpdatePromptChoice.SeeChanges)
        {
            ProcessUpdateActionLauncher launcher = new();
            launcher.OpenUrl(result.SelectedRelease.ReleaseNotesUrl);
            if (System.Windows.Application.Current.MainWindow is MainWindow returnWindow)
            {
                returnWindow.SetUpdateStatus(_localizationService.Get("status.available"));
            }

            return;
        }

        if (choice != UpdatePromptChoice.Update)
        {
            return;
        }

        if (System.Windows.Application.Current.MainWindow is MainWindow installWindow)
        {
            installWindow.SetUpdateStatus(_localizationService.Get("status.downloading"));
        }

        UpdateInstallResult installResult = await _updateService.InstallUpdateAsync(result.SelectedRelease);
        if (System.Windows.Application.Current.MainWindow is MainWindow finishWindow)
        {
            finishWindow.SetUpdateStatus(installResult.Succeeded
                ? _localizationService.Get("status.installing")
                : _localizationService.Get("status.error"));
        }

        if (installResult.Succeeded)
        {
            Shutdown();
        }
        else if (isManual && System.Windows.Application.Current.MainWindow is MainWindow errorWindow)
        {
            errorWindow.SetUpdateStatus(_localizationService.Get("status.error"));
        }
    }

    /// <summary>
    /// The store adjusts the active tool's size and returns the resolved value; if it refuses,
    /// nothing changes. The store is updated even without an overlay. All sizes and the sticky-note
    /// state are pushed because the adjusted value may be any of them. The preview label rounds to
    /// whole numbers, so 12.6 shows as "Label 13".
    /// </summary>
    private void OnToolSizeAdjustmentRequested(int direction)
    {
        DrawingTool activeTool = _appModeStore.State.CurrentTool;
        if (!_appModeStore.TryAdjustToolSize(activeTool, direction, out double resolvedSize))
        {
            return;
        }

        if (_overlayHost == null)
        {
            return;
        }

        _overlayHost.SetToolSizes(
            _appModeStore.State.BrushSize,
            _appModeStore.State.HighlighterSize,
            _appModeStore.State.ShapeBrushSize);
        _overlayHost.SetPostItToolState(
            _appModeStore.State.PostItDefaultSize,
            _appModeStore.State.PostItLayerVisible);
        _overlayHost.EmphasizeToolPreview($"{GetToolLabel(activeTool)} {resolvedSize:0}");
    }

    /// <summary>
    /// Here the overlay is checked before the store, so without an overlay the blur percent is not
    /// changed.
    /// </summary>
    private void OnFocusBlurAdjustmentRequested(int direction)
    {
        if (_overlayHost == null)
        {
            return;
        }

        if (!_appModeStore.TryAdjustFocusBlurPercent(direction, out int blurPercent))
        {
            return;
        }

        _overlayHost.SetFocusBlurPercent(blurPercent);
        _overlayHost.ShowStatusMessage($"Blur {blurPercent}%");
    }

    /// <summary>
    /// Any display change restarts the app and reports a failed restart on the overlay.
    /// </summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        AppLogger.Info("Display settings changed. Scheduling immediate app restart for overlay/canvas reinitialization.");
        RequestApplicationRestart(reason: "DisplaySettingsChanged", showFailureStatus: true);
    }

    /// <summary>
    /// Restarts only from the second consecutive failure on; a single failure is just logged. A
    /// failed restart here is not shown on the overlay.
    /// </summary>
    private void OnOverlayBoundsRecoveryFailed(int consecutiveFailures)
    {
        AppLogger.Info($"Overlay bounds recovery failure reported by overlay. consecutiveFailures={consecutiveFailures} " +
                       "restartThreshold=2.");
        if (consecutiveFailures < 2)
        {
            return;
        }

        RequestApplicationRestart(
            reason: $"OverlayBoundsRecoveryFailed consecutiveFailures={consecutiveFailures}",
            showFailureStatus: false);
    }

    /// <summary>
    /// The flag guards every restart request, whatever its reason, so repeated events during
    /// shutdown do not start more copies. It is set before the launch and reset if the launch
    /// throws, so a later request can try again. The command pings localhost twice, about one
    /// second, before starting the executable, giving this process time to shut down.
    /// </summary>
    private void RequestApplicationRestart(string reason, bool showFailureStatus)
    {
        if (_overlayBoundsRestartRequested)
        {
            AppLogger.Info($"Restart request skipped (already requested). reason={reason}");
            return;
        }

        // Without a real path to the executable a restart cannot be launched, so the app keeps
        // running.
        string? processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
        {
            AppLogger.Info($"Restart skipped because executable path is unavailable. reason={reason}");
            if (showFailureStatus && _overlayHost != null)
            {
                _overlayHost.ShowStatusMessage("Restart failed");
            }

            return;
        }

        try
        {
            _overlayBoundsRestartRequested = true;
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c ping 127.0.0.1 -n 2 > nul && start \"\" \"{processPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });

            AppLogger.Info($"Restart scheduled. reason={reason}. Shutting down current process.");
            Shutdown();
        }
        catch (Exception ex)
        {
            _overlayBoundsRestartRequested = false;
            AppLogger.Error($"Failed to schedule restart. reason={reason}", ex);
            if (showFailureStatus && _overlayHost != null)
            {
                _overlayHost.ShowStatusMessage("Restart failed");
            }
        }
    }
}
