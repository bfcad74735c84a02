/*
 * Drives pointer editing of the selected drawable strokes on the overlay canvas: moving, resizing,
 * vertex editing, rotating and changing rectangle corner radii. A Begin method records the
 * starting state: the pointer, the selection bounds, the rotation center, unrotated base paths,
 * dash segments, curve control points and a before-snapshot. Each pointer update then goes through
 * UpdateDrawableInteraction, which calls an Apply method that recomputes the strokes from that
 * captured baseline using the total offset from the start point. EndDrawableInteraction clears the
 * per-interaction state and records one history entry when anything changed. Corner-radius edits
 * rebuild rounded-rectangle paths and may replace dashed strokes with new parts, which then become
 * the selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Threading;
using QuickPen.App.Domain;
using QuickPen.App.Overlay.Shapes;
using QuickPen.App.Snapping;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Identifies which part of the selection frame the pointer grabbed for a resize;
    /// ApplyDrawableResize does nothing while the active handle is None.
    /// </summary>
    private enum DrawableResizeHandle
    {
        None,
        TopLeft,
        Top,
        TopRight,
        Right,
        BottomRight,
        Bottom,
        BottomLeft,
        Left,
        Inside,
        Rotation
    }

    /// <summary>
    /// Current kind of pointer interaction; None, together with both drag flags being false, means
    /// no drawable interaction is in progress.
    /// </summary>
    private enum DrawableEditMode
    {
        None,
        Move,
        Resize,
        Vertex,
        Rotate,
        CornerRadius
    }

    /// <summary>
    /// Names the corner being dragged; it selects the anchor corner used to measure the radius and,
    /// with Shift held, the single radius that changes.
    /// </summary>
    private enum DrawableCornerRadiusHandle
    {
        TopLeft,
        TopRight,
        BottomRight,
        BottomLeft
    }

    /// <summary>
    /// Updates drag / resize / vertex-edit interaction for both regular
    /// strokes and shape nodes. Returns true when the interaction is
    /// currently handled and should skip regular draw handling.
    /// </summary>
    private bool UpdateDrawableInteraction(Point point, bool leftButtonPressed)
    {
        // With no interaction active, returning false lets the caller continue with normal
        // drawing.
        if (_drawableEditMode == DrawableEditMode.None &&
            !_isDrawableDragPending &&
            !_isDrawableDragging)
        {
            return false;
        }

        // A button release during an interaction commits it and still reports the event as
        // handled, so the release is not treated as drawing input.
        if (!leftButtonPressed)
        {
            EndDrawableInteraction();
            return true;
        }

        // Deltas are always measured from the interaction's start point, not from the previous
        // event, so each update rebuilds geometry from the captured baseline instead of adding up
        // small steps.
        var deltaX = point.X - _drawableDragStartPoint.X;
        var deltaY = point.Y - _drawableDragStartPoint.Y;
        // A move starts only as pending and needs a 4-pixel drag (16 is 4 squared) to begin; for
        // example, an offset of (3,2) gives 13 and stays pending, while (3,3) gives 18 and starts
        // the drag.
        if (_drawableEditMode == DrawableEditMode.Move && !_isDrawableDragging)
        {
            var distanceSquared = deltaX * deltaX + deltaY * deltaY;
            if (distanceSquared < 16)
            {
                // Returning true while pending swallows small pointer jitter so a click on the
                // selection draws nothing.
                return true;
            }

            _isDrawableDragging = true;
            _isDrawableDragPending = false;
        }

        switch (_drawableEditMode)
        {
            case DrawableEditMode.Move:
                // Holding Alt turns snapping off for this update only.
                var disableSnapping = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
                var snapResult = SnapResult.None;
                var applyDeltaX = deltaX;
                var applyDeltaY = deltaY;

                // Snapping is tested against where the start bounds would land after the raw
                // offset; empty start bounds mean there is no frame to snap.
                if (!disableSnapping && _snapSettings.Enabled && !_drawableStartBounds.IsEmpty)
                {
                    var movedBounds = new Rect(
                        _drawableStartBounds.X + deltaX,
                        _drawableStartBounds.Y + deltaY,
                        _drawableStartBounds.Width,
                        _drawableStartBounds.Height);

                    // The snap offset is added on top of the raw offset, so the whole selection
                    // moves as a unit into alignment on each axis that snapped.
                    snapResult = _snapService.GetSnapOffset(
                        new SnapTarget(movedBounds),
                        EnumerateDrawableEditSnapTargets(),
                        _snapSettings,
                        GetCanvasCenterForSnap());

                    if (snapResult.HasSnapX)
                    {
                        applyDeltaX += snapResult.OffsetX;
                    }

                    if (snapResult.HasSnapY)
                    {
                        applyDeltaY += snapResult.OffsetY;
                    }
                }

                ApplyDrawableMoveDelta(applyDeltaX, applyDeltaY);
                // Guides are refreshed even when nothing snapped, which clears guides left from an
                // earlier update.
                UpdateSnapGuides(snapResult);
                break;
            case DrawableEditMode.Resize:
                ApplyDrawableResize(point, Keyboard.Modifiers);
                break;
            case DrawableEditMode.Vertex:
                ApplyDrawableVertexEdit(point);
                break;
            case DrawableEditMode.Rotate:
                ApplyDrawableRotation(point, Keyboard.Modifiers);
                break;
            case DrawableEditMode.CornerRadius:
                ApplyDrawableCornerRadiusEdit(point, Keyboard.Modifiers);
                break;
        }

        // Marking the transform dirty makes EndDrawableInteraction record a history entry for this
        // interaction.
        _drawableTransformDirty = true;
        RefreshDrawableSelectionVisuals();
        return true;
    }

    /// <summary>
    /// Completes an in-flight drawable interaction. Returns false if there
    /// was no pending interaction.
    /// </summary>
    private bool EndDrawableInteraction()
    {
        if (_drawableEditMode == DrawableEditMode.None &&
            !_isDrawableDragPending &&
            !_isDrawableDragging)
        {
            return false;
        }

        // Dashed rectangles are rebuilt only once, when a resize that changed something ends, not
        // on every pointer update.
        if (_drawableEditMode == DrawableEditMode.Resize && _drawableTransformDirty)
        {
            RebuildDashedRectanglesAfterResize();
        }

        // Every per-interaction cache and handle is reset here so the next Begin call starts from
        // a clean state.
        _isDrawableDragPending = false;
        _isDrawableDragging = false;
        _drawableDragBasePoints.Clear();
        _drawableTransformBasePoints.Clear();
        _drawableTransformDashSegments.Clear();
        _drawableTransformBaseCurveControlPoints.Clear();
        _activeDrawableResizeHandle = DrawableResizeHandle.None;
        _activeDrawableVertexStroke = null;
        _activeDrawableVertexIndex = -1;
        _activeDrawableLinearShapeBase = null;
        _hasActiveCornerRadiusHandle = false;
        _drawableCornerRadiusStartBounds = Rect.Empty;
        _drawableEditMode = DrawableEditMode.None;

        // One undo entry covers the whole interaction, pairing the snapshot taken at Begin with
        // the current state; an interaction that changed nothing records nothing.
        if (_drawableTransformDirty && _drawableTransformBeforeSnapshot is not null)
        {
            var afterSnapshot = CaptureMoveToolSnapshot();
            PushMoveToolHistory(_drawableTransformBeforeSnapshot, afterSnapshot);
        }

        // Cleared after use so a later interaction cannot reuse an old before-state.
        _drawableTransformBeforeSnapshot = null;
        _drawableTransformDirty = false;
        UpdateSnapGuides(SnapResult.None);
        RefreshDrawableSelectionVisuals();
        return true;
    }

    private void BeginDrawableTransformInteraction(DrawableEditMode mode, Point point)
    {
        // The rotation center is the middle of the selection bounds, or the pointer itself when
        // there are no bounds; it may be corrected further down.
        _drawableEditMode = mode;
        _drawableDragStartPoint = point;
        _drawableStartBounds = TryGetDrawableSelectionBounds(out var bounds) ? bounds : Rect.Empty;
        _drawableRotationCenter = _drawableStartBounds.IsEmpty
            ? point
            : new Point(
                _drawableStartBounds.Left + (_drawableStartBounds.Width / 2),
                _drawableStartBounds.Top + (_drawableStartBounds.Height / 2));

        // Captured before any geometry changes so the end of the interaction can pair it with the
        // after-state for undo.
        _drawableTransformBeforeSnapshot = CaptureMoveToolSnapshot();
        _drawableTransformDirty = false;
        _drawableTransformBasePoints.Clear();
        _drawableTransformDashSegments.Clear();
        _drawableTransformBaseCurveControlPoints.Clear();

        foreach (var stroke in _selectedDrawableStrokes)
        {
            // Strokes that were selected but are no longer on the canvas are skipped here and in
            // every Apply method.
            if (!DrawingCanvas.Strokes.Contains(stroke))
            {
                continue;
            }

            // The stored metadata base path is preferred; without one, the current stylus points
            // are cloned and saved as the base path so that later edits have a stable baseline.
            var basePath = DrawableStrokeMetadata.ResolveBasePath(stroke);
            if (basePath.Count > 0)
            {
                _drawableTransformBasePoints[stroke] =
                    new StylusPointCollection(basePath.Select(p => new StylusPoint(p.X, p.Y)));
            }
            else
            {
                var fallbackPath = stroke.StylusPoints.Clone();
                _drawableTransformBasePoints[stroke] = fallbackPath;
                DrawableStrokeMetadata.SetBasePath(
                    stroke,
                    fallbackPath.Select(p => new Point(p.X, p.Y)).ToList());
            }

            // Dashed strokes also keep an unrotated copy of their rendered segment points, because
            // their visible geometry differs from the base path.
            if (DrawableStrokeMetadata.IsDashed(stroke))
            {
                _drawableTransformDashSegments[stroke] = CaptureUnrotatedDashSegment(stroke);
            }

            // The curve control point is kept so move and resize can transform it from the same
            // starting value.
            var curveControlPoint = DrawableStrokeMetadata.GetCurveControlPoint(stroke);
            if (curveControlPoint.HasValue)
            {
                _drawableTransformBaseCurveControlPoints[stroke] = curveControlPoint.Value;
            }
        }

        // Recompute bounds from the transform base paths so the selection
        // frame and resize/rotation center stay consistent during the drag.
        if (_drawableTransformBasePoints.Count > 0)
        {
            // The union starts from the first non-empty path bounds; if every path is empty, the
            // bounds and center found earlier stay in effect.
            var anyPoint = false;
            var transformBounds = Rect.Empty;
            foreach (var path in _drawableTransformBasePoints.Values)
            {
                var pathBounds = ComputeStylusBounds(path);
                if (pathBounds.IsEmpty)
                {
                    continue;
                }

                if (!anyPoint)
                {
                    transformBounds = pathBounds;
                    anyPoint = true;
                }
                else
                {
                    transformBounds.Union(pathBounds);
                }
            }

            if (anyPoint)
            {
                _drawableStartBounds = NormalizeRect(transformBounds);
                _drawableRotationCenter = new Point(
                    _drawableStartBounds.Left + (_drawableStartBounds.Width / 2),
                    _drawableStartBounds.Top + (_drawableStartBounds.Height / 2));
            }
        }

        // Move stays pending until the drag threshold is crossed, while every other mode counts as
        // dragging at once.
        _isDrawableDragPending = true;
        _isDrawableDragging = mode != DrawableEditMode.Move;
        _drawableDragBasePoints.Clear();

        // Move works on its own clones of the base paths, and ApplyDrawableMoveDelta offsets these
        // clones by the total delta.
        if (mode == DrawableEditMode.Move)
        {
            foreach (var stroke in _selectedDrawableStrokes)
            {
                if (_drawableTransformBasePoints.TryGetValue(stroke, out var path))
                {
                    _drawableDragBasePoints[stroke] = path.Clone();
                }
            }
        }
    }

    private void ApplyDrawableMoveDelta(double dx, double dy)
    {
        // For each stroke, the base path is offset by the full delta and saved as metadata, and
        // the visible points are rebuilt by reapplying the stroke's stored rotation around the
        // rotation center moved by the same delta; for example, a center of (50,50) with dx=10
        // becomes (60,50).
        foreach (var stroke in _selectedDrawableStrokes)
        {
            if (!DrawingCanvas.Strokes.Contains(stroke) ||
                !_drawableDragBasePoints.TryGetValue(stroke, out var basePath))
            {
                continue;
            }

            var movedPath = new StylusPointCollection(basePath.Count);
            foreach (var p in basePath)
            {
                movedPath.Add(new StylusPoint(p.X + dx, p.Y + dy));
            }

            DrawableStrokeMetadata.SetBasePath(
                stroke,
                movedPath.Select(p => new Point(p.X, p.Y)).ToList());
            TranslateDrawableCurveControlPointFromBase(stroke, dx, dy);
            var rotation = DrawableStrokeMetadata.GetRotationAngleDegrees(stroke);
            var movedCenter = new Point(_drawableRotationCenter.X + dx, _drawableRotationCenter.Y + dy);

            var transformedSource = movedPath;
            // For dashed strokes the captured unrotated dash segment is offset instead, since it,
            // not the base path, is what gets rendered.
            if (DrawableStrokeMetadata.IsDashed(stroke) &&
                _drawableTransformDashSegments.TryGetValue(stroke, out var unrotatedDashSegment))
            {
                transformedSource = new StylusPointCollection(unrotatedDashSegment.Count);
                foreach (var p in unrotatedDashSegment)
                {
                    transformedSource.Add(new StylusPoint(p.X + dx, p.Y + dy));
                }
            }

            stroke.StylusPoints = BuildRotatedStylusPoints(transformedSource, rotation, movedCenter);
        }
    }

    // Dashed strokes keep their rendered/hit geometry pre-rotated, so the
    // transform base captures the *unrotated* points from the rotated
    // stroke path. That lets every subsequent move/resize edit recompute
    // the stroke from the same stable pre-rotation baseline instead of
    // rotating the already-rotated geometry.
    private StylusPointCollection CaptureUnrotatedDashSegment(Stroke stroke)
    {
        // This reads _drawableRotationCenter, so it relies on BeginDrawableTransformInteraction
        // having set the center before its stroke loop calls it.
        var source = stroke.StylusPoints;
        var unrotated = new StylusPointCollection(source.Count);
        var rotation = DrawableStrokeMetadata.GetRotationAngleDegrees(stroke);
        // An angle below 0.0001 degrees counts as no rotation, so the points are copied unchanged.
        if (Math.Abs(rotation) < 0.0001)
        {
            foreach (var point in source)
            {
                unrotated.Add(new StylusPoint(point.X, point.Y));
            }

            return unrotated;
        }

        foreach (var point in source)
        {
            var restored = RotatePointAround(
                new Point(point.X, point.Y),
                _drawableRotationCenter,
                -rotation);
            unrotated.Add(new StylusPoint(restored.X, restored.Y));
        }

        return unrotated;
    }

    private void ApplyDrawableResize(Point point, ModifierKeys modifiers)
    {
        // With no handle grabbed or no start bounds, the resize has nothing to scale against.
        if (_activeDrawableResizeHandle is DrawableResizeHandle.None ||
            _drawableStartBounds.IsEmpty)
        {
            return;
        }

        // Both the start point and the current pointer are rotated back by the selection angle
        // around the rotation center, so the handle math runs on an axis-aligned frame; the result
        // is rotated forward again below.
        var rotation = ResolveDrawableSelectionRotationAngle();
        var localStart = RotatePointAround(_drawableDragStartPoint, _drawableRotationCenter, -rotation);
        var localPoint = RotatePointAround(point, _drawableRotationCenter, -rotation);

        var targetBounds = ComputeResizedBounds(
            _drawableStartBounds,
            _activeDrawableResizeHandle,
            localStart,
            localPoint,
            modifiers);
        targetBounds = NormalizeRect(targetBounds);
        // A target smaller than 16 in either dimension ignores this update, leaving the geometry
        // from the previous update in place.
        if (targetBounds.Width < 16 || targetBounds.Height < 16)
        {
            return;
        }

        // A start dimension of about zero uses a scale of 1, which avoids dividing by zero.
        var scaleX = _drawableStartBounds.Width <= double.Epsilon
            ? 1
            : targetBounds.Width / _drawableStartBounds.Width;
        var scaleY = _drawableStartBounds.Height <= double.Epsilon
            ? 1
            : targetBounds.Height / _drawableStartBounds.Height;

        // Maps each point from the start bounds into the target bounds; for example, with start
        // Left 0 and Width 100 and target Left 10 and Width 200, x=50 normalizes to 0.5 and lands
        // at 10 + 0.5*100*2 = 110.
        StylusPointCollection ScaleToBounds(StylusPointCollection points)
        {
            var scaled = new StylusPointCollection(points.Count);
            foreach (var point in points)
            {
                var normalizedX = (point.X - _drawableStartBounds.Left) /
                                  Math.Max(1.0, _drawableStartBounds.Width);
                var normalizedY = (point.Y - _drawableStartBounds.Top) /
                                  Math.Max(1.0, _drawableStartBounds.Height);
                var scaledX = targetBounds.Left + (normalizedX * _drawableStartBounds.Width * scaleX);
                var scaledY = targetBounds.Top + (normalizedY * _drawableStartBounds.Height * scaleY);
                scaled.Add(new StylusPoint(scaledX, scaledY));
            }

            return scaled;
        }

        foreach (var stroke in _selectedDrawableStrokes)
        {
            if (!DrawingCanvas.Strokes.Contains(stroke) ||
                !_drawableTransformBasePoints.TryGetValue(stroke, out var basePath))
            {
                continue;
            }

            // Each update scales the base path captured at Begin, not the points produced by the
            // previous update.
            var unrotatedScaledPoints = ScaleToBounds(basePath);

            // Non-dashed rectangles with stored corner radii are rebuilt from
            // those radii so the rounded corners keep their shape instead of
            // stretching with the resize.
            if (TryRebuildRectangleBasePathForRadii(stroke, targetBounds, out var rebuiltPath))
            {
                unrotatedScaledPoints = new StylusPointCollection(rebuiltPath.Select(p => new StylusPoint(p.X, p.Y)));
            }

            // The metadata keeps the unrotated scaled path, and only the rendered stylus points
            // carry the rotation.
            DrawableStrokeMetadata.SetBasePath(
                stroke,
                unrotatedScaledPoints.Select(p => new Point(p.X, p.Y)).ToList());
            ScaleDrawableCurveControlPointFromBase(stroke, targetBounds);

            // The rotation pivot becomes the center of the target bounds, so a rotated selection
            // turns around its resized frame rather than its original one.
            var newCenter = new Point(
                targetBounds.Left + (targetBounds.Width / 2),
                targetBounds.Top + (targetBounds.Height / 2));

            // Dashed strokes render their pre-rotated segment path; apply a
            // fresh rotation around the new center so the visible stroke
            // follows the resize.
            var transformSource = unrotatedScaledPoints;
            if (DrawableStrokeMetadata.IsDashed(stroke) &&
                _drawableTransformDashSegments.TryGetValue(stroke, out var unrotatedDashSegment))
            {
                transformSource = ScaleToBounds(unrotatedDashSegment);
            }

            stroke.StylusPoints = BuildRotatedStylusPoints(
                transformSource,
                rotation,
                newCenter);
        }
    }

    /// <summary>
    /// Rebuilds the metadata base path for a rectangle stroke against
    /// <paramref name="bounds"/> from its stored corner radii, so rounded
    /// corners follow the new size without stretching. Returns true when
    /// the stroke is a non-dashed, corner-radius-editable rectangle with
    /// stored radii; the clamped radii are written back to the stroke.
    /// </summary>
    private static bool TryRebuildRectangleBasePathForRadii(
        Stroke stroke,
        Rect bounds,
        out IReadOnlyList<Point> rebuiltPath)
    {
        // The out value is set first so it is defined on every false return.
        rebuiltPath = Array.Empty<Point>();
        if (!IsCornerRadiusEditableStroke(stroke))
        {
            return false;
        }

        // Restrict the rebuild to non-dashed shapes.
        if (DrawableStrokeMetadata.IsDashed(stroke))
        {
            return false;
        }

        if (!DrawableStrokeMetadata.TryGetCornerRadii(
            stroke,
            out var tl,
            out var tr,
            out var br,
            out var bl))
        {
            return false;
        }

        // Clamp radii against the new bounds so a tight resize never
        // produces inverted geometry.
        var maxRadius = Math.Min(bounds.Width, bounds.Height) / 2;
        tl = Math.Clamp(tl, 0, maxRadius);
        tr = Math.Clamp(tr, 0, maxRadius);
        br = Math.Clamp(br, 0, maxRadius);
        bl = Math.Clamp(bl, 0, maxRadius);

        rebuiltPath = BuildRoundedRectanglePath(bounds, tl, tr, br, bl);
        // The clamped radii are written back even if the rebuilt path is too short to be used;
        // true requires at least two points.
        DrawableStrokeMetadata.SetCornerRadii(stroke, tl, tr, br, bl);
        return rebuiltPath.Count >= 2;
    }

    private void BeginCornerRadiusInteraction(DrawableCornerRadiusHandle handle, Point point)
    {
        // The interaction starts only when the selection resolves to corner-radius-editable bounds
        // and radii.
        if (!TryResolveCornerRadiusEditableSelection(
            out var bounds,
            out var tl,
            out var tr,
            out var br,
            out var bl))
        {
            return;
        }

        // Unlike the other modes, this one captures no base paths and skips the drag threshold, so
        // it is dragging right away, but it still takes a before-snapshot for undo.
        _drawableEditMode = DrawableEditMode.CornerRadius;
        _activeCornerRadiusHandle = handle;
        _hasActiveCornerRadiusHandle = true;
        _drawableCornerRadiusStartBounds = bounds;
        _drawableCornerRadiusStartRadii = (tl, tr, br, bl);
        _drawableDragStartPoint = point;
        _drawableTransformBeforeSnapshot = CaptureMoveToolSnapshot();
        _drawableTransformDirty = false;
        _isDrawableDragPending = false;
        _isDrawableDragging = true;
    }

    private void ApplyDrawableCornerRadiusEdit(Point point, ModifierKeys modifiers)
    {
        if (!_hasActiveCornerRadiusHandle || _drawableCornerRadiusStartBounds.IsEmpty)
        {
            return;
        }

        // The anchor is the dragged corner of the bounds captured at the start, so moving the
        // pointer straight toward the middle of the shape enlarges the radius.
        var anchor = ResolveDrawableCornerForHandle(_activeCornerRadiusHandle, _drawableCornerRadiusStartBounds);
        var deltaX = point.X - anchor.X;
        var deltaY = point.Y - anchor.Y;
        // Use the distance from the corner as the radius; the clamp below
        // prevents the radius from ever inverting the rectangle and the
        // shared max-radius keeps a single value valid across all four
        // corners.
        var distance = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
        var maxRadius = Math.Min(
            _drawableCornerRadiusStartBounds.Width,
            _drawableCornerRadiusStartBounds.Height) / 2;
        // For example, an anchor at (0,0) and a pointer at (30,40) give a distance of 50; with
        // 80x200 bounds the maximum is 40, so the radius becomes 40.
        var clampedDistance = Math.Clamp(distance, 0, maxRadius);

        // Starting from the radii captured at Begin means that, with Shift held, the three corners
        // not being dragged keep their original values.
        var tl = _drawableCornerRadiusStartRadii.TL;
        var tr = _drawableCornerRadiusStartRadii.TR;
        var br = _drawableCornerRadiusStartRadii.BR;
        var bl = _drawableCornerRadiusStartRadii.BL;

        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Per-corner radius: only apply to the dragged corner.
            switch (_activeCornerRadiusHandle)
            {
                case DrawableCornerRadiusHandle.TopLeft: tl = clampedDistance; break;
                case DrawableCornerRadiusHandle.TopRight: tr = clampedDistance; break;
                case DrawableCornerRadiusHandle.BottomRight: br = clampedDistance; break;
                case DrawableCornerRadiusHandle.BottomLeft: bl = clampedDistance; break;
            }
        }
        else
        {
            // Linked radius: dragging any corner updates all four.
            tl = tr = br = bl = clampedDistance;
        }

        // The same start bounds are passed on every update, so the rectangle's frame stays fixed
        // while only the radii change.
        ApplyCornerRadiiToSelection(_drawableCornerRadiusStartBounds, tl, tr, br, bl);
    }

    /// <summary>
    /// Rebuild every selected corner-radius-editable stroke against
    /// the supplied radii, grouped by shape element, and refresh the
    /// selection visuals.
    /// </summary>
    private void ApplyCornerRadiiToSelection(
        Rect bounds,
        double tl,
        double tr,
        double br,
        double bl)
    {
        // The radii are clamped again here against the supplied bounds, so any caller gets the
        // same limits.
        var maxRadius = Math.Min(bounds.Width, bounds.Height) / 2;
        tl = Math.Clamp(tl, 0, maxRadius);
        tr = Math.Clamp(tr, 0, maxRadius);
        br = Math.Clamp(br, 0, maxRadius);
        bl = Math.Clamp(bl, 0, maxRadius);

        // The unrotated rounded path is built once and shared by every group; rotation is applied
        // per group afterward.
        var localPath = BuildRoundedRectanglePath(bounds, tl, tr, br, bl);
        var newPath = localPath.Select(p => new Point(p.X, p.Y)).ToList();

        var angle = ResolveDrawableSelectionRotationAngle();
        var center = new Point(
            bounds.Left + (bounds.Width / 2),
            bounds.Top + (bounds.Height / 2));

        // Group by element id so every part of one shape node
        // resolves to the same rebuilt rectangle.
        var groupsByElement = new Dictionary<Guid, List<Stroke>>();
        // Only strokes that are on the canvas, can have their corner radius edited and carry an
        // element id take part.
        foreach (var stroke in _selectedDrawableStrokes)
        {
            if (!DrawingCanvas.Strokes.Contains(stroke) ||
                !IsCornerRadiusEditableStroke(stroke) ||
                !DrawableStrokeMetadata.TryGetElementId(stroke, out var elementId))
            {
                continue;
            }

            if (!groupsByElement.TryGetValue(elementId, out var group))
            {
                group = [];
                groupsByElement[elementId] = group;
            }

            group.Add(stroke);
        }

        // With no qualifying strokes, nothing changes and the transform stays clean.
        if (groupsByElement.Count == 0)
        {
            return;
        }

        // The rebuilt strokes replace the selection so follow-up edits
        // cover every part of the updated shapes.
        var nextSelection = new List<Stroke>();
        // The rebuild runs inside _history.RunWithoutRecording; the undo entry for the drag comes
        // from the snapshots that EndDrawableInteraction pairs.
        _history.RunWithoutRecording(() =>
        {
            foreach (var group in groupsByElement.Values)
            {
                ApplyCornerRadiiToShapeGroup(group, newPath, angle, center, tl, tr, br, bl, nextSelection);
            }
        });

        // The selection is replaced only when the rebuild produced strokes, so an empty result
        // keeps the old selection.
        if (nextSelection.Count > 0)
        {
            _selectedDrawableStrokes.Clear();
            foreach (var stroke in nextSelection)
            {
                _selectedDrawableStrokes.Add(stroke);
            }
        }

        // Marks the change so the interaction's end records it.
        _drawableTransformDirty = true;
        RefreshDrawableSelectionVisuals();
    }

    private void ApplyCornerRadiiToShapeGroup(
        List<Stroke> group,
        IReadOnlyList<Point> newPath,
        double angle,
        Point center,
        double tl,
        double tr,
        double br,
        double bl,
        List<Stroke> nextSelection)
    {
        // A group without dashed strokes is updated in place, so the selected stroke objects stay
        // the same.
        if (!group.Any(DrawableStrokeMetadata.IsDashed))
        {
            foreach (var solidStroke in group)
            {
                UpdateStrokeAsRoundedRect(solidStroke, newPath, angle, center, tl, tr, br, bl);
                nextSelection.Add(solidStroke);
            }

            return;
        }

        // Group members still on the canvas are ordered by their position in the stroke
        // collection, which sets the drawing order.
        var strokesWithIndex = group
            .Select(stroke => new { stroke, index = DrawingCanvas.Strokes.IndexOf(stroke) })
            .Where(item => item.index >= 0)
            .OrderBy(item => item.index)
            .ToList();
        if (strokesWithIndex.Count == 0)
        {
            return;
        }

        // This is where the replacement parts will be inserted: the position of the first dashed
        // stroke, or the lowest position in the group if no dashed member was found.
        var firstDashedIndex = strokesWithIndex
            .Where(item => DrawableStrokeMetadata.IsDashed(item.stroke))
            .Select(item => item.index)
            .DefaultIfEmpty(strokesWithIndex.First().index)
            .Min();

        // The first dashed stroke in drawing order supplies the style and metadata copied onto
        // every new part.
        var anchorSource = strokesWithIndex
            .First(item => DrawableStrokeMetadata.IsDashed(item.stroke))
            .stroke;

        var sourceStyle = GetEditableDrawingAttributes(anchorSource);
        // When the source lacks a value, the fallbacks are the family for the active tool, a new
        // element id and the active tool.
        var sourceFamily = DrawableStrokeMetadata.TryGetFamily(anchorSource, out var resolvedFamily)
            ? resolvedFamily
            : ResolveDrawableFamilyForTool(_activeTool);
        var sourceElementId = DrawableStrokeMetadata.TryGetElementId(
            anchorSource,
            out var resolvedElementId)
            ? resolvedElementId
            : Guid.NewGuid();
        var sourceTool = DrawableStrokeMetadata.TryGetTool(anchorSource, out var resolvedTool)
            ? resolvedTool
            : _activeTool;
        var sourceDashEligible = DrawableStrokeMetadata.IsDashEligible(anchorSource);

        // Rotate the rebuilt path around the rotation center so the new
        // rounded shape follows the current rotation.
        IReadOnlyList<Point> rotatedPath = Math.Abs(angle) < 0.0001
            ? newPath
            : newPath.Select(p => RotatePointAround(p, center, angle)).ToList();

        // Dashed members are removed from the highest position down.
        var insertPlan = strokesWithIndex.OrderByDescending(item => item.index).ToList();

        foreach (var item in insertPlan)
        {
            if (DrawableStrokeMetadata.IsDashed(item.stroke))
            {
                DrawingCanvas.Strokes.Remove(item.stroke);
            }
        }

        // The insert position is clamped because the removals shrank the collection, and it is
        // incremented for each part so the parts keep their order; for example, a first dashed
        // position of 5 and three parts gives positions 5, 6 and 7.
        var insertionIndex = Math.Min(
            firstDashedIndex,
            DrawingCanvas.Strokes.Count);
        foreach (var part in BuildStrokePartsFromStyle(rotatedPath, sourceStyle, true, sourceDashEligible))
        {
            // Each new part carries the source's identity, a dashed style whose stored path is the
            // rotated path, the new radii, the selection angle and no solid fill.
            ApplyDrawableMetadata(part, sourceFamily, sourceElementId, sourceTool);
            DrawableStrokeMetadata.SetStrokeStyle(
                part,
                true,
                sourceDashEligible,
                rotatedPath);
            DrawableStrokeMetadata.SetCornerRadii(part, tl, tr, br, bl);
            DrawableStrokeMetadata.SetRotationAngleDegrees(part, angle);
            DrawableStrokeMetadata.SetSolidFill(part, false, false);
            DrawingCanvas.Strokes.Insert(
                Math.Min(insertionIndex++, DrawingCanvas.Strokes.Count),
                part);
            nextSelection.Add(part);
        }

        // The solid members of a mixed group are then updated in place against the same unrotated
        // path, and any member no longer on the canvas is skipped.
        foreach (var item in strokesWithIndex)
        {
            if (DrawableStrokeMetadata.IsDashed(item.stroke))
            {
                continue;
            }

            if (!DrawingCanvas.Strokes.Contains(item.stroke))
            {
                continue;
            }

            UpdateStrokeAsRoundedRect(item.stroke, newPath, angle, center, tl, tr, br, bl);
            nextSelection.Add(item.stroke);
        }
    }
}
