/*
 * A debug snapshot of one tracker: its search area, current and possibly detected highlight
 * rectangles in global pixels, and a note.
 */
using System.Windows;

namespace QuickPen.App.Overlay.Tracking;

public readonly record struct TrackerDebugFrame(
    Guid TrackerId,
    Rect SearchGlobalRectPx,
    Rect CurrentHighlightGlobalRectPx,
    Rect? DetectedHighlightGlobalRectPx,
    string Note);
