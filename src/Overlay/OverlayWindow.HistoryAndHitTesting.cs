/*
 * Restores move-tool snapshots onto the ink canvas and keeps two undo/redo lists for them, each
 * capped at 30 entries. Hit-tests the canvas for strokes, filled interiors, resize, rotation and
 * vertex handles, and uses those tests in a fixed order to choose the hover cursor. Computes
 * resized selection bounds, with Ctrl to resize about the centre and Shift to keep the aspect
 * ratio. Tracks the current drawable selection and its highlight: each selected stroke's original
 * attributes are kept in _selectedDrawableOriginalAttributes until they are restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using QuickPen.App.Domain;
using QuickPen.App.Overlay.Shapes;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaGeometry = System.Windows.Media.Geometry;
using MediaImage = System.Windows.Media.ImageSource;
using MediaPen = System.Windows.Media.Pen;
using MediaRectangle = System.Windows.Shapes.Rectangle;
using Path = System.IO.Path;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow
{
    /// <summary>
    /// Rebuilds the canvas in a fixed order: strokes and their metadata first, then the bulk state
    /// of each tool, then the timed elements, then the timer, and finally the selection is reset.
    /// The stroke objects from the snapshot are reused, but their points and attributes are cloned,
    /// so later edits to the canvas leave the snapshot unchanged and it can be applied again on a
    /// later undo or redo.
    /// </summary>
    private void RestoreMoveToolSnapshot(MoveToolSnapshot snapshot)
    {
        // While this flag is set, TryUndoMoveToolOperation and TryRedoMoveToolOperation return
        // false, so a restore cannot start another restore. The finally block clears the flag even
        // when a step throws.
        _isApplyingMoveHistory = true;
        try
        {
            // All stroke collection and metadata changes go through the callback passed to
            // _history.RunWithoutRecording.
            _history.RunWithoutRecording(() =>
            {
                DrawingCanvas.Strokes.Clear();
                foreach (MoveToolStrokeState state in snapshot.Strokes)
                {
                    state.Stroke.StylusPoints = state.Points.Clone();
                    state.Stroke.DrawingAttributes = state.Attributes.Clone();
                    // Shape text colour and corner radii are either set from the snapshot or
                    // cleared, so a value added after the snapshot was taken does not survive the
                    // restore.
                    if (state.ShapeTextColorArgb is { } restoredShapeText)
                    {
                        DrawableStrokeMetadata.SetShapeTextColorArgb(state.Stroke, restoredShapeText);
                    }
                    else
                    {
                        DrawableStrokeMetadata.ClearShapeTextColor(state.Stroke);
                    }

                    // A null or empty base path leaves the stroke's current base path as it is,
                    // unlike text colour and radii, which are cleared.
                    if (state.BasePath is { Count: > 0 })
                    {
                        DrawableStrokeMetadata.SetBasePath(state.Stroke, state.BasePath);
                    }

                    if (state.CornerRadii is { } restoredRadii)
                    {
                        DrawableStrokeMetadata.SetCornerRadii(
                            state.Stroke,
                            restoredRadii.TopLeft,
                            restoredRadii.TopRight,
                            restoredRadii.BottomRight,
                            restoredRadii.BottomLeft);
                    }
                    else
                    {
                        DrawableStrokeMetadata.ClearCornerRadii(state.Stroke);
                    }

                    DrawingCanvas.Strokes.Add(state.Stroke);
                }
            });

            // Tool states are restored before timed texts are rebuilt, because the ContainsElement
            // check below relies on the text tool's restored contents.
            _textTool.RestoreBulkState(snapshot.TextState);
            _postItTool.RestoreBulkState(snapshot.PostItState);
            _focusTool.RestoreBulkState(snapshot.FocusState);
            _counterTool.RestoreBulkState(snapshot.CounterState);

            // All three timed collections are discarded and rebuilt solely from the snapshot.
            _timedStrokeElements.Clear();
            _timedTextElements.Clear();
            _expiringStrokes.Clear();

            foreach (MoveToolTimedStrokeElementState timedStroke in snapshot.TimedStrokes)
            {
                // Keeps only the timed strokes that are now on the canvas. For example, an element
                // recorded with three strokes, one of which is no longer present, comes back with
                // two; an element with none left is skipped.
                List<TimedStroke> restoredStrokes = timedStroke.Strokes
                    .Where(item => DrawingCanvas.Strokes.Contains(item.Stroke))
                    .Select(item => new TimedStroke(item.Stroke, item.BaseAlpha))
                    .ToList();
                if (restoredStrokes.Count == 0)
                {
                    continue;
                }

                TimedStrokeElement element = new(
                    restoredStrokes,
                    timedStroke.CommittedAtUtc,
                    timedStroke.Lifetime,
                    timedStroke.FadeDuration)
                {
                    IsExpiring = timedStroke.IsExpiring,
                    DirectionalWipe = timedStroke.DirectionalWipe
                };
                _timedStrokeElements.Add(element);
                // Strokes of an element that was already fading are put back into
                // _expiringStrokes, so they continue to expire.
                if (timedStroke.IsExpiring)
                {
                    foreach (TimedStroke restoredStroke in restoredStrokes)
                    {
                        _expiringStrokes.Add(restoredStroke.Stroke);
                    }
                }
            }

            foreach (MoveToolTimedTextState timedText in snapshot.TimedTexts)
            {
                // Timed text entries whose element the text tool no longer holds are dropped.
                if (_textTool.ContainsElement(timedText.ElementId))
                {
                    _timedTextElements.Add(new TimedTextElement(timedText.ElementId, timedText.ExpiresAtUtc));
                }
            }

            // The lifetime timer runs only while at least one timed stroke or timed text element
            // exists; otherwise it is stopped.
            if (_timedStrokeElements.Count > 0 || _timedTextElements.Count > 0)
            {
                _lifetimeTickTimer.Start();
            }
            else
            {
                StopLifetimeTimer();
            }

            // After every restore, both the drawable selection and the move-tool selection are
            // cleared, so no selection or handle state carries over from the previous canvas.
            ClearDrawableInteractionSelection();
            ClearMoveToolSelectionState();
        }
        finally
        {
            _isApplyingMoveHistory = false;
        }
    }

    /// <summary>
    /// Records a before/after pair as the newest undo entry. Beyond 30 entries, the oldest are
    /// dropped from the front. Any new operation empties the redo list, and a Move kind is
    /// registered with the global undo sequence.
    /// </summary>
    private void PushMoveToolHistory(MoveToolSnapshot before, MoveToolSnapshot after)
    {
        _moveUndoStack.AddLast(new MoveToolHistoryEntry(before, after));
        while (_moveUndoStack.Count > 30)
        {
            _moveUndoStack.RemoveFirst();
        }

        _moveRedoStack.Clear();
        RegisterGlobalUndoOperation(GlobalUndoOperationKind.Move);
    }

    /// <summary>
    /// Returns false when there is nothing to undo or a restore is already in progress. Otherwise
    /// it takes the newest entry, applies its Before snapshot, and moves the entry onto the redo
    /// list, which is also capped at 30.
    /// </summary>
    private bool TryUndoMoveToolOperation()
    {
        if (_moveUndoStack.Last is null || _isApplyingMoveHistory)
        {
            return false;
        }

        MoveToolHistoryEntry entry = _moveUndoStack.Last.Value;
        _moveUndoStack.RemoveLast();
        RestoreMoveToolSnapshot(entry.Before);
        _moveRedoStack.AddLast(entry);
        while (_moveRedoStack.Count > 30)
        {
            _moveRedoStack.RemoveFirst();
        }

        return true;
    }

    /// <summary>
    /// Mirrors the undo path: it takes the newest redo entry, applies its After snapshot, and puts
    /// the entry back on the undo list with the same cap of 30.
    /// </summary>
    private bool TryRedoMoveToolOperation()
    {
        if (_moveRedoStack.Last is null || _isApplyingMoveHistory)
        {
            return false;
        }

        MoveToolHistoryEntry entry = _moveRedoStack.Last.Value;
        _moveRedoStack.RemoveLast();
        RestoreMoveToolSnapshot(entry.After);
        _moveUndoStack.AddLast(entry);
        while (_moveUndoStack.Count > 30)
        {
            _moveUndoStack.RemoveFirst();
        }

        return true;
    }

    private void ClearMoveToolHistory()
    {
        _moveUndoStack.Clear();
        _moveRedoStack.Clear();
    }

    /// <summary>
    /// Returns the axis-aligned box around the points, or Rect.Empty for an empty list; a single
    /// point gives a zero-size rect. Example: (2,5) and (8,1) give left 2, top 1, width 6, height
    /// 4.
    /// </summary>
    private static Rect ResolveBounds(IReadOnlyList<Point> points)
    {
        if (points.Count == 0)
        {
            return Rect.Empty;
        }

        double left = points.Min(point => point.X);
        double top = points.Min(point => point.Y);
        double right = points.Max(point => point.X);
        double bottom = points.Max(point => point.Y);
        return new Rect(new Point(left, top), new Point(right, bottom));
    }

    /// <summary>
    /// Walks the canvas strokes from the end of the collection, so the most recently added stroke
    /// that qualifies wins. Strokes are skipped when they are not interactive or cannot be selected
    /// by the active tool's drawable family.
    /// </summary>
    private bool TryHitTestInteractiveStroke(Point point, out Stroke? stroke)
    {
        DrawableToolFamily activeFamily = ResolveDrawableFamilyForTool(_activeTool);
        for (int index = DrawingCanvas.Strokes.Count - 1; index >= 0; index--)
        {
            Stroke candidate = DrawingCanvas.Strokes[index];
            if (!IsStrokeInteractive(candidate) || !IsStrokeSelectableByActiveTool(candidate, activeFamily))
            {
                continue;
            }

            // The tolerance is at least 8 and grows with the pen size. A pen 3 wide gives 8; a pen
            // 20 wide gives 20.
            double hitTolerance = Math.Max(8d, Math.Max(candidate.DrawingAttributes.Width, candidate.DrawingAttributes.Height));
            // A hit is either near the ink itself or inside the stroke's solid fill.
            if (candidate.HitTest(point, hitTolerance) || IsPointInsideSolidFill(candidate, point))
            {
                stroke = candidate;
                return true;
            }
        }

        stroke = null;
        return false;
    }

    /// <summary>
    /// Only strokes with a solid fill count. A polygon needs three points, so the outline falls
    /// back from stylus points to the base path and then to the source path. If no polygon geometry
    /// can be built, the point is outside.
    /// </summary>
    private static bool IsPointInsideSolidFill(Stroke candidate, Point point)
    {
        if (!DrawableStrokeMetadata.HasSolidFill(candidate))
        {
            return false;
        }

        List<Point> polygonPoints = new(candidate.StylusPoints.Count);
        foreach (StylusPoint stylusPoint in candidate.StylusPoints)
        {
            polygonPoints.Add(new Point(stylusPoint.X, stylusPoint.Y));
        }

        if (polygonPoints.Count < 3)
        {
            polygonPoints = DrawableStrokeMetadata.ResolveBasePath(candidate).ToList();
        }
        if (polygonPoints.Count < 3)
        {
            polygonPoints = DrawableStrokeMetadata.ResolveSourcePath(candidate).ToList();
        }

        return TryBuildPolygonGeometry(polygonPoints, out MediaGeometry geometry) &&
               geometry.FillContains(point);
    }

    /// <summary>
    /// Collects every interactive canvas stroke that shares the source stroke's element id, so
    /// grouped parts are selected together. If the source has no id, or no match is found, the
    /// group is just the source stroke.
    /// </summary>
    private List<Stroke> BuildDrawableStrokeGroup(Stroke sourceStroke)
    {
        List<Stroke> strokes = [];
        if (DrawableStrokeMetadata.TryGetElementId(sourceStroke, out Guid elementId))
        {
            foreach (Stroke stroke in DrawingCanvas.Strokes)
            {
                if (DrawableStrokeMetadata.TryGetElementId(stroke, out Guid candidateElementId) &&
                    candidateElementId == elementId &&
                    IsStrokeInteractive(stroke))
                {
                    strokes.Add(stroke);
                }
            }
        }

        if (strokes.Count == 0)
        {
            strokes.Add(sourceStroke);
        }

        return strokes;
    }

    /// <summary>
    /// Tests in priority order: each registered resize handle first, then the rotation handle, and
    /// last the selection body as Inside. Handles come before the body because they sit on its
    /// edges. Each handle is an 18 by 18 box centred on its point, so a point hits when it is
    /// within 9 of the centre on both axes.
    /// </summary>
    private bool TryHitTestDrawableResizeHandle(Point point, out DrawableResizeHandle handle)
    {
        handle = DrawableResizeHandle.None;
        if (_selectedDrawableStrokes.Count == 0 || !TryGetDrawableSelectionBounds(out Rect bounds))
        {
            return false;
        }

        foreach (DrawableResizeHandle candidateHandle in _drawableResizeHandles.Keys)
        {
            Point handleCenter = ResolveDrawableResizeHandleCenter(candidateHandle, bounds);
            Rect handleRect = new(handleCenter.X - 9, handleCenter.Y - 9, 18, 18);
            if (handleRect.Contains(point))
            {
                handle = candidateHandle;
                return true;
            }
        }

        // The rotation handle sits 18 right of and 18 above the top-right corner. For bounds with
        // right 300 and top 100, its centre is (318,82), and hits fall within x 309 to 327 and y
        // 73 to 91.
        Point rotationHandleCenter = new(bounds.Right + 18, bounds.Top - 18);
        Rect rotationHandleRect = new(rotationHandleCenter.X - 9, rotationHandleCenter.Y - 9, 18, 18);
        if (rotationHandleRect.Contains(point))
        {
            handle = DrawableResizeHandle.Rotation;
            return true;
        }

        if (bounds.Contains(point))
        {
            handle = DrawableResizeHandle.Inside;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only active when vertex editing is shown and a primary stroke exists. The first vertex
    /// within the radius wins, and index gives its position in the list from
    /// ResolveEditableDrawableVertices.
    /// </summary>
    private bool TryHitTestDrawableVertexHandle(Point point, out Stroke? stroke, out int index)
    {
        stroke = null;
        index = -1;
        if (!ShouldShowDrawableVertexEditing() || !TryGetDrawablePrimaryStroke(out Stroke? editableStroke))
        {
            return false;
        }

        List<Point> vertices = ResolveEditableDrawableVertices(editableStroke!);
        // The radius evaluates to 12. Squared distances are compared, so no square root is needed:
        // an offset of (7,9) gives 49+81=130, which is at most 144 and so is a hit.
        double handleRadius = Math.Max(8d, 12d);
        for (int candidateIndex = 0; candidateIndex < vertices.Count; candidateIndex++)
        {
            double deltaX = vertices[candidateIndex].X - point.X;
            double deltaY = vertices[candidateIndex].Y - point.Y;
            if ((deltaX * deltaX) + (deltaY * deltaY) <= handleRadius * handleRadius)
            {
                stroke = editableStroke;
                index = candidateIndex;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Cursor priority is vertex handle, then resize, rotation or inside handles, then any
    /// interactive stroke. When the tool is not a drawable interaction tool, or drawings are
    /// hidden, it returns false and leaves the cursor as Arrow.
    /// </summary>
    private bool TryResolveDrawableHoverCursor(Point point, out Cursor cursor)
    {
        cursor = Cursors.Arrow;
        if (!IsDrawableInteractionTool(_activeTool) || !_drawingsVisible)
        {
            return false;
        }

        if (TryHitTestDrawableVertexHandle(point, out Stroke? vertexStroke, out int vertexIndex))
        {
            cursor = Cursors.SizeAll;
            return true;
        }

        if (TryHitTestDrawableResizeHandle(point, out DrawableResizeHandle handle))
        {
            cursor = handle switch
            {
                DrawableResizeHandle.Left or DrawableResizeHandle.Right => Cursors.SizeWE,
                DrawableResizeHandle.Top or DrawableResizeHandle.Bottom => Cursors.SizeNS,
                DrawableResizeHandle.TopLeft or DrawableResizeHandle.BottomRight => Cursors.SizeNWSE,
                DrawableResizeHandle.TopRight or DrawableResizeHandle.BottomLeft => Cursors.SizeNESW,
                DrawableResizeHandle.Rotation => Cursors.Hand,
                DrawableResizeHandle.Inside => Cursors.SizeAll,
                _ => Cursors.Arrow
            };
            return true;
        }

        if (TryHitTestInteractiveStroke(point, out Stroke? hoveredStroke))
        {
            cursor = Cursors.Hand;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Picks the single stroke to edit from the selection, ignoring strokes no longer on the
    /// canvas. The ranking puts editable linear shapes first, then strokes with a curve control
    /// point, then strokes with more points, then strokes with larger area.
    /// </summary>
    private bool TryGetDrawablePrimaryStroke(out Stroke? stroke)
    {
        stroke = null;
        List<Stroke> selectedStrokes = _selectedDrawableStrokes
            .Where(DrawingCanvas.Strokes.Contains)
            .ToList();
        if (selectedStrokes.Count == 0)
        {
            return false;
        }

        stroke = selectedStrokes
            .Select(item =>
            {
                bool isLinear = TryResolveEditableLinearCurveShape(item, out LinearCurveShape linearShape);
                // For a linear shape, the area comes from the box around start, end and handle,
                // and the point count is taken as 3. For example, a line from (0,0) to (10,0) with
                // its handle at (5,4) has area 10×4=40.
                Rect linearBounds = isLinear
                    ? ResolveBounds([linearShape.Start, linearShape.End, linearShape.HandlePoint])
                    : Rect.Empty;
                Rect strokeBounds = item.GetBounds();
                double area = isLinear && !linearBounds.IsEmpty
                    ? linearBounds.Width * linearBounds.Height
                    : strokeBounds.Width * strokeBounds.Height;
                return new
                {
                    Stroke = item,
                    IsLinear = isLinear,
                    HasCurveControl = DrawableStrokeMetadata.GetCurveControlPoint(item).HasValue,
                    PointCount = isLinear ? 3 : item.StylusPoints.Count,
                    Area = area
                };
            })
            .OrderByDescending(item => item.IsLinear)
            .ThenByDescending(item => item.HasCurveControl)
            .ThenByDescending(item => item.PointCount)
            .ThenByDescending(item => item.Area)
            .First()
            .Stroke;
        return true;
    }

    /// <summary>
    /// Returns an empty list when vertex editing is off or nothing is selected.
    /// </summary>
    private List<Point> ResolveEditableDrawableVertices()
    {
        if (!ShouldShowDrawableVertexEditing() || !TryGetDrawablePrimaryStroke(out Stroke? stroke))
        {
            return [];
        }

        return ResolveEditableDrawableVertices(stroke!);
    }

    /// <summary>
    /// A linear shape yields three vertices in the order start, handle, end, so index 1 in vertex
    /// hit testing is the curve handle. Any other stroke yields every stylus point.
    /// </summary>
    private List<Point> ResolveEditableDrawableVertices(Stroke stroke)
    {
        if (TryResolveEditableLinearCurveShape(stroke, out LinearCurveShape shape))
        {
            return
            [
                shape.Start,
                shape.HandlePoint,
                shape.End
            ];
        }

        return stroke.StylusPoints
            .Select(point => new Point(point.X, point.Y))
            .ToList();
    }

    /// <summary>
    /// Vertex editing is shown for the multi-point, line, arrow, filled multi-point and highlighter
    /// multi-point tools. With Pen or ArrowPen active, it is shown only when the primary selected
    /// stroke records one of the shape multi-point, line, arrow or filled multi-point tools.
    /// </summary>
    private bool ShouldShowDrawableVertexEditing()
    {
        if (_activeTool is DrawingTool.ShapeMultiPoint or DrawingTool.ShapeLine or DrawingTool.ShapeArrow ||
            _activeTool == DrawingTool.ShapeMultiPointFilled ||
            _activeTool == DrawingTool.HighlighterMultiPoint)
        {
            return true;
        }

        if (_activeTool is not (DrawingTool.Pen or DrawingTool.ArrowPen))
        {
            return false;
        }

        if (TryGetDrawablePrimaryStroke(out Stroke? selectedStroke) &&
            DrawableStrokeMetadata.TryGetTool(selectedStroke!, out DrawingTool strokeTool))
        {
            return strokeTool is DrawingTool.ShapeMultiPoint or DrawingTool.ShapeLine or DrawingTool.ShapeArrow ||
                   strokeTool == DrawingTool.ShapeMultiPointFilled;
        }

        return false;
    }

    /// <summary>
    /// Uses the base path when it has at least two points, and otherwise the stylus points. Fewer
    /// than two points rules the stroke out. A stroke counts as linear when its recorded tool is
    /// ShapeLine or ShapeArrow, or when its family is Shapes and it has a curve control point or
    /// exactly two path points.
    /// </summary>
    private bool TryResolveEditableLinearCurveShape(Stroke stroke, out LinearCurveShape shape)
    {
        shape = default;
        Point? controlPoint = DrawableStrokeMetadata.GetCurveControlPoint(stroke);
        IReadOnlyList<Point> path = DrawableStrokeMetadata.ResolveBasePath(stroke);
        if (path.Count < 2)
        {
            path = stroke.StylusPoints.Select(p => new Point(p.X, p.Y)).ToList();
        }

        if (path.Count < 2)
        {
            return false;
        }

        bool isLinearByTool = DrawableStrokeMetadata.TryGetTool(stroke, out DrawingTool strokeTool) &&
                              strokeTool is DrawingTool.ShapeLine or DrawingTool.ShapeArrow;
        bool hasCurveControl = controlPoint.HasValue;
        bool isLinearByFamilyWithStaleControl = DrawableStrokeMetadata.TryGetFamily(stroke, out DrawableToolFamily strokeFamily) &&
                                               strokeFamily == DrawableToolFamily.Shapes &&
                                               (hasCurveControl || path.Count == 2);
        if (!isLinearByTool && !isLinearByFamilyWithStaleControl)
        {
            return false;
        }

        shape = LinearCurveShape.FromPath(path, controlPoint);
        return true;
    }

    /// <summary>
    /// Moves only the edges that belong to the dragged handle. Example: starting from (0,0,100,50),
    /// dragging Right by +20 gives right 120 and a result of (0,0,120,50). Inside, Rotation and
    /// None move no edge.
    /// </summary>
    private static Rect ComputeResizedBounds(
        Rect startBounds,
        DrawableResizeHandle handle,
        Point dragStart,
        Point dragCurrent,
        ModifierKeys modifiers)
    {
        double left = startBounds.Left;
        double top = startBounds.Top;
        double right = startBounds.Right;
        double bottom = startBounds.Bottom;

        double deltaX = dragCurrent.X - dragStart.X;
        double deltaY = dragCurrent.Y - dragStart.Y;

        switch (handle)
        {
            case DrawableResizeHandle.Left:
            case DrawableResizeHandle.TopLeft:
            case DrawableResizeHandle.BottomLeft:
                left += deltaX;
                break;
            case DrawableResizeHandle.Right:
            case DrawableResizeHandle.TopRight:
            case DrawableResizeHandle.BottomRight:
                right += deltaX;
                break;
        }

        switch (handle)
        {
            case DrawableResizeHandle.Top:
            case DrawableResizeHandle.TopLeft:
            case DrawableResizeHandle.TopRight:
                top += deltaY;
                break;
            case DrawableResizeHandle.Bottom:
            case DrawableResizeHandle.BottomRight:
            case DrawableResizeHandle.BottomLeft:
                bottom += deltaY;
                break;
        }

        // With Ctrl held, the dragged edge's distance from the start centre is mirrored to the
        // opposite side, with a minimum of 1. In the example above, the centre x is 50 and the
        // half width is 70, so left becomes -20 and right 120.
        bool center = modifiers.HasFlag(ModifierKeys.Control);
        if (center)
        {
            double centerX = startBounds.Left + (startBounds.Width / 2d);
            double centerY = startBounds.Top + (startBounds.Height / 2d);

            if (handle is DrawableResizeHandle.Left or DrawableResizeHandle.Right
                or DrawableResizeHandle.TopLeft or DrawableResizeHandle.TopRight
                or DrawableResizeHandle.BottomLeft or DrawableResizeHandle.BottomRight)
            {
                double halfWidth = Math.Max(1d, Math.Abs((handle is DrawableResizeHandle.Left or DrawableResizeHandle.TopLeft or DrawableResizeHandle.BottomLeft ? left : right) - centerX));
                left = centerX - halfWidth;
                right = centerX + halfWidth;
            }

            if (handle is DrawableResizeHandle.Top or DrawableResizeHandle.Bottom
                or DrawableResizeHandle.TopLeft or DrawableResizeHandle.TopRight
                or DrawableResizeHandle.BottomLeft or DrawableResizeHandle.BottomRight)
            {
                double halfHeight = Math.Max(1d, Math.Abs((handle is DrawableResizeHandle.Top or DrawableResizeHandle.TopLeft or DrawableResizeHandle.TopRight ? top : bottom) - centerY));
                top = centerY - halfHeight;
                bottom = centerY + halfHeight;
            }
        }

        // Dragging an edge past the opposite one reverses the corners; building the Rect from two
        // points orders them again.
        Rect candidate = NormalizeRect(new Rect(new Point(left, top), new Point(right, bottom)));
        // Shift keeps the start aspect ratio. The step is skipped when the start or candidate has
        // zero width or height, because the ratio would divide by zero.
        if (!modifiers.HasFlag(ModifierKeys.Shift) || startBounds.Width <= 0d || startBounds.Height <= 0d)
        {
            return candidate;
        }

        double aspect = startBounds.Width / startBounds.Height;
        double resizedWidth = candidate.Width;
        double resizedHeight = candidate.Height;
        if (resizedHeight <= double.Epsilon || resizedWidth <= double.Epsilon)
        {
            return candidate;
        }

        // Whichever dimension is too long for the ratio is shortened. With aspect 2 (100×50), a
        // 120×50 candidate has ratio 2.4, so its width becomes 100; an 80×50 candidate has ratio
        // 1.6, so its height becomes 40.
        if (resizedWidth / resizedHeight > aspect)
        {
            resizedWidth = resizedHeight * aspect;
        }
        else
        {
            resizedHeight = resizedWidth / aspect;
        }

        // In centred mode, the adjusted box keeps the candidate's centre.
        if (center)
        {
            Point centerPoint = new(candidate.Left + (candidate.Width / 2d), candidate.Top + (candidate.Height / 2d));
            return new Rect(
                centerPoint.X - (resizedWidth / 2d),
                centerPoint.Y - (resizedHeight / 2d),
                resizedWidth,
                resizedHeight);
        }

        // Otherwise, the side opposite the dragged one stays fixed. For left-side handles, the
        // right edge is kept and the box extends leftward. For example, a candidate with right
        // edge 100 and width 100 gives left 0. Top-side handles keep the bottom edge in the same
        // way.
        double resizedLeft = handle is DrawableResizeHandle.Left or DrawableResizeHandle.TopLeft or DrawableResizeHandle.BottomLeft
            ? candidate.Right
            : candidate.Left;
        double resizedTop = handle is DrawableResizeHandle.Top or DrawableResizeHandle.TopLeft or DrawableResizeHandle.TopRight
            ? candidate.Bottom
            : candidate.Top;

        resizedLeft = handle is DrawableResizeHandle.Left or DrawableResizeHandle.TopLeft or DrawableResizeHandle.BottomLeft
            ? resizedLeft - resizedWidth
            : resizedLeft;
        resizedTop = handle is DrawableResizeHandle.Top or DrawableResizeHandle.TopLeft or DrawableResizeHandle.TopRight
            ? resizedTop - resizedHeight
            : resizedTop;

        return new Rect(resizedLeft, resizedTop, resizedWidth, resizedHeight);
    }

    /// <summary>
    /// Any shape text being edited is committed first. Old highlights are restored before the set
    /// is cleared, so their original attributes are not lost. Each new stroke is then highlighted.
    /// </summary>
    private void SetSelectedDrawableStrokes(List<Stroke> strokes)
    {
        if (IsShapeTextEditing)
        {
            CommitShapeTextEditing();
        }

        RestoreAllSelectedDrawableVisuals();
        _selectedDrawableStrokes.Clear();
        foreach (Stroke stroke in strokes)
        {
            _selectedDrawableStrokes.Add(stroke);
            ApplySelectedDrawableVisual(stroke);
        }

        RefreshDrawableSelectionVisuals();
    }

    /// <summary>
    /// Resets every piece of drag, transform, vertex and resize state along with the selection, so
    /// the next interaction starts from nothing.
    /// </summary>
    private void ClearDrawableInteractionSelection()
    {
        if (IsShapeTextEditing)
        {
            CommitShapeTextEditing();
        }

        RestoreAllSelectedDrawableVisuals();
        _isDrawableDragPending = false;
        _isDrawableDragging = false;
        _selectedDrawableStrokes.Clear();
        _drawableDragBasePoints.Clear();
        _drawableTransformBasePoints.Clear();
        _drawableTransformDashSegments.Clear();
        _drawableTransformBaseCurveControlPoints.Clear();
        _drawableEditMode = DrawableEditMode.None;
        _activeDrawableResizeHandle = DrawableResizeHandle.None;
        _activeDrawableVertexStroke = null;
        _activeDrawableVertexIndex = -1;
        _activeDrawableLinearShapeBase = null;
        _drawableTransformBeforeSnapshot = null;
        _drawableTransformDirty = false;
        RefreshDrawableSelectionVisuals();
    }

    /// <summary>
    /// Skips strokes that are not on the canvas or are already highlighted. The second check stops
    /// the lightened attributes from being saved as the original. A clone is stored as the
    /// original, and the stroke gets a copy with a lightened colour.
    /// </summary>
    private void ApplySelectedDrawableVisual(Stroke stroke)
    {
        if (!DrawingCanvas.Strokes.Contains(stroke) || _selectedDrawableOriginalAttributes.ContainsKey(stroke))
        {
            return;
        }

        DrawingAttributes original = stroke.DrawingAttributes.Clone();
        _selectedDrawableOriginalAttributes[stroke] = original;
        DrawingAttributes highlightedAttributes = original.Clone();
        highlightedAttributes.Color = LightenSelectionColor(original.Color);
        stroke.DrawingAttributes = highlightedAttributes;
    }

    /// <summary>
    /// Strokes no longer on the canvas lose their stored original without being reassigned.
    /// </summary>
    private void RestoreSelectedDrawableVisual(Stroke stroke)
    {
        if (!_selectedDrawableOriginalAttributes.TryGetValue(stroke, out DrawingAttributes? attributes))
        {
            return;
        }

        if (DrawingCanvas.Strokes.Contains(stroke))
        {
            stroke.DrawingAttributes = attributes.Clone();
        }

        _selectedDrawableOriginalAttributes.Remove(stroke);
    }

    /// <summary>
    /// Restores a clone of the stored attributes to each highlighted stroke still on the canvas,
    /// then forgets all stored originals.
    /// </summary>
    private void RestoreAllSelectedDrawableVisuals()
    {
        if (_selectedDrawableOriginalAttributes.Count == 0)
        {
            return;
        }

        foreach ((Stroke stroke, DrawingAttributes attributes) in _selectedDrawableOriginalAttributes)
        {
            if (DrawingCanvas.Strokes.Contains(stroke))
            {
                stroke.DrawingAttributes = attributes.Clone();
            }
        }

        _selectedDrawableOriginalAttributes.Clear();
    }

    /// <summary>
    /// Returns the element id only for strokes in the Marker family; any other stroke, or a stroke
    /// without an id, gives null.
    /// </summary>
    private Guid? TryGetHighlightId(Stroke stroke)
    {
        if (!DrawableStrokeMetadata.TryGetFamily(stroke, out DrawableToolFamily family) ||
            family != DrawableToolFamily.Marker ||
            !DrawableStrokeMetadata.TryGetElementId(stroke, out Guid highlightId))
        {
            return null;
        }

        return highlightId;
    }

}
