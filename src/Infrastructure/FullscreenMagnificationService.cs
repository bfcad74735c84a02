/*
 * Drives the Windows Magnification API's fullscreen transform from a per-monitor stack of zoom
 * selections in physical pixels. Each push, pop, click or clear edits one monitor's stack, then
 * re-applies its top entry, or resets to identity when the stack empties. Push and click roll the
 * stack back if the native call fails. The native library is initialized lazily on the first
 * operation, and zoom is disabled for good if initialization fails or the library or its entry
 * points are missing. State is keyed by monitor id case-insensitively, with blank ids sharing one
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;

namespace QuickPen.App.Infrastructure;

public sealed class FullscreenMagnificationService : IDisposable
{
    /// <summary>
    /// Upper bound on nested zoom levels per monitor, also used as each stack's initial capacity.
    /// </summary>
    private const int MaxDepth = 6;
    private readonly Dictionary<string, MonitorZoomState> _stateByMonitor =
        new(StringComparer.OrdinalIgnoreCase);
    private bool _initialized;
    /// <summary>
    /// Once set, EnsureInitialized returns false without retrying, so every zoom operation becomes
    /// a no-op.
    /// </summary>
    private bool _unsupported;

    public bool HasZoom(string monitorId)
    {
        return TryGetState(monitorId, out var state) && state.Stack.Count > 0;
    }

    public bool HasAnyZoom()
    {
        foreach (var state in _stateByMonitor.Values)
        {
            if (state.Stack.Count > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Clamps the selection to the monitor and rejects it if the stack is already at MaxDepth or
    /// the result is under one pixel wide or tall. Otherwise it pushes and applies the selection.
    /// Stored bounds are refreshed first so the transform uses the caller's current monitor
    /// geometry.
    /// </summary>
    public bool TryPush(
        string monitorId,
        Rect monitorBoundsPixels,
        Rect selectionPixels,
        out double appliedScale)
    {
        appliedScale = 1.0;
        if (!EnsureInitialized())
        {
            return false;
        }

        var state = GetOrCreateState(monitorId, monitorBoundsPixels);
        state.MonitorBoundsPixels = monitorBoundsPixels;
        if (state.Stack.Count >= MaxDepth)
        {
            return false;
        }

        var clamped = ClampRect(selectionPixels, monitorBoundsPixels);
        if (clamped.Width < 1.0 || clamped.Height < 1.0)
        {
            return false;
        }

        var wasAtRoot = state.Stack.Count == 0;

        state.Stack.Add(clamped);
        if (!TryApplyTopOfStack(state, out appliedScale))
        {
            // Removing the entry on failure keeps the stack matching what is actually shown on
            // screen.
            state.Stack.RemoveAt(state.Stack.Count - 1);
            return false;
        }

        // Only the first level of a zoom that starts from no zoom is remembered, so a later click
        // on an empty stack can restore it.
        if (wasAtRoot)
        {
            state.LastRootSelectionPixels = clamped;
        }

        return true;
    }

    /// <summary>
    /// Removes the top selection and shows the one below it, or the unzoomed screen when none
    /// remains. Returns false and changes nothing when the monitor has no zoom.
    /// </summary>
    public bool TryPop(string monitorId, out double appliedScale)
    {
        appliedScale = 1.0;
        if (!HasZoom(monitorId))
        {
            return false;
        }

        if (!EnsureInitialized())
        {
            return false;
        }

        if (!TryGetState(monitorId, out var state) || state.Stack.Count == 0)
        {
            return false;
        }

        state.Stack.RemoveAt(state.Stack.Count - 1);
        if (state.Stack.Count == 0)
        {
            return TrySetIdentity(out appliedScale);
        }

        return TryApplyTopOfStack(state, out appliedScale);
    }

    /// <summary>
    /// Acts as a toggle. With zoom active it steps back one level, returning ExitToIdentity when
    /// the stack empties and StepBack otherwise. With no zoom it re-applies the last root selection
    /// clamped to the current bounds, returning RestoreLastRoot, or None when that selection no
    /// longer fits or the native call fails.
    /// </summary>
    public ZoomClickAction TryHandleClickAction(
        string monitorId,
        Rect monitorBoundsPixels,
        out double appliedScale)
    {
        appliedScale = 1.0;
        if (!EnsureInitialized())
        {
            return ZoomClickAction.None;
        }

        var state = GetOrCreateState(monitorId, monitorBoundsPixels);
        state.MonitorBoundsPixels = monitorBoundsPixels;

        if (state.Stack.Count > 0)
        {
            var previousDepth = state.Stack.Count;
            state.Stack.RemoveAt(state.Stack.Count - 1);

            if (state.Stack.Count == 0)
            {
                return TrySetIdentity(out appliedScale)
                    ? ZoomClickAction.ExitToIdentity
                    : ZoomClickAction.None;
            }

            return TryApplyTopOfStack(state, out appliedScale)
                ? (previousDepth <= 1 ? ZoomClickAction.ExitToIdentity : ZoomClickAction.StepBack)
                : ZoomClickAction.None;
        }

        var restoredSelection = ValidateLastRootSelection(state.LastRootSelectionPixels, monitorBoundsPixels);
        if (restoredSelection == Rect.Empty)
        {
            return ZoomClickAction.None;
        }

        state.Stack.Add(restoredSelection);
        if (!TryApplyTopOfStack(state, out appliedScale))
        {
            state.Stack.RemoveAt(state.Stack.Count - 1);
            return ZoomClickAction.None;
        }

        return ZoomClickAction.RestoreLastRoot;
    }

    /// <summary>
    /// Drops all levels at once and resets to identity. LastRootSelectionPixels is kept, so a later
    /// click can still restore it.
    /// </summary>
    public bool TryClearStack(string monitorId, out double appliedScale)
    {
        appliedScale = 1.0;
        if (!EnsureInitialized())
        {
            return false;
        }

        if (!TryGetState(monitorId, out var state) || state.Stack.Count == 0)
        {
            return false;
        }

        state.Stack.Clear();
        return TrySetIdentity(out appliedScale);
    }

    public void Dispose()
    {
        if (!_initialized)
        {
            return;
        }

        // Resets the transform before uninitializing so the display is not left magnified. The
        // result is ignored.
        TrySetIdentity(out _);
        NativeMagUninitialize();
        _initialized = false;
    }

    /// <summary>
    /// Picks the largest scale at which the whole selection fits, limited to 1 through 16. A source
    /// window of the monitor size divided by that scale is then anchored at the selection's
    /// top-left. Example: on a 1920x1080 monitor at the origin, a 960x270 selection at (100,100)
    /// gives scaleX 2 and scaleY 4. Scale is 2, the source window is 960x540, and the offsets are
    /// (100,100).
    /// </summary>
    private bool TryApplyTopOfStack(MonitorZoomState state, out double appliedScale)
    {
        appliedScale = 1.0;
        if (state.Stack.Count == 0)
        {
            return TrySetIdentity(out appliedScale);
        }

        var selection = state.Stack[^1];
        var monitor = state.MonitorBoundsPixels;
        // Guards the divisions below against empty or inverted monitor bounds.
        if (monitor.Width <= 0 || monitor.Height <= 0)
        {
            return false;
        }

        var scaleX = monitor.Width / selection.Width;
        var scaleY = monitor.Height / selection.Height;
        var scale = Math.Clamp(Math.Min(scaleX, scaleY), 1.0, 16.0);
        var visibleSourceWidth = monitor.Width / scale;
        var visibleSourceHeight = monitor.Height / scale;

        var sourceLeft = selection.Left;
        var sourceTop = selection.Top;
        // Pulls the origin back inward when a window starting at the selection would run past the
        // right or bottom edge. Example: a 960-wide window at x=1800 on a 1920-wide monitor moves
        // to x=960.
        sourceLeft = Math.Clamp(sourceLeft, monitor.Left, monitor.Right - visibleSourceWidth);
        sourceTop = Math.Clamp(sourceTop, monitor.Top, monitor.Bottom - visibleSourceHeight);

        var offsets = ComputeNativeOffsets(monitor, sourceLeft, sourceTop, scale);
        if (!NativeMagSetFullscreenTransform((float)scale, offsets.xOffset, offsets.yOffset))
        {
            return false;
        }

        appliedScale = scale;
        return true;
    }

    private bool TrySetIdentity(out double appliedScale)
    {
        appliedScale = 1.0;
        return NativeMagSetFullscreenTransform(1.0f, 0, 0);
    }

    /// <summary>
    /// Converts a source origin into the integer offsets passed to MagSetFullscreenTransform by
    /// subtracting the monitor origin divided by the scale, then rounding. Example: monitor left
    /// 1920, sourceLeft 2000 and scale 2 give 2000 - 960 = 1040. The 0.0001 floor keeps the
    /// division away from zero.
    /// </summary>
    internal static (int xOffset, int yOffset) ComputeNativeOffsets(
        Rect monitorPixels,
        double sourceLeft,
        double sourceTop,
        double scale)
    {
        var safeScale = Math.Max(0.0001, scale);
        var xOffsetRaw = sourceLeft - monitorPixels.Left / safeScale;
        var yOffsetRaw = sourceTop - monitorPixels.Top / safeScale;
        var xOffset = (int)Math.Round(xOffsetRaw);
        var yOffset = (int)Math.Round(yOffsetRaw);
        return (xOffset, yOffset);
    }

    private bool EnsureInitialized()
    {
        if (_unsupported)
        {
            return false;
        }

        if (_initialized)
        {
            return true;
        }

        try
        {
            // A false return marks the API unsupported, and so does a missing library or entry
            // point caught below. In each case later calls fail fast.
            _initialized = NativeMagInitialize();
            if (!_initialized)
            {
                AppLogger.Info("Magnification API initialization returned false. Zoom will be disabled.");
                _unsupported = true;
            }
        }
        catch (EntryPointNotFoundException ex)
        {
            AppLogger.Error("Magnification API entry points not found. Zoom will be disabled.", ex);
            _unsupported = true;
            _initialized = false;
        }
        catch (DllNotFoundException ex)
        {
            AppLogger.Error("Magnification.dll not found. Zoom will be disabled.", ex);
            _unsupported = true;
            _initialized = false;
        }

        return _initialized;
    }

    private MonitorZoomState GetOrCreateState(string monitorId, Rect monitorBoundsPixels)
    {
        // Blank ids map to the shared "default" entry. The bounds passed here only seed a new
        // entry, and callers overwrite them on every use.
        var key = string.IsNullOrWhiteSpace(monitorId) ? "default" : monitorId;
        if (_stateByMonitor.TryGetValue(key, out var existing))
        {
            return existing;
        }

        var created = new MonitorZoomState
        {
            MonitorBoundsPixels = monitorBoundsPixels
        };
        _stateByMonitor[key] = created;
        return created;
    }

    private bool TryGetState(string monitorId, out MonitorZoomState state)
    {
        var key = string.IsNullOrWhiteSpace(monitorId) ? "default" : monitorId;
        return _stateByMonitor.TryGetValue(key, out state!);
    }

    /// <summary>
    /// Intersects value with bounds by clamping each edge separately. A rectangle entirely outside,
    /// or collapsed to zero width or height, yields Rect.Empty, whose negative-infinity width fails
    /// the callers' one-pixel check. Example: (-50,-50,200x200) on a monitor at the origin becomes
    /// (0,0,150x150).
    /// </summary>
    private static Rect ClampRect(Rect value, Rect bounds)
    {
        var left = Math.Clamp(value.Left, bounds.Left, bounds.Right);
        var top = Math.Clamp(value.Top, bounds.Top, bounds.Bottom);
        var right = Math.Clamp(value.Right, bounds.Left, bounds.Right);
        var bottom = Math.Clamp(value.Bottom, bounds.Top, bounds.Bottom);
        return right <= left || bottom <= top ? Rect.Empty : new Rect(new Point(left, top), new Point(right, bottom));
    }

    /// <summary>
    /// Re-clamps the remembered root selection against the monitor's current bounds, so a selection
    /// saved under other bounds still lands on the monitor. Returns Rect.Empty when nothing is
    /// stored, the bounds are empty, or the clamped result is under one pixel.
    /// </summary>
    private static Rect ValidateLastRootSelection(Rect? lastRootSelectionPixels, Rect monitorBoundsPixels)
    {
        if (!lastRootSelectionPixels.HasValue || monitorBoundsPixels.Width <= 0 || monitorBoundsPixels.Height <= 0)
        {
            return Rect.Empty;
        }

        var clamped = ClampRect(lastRootSelectionPixels.Value, monitorBoundsPixels);
        return clamped.Width < 1.0 || clamped.Height < 1.0 ? Rect.Empty : clamped;
    }

    private sealed class MonitorZoomState
    {
        public Rect MonitorBoundsPixels { get; set; }
        public Rect? LastRootSelectionPixels { get; set; }
        /// <summary>
        /// Ordered from outermost to innermost zoom. The last element is the one shown on screen.
        /// </summary>
        public List<Rect> Stack { get; } = new(MaxDepth);
    }

    [DllImport("Magnification.dll", SetLastError = true)]
    private static extern bool MagInitialize();

    [DllImport("Magnification.dll", SetLastError = true)]
    private static extern bool MagUninitialize();

    [DllImport("Magnification.dll", SetLastError = true)]
    private static extern bool MagSetFullscreenTransform(float magLevel, int xOffset, int yOffset);

    /// <summary>
    /// These wrappers are the only callers of the P/Invoke declarations above.
    /// </summary>
    private static bool NativeMagInitialize() => MagInitialize();

    private static bool NativeMagUninitialize() => MagUninitialize();

    private static bool NativeMagSetFullscreenTransform(float magLevel, int xOffset, int yOffset) =>
        MagSetFullscreenTransform(magLevel, xOffset, yOffset);
}
