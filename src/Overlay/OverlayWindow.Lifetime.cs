/*
 * Manages strokes on a timed lifetime, routes pointer-down hits on existing drawables, and toggles
 * dashed styling. Expiring elements can be split into short wipe segments, each tagged with its
 * position along the element's total arc length, and their opacity is scaled from a base alpha.
 * The lifetime clock is shifted back by any time spent suppressed, so pauses do not use up
 * lifetimes. Pointer hits are checked in a fixed priority order before selection changes. Dash
 * toggling rebuilds strokes outside undo recording, then records one before/after snapshot and
 * moves timed and highlight bookkeeping onto the replacement strokes.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Ink;
using Microsoft.Win32;
using DrawingColor = System.Drawing.Color;
using IoPath = System.IO.Path;
using QuickPen.App.Domain;
using QuickPen.App.Overlay.Shapes;
using Rect = System.Windows.Rect;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Sums straight-line distances between consecutive original points across all strokes of the
    /// element; a stroke with fewer than two points adds nothing. For example, points (0,0), (3,4),
    /// (3,10) give 5 + 6 = 11.
    /// </summary>
    private static double ComputeElementArcLength(TimedStrokeElement element)
    {
        var length = 0d;
        foreach (var timedStroke in element.Strokes)
        {
            var points = timedStroke.OriginalPoints;
            for (var pointIndex = 1; pointIndex < points.Count; pointIndex++)
            {
                length += StylusPointDistance(points[pointIndex - 1], points[pointIndex]);
            }
        }

        return length;
    }

    /// <summary>
    /// Swaps each original stroke for a run of short sub-strokes and removes the original from the
    /// canvas, the selection maps and the expiring set. Each segment carries its midpoint as a
    /// fraction of totalLength, so callers can fade segments in order along the path. All canvas
    /// edits happen inside RunWithoutRecording, so undo history is not affected.
    /// </summary>
    private List<WipeSegment> BuildWipeSegments(TimedStrokeElement element, double totalLength)
    {
        var segments = new List<WipeSegment>();
        // Aim for finer micro-segments along the total arc length regardless of
        // the underlying points. Each segment should remain short enough that the
        // decay front looks continuous, while short single-click marks collapse
        // into one segment automatically.
        var segmentLength = Math.Max(4d, totalLength / 140d);
        // Runs across all strokes of the element, so midpoints are relative to the whole element
        // and not to each stroke. With totalLength 1400, segmentLength is 10; with totalLength 200
        // the 4-unit floor applies.
        var cumulative = 0d;

        _history.RunWithoutRecording(() =>
        {
            foreach (var timedStroke in element.Strokes)
            {
                var points = timedStroke.OriginalPoints;
                // The original is dropped from every lookup before it leaves the canvas, so no
                // selection or expiry state keeps pointing at it.
                _selectedDrawableStrokes.Remove(timedStroke.Stroke);
                _drawableDragBasePoints.Remove(timedStroke.Stroke);
                _selectedDrawableOriginalAttributes.Remove(timedStroke.Stroke);
                _expiringStrokes.Remove(timedStroke.Stroke);
                DrawingCanvas.Strokes.Remove(timedStroke.Stroke);

                // Strokes with fewer than two points are removed but produce no segment, because
                // one point has no leg to measure.
                if (points.Count < 2)
                {
                    continue;
                }

                var attributes = timedStroke.Stroke.DrawingAttributes;
                var index = 0;
                while (index < points.Count - 1)
                {
                    var segmentStartCumulative = cumulative;
                    // Each segment starts at the previous segment's end point, and index jumps to
                    // endIndex, so adjacent segments share a point and leave no visual gap.
                    var segmentPoints = new StylusPointCollection { points[index] };
                    var bucketLength = 0d;
                    var endIndex = index;

                    // The first pass of this loop always runs, because endIndex starts below the
                    // last index and bucketLength is 0 while segmentLength is at least 4. The
                    // outer loop therefore always advances.
                    while (endIndex < points.Count - 1 && bucketLength < segmentLength)
                    {
                        endIndex++;
                        var legLength = StylusPointDistance(points[endIndex - 1], points[endIndex]);
                        bucketLength += legLength;
                        cumulative += legLength;
                        segmentPoints.Add(points[endIndex]);
                    }

                    // For a segment covering cumulative length 100 to 110 of a 200-long element,
                    // the midpoint is 105 / 200 = 0.525.
                    var midpoint = (segmentStartCumulative + cumulative) / 2d / totalLength;
                    // Cloned attributes give each segment its own color, so fading one segment
                    // does not change its neighbours.
                    var segmentStroke = new Stroke(segmentPoints, attributes.Clone());
                    DrawingCanvas.Strokes.Add(segmentStroke);
                    _expiringStrokes.Add(segmentStroke);
                    segments.Add(new WipeSegment(segmentStroke, timedStroke.BaseAlpha, midpoint));
                    index = endIndex;
                }
            }
        });

        return segments;
    }

    /// <summary>
    /// Eases t in [0,1] with 3t² − 2t³ after clamping; t = 0.25 gives 0.15625, and t = 0.5 gives
    /// 0.5.
    /// </summary>
    private static double Smoothstep(double t)
    {
        t = Math.Clamp(t, 0d, 1d);
        return t * t * (3d - 2d * t);
    }

    /// <summary>
    /// Removes a finished wipe segment from the expiring set and the canvas without adding an undo
    /// entry.
    /// </summary>
    private void RemoveWipeSegmentStroke(WipeSegment segment)
    {
        _history.RunWithoutRecording(() =>
        {
            _expiringStrokes.Remove(segment.Stroke);
            DrawingCanvas.Strokes.Remove(segment.Stroke);
        });
    }

    /// <summary>
    /// Planar distance; stylus pressure is ignored.
    /// </summary>
    private static double StylusPointDistance(StylusPoint a, StylusPoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Builds a new DrawingAttributes with a scaled alpha and assigns it back to the stroke. The
    /// alpha is clamped to [0, BaseAlpha], so factors above 1 cannot brighten the stroke and
    /// negative factors give 0. For example, BaseAlpha 200 and factor 0.37 give round(74) = 74.
    /// </summary>
    private static void ApplySegmentOpacity(WipeSegment segment, double opacityFactor)
    {
        var attributes = segment.Stroke.DrawingAttributes.Clone();
        var newAlpha = (byte)Math.Clamp(
            (int)Math.Round(segment.BaseAlpha * opacityFactor),
            0,
            (int)segment.BaseAlpha);
        var baseColor = attributes.Color;
        attributes.Color = Color.FromArgb(newAlpha, baseColor.R, baseColor.G, baseColor.B);
        segment.Stroke.DrawingAttributes = attributes;
    }

    /// <summary>
    /// Same scaling as ApplySegmentOpacity, but driven by fade progress: BaseAlpha 255 at progress
    /// 0.25 gives round(191.25) = 191, and progress 1 gives 0.
    /// </summary>
    private static void ApplyTimedStrokeOpacity(TimedStroke timedStroke, double fadeProgress)
    {
        var attributes = timedStroke.Stroke.DrawingAttributes.Clone();
        var newAlpha = (byte)Math.Clamp(
            (int)Math.Round(timedStroke.BaseAlpha * (1d - fadeProgress)),
            0,
            (int)timedStroke.BaseAlpha);
        var baseColor = attributes.Color;
        attributes.Color = Color.FromArgb(newAlpha, baseColor.R, baseColor.G, baseColor.B);
        timedStroke.Stroke.DrawingAttributes = attributes;
    }

    /// <summary>
    /// Forgets all timed stroke and text elements, clears expiry marking and pause accounting, and
    /// stops the tick timer. Strokes already on the canvas are left there.
    /// </summary>
    private void ClearTimedStrokeState()
    {
        _timedStrokeElements.Clear();
        _timedTextElements.Clear();
        _expiringStrokes.Clear();
        _timedExpirationPausedDuration = TimeSpan.Zero;
        _timedExpirationSuppressedStartedUtc = null;
        StopLifetimeTimer();
    }

    /// <summary>
    /// Restores the default interval, so the next start uses the base tick rate.
    /// </summary>
    private void StopLifetimeTimer()
    {
        _lifetimeTickTimer.Stop();
        _lifetimeTickTimer.Interval = LifetimeTickInterval;
    }

    /// <summary>
    /// Returns wall-clock time minus all paused time, so lifetimes stand still while expiration is
    /// suppressed. With 3 s already paused and a suppression that began 2 s ago, the result is
    /// UtcNow − 5 s.
    /// </summary>
    private DateTime GetEffectiveLifetimeNowUtc()
    {
        var pausedDuration = _timedExpirationPausedDuration;
        if (_isTimedExpirationSuppressed && _timedExpirationSuppressedStartedUtc.HasValue)
        {
            pausedDuration += DateTime.UtcNow - _timedExpirationSuppressedStartedUtc.Value;
        }

        return DateTime.UtcNow - pausedDuration;
    }

    private static bool IsLifetimeEligibleTool(DrawingTool tool)
    {
        return IsFreehandTool(tool) || IsShapeTool(tool);
    }

    /// <summary>
    /// The fade is lifetime × LifetimeFadeFraction, bounded below by the minimum and above by the
    /// smaller of the lifetime and the maximum fade.
    /// </summary>
    private static TimeSpan ResolveFadeDuration(TimeSpan lifetime)
    {
        var maximumFade = Math.Min(lifetime.TotalMilliseconds, MaximumLifetimeFadeMilliseconds);
        var fadeMilliseconds = Math.Clamp(
            lifetime.TotalMilliseconds * LifetimeFadeFraction,
            MinimumLifetimeFadeMilliseconds,
            maximumFade);
        return TimeSpan.FromMilliseconds(fadeMilliseconds);
    }

    /// <summary>
    /// Strokes in the expiring set, such as fading strokes and wipe segments, are treated as
    /// non-interactive.
    /// </summary>
    private bool IsStrokeInteractive(Stroke stroke)
    {
        return !_expiringStrokes.Contains(stroke);
    }

    /// <summary>
    /// Tries the hit targets in priority order: palette swatch, edit pill, double-click inside the
    /// selection, vertex handle, corner-radius handle, resize handle, then a stroke. Returns true
    /// when the click was consumed. Returns false when the caller should continue, for example to
    /// start drawing.
    /// </summary>
    private bool TryBeginDrawableInteraction(Point point, int clickCount = 1)
    {
        // With a non-editing tool or hidden drawings, no interaction state is touched.
        if (!IsDrawableInteractionTool(_activeTool) || !_drawingsVisible)
        {
            return false;
        }

        // Color picker (single-line text shapes): highest priority so a click on
        // a swatch chip selects a color without disturbing the editing caret.
        if (TryApplyShapeTextColorFromPalette(point))
        {
            return true;
        }

        // Edit-pill affordance: a click on the pill of a single-line shape
        // text slot enters inline edit on the owning shape. Routed BEFORE the
        // generic move-selection branch at the end so a click on the pill
        // never moves the shape.
        if (_shapeTextEditAffordanceElementId != Guid.Empty &&
            _shapeTextEditAffordanceHitRect.Contains(point) &&
            TryBeginShapeTextEditingForElement(_shapeTextEditAffordanceElementId))
        {
            return true;
        }

        // Double-click inside the bounding rect of a drawable selection enters
        // inline text editing on the selected element. This is checked
        // BEFORE the generic move-selection branch below so the second
        // click of a double-click gesture never starts a move.
        if (_selectedDrawableStrokes.Count > 0 &&
            TryGetDrawableSelectionBounds(out var selectionDoubleClickBounds) &&
            selectionDoubleClickBounds.Contains(point))
        {
            // Picks the first selected stroke that is still on the canvas, because the selection
            // can hold strokes that have since been removed.
            var candidateStroke = _selectedDrawableStrokes.FirstOrDefault(stroke =>
                DrawingCanvas.Strokes.Contains(stroke));

            if (candidateStroke is not null &&
                DrawableStrokeMetadata.TryGetElementId(candidateStroke, out var selectedClickElementId))
            {
                var now = DateTime.UtcNow;
                // A manual double-click test: a second click within 850 ms and 24 px of the last
                // one. Squared distances avoid a square root. A previous click at (100,100) and a
                // new one at (110,115) give 100 + 225 = 325 ≤ 576, so they count as a pair.
                var isDoubleClickGap = now - _lastShapeTextEditClickUtc <= TimeSpan.FromMilliseconds(850) &&
                    (point.X - _lastShapeTextEditClickPoint.X) * (point.X - _lastShapeTextEditClickPoint.X) +
                    (point.Y - _lastShapeTextEditClickPoint.Y) * (point.Y - _lastShapeTextEditClickPoint.Y) <= 24 * 24;

                // Accepts either a reported double-click or two timed clicks on the same element.
                // On success the last-click record is reset, so a third click does not start
                // editing again.
                if (clickCount >= 2 || (selectedClickElementId == _lastShapeTextEditClickElementId && isDoubleClickGap))
                {
                    if (TryBeginShapeTextEditingFromHitStroke(candidateStroke))
                    {
                        _lastShapeTextEditClickElementId = Guid.Empty;
                        _lastShapeTextEditClickUtc = DateTime.MinValue;
                        return true;
                    }
                }

                // Records this click as the first of a possible pair, then falls through so a
                // single click still reaches the handle and stroke checks below.
                _lastShapeTextEditClickElementId = selectedClickElementId;
                _lastShapeTextEditClickPoint = point;
                _lastShapeTextEditClickUtc = now;
            }
        }

        // Starts a vertex drag and stores the target stroke and point index. The linear shape base
        // is kept only when the stroke resolves to an editable linear curve shape; otherwise it is
        // null.
        if (TryHitTestDrawableVertexHandle(point, out var vertexHandleStroke, out var pointIndex))
        {
            BeginDrawableTransformInteraction(DrawableEditMode.Vertex, point);
            _activeDrawableVertexStroke = vertexHandleStroke;
            _activeDrawableVertexIndex = pointIndex;
            _activeDrawableLinearShapeBase = TryResolveEditableLinearCurveShape(
                vertexHandleStroke,
                out var linearShape)
                    ? linearShape
                    : null;
            return true;
        }

        // Corner-radius handle hit-test runs BEFORE the main resize handle so
        // it wins where both overlap.
        if (TryHitTestDrawableCornerRadiusHandle(point, out var cornerRadiusHandle))
        {
            // Double-click resets just this corner. Detected by a fast-followed
            // click on the same corner handle at roughly the same point. The first
            // click of the gesture has already been delivered via this branch; we
            // use _lastCornerRadiusClickUtc + _lastCornerRadiusClickPoint as the
            // disambiguator. After the second click we reset and skip entering
            // the drag-begin path.
            var now = DateTime.UtcNow;
            var sameCornerRecent = now - _lastCornerRadiusClickUtc <= TimeSpan.FromMilliseconds(500) &&
                _lastCornerRadiusClickHandle == cornerRadiusHandle &&
                ((point.X - _lastCornerRadiusClickPoint.X) * (point.X - _lastCornerRadiusClickPoint.X) +
                 (point.Y - _lastCornerRadiusClickPoint.Y) * (point.Y - _lastCornerRadiusClickPoint.Y))
                    <= 10 * 10;

            if (clickCount >= 2 || sameCornerRecent)
            {
                _lastCornerRadiusClickUtc = DateTime.MinValue;
                ResetCornerRadiusFromHandle(
                    cornerRadiusHandle,
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
                return true;
            }

            // A single click is remembered as the first half of a possible reset gesture and still
            // begins a normal radius drag.
            _lastCornerRadiusClickHandle = cornerRadiusHandle;
            _lastCornerRadiusClickPoint = point;
            _lastCornerRadiusClickUtc = now;

            BeginCornerRadiusInteraction(cornerRadiusHandle, point);
            return true;
        }

        if (TryHitTestDrawableResizeHandle(point, out var resizeHandle))
        {
            // The Inside handle moves, Rotation rotates, and every other handle resizes.
            var mode = resizeHandle switch
            {
                DrawableResizeHandle.Inside => DrawableEditMode.Move,
                DrawableResizeHandle.Rotation => DrawableEditMode.Rotate,
                _ => DrawableEditMode.Resize
            };

            BeginDrawableTransformInteraction(mode, point);
            _activeDrawableResizeHandle = resizeHandle;
            return true;
        }

        // Clicking empty space clears an existing selection and consumes the click. With nothing
        // selected it returns false, so drawing can proceed.
        if (!TryHitTestInteractiveStroke(point, out var hitStroke))
        {
            if (_selectedDrawableStrokes.Count > 0)
            {
                ClearDrawableInteractionSelection();
                return true;
            }

            return false;
        }

        // On a double-click over a stroke, text editing is tried first and dash toggling second.
        if (clickCount >= 2 && TryBeginShapeTextEditingFromHitStroke(hitStroke))
        {
            return true;
        }

        if (clickCount >= 2 &&
            TryToggleDashedOnSelectedDrawableDoubleClick(hitStroke, point))
        {
            return true;
        }

        // If any stroke of the hit group is already selected, a move starts with the current
        // selection unchanged.
        var selectedStrokes = BuildDrawableStrokeGroup(hitStroke);
        if (selectedStrokes.Any(stroke => _selectedDrawableStrokes.Contains(stroke)))
        {
            BeginDrawableTransformInteraction(DrawableEditMode.Move, point);
            return true;
        }

        // Select-then-edit. For tools that produce a new drawable on stroke
        // commit, hitting an existing drawable defers selection until stroke-up:
        // if the gesture turns out to be a small tap, the existing shape becomes
        // selected and the new stroke is silently discarded. Larger strokes fall
        // through as a fresh draw on top. Highlighter and Pen live here too
        // because the resulting committed stroke is functionally a new
        // drawable group.
        if (IsTapDeferTool(_activeTool))
        {
            // Returns false so the new stroke keeps drawing; TryResolveDrawableTapSelection
            // decides at stroke-up whether this was a tap.
            _pendingDrawableTapStroke = hitStroke;
            _pendingDrawableTapPoint = point;
            return false;
        }

        // Tools that do not defer select the hit group immediately.
        SetSelectedDrawableStrokes(selectedStrokes);
        return true;
    }

    private static bool IsTapDeferTool(DrawingTool tool) => tool is
        DrawingTool.Pen or
        DrawingTool.Highlighter or
        DrawingTool.ArrowPen or
        DrawingTool.ShapeCircle or
        DrawingTool.ShapeRectangle or
        DrawingTool.ShapeLine or
        DrawingTool.ShapeArrow or
        DrawingTool.ShapeCircleFilled or
        DrawingTool.ShapeRectangleFilled;

    /// <summary>
    /// Clears the pending stroke before anything else, so a stale target never carries over to a
    /// later gesture. Returns true for a tap of at most 5 units, telling the caller to discard the
    /// new stroke. If the pending stroke has left the canvas, it still returns true but selects
    /// nothing.
    /// </summary>
    private bool TryResolveDrawableTapSelection(IReadOnlyList<Point> gesturePath)
    {
        var pendingStroke = _pendingDrawableTapStroke;
        _pendingDrawableTapStroke = null;

        if (pendingStroke is null)
        {
            return false;
        }

        var gestureExtent = GestureExtent(gesturePath);
        if (gestureExtent > 5)
        {
            return false;
        }

        if (DrawingCanvas.Strokes.Contains(pendingStroke))
        {
            var selectedStrokes = BuildDrawableStrokeGroup(pendingStroke);
            SetSelectedDrawableStrokes(selectedStrokes);
        }

        return true;
    }

    /// <summary>
    /// Measures the farthest point from the start, not the path length, so a scribble that stays
    /// close to its start counts as small. The path (0,0), (3,4), (0,1) gives 5, and an empty path
    /// gives 0.
    /// </summary>
    private static double GestureExtent(IReadOnlyList<Point> gesturePath)
    {
        if (gesturePath.Count == 0)
        {
            return 0;
        }

        var start = gesturePath[0];
        var extent = 0d;
        foreach (var point in gesturePath)
        {
            extent = Math.Max(extent, ShapeMathUtility.Distance(start, point));
        }

        return extent;
    }

    /// <summary>
    /// Runs only when selection properties may be edited, the hit stroke is in the editable
    /// selection and no drawable is being created. The replacement itself is not recorded, so one
    /// history entry is built from snapshots taken before and after.
    /// </summary>
    private bool TryToggleDashedOnSelectedDrawableDoubleClick(Stroke hitStroke, Point point)
    {
        if (!CanEditDrawableSelectionProperties(point, DrawingCanvas, false, true))
        {
            return false;
        }

        var selectedStrokes = GetEditableSelectedDrawableStrokes();
        if (selectedStrokes.Count == 0 || !selectedStrokes.Contains(hitStroke))
        {
            return false;
        }

        if (IsDrawableCreationInProgress())
        {
            return false;
        }

        var canonicalStrokes = selectedStrokes
            .Distinct()
            .Where(stroke => DrawingCanvas.Strokes.Contains(stroke))
            .ToList();
        if (canonicalStrokes.Count == 0)
        {
            return false;
        }

        // Dashing turns on if any eligible stroke is still solid, so a mixed selection becomes
        // fully dashed. It turns off only when every eligible stroke is already dashed.
        var shouldDash = canonicalStrokes.Any(stroke =>
            DrawableStrokeMetadata.IsDashEligible(stroke) &&
            !DrawableStrokeMetadata.IsDashed(stroke));
        var before = CaptureMoveToolSnapshot();
        var replacementGroup = ReplaceStrokeGroupWithDashedState(canonicalStrokes, shouldDash);
        if (replacementGroup.Count == 0)
        {
            return false;
        }

        SetSelectedDrawableStrokes(replacementGroup);
        PushMoveToolHistory(before, CaptureMoveToolSnapshot());

        var cursorPosition = ResolveOverlayCursorPosition();
        ShowActionFeedbackNearCursor(shouldDash ? "Dashed ON" : "Dashed OFF", cursorPosition);
        return true;
    }

    /// <summary>
    /// Toggles dashing for the whole editable selection. At least one dash-eligible stroke is
    /// required, yet every canonical stroke is rebuilt, and ineligible strokes come back solid.
    /// </summary>
    public bool TryToggleDashedOnSelection()
    {
        if (IsDrawableCreationInProgress())
        {
            return false;
        }

        var canonicalStrokes = GetEditableSelectedDrawableStrokes()
            .Distinct()
            .Where(stroke => DrawingCanvas.Strokes.Contains(stroke))
            .ToList();
        if (canonicalStrokes.Count == 0)
        {
            return false;
        }

        var dashEligibleStrokes = canonicalStrokes
            .Where(DrawableStrokeMetadata.IsDashEligible)
            .ToList();
        if (dashEligibleStrokes.Count == 0)
        {
            return false;
        }

        var shouldDash = dashEligibleStrokes.Any(stroke => !DrawableStrokeMetadata.IsDashed(stroke));
        var before = CaptureMoveToolSnapshot();
        var replacementGroup = ReplaceStrokeGroupWithDashedState(canonicalStrokes, shouldDash);
        if (replacementGroup.Count == 0)
        {
            return false;
        }

        SetSelectedDrawableStrokes(replacementGroup);
        PushMoveToolHistory(before, CaptureMoveToolSnapshot());

        var cursorPosition = ResolveOverlayCursorPosition();
        ShowActionFeedbackNearCursor(shouldDash ? "Dashed ON" : "Dashed OFF", cursorPosition);
        return true;
    }

    /// <summary>
    /// Rebuilds the strokes of each logical group with the requested dash state and returns the new
    /// strokes. Originals not on the canvas are ignored. Replacements are inserted as one block at
    /// the lowest original index, group by group in order of first appearance. So originals at
    /// indices 3, 4 and 7 are all replaced starting at index 3. The selection is cleared, and the
    /// caller reselects the returned list.
    /// </summary>
    private List<Stroke> ReplaceStrokeGroupWithDashedState(IReadOnlyList<Stroke> group, bool isDashed)
    {
        var ordered = group
            .Select(stroke => new
            {
                Stroke = stroke,
                Index = DrawingCanvas.Strokes.IndexOf(stroke)
            })
            .Where(item => item.Index >= 0)
            .OrderBy(item => item.Index)
            .ToList();
        if (ordered.Count == 0)
        {
            return new List<Stroke>();
        }

        // Two visual strokes share a logical group iff they share element id
        // AND identical source-path point coordinates — that combination
        // distinguishes two independent same-color drawables that happen to
        // have identically-looking dashed parts.
        var logicalGroups = ordered
            .GroupBy(item => BuildLogicalStrokeKey(item.Stroke))
            .Select(grouping => new
            {
                Items = grouping.ToList(),
                MinIndex = grouping.Min(item => item.Index)
            })
            .OrderBy(grouping => grouping.MinIndex)
            .ToList();

        var replacementMap = new Dictionary<Stroke, List<Stroke>>();
        var inserted = new List<Stroke>();

        _history.RunWithoutRecording(() =>
        {
            foreach (var item in ordered.OrderByDescending(item => item.Index))
            {
                DrawingCanvas.Strokes.Remove(item.Stroke);
            }

            var insertionIndex = ordered.Min(item => item.Index);
            foreach (var grouping in logicalGroups)
            {
                var template = grouping.Items[0].Stroke;
                var attributes = GetEditableDrawingAttributes(template);
                // Missing metadata falls back: the family comes from the active tool, the element
                // id is a new Guid, and the tool is the active tool.
                var family = DrawableStrokeMetadata.TryGetFamily(template, out var storedFamily)
                    ? storedFamily
                    : ResolveDrawableFamilyForTool(_activeTool);
                var elementId = DrawableStrokeMetadata.TryGetElementId(template, out var storedElementId)
                    ? storedElementId
                    : Guid.NewGuid();
                var sourcePath = DrawableStrokeMetadata.ResolveSourcePath(template);
                var dashEligible = DrawableStrokeMetadata.IsDashEligible(template);
                var tool = DrawableStrokeMetadata.TryGetTool(template, out var storedTool)
                    ? storedTool
                    : _activeTool;

                var parts = BuildStrokePartsFromStyle(sourcePath, attributes, isDashed, dashEligible);
                foreach (var replacement in parts)
                {
                    ApplyDrawableMetadata(replacement, family, elementId, tool);
                    // A stroke is marked dashed only when dashing was requested and the stroke is
                    // eligible; the source path is stored so later toggles can rebuild from it.
                    DrawableStrokeMetadata.SetStrokeStyle(
                        replacement,
                        isDashed && dashEligible,
                        dashEligible,
                        sourcePath);
                    DrawingCanvas.Strokes.Insert(insertionIndex++, replacement);
                    inserted.Add(replacement);
                }

                // Every original in a group maps to the same full parts list, so timed and
                // highlight tracking replace each original with all new parts.
                foreach (var item in grouping.Items)
                {
                    replacementMap[item.Stroke] = parts;
                }
            }
        });

        // Timed and highlight bookkeeping must move onto the new strokes, or lifetimes and
        // highlights would keep pointing at removed strokes.
        ReplaceTimedStrokeReferences(replacementMap);
        ReplaceHighlightStrokeReferences(replacementMap);
        RestoreAllSelectedDrawableVisuals();
        _selectedDrawableStrokes.Clear();
        return inserted;
    }

    /// <summary>
    /// Identifies a logical drawable group that may span several visual Strokes.
    /// Combines element id and source path coordinates so visually identical
    /// but logically distinct drawables do not collapse together when one of
    /// them is dash-toggled. Source path coordinates are formatted with the
    /// invariant culture to guarantee stable keys across locales.
    /// </summary>
    private static string BuildLogicalStrokeKey(Stroke stroke)
    {
        // Formats the key as the element id in "N" form (or empty), a '|', then "x,y;" for each
        // point in round-trip form. With no element id, the path (1,2.5), (3,4) gives
        // "|1,2.5;3,4;".
        var elementKey = DrawableStrokeMetadata.TryGetElementId(stroke, out var elementId)
            ? elementId.ToString("N")
            : string.Empty;
        var path = DrawableStrokeMetadata.ResolveSourcePath(stroke);
        var builder = new StringBuilder(elementKey, elementKey.Length + (path.Count * 18) + 1);
        builder.Append('|');
        foreach (var point in path)
        {
            builder.Append(point.X.ToString("R", CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(point.Y.ToString("R", CultureInfo.InvariantCulture));
            builder.Append(';');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns one stroke per dash segment, or a single stroke over the whole path when not dashed.
    /// Parts for which CreateStroke returns null are skipped, so the list can be empty.
    /// </summary>
    private List<Stroke> BuildStrokePartsFromStyle(
        IReadOnlyList<Point> sourcePath,
        DrawingAttributes attributes,
        bool isDashed,
        bool dashEligible)
    {
        var result = new List<Stroke>();

        if (isDashed && dashEligible)
        {
            // The dash pattern is derived from the larger of the pen's width and height, and its
            // first two values are passed to the segment builder.
            var dashPattern = BuildDashPattern(Math.Max(attributes.Width, attributes.Height));
            foreach (var segment in DashedStrokeBuilder.BuildDashedSegments(sourcePath, dashPattern[0], dashPattern[1]))
            {
                var part = CreateStroke(segment, attributes, false);
                if (part is not null)
                {
                    result.Add(part);
                }
            }

            return result;
        }

        var full = CreateStroke(sourcePath, attributes, false);
        if (full is not null)
        {
            result.Add(full);
        }

        return result;
    }

    /// <summary>
    /// Rebuilds each timed element's stroke list in order. A replaced stroke expands into one
    /// TimedStroke per new part with the same BaseAlpha. New parts join the expiring set only if
    /// the element is expiring, while the original always leaves it. Strokes not in the map are
    /// kept as they are.
    /// </summary>
    private void ReplaceTimedStrokeReferences(IReadOnlyDictionary<Stroke, List<Stroke>> replacementMap)
    {
        foreach (var element in _timedStrokeElements)
        {
            var updated = new List<TimedStroke>(element.Strokes.Count);
            foreach (var timed in element.Strokes)
            {
                if (!replacementMap.TryGetValue(timed.Stroke, out var newStrokes))
                {
                    updated.Add(timed);
                    continue;
                }

                foreach (var newStroke in newStrokes)
                {
                    updated.Add(new TimedStroke(newStroke, timed.BaseAlpha));
                    if (element.IsExpiring)
                    {
                        _expiringStrokes.Add(newStroke);
                    }
                }

                _expiringStrokes.Remove(timed.Stroke);
            }

            element.Strokes.Clear();
            element.Strokes.AddRange(updated);
        }
    }

    private void ReplaceHighlightStrokeReferences(IReadOnlyDictionary<Stroke, List<Stroke>> replacementMap)
    {
        foreach (var pair in replacementMap)
        {
            var original = pair.Key;
            var newStrokes = pair.Value;
            // The highlight id and base alpha are read before UntrackHighlightStroke runs. When no
            // base alpha was stored, the stroke's current color alpha is used.
            var hadHighlight = _highlightIdByStroke.TryGetValue(original, out var highlightId);
            var baseAlpha = _highlightBaseAlphaByStroke.TryGetValue(original, out var priorAlpha)
                ? priorAlpha
                : original.DrawingAttributes.Color.A;
            UntrackHighlightStroke(original);

            // Strokes that were not highlighted are only untracked; nothing is carried over to
            // their replacements.
            if (!hadHighlight)
            {
                continue;
            }

            // A set is created for the id if none exists, so the new parts can still be
            // registered.
            if (!_highlightStrokesById.TryGetValue(highlightId, out var bucket))
            {
                bucket = new HashSet<Stroke>();
                _highlightStrokesById[highlightId] = bucket;
            }

            // Each new part inherits the original's highlight id and base alpha.
            foreach (var newStroke in newStrokes)
            {
                bucket.Add(newStroke);
                _highlightIdByStroke[newStroke] = highlightId;
                _highlightBaseAlphaByStroke[newStroke] = baseAlpha;
            }
        }
    }
}
