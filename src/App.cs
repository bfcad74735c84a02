/*
 * Hosts the application object's startup wiring and the state its other parts share. The
 * constructor sets up localization, process DPI awareness, the update service, the radial menu
 * model, the saved tool layout, the default tool selections, the timer handlers and the licensing
 * objects, in an order where later steps use what earlier ones built. The fields hold the menu,
 * recording, screenshot, minimal-mode and license state that the class's methods read and update.
 * Helpers in this part build the license verifier, push license capabilities to the overlay, map
 * activation errors to localized text, log unhandled exceptions and time dispatcher operations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QuickPen.App.Abstractions;
using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Application;
using QuickPen.App.Application.Licensing;
using QuickPen.App.Domain.Licensing;
using QuickPen.App.Infrastructure;
using QuickPen.App.Infrastructure.Licensing;
using QuickPen.App.Licensing;
using QuickPen.App.Localization;
using QuickPen.App.Native;
using QuickPen.App.Overlay;
using QuickPen.App.RadialMenu;
using QuickPen.App.Infrastructure.Recording;
using QuickPen.App.Domain;
using QuickPen.App.Updates;
using CoreApplication = System.Windows.Application;
using DomainApp = QuickPen.App.Domain;
using Point = System.Windows.Point;
using RadialMenuSector = QuickPen.App.Domain.RadialMenuSector;
using TextStyleState = QuickPen.App.Application.TextStyleState;

namespace QuickPen.App
{
    public partial class App : CoreApplication
    {
        /// <summary>
        /// The Local\ prefix puts the named mutex in the current Windows session's namespace, so
        /// the single-instance check applies per logged-on session rather than across all sessions.
        /// </summary>
        private const string SingleInstanceMutexName = @"Local\QuickPen.SingleInstance";
        private const int ResetHiddenLayoutItemsPreferencesVersion = 2;
        /// <summary>
        /// Sets the interval of _idleTimeoutTimer; each tick after 30 seconds calls
        /// OnIdleTimeoutTick.
        /// </summary>
        private const int IdleTimeoutSeconds = 30;
        private const int IdleToPointerTimeoutSeconds = 5;
        private const int OverlayBoundsRestartThreshold = 2;
        private readonly DomainApp.AppModeStore _appModeStore = new();
        private readonly AppPreferencesFileStore _preferencesStore = new();
        /// <summary>
        /// Takes the process-wide shared style state instead of a new instance, so style changes
        /// made here and through TextStyleState.Shared are the same object.
        /// </summary>
        private readonly TextStyleState _textStyleState = TextStyleState.Shared;
        private readonly ShortcutManager _shortcutManager = new();
        private readonly SlotsService _slotsService = new(new SlotsRepository());
        private readonly ILocalizationService _localizationService;
        private readonly NativeInput _nativeInput = new();
        private readonly IWindowStyleService _windowStyleService = new WindowStyleService();
        private readonly IScreenCaptureService _screenCaptureService = new ScreenCaptureService();
        private readonly ScreenshotStorageService _screenshotStorageService = new();
        private ScreenshotNotificationService _screenshotNotificationService;
        private readonly ScreenshotClipboardService _screenshotClipboardService = new();
        private readonly OcrService _ocrService = new();
        private readonly FfmpegAudioMuxer _ffmpegAudioMuxer = new();
        private readonly HttpUpdateManifestClient _updateManifestClient = new HttpUpdateManifestClient();
        private readonly InstallerDownloadService _installerDownloadService = new InstallerDownloadService();
        /// <summary>
        /// Read once when the application object is built and then handed to the update service in
        /// the constructor.
        /// </summary>
        private readonly LocalReleaseMetadata _localReleaseMetadata = LocalReleaseMetadataReader.ReadFromBuildOutput();
        private readonly RadialAssetCatalog _radialAssets = new();
        private readonly RadialLayoutConfig _radialLayout = new();
        private readonly RadialShortcutActionResolver _radialShortcutActionResolver = new();
        /// <summary>
        /// These readonly fields are assigned in the constructor because their values depend on
        /// _radialAssets and _radialLayout.
        /// </summary>
        private readonly ToolHierarchyDefinition _toolHierarchy;
        private readonly IReadOnlyDictionary<RadialMenuSector, IReadOnlyList<RadialSubOption>> _submenuMap;
        private readonly ToolSelectionState _toolSelectionState = new();
        private readonly RadialSelectionService _radialSelectionService;
        private RadialSelectionResult _currentSelection = new();
        private readonly RadialSelectionState _selectionState = new();
        private readonly IUpdateService _updateService;
        private AppCoordinator _coordinator;
        private IGlobalInputMonitor _inputMonitor;
        private OverlayWindowHost _overlayHost;
        private Point _radialOrigin;
        private Point _lastCursorPoint;
        private bool _isPinnedRadialVisible;
        private bool _ignoreNextActivationEnded;
        private bool _isRadialGestureActive;
        private bool _fontStyleSubmenuActive;
        private bool _keepRadialOpenAfterAction;
        private bool _radialMovedDuringActivation;
        private int _radialActivationToken;
        private DomainApp.CaptureSelectionBookmarksSnapshot _captureSelectionBookmarks = new();
        private Mutex _singleInstanceMutex;
        private DomainApp.ScreenFreezeCapture _activeScreenFreezeCapture;
        private bool _isPendingScreenshotSelectionInteractionEnabled = true;
        private bool _isApplyingPersistedPreferences;
        /// <summary>
        /// Starting color for the eyedropper slot, fully opaque (alpha 255), kept until a sampled
        /// color replaces it.
        /// </summary>
        private Color _eyedropperSlotColor = Color.FromArgb(255, 229, 57, 53);
        private RadialMenuSector? _lastRightClickedMainSector;
        private bool _isLayoutEditMode;
        private bool _isScreenshotModeActive;
        private bool _isMultiCapturePassiveSelectionActive;
        private bool _isPointerSpotlightHotkeyActive;
        private bool _isEyedropperCaptureActive;
        private bool _isApplyingEyedropperTransition;
        private DrawingTool _eyedropperPreviousTool = DrawingTool.Pointer;
        private DrawingTool? _lastNonIdleTool;
        private ITrayHost _trayHost;
        private MinimalModeWindow _minimalModeWindow;
        /// <summary>
        /// Polls every 120 ms.
        /// </summary>
        private readonly DispatcherTimer _minimalModeVisibilityTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };
        private bool _minimalModeHidden;
        /// <summary>
        /// Dock defaults: no monitor chosen yet, right-hand side, and a vertical position of 0.5 on
        /// a 0-to-1 scale, which is the middle of the edge.
        /// </summary>
        private string _minimalModeDockMonitorId = string.Empty;
        private string _minimalModeDockSide = "right";
        private double _minimalModeDockYNormalized = 0.5;
        private Point? _minimalModeCenterPixels;
        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real timestamp, until a cursor move is
        /// recorded.
        /// </summary>
        private DateTime _lastMinimalModeCursorMoveUtc = DateTime.MinValue;
        private bool _minimalModeRadialSessionActive;
        private Point _lastMinimalModeCursorPoint;
        private Guid _activeScreenshotSessionToken;
        private DomainApp.VideoRecordingQuality _recordingVideoQuality = DomainApp.VideoRecordingQuality.High;
        /// <summary>
        /// Every 80 ms tick re-runs ApplyPointerMode, as wired in the constructor.
        /// </summary>
        private readonly DispatcherTimer _recordingControlsHoverTimer = new() { Interval = TimeSpan.FromMilliseconds(80) };
        private RecordingSessionBase _activeRecordingSession;
        private SystemAudioLoopbackRecorder _activeSystemAudioRecorder;
        private MicrophoneAudioRecorder _activeMicrophoneAudioRecorder;
        private string _activeRecordingFinalOutputPath;
        private string _activeRecordingTempSystemAudioPath;
        private string _activeRecordingTempMicrophoneAudioPath;
        private bool _activeRecordingIncludesSystemAudio;
        private bool _activeRecordingIncludesMicrophoneAudio;
        private string _lastExternalProcessName;
        private string _activeCaptureProcessName;
        private string _lastHoverTooltipShortcutDiagnosticKey = string.Empty;
        /// <summary>
        /// Created here but not started here; its Tick is attached in the constructor.
        /// </summary>
        private readonly DispatcherTimer _idleTimeoutTimer = new()
        {
            Interval = TimeSpan.FromSeconds(IdleTimeoutSeconds)
        };
        /// <summary>
        /// Debounce timer whose tick calls OnSlotPersistenceDebounceTick, so several slot changes
        /// close together can be saved in one write.
        /// </summary>
        private readonly DispatcherTimer _slotPersistenceDebounceTimer = new()
        {
            Interval = SlotPersistenceDebounceInterval
        };
        private bool _isSlotPersistencePending;
        private DomainApp.VideoRecordingZoomFrameState? _latestRecordingZoomFrameState;
        private bool _recordingZoomUiUpdateScheduled;
        private readonly HashSet<RadialMenuSector> _hiddenMainSectors = new();
        /// <summary>
        /// Option ids match without regard to case, so "Pen" and "pen" count as one hidden entry.
        /// </summary>
        private readonly HashSet<string> _hiddenSubmenuOptionIds = new(StringComparer.OrdinalIgnoreCase);
        private readonly ToolLayoutService _toolLayoutService = new();
        private ToolLayoutSettings _toolLayoutSettings = new();
        private readonly ILicenseStateProvider _licenseStateProvider;
        private readonly ToolGatePolicy _toolGatePolicy;
        private readonly LoadLicenseStateUseCase _loadLicenseStateUseCase;
        private readonly ActivateLicenseUseCase _activateLicenseUseCase;
        private readonly ActivateGumroadLicenseUseCase _activateGumroadLicenseUseCase;
        private readonly GumroadRevalidationService _gumroadRevalidationService;
        private readonly ClearLicenseUseCase _clearLicenseUseCase;
        private readonly UpgradePromptService _upgradePromptService;
        private bool _isColorPaletteHidden;
        private bool _overlayBoundsRestartRequested;
        private const string OpenManualUrl = "https://docs.example/quick-pen-releases/manual.html";
        /// <summary>
        /// Map each queued dispatcher operation to its posted and started Stopwatch timestamps;
        /// both maps are guarded by one lock on _dispatcherOpPostedAt.
        /// </summary>
        private readonly Dictionary<DispatcherOperation, long> _dispatcherOpPostedAt = new();
        private readonly Dictionary<DispatcherOperation, long> _dispatcherOpStartedAt = new();

        /// <summary>
        /// Builds every service in dependency order; it runs before any window exists, which
        /// matters for the DPI call below.
        /// </summary>
        public App()
        {
            // Resolved against the application's base directory, not the current working
            // directory, so launching from another folder still finds the translations file.
            var localizationDirectory = System.IO.Path.Combine(AppContext.BaseDirectory, "Localization");
            var localizationPath = System.IO.Path.Combine(localizationDirectory, "translations.json");
            _localizationService = new LocalizationService(localizationPath);
            // Published globally so static code such as DescribeActivationError can read localized
            // text without an instance.
            AppLocalization.Current = _localizationService;
            // Per-process DPI awareness has to be set before any window is created, which is why
            // it happens in the constructor.
            EnsurePerMonitorDpiAwareness();
            _updateService = new UpdateService(
                _updateManifestClient,
                _installerDownloadService,
                _localReleaseMetadata);
            var geometry = new RadialGeometry(_radialLayout);
            _toolHierarchy = ToolHierarchyDefinition.CreateDefault(_radialAssets);
            _submenuMap = RadialMenuSubmenuModel.Build(_radialAssets);
            // Needs the submenu map and the tool hierarchy, so it must run after the two lines
            // above.
            _toolLayoutSettings = _toolLayoutService.LoadOrDefault(MainSectorOrder, _submenuMap, _toolHierarchy);
            // The geometry object built above is passed only to the selection service.
            _radialSelectionService = new RadialSelectionService(_radialLayout, geometry, _submenuMap);
            // Default active child for each parent tool (for example Timer starts on TimerDisabled
            // and Slots on Slot1), then Pointer is made the active tool.
            _toolSelectionState.SetActiveChild(ToolId.Timer, ToolId.TimerDisabled);
            _toolSelectionState.SetActiveChild(ToolId.Slots, ToolId.Slot1);
            _toolSelectionState.SetActiveChild(ToolId.Focus, ToolId.FocusBlur);
            _toolSelectionState.SetActiveChild(ToolId.Screenshot, ToolId.ScreenshotPrintscreen);
            _toolSelectionState.SetActiveChild(ToolId.Background, ToolId.BackgroundSolid);
            _toolSelectionState.SetActiveChild(ToolId.RecordingControls, ToolId.RecordingPause);
            _toolSelectionState.SetActiveChild(ToolId.Settings, ToolId.SettingsOpen);
            _toolSelectionState.SetActiveChild(ToolId.Pointer, ToolId.Pointer);
            _toolSelectionState.SetActiveChild(ToolId.PostIt, ToolId.PostIt);
            _toolSelectionState.SetActiveTool(ToolId.Pointer);
            // Handlers are attached here; starting and stopping the timers is left to other code.
            _recordingControlsHoverTimer.Tick += (_, _) => ApplyPointerMode();
            _idleTimeoutTimer.Tick += (_, _) => OnIdleTimeoutTick();
            _slotPersistenceDebounceTimer.Tick += (_, _) => OnSlotPersistenceDebounceTick();

            // The verifier and store are shared by the load and activate use cases, and one state
            // provider is shared by every license object, so an activation or clear shows up in
            // gating and capabilities.
            var licenseVerifier           = CreateLicenseVerifier();
            var licenseStore              = new LocalLicenseStore(new DpapiProtectedBlobStore());
            _licenseStateProvider         = new LicenseStateProvider(new PlanCapabilitiesFactory(), new DebugLaunchOverrideProvider());
            _loadLicenseStateUseCase      = new LoadLicenseStateUseCase(licenseVerifier, licenseStore, _licenseStateProvider);
            _activateLicenseUseCase       = new ActivateLicenseUseCase(licenseVerifier, licenseStore, _licenseStateProvider);
            var gumroadClient             = new GumroadLicenseClient();
            _activateGumroadLicenseUseCase = new ActivateGumroadLicenseUseCase(gumroadClient, licenseStore, _licenseStateProvider);
            _gumroadRevalidationService    = new GumroadRevalidationService(gumroadClient, licenseStore, _licenseStateProvider);
            _clearLicenseUseCase          = new ClearLicenseUseCase(licenseStore, _licenseStateProvider);
            _toolGatePolicy               = new ToolGatePolicy(_licenseStateProvider);
            // Gives the prompt service ShowActivationDialog as its callback for opening the
            // activation dialog.
            _upgradePromptService         = new UpgradePromptService(ShowActivationDialog);
        }

        /// <summary>
        /// Any failure while resolving the public key or building the RSA verifier is logged, and a
        /// NullLicenseVerifier is returned, so startup continues in free-only mode instead of
        /// failing.
        /// </summary>
        private static ILicenseVerifier CreateLicenseVerifier()
        {
            try
            {
                var publicKeyPem = LicensePublicKeySource.Resolve();
                return new RsaLicenseVerifier(publicKeyPem);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to initialize license verifier; falling back to free-only.", ex);
                return new NullLicenseVerifier();
            }
        }

        /// <summary>
        /// Task.Run keeps the revalidation off the UI thread, and the current UTC time is passed so
        /// the service decides whether a check is due. Errors are logged and not rethrown, so a
        /// background failure never reaches the caller.
        /// </summary>
        private async Task RevalidateGumroadLicenseInBackgroundAsync()
        {
            try
            {
                await Task.Run(() => _gumroadRevalidationService.RevalidateIfDueAsync(DateTimeOffset.UtcNow));
            }
            catch (Exception ex)
            {
                AppLogger.Error("Background Gumroad revalidation failed.", ex);
            }
        }

        /// <summary>
        /// Does nothing until the overlay host exists. Otherwise it copies the current capabilities
        /// into the overlay: the saved-selection limit, whether auto capture is allowed, and the
        /// radial option ids and main sectors the gate policy locks.
        /// </summary>
        private void ApplyLicenseToOverlay()
        {
            if (_overlayHost == null) return;
            var caps = _licenseStateProvider.Capabilities;
            _overlayHost.SetSavedSelectionLimit(caps.MaxSavedSelections);
            _overlayHost.SetAutoCaptureAllowed(caps.IsFeatureEnabled(Feature.AutoCapture));
            _overlayHost.SetLockedRadialItems(
                _toolGatePolicy.GetLockedRadialOptionIds(),
                _toolGatePolicy.GetLockedMainSectors());
        }

        private void ShowActivationDialog()
        {
            // ShowDialog blocks as a modal dialog; the dialog's submit callback passes the entered
            // key to ActivateLicenseAnyAsync.
            var dialog = new QuickPen.App.Licensing.ActivateLicenseDialog(key => ActivateLicenseAnyAsync(key));
            dialog.ShowDialog();
        }

        /// <summary>
        /// Maps a verification error code to a localization key and returns the translated text.
        /// The four format and encoding codes share one message; for example InvalidPayloadJson
        /// gives "license.error.invalid_format". Any code not listed falls through to
        /// "license.error.generic".
        /// </summary>
        private static string DescribeActivationError(LicenseVerificationErrorCode code)
        {
            var key = code switch
            {
                LicenseVerificationErrorCode.EmptyLicenseKey => "license.feedback.empty",
                LicenseVerificationErrorCode.Expired => "license.error.expired",
                LicenseVerificationErrorCode.InvalidFormat
                    or LicenseVerificationErrorCode.InvalidPayloadBase64
                    or LicenseVerificationErrorCode.InvalidSignatureBase64
                    or LicenseVerificationErrorCode.InvalidPayloadJson => "license.error.invalid_format",
                LicenseVerificationErrorCode.InvalidSignature => "license.error.invalid",
                LicenseVerificationErrorCode.ExternalValidationNetworkError => "license.error.network",
                LicenseVerificationErrorCode.ExternalValidationUnavailable => "license.error.unavailable",
                _ => "license.error.generic"
            };
            return AppLocalization.Current.Get(key);
        }

        private static void EnsurePerMonitorDpiAwareness()
        {
            try
            {
                // The result is logged rather than acted on; Windows returns false when awareness
                // was already set for the process, for example through the manifest.
                var applied = NativeMethods.SetProcessDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2);
                AppLogger.Info($"DpiAwarenessSetup perMonitorV2Applied={applied}");
            }
            catch (Exception ex)
            {
                // Any exception is logged and startup continues with the process's existing DPI
                // behavior.
                AppLogger.Error("Failed to apply PerMonitorV2 DPI awareness.", ex);
            }
        }

        /// <summary>
        /// Attaches three last-chance handlers: the UI dispatcher, the AppDomain and the task
        /// scheduler. Each one logs and then flushes at once, because the process may be about to
        /// end. None of them marks the exception handled or observed, so default behavior still
        /// follows the logging.
        /// </summary>
        private void AttachGlobalExceptionLogging()
        {
            try
            {
                DispatcherUnhandledException += (_, args) =>
                {
                    AppLogger.Error("Unhandled UI dispatcher exception.", args.Exception);
                    AppLogger.Flush();
                };

                AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                {
                    // ExceptionObject can be a value that does not derive from Exception, so that
                    // case is logged through its string form instead.
                    if (args.ExceptionObject is Exception exception)
                    {
                        AppLogger.Error($"Unhandled AppDomain exception (terminating={args.IsTerminating}).", exception);
                    }
                    else
                    {
                        AppLogger.Info($"Unhandled AppDomain non-Exception object (terminating={args.IsTerminating}): {args.ExceptionObject}");
                    }
                    AppLogger.Flush();
                };

                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
                {
                    AppLogger.Error("Unobserved Task exception.", args.Exception);
                    AppLogger.Flush();
                };
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to attach global exception logging.", ex);
            }
        }

        /// <summary>
        /// Subscribes to the dispatcher's post, start, complete and abort hooks to time queued
        /// operations. The post hook runs on the posting thread, so the two dictionaries are
        /// accessed under a lock.
        /// </summary>
        private void AttachDispatcherDiagnostics()
        {
            try
            {
                Dispatcher.Hooks.OperationPosted += OnDispatcherOperationPosted;
                Dispatcher.Hooks.OperationStarted += OnDispatcherOperationStarted;
                Dispatcher.Hooks.OperationCompleted += OnDispatcherOperationCompleted;
                Dispatcher.Hooks.OperationAborted += OnDispatcherOperationAborted;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to attach Dispatcher diagnostics hooks.", ex);
            }
        }

        /// <summary>
        /// Runs on whichever thread posts the operation and records the post time in Stopwatch
        /// ticks.
        /// </summary>
        private void OnDispatcherOperationPosted(object sender, DispatcherHookEventArgs e)
        {
            lock (_dispatcherOpPostedAt)
            {
                _dispatcherOpPostedAt[e.Operation] = Stopwatch.GetTimestamp();
            }
        }

        private void OnDispatcherOperationStarted(object sender, DispatcherHookEventArgs e)
        {
            // The timestamp is taken before the lock, so time spent waiting on the lock is not
            // counted as queue delay.
            var startedAt = Stopwatch.GetTimestamp();
            lock (_dispatcherOpPostedAt)
            {
                _dispatcherOpStartedAt[e.Operation] = startedAt;
                if (_dispatcherOpPostedAt.TryGetValue(e.Operation, out var postedAt))
                {
                    // Queue delay is the time from posting to the start of execution, converted
                    // from Stopwatch ticks to milliseconds.
                    var queueDelayMs = Stopwatch.GetElapsedTime(postedAt, startedAt).TotalMilliseconds;
                    _ = queueDelayMs;
                }
            }
        }

        /// <summary>
        /// Works out execution time from start to completion, then removes the operation from both
        /// maps so entries do not build up. Remove on a key that is not present does nothing, which
        /// covers operations posted before the hooks were attached.
        /// </summary>
        private void OnDispatcherOperationCompleted(object sender, DispatcherHookEventArgs e)
        {
            var completedAt = Stopwatch.GetTimestamp();
            lock (_dispatcherOpPostedAt)
            {
                if (_dispatcherOpStartedAt.TryGetValue(e.Operation, out var startedAt))
                {
                    var executionMs = Stopwatch.GetElapsedTime(startedAt, completedAt).TotalMilliseconds;
                    _ = executionMs;
                }
                _dispatcherOpStartedAt.Remove(e.Operation);
                _dispatcherOpPostedAt.Remove(e.Operation);
            }
        }

        /// <summary>
        /// An aborted operation never reaches the completed hook, so its entries are removed here
        /// instead.
        /// </summary>
        private void OnDispatcherOperationAborted(object sender, DispatcherHookEventArgs e)
        {
            lock (_dispatcherOpPostedAt)
            {
                _dispatcherOpStartedAt.Remove(e.Operation);
                _dispatcherOpPostedAt.Remove(e.Operation);
            }
        }
    }
}
