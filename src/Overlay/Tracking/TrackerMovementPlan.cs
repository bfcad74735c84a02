/*
 * One tracker's move: a delta in global pixels, plus its old and new highlight rectangles in
 * overlay DIPs.
 */
using System.Windows;

namespace QuickPen.App.Overlay.Tracking;

public readonly record struct TrackerMovementPlan(
    Guid TrackerId,
    Vector DeltaGlobalPx,
    Rect OldHighlightOverlayRectDip,
    Rect NewHighlightOverlayRectDip);
