/*
 * Holds the follower's proposed viewport plus the cursor flags and distances used to choose a
 * follow mode.
 */
using QuickPen.App.Domain;

namespace QuickPen.App.Infrastructure.Recording;

public readonly record struct VideoZoomFollowResult(
    ZoomRect DesiredViewport,
    bool CursorOutsideViewport,
    bool CursorNearViewportEdge,
    bool CursorOutsideSafeZone,
    double SafeZoneViolationPixels,
    double DistanceToNearestViewportEdgePixels);
