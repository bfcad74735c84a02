/*
 * Runs the application's lifetime. OnStartup holds a named mutex so only one instance runs, loads
 * license state, and builds the tray host, overlay host and global input monitor. It then
 * subscribes handlers to their events and starts a coordinator over all three. Preferences move
 * from the store into the mode store and fields in LoadPersistedPreferences, and back out through
 * PersistPreferences on preference changes, bookmark changes and exit;
 * _isApplyingPersistedPreferences stops saves that the import itself would trigger. The hover,
 * click and pinning methods share the radial fields _isPinnedRadialVisible,
 * _isRadialGestureActive, _currentSelection and _lastCursorPoint, and ExecuteSelectedAction sends
 * each selection either to a sub-option handler through ApplySubOption or to the sector's main
 * action.
 */
using System.Windows;
using QuickPen.App.Abstractions;
using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Application;
using QuickPen.App.Application.Licensing;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Localization;
using QuickPen.App.Native;
using QuickPen.App.Overlay;
using QuickPen.App.RadialMenu;
using QuickPen.App.Tray;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using WinFormsApplication = System.Windows.Application;

namespace QuickPen.App;

/// <summary>
/// Application root orchestrating startup, infrastructure wiring, and runtime event coordination across tray, input, overlay, radial, slots, and settings subsystems.
/// </summary>
public partial class App : WinFormsApplication
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Logging hooks are attached before the instance check, so even a duplicate instance that
        // exits at once has them in place.
        AttachGlobalExceptionLogging();
        AttachDispatcherDiagnostics();
        // A duplicate instance shuts down before any tray, overlay, monitor or coordinator is
        // created, which is why OnExit checks those fields for null.
        if (!TryAcquireSingleInstanceLock())
        {
            Shutdown();
            return;
        }

        // Under OnExplicitShutdown, closing windows does not end the process; it ends on a
        // Shutdown call, such as the one handed to the tray host below.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        AppLogger.Info("Application startup.");

        // License state is loaded before the overlay exists, so ApplyLicenseToOverlay further down
        // applies the loaded plan rather than a default.
        _loadLicenseStateUseCase.Execute(DateTimeOffset.UtcNow);
        AppLogger.Info($"License loaded: effectivePlan={_licenseStateProvider.Current.PlanType} source={_licenseStateProvider.PlanSource} debugOverride={_licenseStateProvider.DebugOverrideMode}");
        // The returned task is not awaited, so startup continues while revalidation runs.
        RevalidateGumroadLicenseInBackgroundAsync();

        // The callbacks are positional; OpenMainWindow fills the first two slots, so both of those
        // tray actions open the same window.
        ITrayHost trayHost = new TrayIconHost(
            OpenMainWindow,
            OpenMainWindow,
            OnTrayCheckForUpdatesRequested,
            Shutdown,
            ToggleMinimalModeHiddenFromTray,
            ResetMinimalModeDockPositionFromTray,
            OnOpenManualRequested,
            OnTrayDoubleClick,
            _localizationService);
        _trayHost = trayHost;
        _screenshotNotificationService = new ScreenshotNotificationService(trayHost);
        // The overlay host is built before the input monitor, because the monitor's delegates read
        // properties of this host.
        _overlayHost = new OverlayWindowHost(_shortcutManager);
        _overlayHost.SavedSelectionLimitReached += OnSavedSelectionLimitReached;
        _overlayHost.AutoCaptureBlocked += OnAutoCaptureBlocked;
        _licenseStateProvider.LicenseChanged += OnLicenseStateChanged;
        ApplyLicenseToOverlay();
        // The handlers below capture this local rather than the field, so each closure is bound to
        // the host created here.
        var overlayHost = _overlayHost;
        // The monitor receives delegates rather than values, so it reads the current tool, the ink
        // undo/redo permissions, radial visibility, the settings window and text editing state at
        // the moment each input arrives.
        IGlobalInputMonitor monitor = new GlobalInputMonitor(
            _nativeInput,
            _shortcutManager,
            () => _appModeStore.State.CurrentTool == DrawingTool.Pointer,
            () => _overlayHost.AllowsInkUndoHotkeyFromOtherApps,
            () => _overlayHost.AllowsInkRedoHotkeyFromOtherApps,
            IsRadialSessionVisible,
            IsSettingsWindowOpen,
            _overlayHost.IsAnyTextEditingActive);

        // Subscribed before loading, so imports during LoadPersistedPreferences raise this event;
        // the handler returns early while _isApplyingPersistedPreferences is set.
        _appModeStore.PreferencesChanged += OnPreferencesChanged;
        LoadPersistedPreferences();
        InitializeMinimalModeWindow();

        // The cursor position and time seed the baseline used by minimal-mode visibility checks
        // before the timer gets its tick handler and its state is set.
        var cursorPosition = System.Windows.Forms.Cursor.Position;
        _lastMinimalModeCursorPoint = new Point(cursorPosition.X, cursorPosition.Y);
        _lastMinimalModeCursorMoveUtc = DateTime.UtcNow;
        _minimalModeVisibilityTimer.Tick += (_, _) => EvaluateMinimalModeVisibility();
        UpdateMinimalModeVisibilityTimerState();

        _slotsService.InitializeOverlay(overlayHost);
        // The Slots child tool is set from the selected slot only after InitializeOverlay, so it
        // reflects the slot the overlay now holds.
        _toolSelectionState.SetActiveChild(ToolId.Slots, ResolveSlotToolId(_slotsService.SelectedSlot));
        EnsureDefaultHiddenMainTools();
        RefreshLayoutVisibilityState();
        // The Slots tool is shown only when its sector is not in _hiddenMainSectors, read after
        // RefreshLayoutVisibilityState.
        _slotsService.SetToolVisibility(!_hiddenMainSectors.Contains(RadialMenuSector.Slots));
        _overlayHost.ToolSizeAdjustmentRequested += OnToolSizeAdjustmentRequested;
        _overlayHost.FocusBlurAdjustmentRequested += OnFocusBlurAdjustmentRequested;
        _overlayHost.RadialMenuClickRequested += (position, isRightClick) => OnRadialMenuClickRequested(position, isRightClick, overlayHost);
        _overlayHost.RadialStyleSelectionRequested += request => OnRadialStyleSelectionRequested(request, overlayHost);
        _overlayHost.EyedropperColorCaptureConfirmed += color => OnEyedropperColorCaptureConfirmed(color, overlayHost);
        _overlayHost.EyedropperCaptureCancelled += () => EndEyedropperCapture(overlayHost, false, false, "OverlayRequestedCancel");
        _overlayHost.PointerModeEscapeRequested += () => OnPointerModeEscapeRequested(overlayHost);
        _overlayHost.PinnedRadialPointerHoverRequested += () => OnPinnedRadialPointerHoverRequested(overlayHost);
        _overlayHost.PinnedRadialHoverRequested += point => OnPinnedRadialHoverRequested(point, overlayHost);
        _overlayHost.PinnedRadialDragRequested += point => OnPinnedRadialDragRequested(point, overlayHost);
        _overlayHost.MoveModeRequested += () => OnMoveModeRequested(overlayHost);
        _overlayHost.ToolShortcutRequested += action => OnToolShortcutRequested(action, overlayHost);
        _overlayHost.ShortcutActionRequested += actionKey => OnShortcutActionRequested(actionKey, overlayHost);
        _overlayHost.ScreenshotCaptureConfirmed += request => OnScreenshotCaptureConfirmed(request, overlayHost);
        _overlayHost.ScreenshotCaptureCancelled += () => OnScreenshotCaptureCancelled(overlayHost);
        _overlayHost.ScreenshotSelectionPendingConfirmationReached += () => OnScreenshotSelectionPendingConfirmationReached(overlayHost);
        _overlayHost.RecordingStartRequested += request => OnRecordingStartRequested(request, overlayHost);
        _overlayHost.RecordingPauseRequested += () => OnRecordingPauseRequested(overlayHost);
        _overlayHost.RecordingResumeRequested += () => OnRecordingResumeRequested(overlayHost);
        _overlayHost.RecordingStopRequested += () => OnRecordingStopRequested(overlayHost);
        _overlayHost.RecordingCancelRequested += () => OnRecordingCancelRequested(overlayHost);
        _overlayHost.ScreenshotFreezeToggleRequested += () => OnScreenshotFreezeToggleRequested(overlayHost);
        _overlayHost.RecordingZoomLevelRequested += zoom => OnRecordingZoomLevelRequested(zoom, overlayHost);
        _overlayHost.RecordingCursorCaptureToggled += enabled => OnRecordingCursorCaptureToggled(enabled);
        _overlayHost.RecordingSystemAudioCaptureToggled += enabled => OnRecordingSystemAudioCaptureToggled(enabled, overlayHost);
        _overlayHost.RecordingMicrophoneCaptureToggled += enabled => OnRecordingMicrophoneCaptureToggled(enabled, overlayHost);
        _overlayHost.RecordingVideoQualityChanged += quality => OnRecordingVideoQualityChanged(quality, overlayHost);
        _overlayHost.RecordingSpeedMultiplierRequested += speed => OnRecordingSpeedMultiplierRequested(speed);
        _overlayHost.ScreenshotCaptureModeChanged += mode => OnScreenshotCaptureModeChanged(mode, overlayHost);
        _overlayHost.LayoutEditModeChanged += enabled => OnLayoutEditModeChanged(enabled, overlayHost);
        _overlayHost.LayoutResetRequested += () => OnLayoutResetRequested(overlayHost);
        _overlayHost.InteractionObserved += () => OnOverlayInteractionObserved(overlayHost);
        _overlayHost.IdleCanvasPrimaryClickRequested += () => OnIdleCanvasPrimaryClickRequested(overlayHost);
        _overlayHost.IdleCanvasSecondaryInputRequested += (kind, delta) => OnIdleCanvasSecondaryInputRequested(overlayHost, kind, delta);
        _overlayHost.BatchDeleteCompleted += canvasEmpty => OnBatchDeleteCompleted(canvasEmpty, overlayHost);
        _overlayHost.PendingScreenshotBackgroundClickRequested += () => OnPendingScreenshotBackgroundClickRequested(overlayHost);
        _overlayHost.ScreenshotSelectionEditExitRequested += () => OnScreenshotSelectionEditExitRequested(overlayHost);
        _overlayHost.ScreenshotRecordingControlsClicked += () => OnScreenshotRecordingControlsClicked(overlayHost);
        _overlayHost.ScreenshotAutoCaptureRunningChanged += running => OnScreenshotAutoCaptureRunningChanged(running, overlayHost);
        _overlayHost.OverlayBoundsRecoveryFailed += screenNumber => OnOverlayBoundsRecoveryFailed(screenNumber);
        _overlayHost.CaptureSelectionBookmarksChanged += () => OnCaptureSelectionBookmarksChanged(overlayHost);
        // The bookmarks, video quality and eyedropper color pushed here come from
        // LoadPersistedPreferences, so these calls must stay after it.
        _overlayHost.SetCaptureSelectionBookmarks(_captureSelectionBookmarks);
        _overlayHost.SetRecordingVideoQuality(_recordingVideoQuality);
        _overlayHost.SetEyedropperSlotPreviewColor(ToMediaColor(_eyedropperSlotColor));
        _overlayHost.SetRadialPinned(false);

        // The three activation events carry the hold-to-open radial gesture: start opens it,
        // update tracks the pointer, end finishes it.
        monitor.ActivationStarted += StartRadialActivation;
        monitor.ActivationUpdated += UpdateRadialActivation;
        monitor.ActivationEnded += EndRadialActivation;
        monitor.UndoRequested += () => DispatchInkUndo(overlayHost);
        monitor.RedoRequested += () => DispatchInkRedo(overlayHost);
        monitor.OpenPinnedRadialRequested += () => OnOpenPinnedRadialRequested(overlayHost);
        monitor.ShortcutActionRequested += actionKey => OnShortcutActionRequested(actionKey, overlayHost);
        monitor.GlobalRecordingZoomLevelRequested += zoom => OnGlobalRecordingZoomLevelRequested(zoom, overlayHost);
        monitor.PointerSpotlightHotkeyActiveChanged += active => OnPointerSpotlightHotkeyActiveChanged(active, overlayHost);
        monitor.GlobalMouseWheelDetected += delta => overlayHost.RegisterGlobalInputLabelWheel(delta);
        // Each hold sets a temporary tool override while isHeld is true and releases it when the
        // event reports false.
        monitor.GlobalMiddleMouseHoldChanged += isHeld => overlayHost.SetTemporaryToolOverride(TemporaryToolOverrideKind.MiddleMove, isHeld);
        monitor.GlobalAltHoldChanged += isHeld => overlayHost.SetTemporaryToolOverride(TemporaryToolOverrideKind.AltEraser, isHeld);
        _inputMonitor = monitor;

        // The coordinator is created only after every subscription above is in place.
        _coordinator = new AppCoordinator(trayHost, overlayHost, monitor);
        _coordinator.Start();
        // Hides the overlay window from the Alt+Tab list.
        _windowStyleService.SetAltTabVisibility(_overlayHost.WindowHandle, false);
        overlayHost.SetMainSectorOrder(GetOrderedMainSectorsFromToolLayout());
        overlayHost.SetScreenshotFreezeLocked(IsEffectiveScreenshotFreezeLocked(overlayHost));
        // SystemEvents events are static and keep a reference to the handler, so OnExit removes
        // this subscription.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        ResetIdleTimeout();
        ApplyOverlayMode();
        ApplyPointerMode();
        // Not awaited; the update check runs after startup returns.
        RunStartupUpdateCheckAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLogger.Info("Application exit.");
        // Timers stop first, so no tick runs against state that the following steps tear down.
        _recordingControlsHoverTimer.Stop();
        _idleTimeoutTimer.Stop();
        _slotPersistenceDebounceTimer.Stop();
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _appModeStore.PreferencesChanged -= OnPreferencesChanged;
        _minimalModeVisibilityTimer.Stop();
        if (_overlayHost is not null)
        {
            // Skipped when the overlay was never created, as after a duplicate-instance exit.
            FlushPendingSlotPersistence(_overlayHost);
            // Slot data is read back from the overlay after the debounced persistence is flushed,
            // so the service holds the overlay's final state.
            _slotsService.SyncFromOverlay(_overlayHost);
            EndEyedropperCapture(_overlayHost, false, false, "AppExit");
        }
        // Only the instance holding the lock saves, so a duplicate never overwrites the file.
        if (_singleInstanceMutex is not null)
        {
            PersistPreferences();
        }
        // The null-conditional covers the duplicate-instance path, where no coordinator was
        // created.
        _coordinator?.Stop();
        DisposeActiveRecordingSession();
        _screenshotNotificationService?.Dispose();
        // The lock is released only after preferences are saved, so no other instance can acquire
        // it while this one is still writing.
        ReleaseSingleInstanceLock();
        base.OnExit(e);
    }

    private void LoadPersistedPreferences()
    {
        // When loading fails or yields null, the method returns at once: defaults stay in place
        // and nothing is written.
        if (!_preferencesStore.TryLoad(out var preferences) || preferences is null)
        {
            return;
        }

        var shouldPersist = false;
        // The flag is cleared in finally, so an exception during import cannot leave preference
        // saving switched off.
        _isApplyingPersistedPreferences = true;
        try
        {
            _appModeStore.ImportPreferencesSnapshot(preferences);
            // Snapshots older than version 2 get their hidden layout items cleared and defaults
            // marked as seeded; the upgraded state is saved once, after the flag is cleared.
            if (preferences.Version < 2)
            {
                _appModeStore.ClearHiddenLayoutItems();
                _appModeStore.SetLayoutDefaultsSeeded(true);
                shouldPersist = true;
            }
            // A snapshot without bookmarks yields an empty bookmark set, so later calls never
            // receive null.
            _captureSelectionBookmarks = preferences.CaptureSelectionBookmarks ?? new CaptureSelectionBookmarksSnapshot();
            _recordingVideoQuality = preferences.VideoRecordingQuality;
            // The color is stored as a packed ARGB integer; PersistPreferences writes it back with
            // ToArgb, so it round-trips.
            _eyedropperSlotColor = System.Drawing.Color.FromArgb(preferences.EyedropperSlotColorArgb);
            _minimalModeHidden = preferences.MinimalModeHidden;
            _minimalModeDockMonitorId = preferences.MinimalModeDockMonitorId ?? string.Empty;
            // Only a case-insensitive "left" keeps the left side; "LEFT" becomes "left", while
            // "top", an empty string or null all become "right".
            _minimalModeDockSide = string.Equals(preferences.MinimalModeDockSide, "left", StringComparison.OrdinalIgnoreCase) ? "left" : "right";
            // NaN and infinities fall back to 0.5, and finite values are clamped: 1.7 becomes 1,
            // and -0.2 becomes 0.
            _minimalModeDockYNormalized = double.IsFinite(preferences.MinimalModeDockYNormalized)
                ? Math.Clamp(preferences.MinimalModeDockYNormalized, 0d, 1d)
                : 0.5;
            _shortcutManager.Import(preferences.Shortcuts);
            _textStyleState.LoadFrom(preferences);
            // NaN marks "no saved position", as PersistPreferences writes NaN when
            // _minimalModeCenterPixels is null; a center is restored only when both coordinates
            // are present.
            if (!double.IsNaN(preferences.MinimalModeCenterX) && !double.IsNaN(preferences.MinimalModeCenterY))
            {
                _minimalModeCenterPixels = new Point(preferences.MinimalModeCenterX, preferences.MinimalModeCenterY);
            }

            // The Timer child tool is derived from the drawing lifetime that was just imported, so
            // it must follow ImportPreferencesSnapshot.
            _toolSelectionState.SetActiveChild(ToolId.Timer, ResolveTimerToolId(_appModeStore.State.DrawingLifetime));
            RestorePersistedTextSubToolSelections();
            // When the stored code is not accepted, the language code is set to "en" and
            // preferences are saved directly; the flag silences only OnPreferencesChanged, not
            // this call.
            if (!_localizationService.TrySetLanguageByCode(preferences.Language))
            {
                preferences.Language = "en";
                PersistPreferences();
            }
        }
        finally
        {
            _isApplyingPersistedPreferences = false;
        }

        // The version upgrade is saved here, after the flag is cleared, instead of inside the
        // import block.
        if (shouldPersist)
        {
            PersistPreferences();
        }
    }

    private void RestorePersistedTextSubToolSelections()
    {
        // Each text tool restores only its right, center or left child; the parent id itself is
        // not in either list.
        RestorePersistedSubToolSelection(DrawingTool.Text, ToolId.Text, ToolId.TextRight, ToolId.TextCenter, ToolId.TextLeft);
        RestorePersistedSubToolSelection(DrawingTool.LabelText, ToolId.LabelText, ToolId.LabelTextRight, ToolId.LabelTextCenter, ToolId.LabelTextLeft);
    }

    private void RestorePersistedSubToolSelection(DrawingTool drawingTool, ToolId parentToolId, params ToolId[] allowedChildren)
    {
        // A missing or blank entry for the tool leaves the current child selection unchanged.
        if (!_appModeStore.State.SubToolSelections.TryGetValue(drawingTool, out var selectedIdText) ||
            string.IsNullOrWhiteSpace(selectedIdText))
        {
            return;
        }

        // Parsing ignores case, so "textcenter" becomes ToolId.TextCenter; text that names no
        // ToolId is ignored.
        if (!Enum.TryParse<ToolId>(selectedIdText, ignoreCase: true, out var parsedToolId))
        {
            return;
        }

        // A parsed id counts only if it is one of the allowed children: for Text, a stored
        // "LabelTextLeft" parses but matches no entry, so nothing changes.
        for (var index = 0; index < allowedChildren.Length; index++)
        {
            if (allowedChildren[index] != parsedToolId)
            {
                continue;
            }

            // The child is set with SetActiveChildWithoutActivating instead of SetActiveChild, and
            // the first match ends the search.
            _toolSelectionState.SetActiveChildWithoutActivating(parentToolId, parsedToolId);
            return;
        }
    }

    private void EnsureDefaultHiddenMainTools()
    {
        // Once LayoutDefaultsSeeded is true, this method does nothing, so seeding happens at most
        // once per stored state.
        if (_appModeStore.State.LayoutDefaultsSeeded)
        {
            return;
        }

        _appModeStore.SetLayoutDefaultsSeeded(true);
    }

    private void OnPreferencesChanged()
    {
        // Changes raised while persisted preferences are being imported are ignored here, so
        // loading does not trigger a save or a visual refresh.
        if (_isApplyingPersistedPreferences)
        {
            return;
        }

        // Outside an import, every change refreshes the minimal-mode visual and then writes the
        // full preference snapshot.
        RefreshMinimalModeVisual();
        PersistPreferences();
    }

    private void OnCaptureSelectionBookmarksChanged(IOverlayHost overlayHost)
    {
        // The cached bookmarks are updated even during an import; only the save is skipped.
        _captureSelectionBookmarks = overlayHost.ExportCaptureSelectionBookmarks();
        if (_isApplyingPersistedPreferences)
        {
            return;
        }

        PersistPreferences();
    }

    private void PersistPreferences()
    {
        // The mode store's export is the base, and the fields held here are written over it.
        var snapshot = _appModeStore.ExportPreferencesSnapshot();
        // Live bookmarks from the overlay take precedence; the cached field is used only when no
        // overlay host exists.
        snapshot.CaptureSelectionBookmarks = _overlayHost?.ExportCaptureSelectionBookmarks() ?? _captureSelectionBookmarks;
        snapshot.VideoRecordingQuality = _recordingVideoQuality;
        snapshot.EyedropperSlotColorArgb = _eyedropperSlotColor.ToArgb();
        snapshot.MinimalModeHidden = _minimalModeHidden;
        // A null center is written as NaN, which LoadPersistedPreferences reads as "no saved
        // position".
        snapshot.MinimalModeCenterX = _minimalModeCenterPixels?.X ?? double.NaN;
        snapshot.MinimalModeCenterY = _minimalModeCenterPixels?.Y ?? double.NaN;
        snapshot.MinimalModeDockMonitorId = _minimalModeDockMonitorId;
        snapshot.MinimalModeDockSide = _minimalModeDockSide;
        snapshot.MinimalModeDockYNormalized = _minimalModeDockYNormalized;
        snapshot.Shortcuts = _shortcutManager.Export();
        _textStyleState.WriteTo(snapshot);
        snapshot.Language = LocalizationService.ToCode(_localizationService.CurrentLanguage);
        // The cache is updated to whatever was just saved, so it matches the file even when the
        // overlay supplied the value.
        _captureSelectionBookmarks = snapshot.CaptureSelectionBookmarks;
        _preferencesStore.Save(snapshot);
    }

    private bool TryAcquireSingleInstanceLock()
    {
        // With initiallyOwned true, this thread owns the mutex only when createdNew is true; if
        // the name already exists, it gets a handle without ownership.
        _singleInstanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out var createdNew);
        if (createdNew)
        {
            return true;
        }

        AppLogger.Info("Another QuickPen instance is already running. Exiting duplicate instance.");
        // Nulling the field marks this process as a duplicate: OnExit then skips saving
        // preferences, and ReleaseSingleInstanceLock returns early.
        _singleInstanceMutex.Dispose();
        _singleInstanceMutex = null;
        return false;
    }

    private void ReleaseSingleInstanceLock()
    {
        // The field is null for a duplicate instance or after an earlier release, so repeated
        // calls do nothing.
        if (_singleInstanceMutex is null)
        {
            return;
        }

        try
        {
            _singleInstanceMutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // The mutex is not owned by the calling thread.
        }
        finally
        {
            // Dispose and null run even when release throws, so a second call returns early.
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
        }
    }

    /// <summary>
    /// Works as a toggle: when a pinned radial is already showing, it is hidden and the launcher
    /// restored; otherwise a pinned radial opens.
    /// </summary>
    private void ShowPinnedRadialMenu(IOverlayHost overlayHost)
    {
        if (_isPinnedRadialVisible)
        {
            // Hiding bumps the activation token, clears the pinned state on both this class and
            // the overlay, and resets the radial UI before pointer mode is reapplied.
            _radialActivationToken++;
            _isPinnedRadialVisible = false;
            overlayHost.SetRadialPinned(false);
            ResetRadialUiState(overlayHost);
            ApplyPointerMode();
            RestoreMinimalModeLauncherAfterPinnedRadialClose();
            // Hide feedback appears at the primary screen's center; on a 1920 by 1080 screen, that
            // is (960, 540).
            overlayHost.ShowActionFeedbackNearCursor(
                "Pinned radial hidden",
                new Point(SystemParameters.PrimaryScreenWidth / 2.0, SystemParameters.PrimaryScreenHeight / 2.0));
            return;
        }

        // At this point a visible session can only be an active gesture, so pinning keeps the menu
        // at the gesture's origin instead of jumping to the cursor.
        var origin = IsRadialSessionVisible()
            ? _radialOrigin
            : new Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y);

        // The minimal-mode launcher is disabled and hidden while the pinned radial shows; the hide
        // branch above brings it back.
        _minimalModeWindow?.SetLauncherInteractiveEnabled(false);
        _minimalModeWindow?.SetVisibilityLockEnabled(false);
        _minimalModeWindow?.Hide();
        _radialOrigin = origin;
        _lastCursorPoint = origin;
        // The selection starts in the dead zone, so nothing is highlighted and a click here runs
        // no action until the pointer hovers a sector.
        _currentSelection = new RadialSelectionResult { IsInDeadZone = true };
        UpdateSelectionState(_currentSelection);
        _isPinnedRadialVisible = true;
        // Pinned and gesture states are made exclusive: the gesture flag is cleared as the pinned
        // flag is set.
        _isRadialGestureActive = false;
        _fontStyleSubmenuActive = false;
        overlayHost.SetRadialPinned(true);
        // Click-through is turned off so the overlay receives clicks on the pinned menu.
        SetOverlayClickThrough(false, "PinnedRadialShow");
        ApplyCurrentToolLayoutOrder(overlayHost);
        overlayHost.ShowRadialMenuAnchored(origin);
        ApplyZoomMainIconForPoint(overlayHost, origin);
        overlayHost.UpdateRadialHoverTooltip(null, origin);
        overlayHost.HighlightSelection(null, null);
        overlayHost.HideSubmenu();
        overlayHost.HighlightSubmenuSelection(null, null, null);
        // Show feedback is offset 8 pixels right and down from the origin, so for an origin of
        // (400, 300) it appears at (408, 308).
        overlayHost.ShowActionFeedbackNearCursor(
            "Pinned radial shown",
            new Point(origin.X + 8, origin.Y + 8));
    }

    /// <summary>
    /// Turns an active gesture into a pinned session in place: unlike ShowPinnedRadialMenu, it
    /// keeps the current selection and cursor point and does not re-anchor the menu.
    /// </summary>
    private void ConvertGestureToPinnedRadial(IOverlayHost overlayHost)
    {
        // The token is bumped as in the hide path of ShowPinnedRadialMenu, and the gesture flag is
        // cleared before the pinned flag is set.
        _radialActivationToken++;
        _isRadialGestureActive = false;
        _isPinnedRadialVisible = true;
        overlayHost.SetRadialPinned(true);
        SetOverlayClickThrough(false, "FontStyleDrillKeepOpen");
        RefreshRadialSelectionUi(overlayHost);
        overlayHost.UpdateRadialHoverTooltip(GetHoverTooltipText(_currentSelection), _lastCursorPoint);
    }

    private void OnRadialMenuClickRequested(Point cursorPoint, bool isRightClick, IOverlayHost overlayHost)
    {
        // Layout edit mode is synced with Alt first, so the click is handled as a layout toggle or
        // as an action according to the key state at click time.
        SyncLayoutEditModeWithKeyboard(overlayHost);
        _lastCursorPoint = cursorPoint;
        _currentSelection = SelectForMenuAndSubmenu(cursorPoint);
        // Computed before the selection state changes: a click on a submenu option keeps the menu
        // open afterwards.
        var keepOpenForFontStyle = _currentSelection.HasCursorSubmenuSelection && _currentSelection.SubOption is not null;
        UpdateSelectionState(_currentSelection);
        overlayHost.UpdateRadialHoverTooltip(null, cursorPoint);
        // In a minimal-mode radial session, a click in the dead zone or outside every sector
        // closes the session without running anything.
        if (_minimalModeRadialSessionActive &&
            (_currentSelection.IsInDeadZone || _currentSelection.MainSector is null))
        {
            CloseMinimalRadialSession();
            return;
        }

        // In layout edit mode, the click toggles the layout item under the cursor instead of
        // running its action.
        if (_isLayoutEditMode)
        {
            HandleLayoutEditToggleFromSelection(_currentSelection, overlayHost);
            // Holding Ctrl at click time makes the next ActivationEnded be ignored.
            _ignoreNextActivationEnded = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            return;
        }

        // deferPointerMode is true, so ExecuteSelectedAction does not call ApplyPointerMode for
        // this click.
        ExecuteSelectedAction(_currentSelection, overlayHost, deferPointerMode: true, isRightClick: isRightClick);
        if (_minimalModeRadialSessionActive && _isPinnedRadialVisible)
        {
            AppLogger.Info(
                $"[PinnedDialSelection] " +
                $"tool={_appModeStore.State.CurrentTool} " +
                $"sector={_currentSelection.MainSector?.ToString() ?? "none"} " +
                $"sub={_currentSelection.SubOption?.Id ?? "none"} " +
                $"inDeadZone={_currentSelection.IsInDeadZone} " +
                $"cursor=({_lastCursorPoint.X:F0},{_lastCursorPoint.Y:F0})");
        }

        // The menu UI is refreshed only when it stays on screen, that is, when a submenu option
        // was clicked or the radial is pinned.
        if (keepOpenForFontStyle || _isPinnedRadialVisible)
        {
            RefreshRadialSelectionUi(overlayHost);
            overlayHost.UpdateRadialHoverTooltip(GetHoverTooltipText(_currentSelection), cursorPoint);
        }

        _ignoreNextActivationEnded = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
    }

    /// <summary>
    /// Layout edit mode follows Alt only while a radial session is visible; with no session it is
    /// forced off, so a mode left on is switched off when Alt is held outside a menu.
    /// </summary>
    private void SyncLayoutEditModeWithKeyboard(IOverlayHost overlayHost)
    {
        var isAltDown = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        if (!IsRadialSessionVisible())
        {
            isAltDown = false;
        }

        // OnLayoutEditModeChanged runs only when the mode actually differs, so repeated hovers
        // with the same key state do not fire it again.
        if (isAltDown == _isLayoutEditMode)
        {
            return;
        }

        OnLayoutEditModeChanged(isAltDown, overlayHost);
    }

    private bool IsRadialSessionVisible()
    {
        // A session counts as visible when the radial is either pinned or opened by an active
        // gesture.
        return _isPinnedRadialVisible || _isRadialGestureActive;
    }

    private void UpdateRadialHoverState(Point point, IOverlayHost overlayHost)
    {
        SyncLayoutEditModeWithKeyboard(overlayHost);
        _lastCursorPoint = point;
        // The previous result is kept to detect when a submenu opens, switches parent or closes.
        var previousResult = _currentSelection;
        _currentSelection = SelectForMenuAndSubmenu(point);
        UpdateSelectionState(_currentSelection);
        ApplyZoomMainIconForPoint(overlayHost, point);
        overlayHost.UpdateRadialHoverTooltip(GetHoverTooltipText(_currentSelection), point);

        // Both the hovered sector and the resolved selected sector are passed, so the overlay can
        // mark them differently.
        overlayHost.HighlightSelection(_currentSelection.MainSector, ResolveSelectedMainSector(_currentSelection));
        UpdateCenterFontPreview(overlayHost);
        if (_currentSelection.IsSubmenuVisible &&
            _currentSelection.MainSector is not null &&
            _currentSelection.SubmenuOptions is not null)
        {
            // The submenu is rebuilt only when it was hidden or its parent id changed (compared by
            // ordinal); moving between options under the same parent only updates the
            // highlighting.
            if (!previousResult.IsSubmenuVisible ||
                !string.Equals(previousResult.ActiveSubmenuParentId, _currentSelection.ActiveSubmenuParentId, StringComparison.Ordinal))
            {
                var options = ResolveSubmenuOptionsForDisplay(_currentSelection.MainSector.Value, _currentSelection.SubmenuOptions);
                overlayHost.ShowSubmenu(_currentSelection.MainSector.Value, options);
            }

            overlayHost.HighlightSubmenuSelection(
                ResolveSubmenuSelectedOptionId(_currentSelection),
                ResolveSubmenuHoveredOptionId(_currentSelection),
                ResolveSubmenuEnabledOptionIds(_currentSelection));
            return;
        }

        // When the pointer leaves a submenu, it is hidden, its highlighting is cleared and the
        // font style submenu flag is reset.
        if (previousResult.IsSubmenuVisible)
        {
            overlayHost.HideSubmenu();
            overlayHost.HighlightSubmenuSelection(null, null, null);
            _fontStyleSubmenuActive = false;
        }
    }

    /// <summary>
    /// Uses the defaults: pointer mode is applied at once and the action is treated as a left
    /// click.
    /// </summary>
    private void ExecuteSelectedAction(RadialSelectionResult selection, IOverlayHost overlayHost)
    {
        ExecuteSelectedAction(selection, overlayHost, deferPointerMode: false, isRightClick: false);
    }

    private void ExecuteSelectedAction(RadialSelectionResult selection, IOverlayHost overlayHost, bool deferPointerMode, bool isRightClick)
    {
        // Reset on every call, before any handler runs.
        _keepRadialOpenAfterAction = false;
        // A dead-zone or sectorless selection runs nothing, shows no feedback and clears the
        // remembered right-clicked sector.
        if (selection.IsInDeadZone || selection.MainSector is null)
        {
            _lastRightClickedMainSector = null;
            return;
        }

        string feedback;
        var showCenteredFeedback = true;
        var mainSector = selection.MainSector.Value;
        // While recording, the Screenshot sector is blocked except for its
        // "screenshot_input_label" sub-option; a blocked selection returns before overlay or
        // pointer mode is reapplied.
        if (IsRecordingInProgress() && mainSector == RadialMenuSector.Screenshot)
        {
            var isAllowedInputSub = selection.HasCursorSubmenuSelection && selection.SubOption?.Id == "screenshot_input_label";
            if (!isAllowedInputSub)
            {
                overlayHost.ShowActionFeedbackNearCursor("Recording in progress", _lastCursorPoint);
                return;
            }
        }

        if (selection.HasCursorSubmenuSelection && selection.SubOption is not null)
        {
            _lastRightClickedMainSector = null;
            // The last-used option is recorded both in the radial selection service and in the
            // selection state, keyed by the sector's name, for example "Pen".
            _radialSelectionService.SetLastUsedSubmenuSelection(mainSector, selection.SubOption.Id);
            _selectionState.LastUsedSubmenuByParent[mainSector.ToString()] = selection.SubOption.Id;
            feedback = ApplySubOption(mainSector, selection.SubOption);
        }
        else
        {
            // When the sector has a tool toast, the tool preview is emphasized in its place and
            // the centered feedback text is suppressed.
            feedback = ApplyMainAction(mainSector, overlayHost, isRightClick);
            if (TryGetToolToast(mainSector, out var toast))
            {
                overlayHost.EmphasizeToolPreview(toast);
                showCenteredFeedback = false;
            }
        }

        // Overlay mode is reapplied after every executed action, whether a sub-option or a main
        // action ran.
        ApplyOverlayMode();
        if (!deferPointerMode)
        {
            ApplyPointerMode();
        }
        if (showCenteredFeedback)
        {
            overlayHost.ShowActionFeedbackNearCursor(feedback, _lastCursorPoint);
        }
    }

    private string ApplySubOption(RadialMenuSector mainSector, RadialSubOption option)
    {
        // Sectors without a sub-option handler fall back to their main action as a left click;
        // both this fallback and the Slots handler use the _overlayHost field rather than a
        // passed-in host.
        return mainSector switch
        {
            RadialMenuSector.Pen => ApplyPenSubSelection(option),
            RadialMenuSector.PostIt => ApplyPostItSubSelection(option),
            RadialMenuSector.Settings => ApplySettingsSubSelection(option),
            RadialMenuSector.Text => ApplyTextSubSelection(option),
            RadialMenuSector.LabelText => ApplyLabelTextSubSelection(option),
            RadialMenuSector.Focus => ApplyFocusSubSelection(option),
            RadialMenuSector.Shapes => ApplyShapeSubSelection(option),
            RadialMenuSector.Timer => ApplyTimerSubSelection(option),
            RadialMenuSector.Slots => ApplySlotsSubSelection(option, _overlayHost),
            RadialMenuSector.Screenshot => ApplyScreenshotSubSelection(option),
            RadialMenuSector.Background => ApplyBackgroundSubSelection(option),
            RadialMenuSector.RecordingControls => ApplyRecordingControlSubSelection(option),
            RadialMenuSector.PointerMode => ApplyPointerSubSelection(option),
            RadialMenuSector.ClearAll => ApplyClearAllSubSelection(option),
            RadialMenuSector.Font => ApplyFontSubSelection(option),
            _ => ApplyMainAction(mainSector, _overlayHost, false)
        };
    }
}
