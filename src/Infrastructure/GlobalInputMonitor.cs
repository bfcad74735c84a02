/*
 * Watches global keyboard and mouse input through Windows low-level hooks and a dispatcher timer
 * that polls key and button state, and turns that input into application events. These events
 * cover a double-tap-and-hold Ctrl gesture or a right-button gesture
 * (ActivationStarted/Updated/Ended), undo, redo, pinned-radial, recording-zoom and configured
 * shortcut actions, a Shift double-tap spotlight hotkey, and wheel, middle-button and Alt hold
 * notifications. The hook callbacks mostly record edges into a queue, counters and flags, and some
 * shortcuts are dispatched or swallowed right away. OnTick drains that recorded state and combines
 * it with polled state to run the state machines. Start must be called before anything is raised,
 * and Dispose undoes it. The poll rate drops from 16 ms to 200 ms after 750 ms of inactivity, and
 * hook traffic restores the fast rate.
 */
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Windows.Input;
using System.Windows.Threading;
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;
using QuickPen.App.Native;
using Point = System.Windows.Point;
using Timer = System.Threading.Timer;

namespace QuickPen.App.Infrastructure;

/// <summary>
/// Most state is read and written on the dispatcher thread in OnTick. The hook callbacks touch the
/// same flags, so values shared with them go through Interlocked/Volatile, the concurrent edge
/// queue, or a lock.
/// </summary>
public sealed class GlobalInputMonitor : IGlobalInputMonitor, IDisposable
{
    /// <summary>
    /// Maximum time from the first Ctrl press to the second Ctrl press for the pair to count as a
    /// double tap.
    /// </summary>
    private const int DoubleTapWindowMilliseconds = 300;
    /// <summary>
    /// How long the second Ctrl press must stay down before the Ctrl activation gesture starts.
    /// </summary>
    private const int SecondCtrlHoldMilliseconds = 150;
    /// <summary>
    /// Double-tap window passed to the Shift detector that drives the pointer spotlight hotkey.
    /// </summary>
    private const int PointerSpotlightDoubleTapWindowMilliseconds = 350;

    /// <summary>
    /// Win32 hook ids (WH_KEYBOARD_LL/WH_MOUSE_LL) and window message codes delivered as wParam to
    /// the hook procedures.
    /// </summary>
    private const int WhMouseLl = 14;
    private const int WhKeyboardLl = 13;
    private const int WmMouseWheel = 0x020A;
    private const int WmLButtonDown = 0x0201;
    private const int WmLButtonUp = 0x0202;
    private const int WmRButtonDown = 0x0204;
    private const int WmRButtonUp = 0x0205;
    private const int WmMButtonDown = 0x0207;
    private const int WmMButtonUp = 0x0208;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    /// <summary>
    /// Win32 virtual-key codes. Generic, left and right variants are listed so that both physical
    /// keys of each modifier are recognised.
    /// </summary>
    private const int VkControl = 0x11;
    private const int VkLControl = 0xA2;
    private const int VkRControl = 0xA3;
    private const int VkShift = 0x10;
    private const int VkLShift = 0xA0;
    private const int VkRShift = 0xA1;
    private const int VkTab = 0x09;
    private const int VkReturn = 0x0D;
    private const int VkMenu = 0x12;
    private const int VkLMenu = 0xA4;
    private const int VkRMenu = 0xA5;
    /// <summary>
    /// LLKHF_ALTDOWN bit of KBDLLHOOKSTRUCT.Flags, set when Alt is held during the key event. It is
    /// used to detect Alt+Tab.
    /// </summary>
    private const uint LlkhfAltdown = 0x20;

    // Idle backoff is opportunistic, not a hard real-time guarantee.
    private const long IdlePollGraceTicks = TimeSpan.TicksPerMillisecond * 750;
    /// <summary>
    /// Poll interval while input is active, about 60 ticks per second. IdlePollInterval is used
    /// once the grace period passes with no activity.
    /// </summary>
    private static readonly TimeSpan FastPollInterval = TimeSpan.FromMilliseconds(16);
    private static readonly TimeSpan IdlePollInterval = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// A Ctrl press or release stamped by the hook at the moment it happened, so OnTick measures
    /// tap and hold timing from the real key time and not from when the tick ran.
    /// </summary>
    private readonly record struct CtrlEdgeEvent(bool IsDown, DateTime AtUtc);

    /// <summary>
    /// Two overloads exist only so each delegate type can be marshalled as the hook procedure.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Source of polled key, button and cursor state. It is used by both OnTick and the hook
    /// callbacks.
    /// </summary>
    private readonly NativeInput _nativeInput;
    private readonly ShortcutManager _shortcutManager;
    /// <summary>
    /// Host-supplied predicates, evaluated on every use so they reflect the current app state. The
    /// constructor replaces null with defaults.
    /// </summary>
    private readonly Func<bool> _canStartRightButtonActivation;
    private readonly Func<bool> _shouldBlockAltTab;
    private readonly Func<bool> _shouldCaptureLocalShortcutsGlobally;
    private readonly Func<bool> _isRadialShortcutContext;
    private readonly Func<bool> _shouldSuppressAllShortcuts;
    private readonly Func<bool> _isTextEditingActive;
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// Delegate instances held in fields so the garbage collector cannot collect them while native
    /// code still holds the function pointers given to SetWindowsHookEx.
    /// </summary>
    private readonly LowLevelMouseProc _mouseHookCallback;
    private readonly LowLevelKeyboardProc _keyboardHookCallback;
    private readonly ShiftDoubleTapDetector _pointerSpotlightShiftDetector;
    private IntPtr _mouseHookHandle;
    private IntPtr _keyboardHookHandle;
    /// <summary>
    /// True while any activation gesture is running. _rightButtonGestureActive tells a right-button
    /// gesture apart from a Ctrl gesture, so the two never end each other.
    /// </summary>
    private bool _gestureActive;
    private bool _rightButtonGestureActive;
    /// <summary>
    /// Values from the previous tick, used for edge detection against the current polled state.
    /// </summary>
    private bool _ctrlWasPressed;
    private bool _shiftWasPressed;
    private bool _rightButtonWasPressed;
    /// <summary>
    /// Latches holding whether each combination was already seen down. Actions fire only on the
    /// tick where the latch goes from false to true, so holding a combination fires it once.
    /// </summary>
    private bool _undoShortcutActive;
    private bool _redoShortcutActive;
    private bool _openPinnedRadialShortcutActive;
    private string? _activeGlobalShortcutActionId;
    private bool _recordingZoomShortcutActive;
    /// <summary>
    /// Last non-modifier key-down seen by the keyboard hook. Zero means none is held; key-up of
    /// that key clears it. The capturable flag records whether local shortcuts were to be captured
    /// at that moment.
    /// </summary>
    private int _lastNonModifierKeyDownVk;
    private long _lastNonModifierKeyDownTicksUtc;
    private bool _lastNonModifierKeyDownCapturable;

    // Track keys dispatched via the keyboard hook eager-path.
    // These keys must be excluded from fallback polling to prevent the race
    // condition where repeated timer ticks re-dispatch the held key (causing
    // auto-repeat flood).
    private readonly HashSet<int> _dispatchedHeldVks = [];
    /// <summary>
    /// Filled by the keyboard hook and drained completely on every tick, in arrival order.
    /// </summary>
    private readonly ConcurrentQueue<CtrlEdgeEvent> _ctrlEdgeQueue = new();
    /// <summary>
    /// Guards creation and disposal of _secondCtrlHoldTimer, which are reached from the dispatcher
    /// thread.
    /// </summary>
    private readonly object _secondCtrlHoldTimerSync = new();
    /// <summary>
    /// Double-Ctrl phases: first press is down (tap in progress), first press released (awaiting
    /// second press), then second press down (hold in progress). At most one phase is true outside
    /// a tick.
    /// </summary>
    private bool _ctrlTapInProgress;
    private bool _awaitingSecondCtrlPress;
    private bool _secondCtrlHoldInProgress;
    private DateTime _firstCtrlTapPressedAtUtc;
    private DateTime _secondCtrlPressedAtUtc;
    /// <summary>
    /// Set to 1 by the hook when a reset key is pressed mid-sequence. It is consumed with
    /// Interlocked.Exchange on the next tick.
    /// </summary>
    private int _doubleCtrlResetRequested;
    private bool _pointerSpotlightHotkeyActive;
    /// <summary>
    /// Kept as an int so it can go through Volatile/Interlocked. 1 means the fast interval is
    /// applied and 0 means the idle interval.
    /// </summary>
    private int _pollIntervalIsFast = 1;
    /// <summary>
    /// Hold latches updated only in the hook callbacks, so each hold change is raised once per
    /// press and release.
    /// </summary>
    private bool _globalMiddleMouseHeld;
    private bool _globalAltHeld;
    private bool _ctrlHookPressed;
    private int _ctrlDownEvents;
    private int _ctrlUpEvents;
    /// <summary>
    /// Only one hold timer exists at a time. The generation counter is bumped on every start and
    /// cancel, so a callback from an older timer recognises itself as stale.
    /// </summary>
    private Timer? _secondCtrlHoldTimer;
    private int _secondCtrlHoldGeneration;
    private DateTime _secondCtrlHoldDueAtUtc;
    private DateTime _lastTickAtUtc;
    /// <summary>
    /// UTC ticks of the last observed activity. The idle switch measures the grace period from this
    /// value.
    /// </summary>
    private long _lastInputActivityTicks;
    /// <summary>
    /// Shift key-down/key-up counts and non-modifier key-down counts from the hook. They are
    /// swapped to zero each tick by ProcessPointerSpotlightHotkey.
    /// </summary>
    private int _spotlightShiftDownEvents;
    private int _spotlightShiftUpEvents;
    private int _spotlightInvalidInputEvents;

    /// <summary>
    /// Null predicates default to allowing right-button activation and to false for every other
    /// condition. The timer is created at Input priority with the fast interval but does not run
    /// until Start.
    /// </summary>
    public GlobalInputMonitor(NativeInput nativeInput, ShortcutManager shortcutManager, Func<bool>? canStartRightButtonActivation = null, Func<bool>? shouldBlockAltTab = null, Func<bool>? shouldCaptureLocalShortcutsGlobally = null, Func<bool>? isRadialShortcutContext = null, Func<bool>? shouldSuppressAllShortcuts = null, Func<bool>? isTextEditingActive = null)
    {
        _nativeInput = nativeInput;
        _shortcutManager = shortcutManager;
        _canStartRightButtonActivation = canStartRightButtonActivation ?? (() => true);
        _shouldBlockAltTab = shouldBlockAltTab ?? (() => false);
        _shouldCaptureLocalShortcutsGlobally = shouldCaptureLocalShortcutsGlobally ?? (() => false);
        _isRadialShortcutContext = isRadialShortcutContext ?? (() => false);
        _shouldSuppressAllShortcuts = shouldSuppressAllShortcuts ?? (() => false);
        _isTextEditingActive = isTextEditingActive ?? (() => false);
        _mouseHookCallback = MouseHookProc;
        _keyboardHookCallback = KeyboardHookProc;
        // Reuses the spotlight constant so the Shift double-tap window is set in one place.
        _pointerSpotlightShiftDetector = new ShiftDoubleTapDetector(TimeSpan.FromMilliseconds(PointerSpotlightDoubleTapWindowMilliseconds));
        _pollTimer = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _pollTimer.Tick += OnTick;
    }

    public event Action<Point>? ActivationStarted;
    public event Action<Point>? ActivationUpdated;
    public event Action<Point>? ActivationEnded;
    public event Action? UndoRequested;
    public event Action? RedoRequested;
    public event Action? OpenPinnedRadialRequested;
    public event Action<string>? ShortcutActionRequested;
    public event Action<VideoRecordingZoomLevel>? GlobalRecordingZoomLevelRequested;
    public event Action<int>? GlobalMouseWheelDetected;
    public event Action<bool>? PointerSpotlightHotkeyActiveChanged;
    public event Action<bool>? GlobalMiddleMouseHoldChanged;
    public event Action<bool>? GlobalAltHoldChanged;

    /// <summary>
    /// While true, the keyboard hook swallows non-modifier key-downs and reports each one, with the
    /// modifiers held, through ShortcutRecordingKeyCaptured.
    /// </summary>
    public bool IsRecordingShortcut { get; set; }

    public event Action<Key, ModifierKeys>? ShortcutRecordingKeyCaptured;

    /// <summary>
    /// Safe to repeat for the hooks, because Ensure* skip a hook that is already installed. The
    /// activity timestamp is reset so the idle grace period starts from now.
    /// </summary>
    public void Start()
    {
        EnsureMouseHook();
        EnsureKeyboardHook();
        Volatile.Write(ref _lastInputActivityTicks, DateTime.UtcNow.Ticks);
        Volatile.Write(ref _pollIntervalIsFast, 1);
        _pollTimer.Interval = FastPollInterval;
        _pollTimer.Start();
    }

    /// <summary>
    /// The timer is stopped before the hooks are released, and the hold timer is cancelled so no
    /// queued callback can start a gesture after disposal.
    /// </summary>
    public void Dispose()
    {
        _pollTimer.Stop();
        _pollTimer.Tick -= OnTick;
        CancelSecondCtrlHoldTimer();
        ReleaseMouseHook();
        ReleaseKeyboardHook();
    }

    /// <summary>
    /// Runs on the dispatcher thread at the current poll cadence. The order matters: shortcuts
    /// first, then spotlight, right button, queued Ctrl edges, the polling fallback, timeouts, and
    /// finally the previous-state update and cadence.
    /// </summary>
    private void OnTick(object? sender, EventArgs e)
    {
        try
        {
            // Keep this logic defensive: it is the app's input watchdog and must not crash on stale state.
            var nowUtc = DateTime.UtcNow;
            if (_lastTickAtUtc != default)
            {
                _ = (nowUtc - _lastTickAtUtc).TotalMilliseconds;
            }

            _lastTickAtUtc = nowUtc;

            // Despite its name, this is just the current polled Ctrl state. The double-tap logic
            // lives in the edge handling below.
            var isDoubleCtrlPressed = _nativeInput.IsControlPressed();
            var isShiftPressed = _nativeInput.IsShiftPressed();
            var isAltPressed = _nativeInput.IsAltPressed();
            var isWindowsPressed = _nativeInput.IsWindowsPressed();
            var isRightButtonPressed = _nativeInput.IsRightButtonPressed();
            // Alt or Windows held during a Ctrl sequence cancels it, so Ctrl+Alt or Ctrl+Win
            // chords never count as a double tap.
            var hasDoubleCtrlResetModifier = isAltPressed || isWindowsPressed;
            var isUndoCombinationPressed = isDoubleCtrlPressed && _nativeInput.IsZPressed();
            var isRedoCombinationPressed = isDoubleCtrlPressed && _nativeInput.IsYPressed();
            var isPinnedRadialCombinationPressed =
                isDoubleCtrlPressed &&
                isShiftPressed &&
                !isAltPressed &&
                !isWindowsPressed &&
                _nativeInput.IsPPressed();
            // Also reports which virtual key produced the match, so that key can be marked
            // dispatched and not fire again while held.
            var resolvedShortcutActionId = ResolveActiveGlobalShortcutActionId(
                isDoubleCtrlPressed,
                isShiftPressed,
                isAltPressed,
                isWindowsPressed,
                out var matchedShortcutVirtualKey);
            // When the configured shortcut already resolves to App.OpenPinnedRadialMenu, the
            // built-in Ctrl+Shift+P event is skipped so the menu is not requested twice on one
            // press.
            var hasDedicatedPinnedRadialSupport = string.Equals(resolvedShortcutActionId, "App.OpenPinnedRadialMenu", StringComparison.OrdinalIgnoreCase);
            var recordingZoomShortcutLevel = ResolveRecordingZoomShortcutLevel(
                isDoubleCtrlPressed,
                isShiftPressed,
                isAltPressed,
                isWindowsPressed);

            _ctrlHookPressed = isDoubleCtrlPressed;

            // While shortcuts are suppressed, the latches still track what is held but nothing
            // fires. A combination held through the suppression then does not fire when
            // suppression ends.
            if (_shouldSuppressAllShortcuts())
            {
                _undoShortcutActive = isUndoCombinationPressed;
                _redoShortcutActive = isRedoCombinationPressed;
                _openPinnedRadialShortcutActive = isPinnedRadialCombinationPressed;
                _activeGlobalShortcutActionId = resolvedShortcutActionId;
                _recordingZoomShortcutActive = recordingZoomShortcutLevel is not null;
            }
            else
            {
                // Fires only on the transition into the pressed combination. For example, holding
                // Ctrl+Z across ten ticks raises UndoRequested once.
                if (isUndoCombinationPressed && !_undoShortcutActive)
                {
                    UndoRequested?.Invoke();
                }

                if (isRedoCombinationPressed && !_redoShortcutActive)
                {
                    RedoRequested?.Invoke();
                }

                if (isPinnedRadialCombinationPressed && !_openPinnedRadialShortcutActive && !hasDedicatedPinnedRadialSupport)
                {
                    OpenPinnedRadialRequested?.Invoke();
                }

                // Fires when the resolved id differs (ignoring case) from the previous tick's id,
                // so moving from one shortcut to another while modifiers stay held fires the new
                // one.
                if (!string.IsNullOrWhiteSpace(resolvedShortcutActionId) &&
                    !string.Equals(resolvedShortcutActionId, _activeGlobalShortcutActionId, StringComparison.OrdinalIgnoreCase))
                {
                    // Marking the key dispatched stops the hook eager path and later resolutions
                    // from matching it again until its key-up.
                    if (matchedShortcutVirtualKey != 0)
                    {
                        _dispatchedHeldVks.Add(matchedShortcutVirtualKey);
                    }

                    ShortcutActionRequested?.Invoke(resolvedShortcutActionId);
                }

                _undoShortcutActive = isUndoCombinationPressed;
                _redoShortcutActive = isRedoCombinationPressed;
                _openPinnedRadialShortcutActive = isPinnedRadialCombinationPressed;
                _activeGlobalShortcutActionId = resolvedShortcutActionId;

                // Zoom requests are latched on the presence of any level, so switching from
                // Ctrl+Shift+1 to Ctrl+Shift+2 without releasing 1 first does not fire again.
                if (recordingZoomShortcutLevel is not null && !_recordingZoomShortcutActive)
                {
                    GlobalRecordingZoomLevelRequested?.Invoke(recordingZoomShortcutLevel.Value);
                }

                _recordingZoomShortcutActive = recordingZoomShortcutLevel is not null;
            }

            var cursorPosition = _nativeInput.GetCursorPosition();
            // Must run before _shiftWasPressed is updated at the end of the tick, because the
            // detector compares against the previous tick's Shift state.
            ProcessPointerSpotlightHotkey(nowUtc, isShiftPressed);
            // The flag is consumed unconditionally. It resets only if a Ctrl sequence is actually
            // in progress and no gesture is running.
            if (Interlocked.Exchange(ref _doubleCtrlResetRequested, 0) == 1 &&
                (_ctrlTapInProgress || _awaitingSecondCtrlPress || _secondCtrlHoldInProgress) &&
                !_gestureActive)
            {
                ResetDoubleCtrlWindow();
            }
            // These counters are cleared each tick, so they hold at most one tick's worth of hook
            // Ctrl events.
            Interlocked.Exchange(ref _ctrlDownEvents, 0);
            Interlocked.Exchange(ref _ctrlUpEvents, 0);
            var ctrlEdgeDetectedInTick = false;
            var ctrlReleaseEdgeDetectedInTick = false;
            // Right-button edges come only from polling, comparing this tick with the previous
            // one.
            var rightButtonPressedEdgeDetected = isRightButtonPressed && !_rightButtonWasPressed;
            var rightButtonReleasedEdgeDetected = !isRightButtonPressed && _rightButtonWasPressed;

            // A right-button gesture starts only if no gesture is active and the host predicate
            // allows it. Any pending Ctrl sequence is cleared so it cannot start a second gesture
            // on top.
            if (rightButtonPressedEdgeDetected && !_gestureActive && CanStartRightButtonActivation())
            {
                _rightButtonGestureActive = true;
                _gestureActive = true;
                ResetDoubleCtrlWindow();
                AppLogger.Info($"ActivationStarted(right-button) at X={cursorPosition.X:F0}, Y={cursorPosition.Y:F0}");
                ActivationStarted?.Invoke(cursorPosition);
            }

            // Updates are raised on every tick the button stays down, including the tick that
            // started the gesture.
            if (isRightButtonPressed && _rightButtonGestureActive)
            {
                ActivationUpdated?.Invoke(cursorPosition);
            }
            else if (rightButtonReleasedEdgeDetected && _rightButtonGestureActive)
            {
                _rightButtonGestureActive = false;
                _gestureActive = false;
                AppLogger.Info($"ActivationEnded(right-button) at X={cursorPosition.X:F0}, Y={cursorPosition.Y:F0}");
                ActivationEnded?.Invoke(cursorPosition);
            }

            if ((_ctrlTapInProgress || _awaitingSecondCtrlPress || _secondCtrlHoldInProgress) &&
                hasDoubleCtrlResetModifier &&
                !_gestureActive)
            {
                ResetDoubleCtrlWindow();
            }

            var maxEventLagMs = 0.0;
            // Edges are processed in hook order, so a press and release that both happened between
            // two ticks are still both seen.
            while (_ctrlEdgeQueue.TryDequeue(out var edgeEvent))
            {
                var eventLagMs = (nowUtc - edgeEvent.AtUtc).TotalMilliseconds;
                if (eventLagMs > maxEventLagMs)
                {
                    maxEventLagMs = eventLagMs;
                }

                // Edges are ignored while a gesture runs, except for the flag that disables the
                // polling fallback for this tick.
                if (edgeEvent.IsDown)
                {
                    var edgeAtUtc = edgeEvent.AtUtc;
                    ctrlEdgeDetectedInTick = true;

                    if (!_gestureActive)
                    {
                        if (_awaitingSecondCtrlPress)
                        {
                            // Example: first press at t=0 and second press at t=250 ms falls
                            // within 300 ms, so the hold phase starts with activation due at t=400
                            // ms. A second press at t=350 ms misses the window, is reset, and
                            // becomes a new first tap.
                            var secondTapWindowMet = edgeAtUtc - _firstCtrlTapPressedAtUtc <= TimeSpan.FromMilliseconds(DoubleTapWindowMilliseconds);
                            if (secondTapWindowMet && !hasDoubleCtrlResetModifier)
                            {
                                _awaitingSecondCtrlPress = false;
                                _ctrlTapInProgress = false;
                                _secondCtrlHoldInProgress = true;
                                _secondCtrlPressedAtUtc = edgeAtUtc;
                                _secondCtrlHoldDueAtUtc = edgeAtUtc.AddMilliseconds(SecondCtrlHoldMilliseconds);
                                // The timer lets activation start close to the due time instead of
                                // waiting for the next tick, which may be 200 ms away if polling
                                // is idle.
                                StartSecondCtrlHoldTimer(_secondCtrlHoldDueAtUtc);
                            }
                            else
                            {
                                ResetDoubleCtrlWindow();
                                if (!hasDoubleCtrlResetModifier)
                                {
                                    _ctrlTapInProgress = true;
                                    _firstCtrlTapPressedAtUtc = edgeAtUtc;
                                }
                            }
                        }
                        else if (!hasDoubleCtrlResetModifier && !_ctrlTapInProgress)
                        {
                            _ctrlTapInProgress = true;
                            _firstCtrlTapPressedAtUtc = edgeAtUtc;
                        }
                    }

                    // The release handling below is in its own block, reached only for release
                    // edges.
                    continue;
                }

                {
                    var edgeReleasedAtUtc = edgeEvent.AtUtc;
                    var secondHoldCompletedByEdge = false;
                    ctrlReleaseEdgeDetectedInTick = true;

                    // A release during the hold phase decides the outcome from the stamped times.
                    // If held at least 150 ms, both edges were delayed in the backlog, so a
                    // complete gesture is started and ended at once. Otherwise the hold was too
                    // short and the sequence is cleared.
                    if (_secondCtrlHoldInProgress && !_gestureActive && !_rightButtonGestureActive)
                    {
                        var heldMs = (edgeReleasedAtUtc - _secondCtrlPressedAtUtc).TotalMilliseconds;
                        if (heldMs >= SecondCtrlHoldMilliseconds)
                        {
                            _secondCtrlHoldInProgress = false;
                            CancelSecondCtrlHoldTimer();
                            AppLogger.Info(
                                $"ActivationStarted at X={cursorPosition.X:F0}, Y={cursorPosition.Y:F0} source=edge-backlog heldMs={heldMs:F0}");
                            ActivationStarted?.Invoke(cursorPosition);
                            AppLogger.Info($"ActivationEnded at X={cursorPosition.X:F0}, Y={cursorPosition.Y:F0} source=edge-backlog");
                            ActivationEnded?.Invoke(cursorPosition);
                            secondHoldCompletedByEdge = true;
                            ResetDoubleCtrlWindow();
                        }
                        else
                        {
                            ResetDoubleCtrlWindow();
                        }
                    }

                    // Releasing the first tap moves the sequence to waiting for the second press.
                    // Releasing Ctrl during a Ctrl gesture ends it, unless the backlog case above
                    // already ended it.
                    if (!_gestureActive && _ctrlTapInProgress)
                    {
                        _ctrlTapInProgress = false;
                        _awaitingSecondCtrlPress = true;
                    }
                    else if (_gestureActive && !_rightButtonGestureActive &&
                             !secondHoldCompletedByEdge)
                    {
                        _gestureActive = false;
                        AppLogger.Info($"ActivationEnded at X={cursorPosition.X:F0}, Y={cursorPosition.Y:F0}");
                        ActivationEnded?.Invoke(cursorPosition);
                    }
                }
            }

            // Fallback: only runs when the rolling hook path sees no edge in this tick.
            // In edge-dominated ticks this branch is skipped to avoid stale-state churn.
            if (!ctrlEdgeDetectedInTick && !ctrlReleaseEdgeDetectedInTick)
            {
                if (isDoubleCtrlPressed && !_ctrlWasPressed)
                {
                    ctrlEdgeDetectedInTick = true;
                }
                else if (!isDoubleCtrlPressed && _ctrlWasPressed)
                {
                    // Mirrors the hook-path release handling, using the polled transition.
                    ctrlReleaseEdgeDetectedInTick = true;
                    if (!_gestureActive && _ctrlTapInProgress)
                    {
                        _ctrlTapInProgress = false;
                        _awaitingSecondCtrlPress = true;
                    }
                    else if (_gestureActive && !_rightButtonGestureActive)
                    {
                        _gestureActive = false;
                        AppLogger.Info($"ActivationEnded at X={cursorPosition.X:F0}, Y={cursorPosition.Y:F0}");
                        ActivationEnded?.Invoke(cursorPosition);
                    }
                }
            }

            // Expiry is measured from the first press, not its release. For example, press at 0,
            // release at 200 ms and no second press by 300 ms resets on the first tick after 300
            // ms.
            if (_awaitingSecondCtrlPress && !ctrlEdgeDetectedInTick)
            {
                if (nowUtc - _firstCtrlTapPressedAtUtc > TimeSpan.FromMilliseconds(DoubleTapWindowMilliseconds))
                {
                    ResetDoubleCtrlWindow();
                }
            }

            // Backup for the hold timer. If Ctrl is no longer down the sequence is cleared;
            // otherwise the gesture starts once 150 ms has passed since the second press.
            if (_secondCtrlHoldInProgress && !_gestureActive && !_rightButtonGestureActive)
            {
                if (!isDoubleCtrlPressed)
                {
                    ResetDoubleCtrlWindow();
                }
                else if (nowUtc - _secondCtrlPressedAtUtc >= TimeSpan.FromMilliseconds(SecondCtrlHoldMilliseconds))
                {
                    _secondCtrlHoldInProgress = false;
                    _gestureActive = true;
                    CancelSecondCtrlHoldTimer();
                    AppLogger.Info($"ActivationStarted at X={cursorPosition.X:F0}, Y={cursorPosition.Y:F0}");
                    ActivationStarted?.Invoke(cursorPosition);
                }
            }

            // Ctrl gesture updates continue only while Ctrl is still held.
            if (isDoubleCtrlPressed && _gestureActive && !_rightButtonGestureActive)
            {
                ActivationUpdated?.Invoke(cursorPosition);
            }

            // Saved for edge detection on the next tick. This happens after the spotlight and
            // fallback logic have read the old values.
            _ctrlWasPressed = isDoubleCtrlPressed;
            _shiftWasPressed = isShiftPressed;
            _rightButtonWasPressed = isRightButtonPressed;
            UpdatePollCadence(
                nowUtc,
                isDoubleCtrlPressed,
                isShiftPressed,
                isAltPressed,
                isWindowsPressed,
                isRightButtonPressed);
        }
        catch (Exception ex)
        {
            AppLogger.Error("GlobalInputMonitor tick failed.", ex);
        }
    }

    /// <summary>
    /// Any pending sequence, active gesture, held key or button, or queued edge counts as activity.
    /// It refreshes the timestamp and forces fast polling. Idle polling is applied only after 750
    /// ms with none; for example, last activity at t and a quiet tick at t+760 ms switches to 200
    /// ms.
    /// </summary>
    private void UpdatePollCadence(
        DateTime nowUtc,
        bool isCtrlPressed,
        bool isShiftPressed,
        bool isAltPressed,
        bool isWindowsPressed,
        bool isRightButtonPressed)
    {
        var hasInputActivity =
            _gestureActive ||
            _rightButtonGestureActive ||
            _ctrlTapInProgress ||
            _awaitingSecondCtrlPress ||
            _secondCtrlHoldInProgress ||
            _pointerSpotlightHotkeyActive ||
            IsRecordingShortcut ||
            isCtrlPressed ||
            isShiftPressed ||
            isAltPressed ||
            isWindowsPressed ||
            isRightButtonPressed ||
            _lastNonModifierKeyDownVk != 0 ||
            !_ctrlEdgeQueue.IsEmpty;

        if (hasInputActivity)
        {
            Volatile.Write(ref _lastInputActivityTicks, nowUtc.Ticks);
            if (Volatile.Read(ref _pollIntervalIsFast) == 0)
            {
                ApplyFastPolling();
            }

            return;
        }

        // Once idle, the tick does nothing further here. Only activity seen in a later tick or a
        // hook wake-up restores fast polling.
        if (Volatile.Read(ref _pollIntervalIsFast) == 0)
        {
            return;
        }

        var lastActivityTicks = Volatile.Read(ref _lastInputActivityTicks);
        if (nowUtc.Ticks - lastActivityTicks < IdlePollGraceTicks)
        {
            return;
        }

        Volatile.Write(ref _pollIntervalIsFast, 0);
        _pollTimer.Interval = IdlePollInterval;
    }

    /// <summary>
    /// Called from the hook callbacks. The timestamp is refreshed even when already fast, so the
    /// grace period restarts. A change of interval is marshalled to the timer's dispatcher at Send
    /// priority when called from another thread.
    /// </summary>
    private void RequestFastPolling()
    {
        Volatile.Write(ref _lastInputActivityTicks, DateTime.UtcNow.Ticks);

        if (Volatile.Read(ref _pollIntervalIsFast) == 1)
        {
            return;
        }

        if (_pollTimer.Dispatcher.CheckAccess())
        {
            ApplyFastPolling();
            return;
        }

        _ = _pollTimer.Dispatcher.BeginInvoke(DispatcherPriority.Send, ApplyFastPolling);
    }

    /// <summary>
    /// The exchange makes repeated or concurrent calls apply the interval only once per
    /// idle-to-fast switch.
    /// </summary>
    private void ApplyFastPolling()
    {
        if (Interlocked.Exchange(ref _pollIntervalIsFast, 1) == 1)
        {
            return;
        }

        _pollTimer.Interval = FastPollInterval;
    }

    /// <summary>
    /// Button and wheel messages wake polling. Plain pointer moves do not, so moving the mouse
    /// alone leaves polling idle.
    /// </summary>
    private static bool IsWakeMouseMessage(int message)
    {
        return message is WmLButtonDown
            or WmLButtonUp
            or WmRButtonDown
            or WmRButtonUp
            or WmMButtonDown
            or WmMButtonUp
            or WmMouseWheel;
    }

    /// <summary>
    /// Returns the double-Ctrl machine to no sequence. It also drops any pending reset request and
    /// invalidates the hold timer, so a timer already queued cannot start a gesture afterwards.
    /// </summary>
    private void ResetDoubleCtrlWindow()
    {
        _awaitingSecondCtrlPress = false;
        _ctrlTapInProgress = false;
        _secondCtrlHoldInProgress = false;
        _firstCtrlTapPressedAtUtc = default;
        _secondCtrlPressedAtUtc = default;
        _secondCtrlHoldDueAtUtc = default;
        Interlocked.Exchange(ref _doubleCtrlResetRequested, 0);
        CancelSecondCtrlHoldTimer();
    }

    /// <summary>
    /// The delay is recomputed from now and rounded up, with a minimum of 1 ms. For example, due
    /// 150 ms after a press handled 40 ms late gives 110 ms, and an already passed due time gives 1
    /// ms. The thread-pool callback only marshals to the dispatcher, where the generation is
    /// checked.
    /// </summary>
    private void StartSecondCtrlHoldTimer(DateTime dueAtUtc)
    {
        var generation = Interlocked.Increment(ref _secondCtrlHoldGeneration);
        var dueIn = dueAtUtc - DateTime.UtcNow;
        var dueInt = Math.Max(1, (int)Math.Ceiling(dueIn.TotalMilliseconds));

        lock (_secondCtrlHoldTimerSync)
        {
            _secondCtrlHoldTimer?.Dispose();
            _secondCtrlHoldTimer = new Timer(_ =>
                _pollTimer.Dispatcher.BeginInvoke(
                    DispatcherPriority.Send,
                    () => OnSecondCtrlHoldTimerElapsed(generation, dueAtUtc)),
                null,
                dueInt,
                Timeout.Infinite);
        }
    }

    /// <summary>
    /// Bumping the generation first means a callback already posted to the dispatcher is ignored,
    /// because disposing the timer cannot withdraw that post.
    /// </summary>
    private void CancelSecondCtrlHoldTimer()
    {
        Interlocked.Increment(ref _secondCtrlHoldGeneration);

        lock (_secondCtrlHoldTimerSync)
        {
            _secondCtrlHoldTimer?.Dispose();
            _secondCtrlHoldTimer = null;
        }
    }

    /// <summary>
    /// Runs on the dispatcher. It acts only if this is the newest timer and the hold phase is still
    /// pending without a gesture. It rechecks Ctrl directly, since the release may not have been
    /// processed by a tick yet.
    /// </summary>
    private void OnSecondCtrlHoldTimerElapsed(int generation, DateTime dueAtUtc)
    {
        if (generation != Volatile.Read(ref _secondCtrlHoldGeneration))
        {
            return;
        }

        var timeoutObservedLagMs = (DateTime.UtcNow - dueAtUtc).TotalMilliseconds;

        if (!_secondCtrlHoldInProgress || _gestureActive || _rightButtonGestureActive)
        {
            return;
        }

        if (!_nativeInput.IsControlPressed())
        {
            ResetDoubleCtrlWindow();
            return;
        }

        _secondCtrlHoldInProgress = false;
        _gestureActive = true;
        CancelSecondCtrlHoldTimer();
        var cursor = _nativeInput.GetCursorPosition();
        AppLogger.Info($"ActivationStarted at X={cursor.X:F0}, Y={cursor.Y:F0} source=hold-timer");
        ActivationStarted?.Invoke(cursor);
    }

    /// <summary>
    /// Only the exact Ctrl+Shift chord, with Alt and Windows up, counts. A top-row or numpad digit
    /// 1 to 4 picks the level, and if several digits are held the lowest one wins.
    /// </summary>
    private VideoRecordingZoomLevel? ResolveRecordingZoomShortcutLevel(
        bool isCtrlPressed,
        bool isShiftPressed,
        bool isAltPressed,
        bool isWindowsPressed)
    {
        if (!isCtrlPressed || !isShiftPressed || isAltPressed || isWindowsPressed)
        {
            return null;
        }

        if (_nativeInput.IsD1Pressed() || _nativeInput.IsNumPad1Pressed())
        {
            return VideoRecordingZoomLevel.Zoom1x;
        }

        if (_nativeInput.IsD2Pressed() || _nativeInput.IsNumPad2Pressed())
        {
            return VideoRecordingZoomLevel.Zoom2x;
        }

        if (_nativeInput.IsD3Pressed() || _nativeInput.IsNumPad3Pressed())
        {
            return VideoRecordingZoomLevel.Zoom3x;
        }

        if (_nativeInput.IsD4Pressed() || _nativeInput.IsNumPad4Pressed())
        {
            return VideoRecordingZoomLevel.Zoom4x;
        }

        return null;
    }


    /// <summary>
    /// A throwing predicate is logged and treated as a refusal, so the tick continues without
    /// starting a gesture.
    /// </summary>
    private bool CanStartRightButtonActivation()
    {
        try
        {
            return _canStartRightButtonActivation();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Right-button activation predicate failed.", ex);
            return false;
        }
    }

    /// <summary>
    /// Feeds Shift transitions to the detector. Hook counts are used when present, with polled
    /// edges as a fallback when the hook saw none. Auto-repeat key-downs are ignored because Shift
    /// was already down at the previous tick.
    /// </summary>
    private void ProcessPointerSpotlightHotkey(DateTime nowUtc, bool isShiftPressed)
    {
        var shiftDownEvents = Interlocked.Exchange(ref _spotlightShiftDownEvents, 0);
        var shiftUpEvents = Interlocked.Exchange(ref _spotlightShiftUpEvents, 0);
        // Any non-modifier key pressed since the last tick breaks a pending Shift double tap.
        if (Interlocked.Exchange(ref _spotlightInvalidInputEvents, 0) > 0)
        {
            _pointerSpotlightShiftDetector.Reset();
        }
        if (shiftDownEvents > 0 && !_shiftWasPressed)
        {
            _pointerSpotlightShiftDetector.OnShiftDown(nowUtc);
        }
        // A hook key-up counts only if polling also shows Shift released, so a quick up-down
        // within one tick is not taken as a release.
        if (shiftUpEvents > 0 && _shiftWasPressed && !isShiftPressed)
        {
            _pointerSpotlightShiftDetector.OnShiftUp(nowUtc);
        }
        if (shiftDownEvents == 0 && !_shiftWasPressed && isShiftPressed)
        {
            _pointerSpotlightShiftDetector.OnShiftDown(nowUtc);
        }
        if (shiftUpEvents == 0 && _shiftWasPressed && !isShiftPressed)
        {
            _pointerSpotlightShiftDetector.OnShiftUp(nowUtc);
        }

        // Any other modifier, key or mouse button held cancels the spotlight sequence, so Shift
        // used in chords or drags never triggers it.
        var hasInterferingInput =
            _nativeInput.IsControlPressed() ||
            _nativeInput.IsAltPressed() ||
            _nativeInput.IsWindowsPressed() ||
            _nativeInput.IsAnyNonShiftKeyPressed() ||
            _nativeInput.IsLeftButtonPressed() ||
            _nativeInput.IsRightButtonPressed() ||
            _nativeInput.IsMiddleButtonPressed();

        if (hasInterferingInput)
        {
            _pointerSpotlightShiftDetector.Reset();
        }
        else
        {
            _pointerSpotlightShiftDetector.Tick(nowUtc, isShiftPressed);
        }

        // The hotkey stays active only while Shift remains held after the detector accepts the
        // double tap.
        var isActive = !hasInterferingInput &&
                       _pointerSpotlightShiftDetector.IsActive &&
                       isShiftPressed;

        // The change event is raised only on transitions, not on every tick.
        if (_pointerSpotlightHotkeyActive == isActive)
        {
            return;
        }

        _pointerSpotlightHotkeyActive = isActive;
        PointerSpotlightHotkeyActiveChanged?.Invoke(isActive);
    }

    /// <summary>
    /// A zero module handle and thread id install a global low-level hook. Failure is logged rather
    /// than thrown, leaving the handle zero so a later Start tries again.
    /// </summary>
    private void EnsureMouseHook()
    {
        if (_mouseHookHandle != IntPtr.Zero)
        {
            return;
        }

        _mouseHookHandle = SetWindowsHookEx(WhMouseLl, _mouseHookCallback, IntPtr.Zero, 0);
        if (_mouseHookHandle == IntPtr.Zero)
        {
            AppLogger.Error(
                "Failed to install global mouse wheel hook.",
                new InvalidOperationException("SetWindowsHookEx returned zero handle."));
        }
    }

    private void EnsureKeyboardHook()
    {
        if (_keyboardHookHandle != IntPtr.Zero)
        {
            return;
        }

        _keyboardHookHandle = SetWindowsHookEx(WhKeyboardLl, _keyboardHookCallback, IntPtr.Zero, 0);
        if (_keyboardHookHandle == IntPtr.Zero)
        {
            AppLogger.Error(
                "Failed to install global keyboard hook.",
                new InvalidOperationException("SetWindowsHookEx returned zero handle."));
        }
    }

    /// <summary>
    /// Clearing the handle lets a later Start install the hook again.
    /// </summary>
    private void ReleaseMouseHook()
    {
        if (_mouseHookHandle == IntPtr.Zero)
        {
            return;
        }

        UnhookWindowsHookEx(_mouseHookHandle);
        _mouseHookHandle = IntPtr.Zero;
    }

    private void ReleaseKeyboardHook()
    {
        if (_keyboardHookHandle == IntPtr.Zero)
        {
            return;
        }

        UnhookWindowsHookEx(_keyboardHookHandle);
        _keyboardHookHandle = IntPtr.Zero;
    }

    /// <summary>
    /// Messages with negative nCode are passed on untouched. Event handler exceptions are caught so
    /// the hook always reaches CallNextHookEx and never swallows mouse input.
    /// </summary>
    private IntPtr MouseHookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && IsWakeMouseMessage((int)wParam))
        {
            RequestFastPolling();
        }

        if (nCode >= 0 && wParam == WmMouseWheel)
        {
            var hook = Marshal.PtrToStructure<MsllHookStruct>(lParam);
            // The wheel delta is the signed high word of mouseData. For example, 0x00780000 gives
            // 120 and 0xFF880000 gives -120.
            var wheelDelta = unchecked((short)((hook.MouseData >> 16) & 0xFFFF));
            if (wheelDelta != 0)
            {
                try
                {
                    GlobalMouseWheelDetected?.Invoke(wheelDelta);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Global mouse wheel callback failed.", ex);
                }
            }
        }
        else if (nCode >= 0 && wParam == WmMButtonDown)
        {
            // Latched so a repeated button-down message raises only one hold notification per
            // press.
            if (!_globalMiddleMouseHeld)
            {
                _globalMiddleMouseHeld = true;
                try
                {
                    GlobalMiddleMouseHoldChanged?.Invoke(true);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Global middle mouse down callback failed.", ex);
                }
            }
        }
        else if (nCode >= 0 && wParam == WmMButtonUp && _globalMiddleMouseHeld)
        {
            _globalMiddleMouseHeld = false;
            try
            {
                GlobalMiddleMouseHoldChanged?.Invoke(false);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Global middle mouse up callback failed.", ex);
            }
        }

        return CallNextHookEx(_mouseHookHandle, nCode, wParam, lParam);
    }

    /// <summary>
    /// Mostly records key edges for OnTick. Returning 1 swallows a key so no other application
    /// receives it: this happens for keys captured during recording, blocked Alt+Tab, eagerly
    /// dispatched shortcuts, and Print Screen with a global binding.
    /// </summary>
    private IntPtr KeyboardHookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var msg = (int)wParam;
            if (msg is WmKeyDown or WmKeyUp or WmSysKeyDown or WmSysKeyUp)
            {
                // Every key message, including modifiers and releases, wakes polling to the fast
                // rate.
                RequestFastPolling();

                var hook = Marshal.PtrToStructure<KbdllHookStruct>(lParam);
                var vk = (int)hook.VkCode;
                var isCtrlKey = vk is VkControl or VkLControl or VkRControl;
                var isShiftKey = vk is VkShift or VkLShift or VkRShift;
                var isAltKey = vk is VkMenu or VkLMenu or VkRMenu;
                var isKeyDown = msg is WmKeyDown or WmSysKeyDown;
                var isKeyUp = msg is WmKeyUp or WmSysKeyUp;
                var suppressShortcut = false;
                var suppressAllShortcuts = _shouldSuppressAllShortcuts();

                // Modifier and Windows keys (0x5B/0x5C) are left alone during recording, so the
                // user can build a chord and the next non-modifier key completes it.
                if (isKeyDown && IsRecordingShortcut &&
                    !isCtrlKey && !isShiftKey && !isAltKey && vk != 0x5B && vk != 0x5C)
                {
                    // Print Screen (0x2C) is mapped to Key.PrintScreen directly rather than
                    // through KeyInterop.
                    var finalKey = vk == 0x2C
                        ? System.Windows.Input.Key.PrintScreen
                        : KeyInterop.KeyFromVirtualKey(vk);
                    if (finalKey != System.Windows.Input.Key.None)
                    {
                        var mods = ModifierKeys.None;
                        if (_nativeInput.IsControlPressed()) mods |= ModifierKeys.Control;
                        if (_nativeInput.IsShiftPressed()) mods |= ModifierKeys.Shift;
                        if (_nativeInput.IsAltPressed()) mods |= ModifierKeys.Alt;
                        if (_nativeInput.IsWindowsPressed()) mods |= ModifierKeys.Windows;
                        var capturedKey = finalKey;
                        var capturedMods = mods;
                        // The event is posted to the dispatcher so handlers run on the UI thread
                        // and not inside the hook.
                        _pollTimer.Dispatcher.BeginInvoke(DispatcherPriority.Input,
                            () => ShortcutRecordingKeyCaptured?.Invoke(capturedKey, capturedMods));
                        return (IntPtr)1;
                    }
                }

                // Tab with Alt held, seen from either the event flag or the tracked Alt latch, is
                // swallowed only when the host asks for Alt+Tab blocking and shortcuts are not
                // suppressed.
                if (isKeyDown && vk == VkTab && ((hook.Flags & LlkhfAltdown) != 0 || _globalAltHeld) && !suppressAllShortcuts && _shouldBlockAltTab())
                {
                    return (IntPtr)1;
                }

                // Print Screen with a matching global binding is swallowed on both key-down and
                // key-up, unless an earlier branch already returned. Dispatching the action is
                // left to the other paths.
                if (vk == 0x2C && !suppressAllShortcuts)
                {
                    var mods = ModifierKeys.None;
                    if (_nativeInput.IsControlPressed()) mods |= ModifierKeys.Control;
                    if (_nativeInput.IsShiftPressed()) mods |= ModifierKeys.Shift;
                    if (_nativeInput.IsAltPressed()) mods |= ModifierKeys.Alt;
                    if (_nativeInput.IsWindowsPressed()) mods |= ModifierKeys.Windows;
                    var printScreenActionId = _shortcutManager.TryMatchActionId(
                        System.Windows.Input.Key.PrintScreen,
                        mods,
                        isGlobal: true);
                    if (!string.IsNullOrWhiteSpace(printScreenActionId))
                    {
                        suppressShortcut = true;
                    }
                }

                // Letters, digits and Shift/Alt pressed during a double-Ctrl sequence request a
                // reset. It is applied on the next tick rather than here.
                if (isKeyDown && !isCtrlKey && IsDoubleCtrlResetKey(vk))
                {
                    if ((_ctrlTapInProgress || _awaitingSecondCtrlPress || _secondCtrlHoldInProgress) &&
                        !_gestureActive)
                    {
                        Interlocked.Exchange(ref _doubleCtrlResetRequested, 1);
                    }
                }

                if (isShiftKey)
                {
                    if (isKeyDown)
                    {
                        Interlocked.Increment(ref _spotlightShiftDownEvents);
                    }
                    else if (isKeyUp)
                    {
                        Interlocked.Increment(ref _spotlightShiftUpEvents);
                    }
                }
                else if (isCtrlKey)
                {
                    // Ctrl edges are queued with their timestamps, so tap and hold timing does not
                    // depend on the poll cadence.
                    if (isKeyDown)
                    {
                        Interlocked.Increment(ref _ctrlDownEvents);
                        _ctrlEdgeQueue.Enqueue(new CtrlEdgeEvent(true, DateTime.UtcNow));
                        _ctrlHookPressed = true;
                    }
                    else if (isKeyUp)
                    {
                        Interlocked.Increment(ref _ctrlUpEvents);
                        _ctrlEdgeQueue.Enqueue(new CtrlEdgeEvent(false, DateTime.UtcNow));
                        _ctrlHookPressed = false;
                    }
                }
                else if (isAltKey)
                {
                    // Alt changes are raised directly from the hook, latched so auto-repeat
                    // key-downs do not raise again.
                    if (isKeyDown && !_globalAltHeld)
                    {
                        _globalAltHeld = true;
                        try
                        {
                            GlobalAltHoldChanged?.Invoke(true);
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error("Global Alt down callback failed.", ex);
                        }
                    }
                    else if (isKeyUp && _globalAltHeld)
                    {
                        _globalAltHeld = false;
                        try
                        {
                            GlobalAltHoldChanged?.Invoke(false);
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error("Global Alt up callback failed.", ex);
                        }
                    }
                }
                else if (isKeyDown)
                {
                    // Enter while text editing is marked as dispatched so no shortcut can match
                    // it, and it passes on without being recorded as the last key.
                    if (vk == VkReturn &&
                        !suppressAllShortcuts &&
                        _isTextEditingActive())
                    {
                        _dispatchedHeldVks.Add(vk);
                        return CallNextHookEx(_keyboardHookHandle, nCode, wParam, lParam);
                    }

                    // Track the most recent non-modifier key for the polling path.
                    Interlocked.Increment(ref _spotlightInvalidInputEvents);
                    // Recording the key lets the next tick resolve shortcuts for it, even if it
                    // was already released when polling runs.
                    _lastNonModifierKeyDownVk = vk;
                    _lastNonModifierKeyDownTicksUtc = DateTime.UtcNow.Ticks;
                    _lastNonModifierKeyDownCapturable = _shouldCaptureLocalShortcutsGlobally();

                    // A key already dispatched, such as auto-repeat key-downs of a held shortcut
                    // key, passes through without dispatching again.
                    if (_dispatchedHeldVks.Contains(vk))
                    {
                        return CallNextHookEx(_keyboardHookHandle, nCode, wParam, lParam);
                    }

                    // Eager shortcut dispatch on key-down.
                    if (!suppressAllShortcuts && TryHandleAbsoluteShortcutKeyDown(vk))
                    {
                        return (IntPtr)1;
                    }
                }
                else if (isKeyUp)
                {
                    // Key-up clears the dispatched mark, so the next press of the same key can
                    // fire again.
                    _dispatchedHeldVks.Remove(vk);
                    if (_lastNonModifierKeyDownVk == vk)
                    {
                        _lastNonModifierKeyDownVk = 0;
                    }
                }

                if (suppressShortcut)
                {
                    return (IntPtr)1;
                }
            }
        }

        return CallNextHookEx(_keyboardHookHandle, nCode, wParam, lParam);
    }

    /// <summary>
    /// Runs inside the keyboard hook and only when the host wants local shortcuts captured
    /// globally. A match sets the active id so the next tick does not fire the same action again,
    /// marks the key dispatched, and posts the action to the dispatcher. Returning true tells the
    /// hook to swallow the key.
    /// </summary>
    private bool TryHandleAbsoluteShortcutKeyDown(int virtualKey)
    {
        if (!_shouldCaptureLocalShortcutsGlobally())
        {
            return false;
        }

        var finalKey = virtualKey == 0x2C
            ? System.Windows.Input.Key.PrintScreen
            : KeyInterop.KeyFromVirtualKey(virtualKey);
        if (finalKey == System.Windows.Input.Key.None)
        {
            return false;
        }

        var modifiers = ModifierKeys.None;
        if (_nativeInput.IsControlPressed())
        {
            modifiers |= ModifierKeys.Control;
        }

        if (_nativeInput.IsShiftPressed())
        {
            modifiers |= ModifierKeys.Shift;
        }

        if (_nativeInput.IsAltPressed())
        {
            modifiers |= ModifierKeys.Alt;
        }

        if (_nativeInput.IsWindowsPressed())
        {
            modifiers |= ModifierKeys.Windows;
        }

        // Modifiers are read live rather than taken from the hook, so they reflect the state at
        // this key-down.
        var actionId = _shortcutManager.TryMatchActionId(
            finalKey,
            modifiers,
            isGlobal: true,
            includeLocalFallback: true,
            localFallbackModifiers: ResolveLocalFallbackModifiers(modifiers));
        if (string.IsNullOrWhiteSpace(actionId))
        {
            return false;
        }

        _activeGlobalShortcutActionId = actionId;
        _dispatchedHeldVks.Add(virtualKey);
        _pollTimer.Dispatcher.BeginInvoke(
            DispatcherPriority.Input,
            () => ShortcutActionRequested?.Invoke(actionId));
        return true;
    }

    /// <summary>
    /// Shift, Alt, top-row digits (0x30 to 0x39), numpad digits (0x60 to 0x69) and letters (whose
    /// virtual-key codes equal uppercase ASCII) cancel a pending double-Ctrl sequence.
    /// </summary>
    private static bool IsDoubleCtrlResetKey(int virtualKey)
    {
        switch (virtualKey)
        {
            case VkShift:
            case VkMenu:
            case VkLShift:
            case VkRShift:
            case VkLMenu:
            case VkRMenu:
                return true;
        }

        if (virtualKey is >= 0x30 and <= 0x39)
        {
            return true;
        }

        if (virtualKey is >= 0x60 and <= 0x69)
        {
            return true;
        }

        return virtualKey is >= (int)'A' and <= (int)'Z';
    }

    /// <summary>
    /// First tries the most recent non-modifier key-down from the hook, if it is younger than 450
    /// ms and not already dispatched. Then it scans the polled pressed keys in the order returned
    /// and takes the first match. Modifiers, Windows keys and dispatched keys are skipped, and zero
    /// is reported for the key when nothing matches.
    /// </summary>
    private string? ResolveActiveGlobalShortcutActionId(
        bool isCtrlPressed,
        bool isShiftPressed,
        bool isAltPressed,
        bool isWindowsPressed,
        out int matchedVirtualKey)
    {
        matchedVirtualKey = 0;

        var modifiers = ModifierKeys.None;
        if (isCtrlPressed)
        {
            modifiers |= ModifierKeys.Control;
        }

        if (isShiftPressed)
        {
            modifiers |= ModifierKeys.Shift;
        }

        if (isAltPressed)
        {
            modifiers |= ModifierKeys.Alt;
        }

        if (isWindowsPressed)
        {
            modifiers |= ModifierKeys.Windows;
        }

        // Prefer the most recent non-modifier key-down while it is still fresh.
        var storedVk = _lastNonModifierKeyDownVk;
        var storedTicks = _lastNonModifierKeyDownTicksUtc;
        // The stored key is used even if it was already released, which catches quick taps that
        // fall between two polls.
        if (storedVk != 0 && !_dispatchedHeldVks.Contains(storedVk))
        {
            var storedElapsed = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - storedTicks);
            if (storedElapsed <= TimeSpan.FromMilliseconds(450))
            {
                var storedKey = storedVk == 0x2C
                    ? System.Windows.Input.Key.PrintScreen
                    : KeyInterop.KeyFromVirtualKey(storedVk);
                if (storedKey != System.Windows.Input.Key.None)
                {
                    // Local fallback for the stored key uses the capture setting recorded at its
                    // key-down time, not the current setting.
                    var storedActionId = _shortcutManager.TryMatchActionId(
                        storedKey,
                        modifiers,
                        isGlobal: true,
                        includeLocalFallback: _lastNonModifierKeyDownCapturable,
                        localFallbackModifiers: ResolveLocalFallbackModifiers(modifiers));
                    if (!string.IsNullOrWhiteSpace(storedActionId))
                    {
                        matchedVirtualKey = storedVk;
                        return storedActionId;
                    }
                }
            }
        }

        var pressedVirtualKeys = _nativeInput.GetPressedKeyboardVirtualKeys();
        if (pressedVirtualKeys.Count == 0)
        {
            return null;
        }

        for (var index = 0; index < pressedVirtualKeys.Count; index++)
        {
            var virtualKey = pressedVirtualKeys[index];
            // Modifier and Windows keys never count as the main key of a shortcut.
            if (virtualKey is VkShift or VkControl or VkMenu or 0x5B or 0x5C or VkLShift or VkRShift or VkLControl or VkRControl or VkLMenu or VkRMenu)
            {
                continue;
            }

            // Skip keys already dispatched by eager detection.
            if (_dispatchedHeldVks.Contains(virtualKey))
            {
                continue;
            }

            var matchKey = virtualKey == 0x2C
                ? System.Windows.Input.Key.PrintScreen
                : KeyInterop.KeyFromVirtualKey(virtualKey);

            if (matchKey == System.Windows.Input.Key.None)
            {
                continue;
            }

            var actionId = _shortcutManager.TryMatchActionId(
                matchKey,
                modifiers,
                isGlobal: true,
                includeLocalFallback: _shouldCaptureLocalShortcutsGlobally(),
                localFallbackModifiers: ResolveLocalFallbackModifiers(modifiers));

            if (string.IsNullOrWhiteSpace(actionId))
            {
                continue;
            }

            matchedVirtualKey = virtualKey;
            return actionId;
        }

        return null;
    }

    /// <summary>
    /// Only in the radial shortcut context, and only when Ctrl is held without Alt or Windows, the
    /// local fallback is matched with Ctrl removed. For example, Ctrl+Shift gives Shift and Ctrl
    /// alone gives None. Otherwise it returns null.
    /// </summary>
    private ModifierKeys? ResolveLocalFallbackModifiers(ModifierKeys modifiers)
    {
        if (!_isRadialShortcutContext())
        {
            return null;
        }

        if (modifiers.HasFlag(ModifierKeys.Alt) || modifiers.HasFlag(ModifierKeys.Windows) || !modifiers.HasFlag(ModifierKeys.Control))
        {
            return null;
        }

        return modifiers & ~ModifierKeys.Control;
    }

    /// <summary>
    /// Field order matches the Win32 KBDLLHOOKSTRUCT, since it is read from the hook's lParam with
    /// Marshal.PtrToStructure.
    /// </summary>
    private struct KbdllHookStruct
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr DwExtraInfo;
    }

    /// <summary>
    /// Signatures of the low-level hook procedures passed to SetWindowsHookEx.
    /// </summary>
    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    private delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Field order matches the Win32 MSLLHOOKSTRUCT. MouseData carries the wheel delta in its high
    /// word.
    /// </summary>
    private struct MsllHookStruct
    {
        public NativePoint Pt;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr DwExtraInfo;
    }

    /// <summary>
    /// Screen point in the native layout used inside MsllHookStruct.
    /// </summary>
    private struct NativePoint
    {
        public int X;
        public int Y;
    }
}
