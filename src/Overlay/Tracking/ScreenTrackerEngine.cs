/*
 * Exposes the screen tracker's controls: start, enable, debug options, a single debug tick,
 * highlight registration and destruction, and clearing. Its constructor takes a dispatcher, a
 * coordinate converter and callbacks for applying movement plans, setting highlight opacity and
 * ambiguity ghost rectangles, capture isolation and debug frames. In this class every argument is
 * discarded and every method returns without doing anything.
 */
using System.Windows;
using QuickPen.App.Overlay;
using System.Drawing.Imaging;

namespace QuickPen.App.Overlay.Tracking;

public sealed class ScreenTrackerEngine
{
    public ScreenTrackerEngine(
        System.Windows.Threading.Dispatcher dispatcher,
        ITrackerCoordinateSpaceConverter coordinateConverter,
        Func<TrackerMovementPlan, int> applyMovement,
        Action<Guid, double> setHighlightOpacity,
        Action<Guid, Rect?> setAmbiguityGhostRect,
        Func<Guid, object?> beginHighlightCaptureIsolation,
        Action<object?> endHighlightCaptureIsolation,
        Action<Guid> onHighlightDestroyed,
        Action<TrackerDebugFrame?>? debugFrameUpdated = null)
    {
        _ = dispatcher;
        _ = coordinateConverter;
        _ = applyMovement;
        _ = setHighlightOpacity;
        _ = setAmbiguityGhostRect;
        _ = beginHighlightCaptureIsolation;
        _ = endHighlightCaptureIsolation;
        _ = onHighlightDestroyed;
        _ = debugFrameUpdated;
    }

    public void Start() { }
    public void SetEnabled(bool enabled) { }
    public void SetDebugOptions(bool verboseLogsEnabled, bool visualsEnabled) { }
    public void RunSingleDebugTick() { }

    public void RegisterHighlight(Guid highlightId, Rect highlightGlobalRectPx)
    {
        _ = highlightId;
        _ = highlightGlobalRectPx;
    }

    public void OnHighlightDestroyed(Guid highlightId) { _ = highlightId; }
    public void Clear() { }
}
