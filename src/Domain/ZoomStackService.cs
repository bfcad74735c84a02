/*
 * Keeps a per-monitor stack of nested zoom levels and converts points between the screen viewport
 * and unzoomed world coordinates. Each push clamps the requested world rectangle into the
 * currently visible one, widens it to the monitor aspect, and stores the resulting scale and
 * offset; a pop returns to the level below. An empty or missing stack means the identity view,
 * where the visible world equals the monitor bounds. Monitor ids match case-insensitively, and
 * blank ids share one "default" entry.
 */
using System;
using System.Collections.Generic;

namespace QuickPen.App.Domain;

/// <summary>
/// Maps world to viewport as viewport = world * Scale + Offset; VisibleWorldRect is the world area
/// that fills the monitor at this level.
/// </summary>
public readonly record struct ZoomTransformState(
    double Scale,
    double OffsetX,
    double OffsetY,
    ZoomRect VisibleWorldRect);

public sealed class ZoomStackService
{
    private readonly int _maxDepth;
    private readonly Dictionary<string, MonitorZoomState> _stateByMonitor = new(StringComparer.OrdinalIgnoreCase);

    public ZoomStackService(int maxDepth = 6)
    {
        // A depth below 1 is raised to 1, so at least one zoom level is always allowed.
        _maxDepth = Math.Max(1, maxDepth);
    }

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
    /// Returns false and reports the unchanged current transform when the stack is full or the
    /// clamped selection has no area. The monitor's state entry is created, and its bounds are
    /// refreshed, even then. Each selection is clamped into the top level's visible rect, so zooms
    /// nest.
    /// </summary>
    public bool TryPush(string monitorId, ZoomRect monitorBounds, ZoomRect selectionWorldRect, out ZoomTransformState transform)
    {
        var state = GetOrCreateState(monitorId, monitorBounds);
        if (state.Stack.Count >= _maxDepth)
        {
            transform = GetCurrentTransform(state, monitorBounds);
            return false;
        }

        var sourceWorldRect = state.Stack.Count > 0
            ? state.Stack[state.Stack.Count - 1].VisibleWorldRect
            : monitorBounds;

        var clampedSelection = ClampRectToBounds(selectionWorldRect, sourceWorldRect);
        if (clampedSelection.Width <= 0 || clampedSelection.Height <= 0)
        {
            transform = GetCurrentTransform(state, monitorBounds);
            return false;
        }

        // Example: monitor 0,0,1600x900 and selection 100..500 by 100..200. The selection grows to
        // 400x225 centered at y 150, giving a top of 37.5. The scale is then 4 and the offset is
        // (-400,-150).
        var fittedSelection = FitRectToAspect(clampedSelection, sourceWorldRect, monitorBounds.Width / monitorBounds.Height);
        var nextTransform = BuildTransform(monitorBounds, fittedSelection);
        state.Stack.Add(nextTransform);
        transform = nextTransform;
        return true;
    }

    public bool TryPop(string monitorId, ZoomRect monitorBounds, out ZoomTransformState transform)
    {
        // With no stack, reports the identity transform and false; otherwise the new top level, or
        // identity once the stack is empty.
        if (!TryGetState(monitorId, out var state) || state.Stack.Count == 0)
        {
            transform = BuildTransform(monitorBounds, monitorBounds);
            return false;
        }

        state.Stack.RemoveAt(state.Stack.Count - 1);
        transform = GetCurrentTransform(state, monitorBounds);
        return true;
    }

    public ZoomTransformState GetCurrentTransform(string monitorId, ZoomRect monitorBounds)
    {
        if (!TryGetState(monitorId, out var state))
        {
            return BuildTransform(monitorBounds, monitorBounds);
        }

        return GetCurrentTransform(state, monitorBounds);
    }

    public (double X, double Y) MapViewportToWorld(string monitorId, ZoomRect monitorBounds, double viewportX, double viewportY)
    {
        var transform = GetCurrentTransform(monitorId, monitorBounds);
        // Avoids dividing by a near-zero scale by returning the input point unchanged.
        if (transform.Scale <= 0.0001)
        {
            return (viewportX, viewportY);
        }

        // Inverse of the world-to-viewport mapping. With scale 4 and offset (-400,-150), viewport
        // (0,0) maps to world (100,37.5).
        var worldX = (viewportX - transform.OffsetX) / transform.Scale;
        var worldY = (viewportY - transform.OffsetY) / transform.Scale;
        return (worldX, worldY);
    }

    public (double X, double Y) MapWorldToViewport(string monitorId, ZoomRect monitorBounds, double worldX, double worldY)
    {
        var transform = GetCurrentTransform(monitorId, monitorBounds);
        var viewportX = (worldX * transform.Scale) + transform.OffsetX;
        var viewportY = (worldY * transform.Scale) + transform.OffsetY;
        return (viewportX, viewportY);
    }

    /// <summary>
    /// Clamps each edge on its own; a rectangle lying wholly outside, or collapsing, becomes
    /// zero-size at the clamped corner rather than having a negative size.
    /// </summary>
    public static ZoomRect ClampRectToBounds(ZoomRect rect, ZoomRect bounds)
    {
        var left = Math.Clamp(rect.Left, bounds.Left, bounds.Right);
        var top = Math.Clamp(rect.Top, bounds.Top, bounds.Bottom);
        var right = Math.Clamp(rect.Right, bounds.Left, bounds.Right);
        var bottom = Math.Clamp(rect.Bottom, bounds.Top, bounds.Bottom);

        if (right <= left || bottom <= top)
        {
            return new ZoomRect(left, top, 0, 0);
        }

        return ZoomRect.FromEdges(left, top, right, bottom);
    }

    /// <summary>
    /// Only ever enlarges the shorter side around the same center; for example, 400x100 at aspect
    /// 16:9 becomes 400x225. The caller has already ensured the selection height is non-zero.
    /// </summary>
    private static ZoomRect FitRectToAspect(ZoomRect selection, ZoomRect within, double targetAspect)
    {
        var safeAspect = targetAspect <= 0.0001 ? 1 : targetAspect;
        double width;
        double height;

        var selectionAspect = selection.Width / selection.Height;
        if (selectionAspect >= safeAspect)
        {
            width = selection.Width;
            height = width / safeAspect;
        }
        else
        {
            height = selection.Height;
            width = height * safeAspect;
        }

        var left = selection.CenterX - (width / 2d);
        var top = selection.CenterY - (height / 2d);

        return ClampRectKeepingSize(new ZoomRect(left, top, width, height), within);
    }

    /// <summary>
    /// Size is capped to the bounds before shifting, so moving the rectangle back from the right or
    /// bottom edge cannot push it past the left or top edge.
    /// </summary>
    private static ZoomRect ClampRectKeepingSize(ZoomRect rect, ZoomRect bounds)
    {
        var width = Math.Min(rect.Width, bounds.Width);
        var height = Math.Min(rect.Height, bounds.Height);

        var left = rect.Left;
        var top = rect.Top;

        if (left < bounds.Left)
        {
            left = bounds.Left;
        }

        if (top < bounds.Top)
        {
            top = bounds.Top;
        }

        if (left + width > bounds.Right)
        {
            left = bounds.Right - width;
        }

        if (top + height > bounds.Bottom)
        {
            top = bounds.Bottom - height;
        }

        return new ZoomRect(left, top, width, height);
    }

    /// <summary>
    /// Uses the smaller axis scale so that the whole visible rect fits, and floors each divisor at
    /// 1 to avoid dividing by zero. The offset puts the visible rect's top-left at the monitor's
    /// top-left.
    /// </summary>
    private static ZoomTransformState BuildTransform(ZoomRect monitorBounds, ZoomRect visibleWorldRect)
    {
        var scaleX = monitorBounds.Width / Math.Max(1d, visibleWorldRect.Width);
        var scaleY = monitorBounds.Height / Math.Max(1d, visibleWorldRect.Height);
        var scale = Math.Min(scaleX, scaleY);
        var offsetX = monitorBounds.Left - (visibleWorldRect.Left * scale);
        var offsetY = monitorBounds.Top - (visibleWorldRect.Top * scale);
        return new ZoomTransformState(scale, offsetX, offsetY, visibleWorldRect);
    }

    private static ZoomTransformState GetCurrentTransform(MonitorZoomState state, ZoomRect monitorBounds)
    {
        if (state.Stack.Count <= 0)
        {
            return BuildTransform(monitorBounds, monitorBounds);
        }

        return state.Stack[state.Stack.Count - 1];
    }

    /// <summary>
    /// Overwrites the stored bounds on every access; transforms already on the stack are not
    /// rebuilt.
    /// </summary>
    private MonitorZoomState GetOrCreateState(string monitorId, ZoomRect monitorBounds)
    {
        var id = string.IsNullOrWhiteSpace(monitorId) ? "default" : monitorId;
        if (_stateByMonitor.TryGetValue(id, out var existing))
        {
            existing.MonitorBounds = monitorBounds;
            return existing;
        }

        var created = new MonitorZoomState(monitorBounds);
        _stateByMonitor[id] = created;
        return created;
    }

    private bool TryGetState(string monitorId, out MonitorZoomState state)
    {
        var id = string.IsNullOrWhiteSpace(monitorId) ? "default" : monitorId;
        // state is null when this returns false, so callers read it only after a true result.
        return _stateByMonitor.TryGetValue(id, out state!);
    }

    private sealed class MonitorZoomState
    {
        public MonitorZoomState(ZoomRect monitorBounds)
        {
            MonitorBounds = monitorBounds;
        }

        public ZoomRect MonitorBounds { get; set; }

        public List<ZoomTransformState> Stack { get; } = new();
    }
}
