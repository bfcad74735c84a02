/*
 * Draws the dashed highlight around the move tool's current selection, snaps dragged elements to
 * other elements on the overlay, and saves or restores the per-slot editing state. The highlight
 * path resolves the selected strokes, text, focus regions, counters and post-its to their current
 * bounds, pruning selections whose element no longer exists. Each drag filter shifts the dragged
 * element's starting bounds by the proposed delta and asks the snap service for a correction
 * against every other element. The same filters draw or hide the guide lines. The slot methods
 * copy the live histories, background and undo stacks into a SlotRuntimeState and later rebuild
 * those live structures from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Interop;
using System.Windows.Media;
using QuickPen.App.Domain;
using QuickPen.App.Snapping;
using Forms = System.Windows.Forms;
using WpfDataFormats = System.Windows.DataFormats;
using WpfClipboard = System.Windows.Clipboard;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow
{
    private void UpdateMoveSelectionHighlight()
    {
        // The colour sample point follows the lasso tip while a lasso is being drawn, and
        // otherwise follows the last drag point.
        Point highlightAnchor = _isMoveSelectionInProgress && _moveSelectionLassoPoints.Count > 0
            ? _moveSelectionLassoPoints[^1]
            : _moveDragLastPoint;

        // While a lasso or drag is active, the refresh check updates the shared last-time,
        // last-point and has-sample fields through ref. A false answer leaves the current
        // highlight untouched. Outside those states the highlight is always rebuilt.
        if ((_isMoveSelectionInProgress || _isMoveDragPending || _isMoveDragging)
            && !ShouldRefreshSelectionVisual(
                ref _lastMoveSelectionVisualUtc,
                ref _lastMoveSelectionVisualPoint,
                ref _hasMoveSelectionVisualSample,
                highlightAnchor))
        {
            return;
        }

        // ToList forces the lazy enumerator to run to completion, which also removes selections
        // that point to deleted elements before the count check.
        List<Rect> selectionBounds = ResolveMoveSelectionBounds().ToList();
        if (selectionBounds.Count == 0)
        {
            _moveGroupBounds = Rect.Empty;
            _moveSelectionHighlightPath.Visibility = Visibility.Collapsed;
            _moveSelectionHighlightPath.Data = null;
            _moveSelectionGroupBoundsPath.Visibility = Visibility.Collapsed;
            _moveSelectionGroupBoundsPath.Data = null;
            // With nothing left selected, both paths are cleared and the tool that was active
            // before a middle-button move selection gets a chance to come back.
            TryRestoreToolAfterMiddleMoveSelectionClears();
            return;
        }

        GeometryGroup geometry = new();
        Rect? combinedBounds = null;

        foreach (Rect bounds in selectionBounds)
        {
            // Zero-size bounds add no outline and do not widen the group rectangle.
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                continue;
            }

            // The outline grows by 2 DIP on each side. For example, bounds (10,10,20,30) become
            // (8,8,24,34), so the dashes do not overlap the element's edge.
            Rect inflated = new(bounds.X - 2, bounds.Y - 2, bounds.Width + 4, bounds.Height + 4);
            geometry.Children.Add(new RectangleGeometry(inflated, 4, 4));
            combinedBounds = combinedBounds.HasValue
                ? Rect.Union(combinedBounds.Value, inflated)
                : inflated;
        }

        // This is reached when every resolved bound had zero width or height. Both paths are
        // hidden, but their Data is kept and the tool-restore step is not run.
        if (!combinedBounds.HasValue)
        {
            _moveGroupBounds = Rect.Empty;
            _moveSelectionHighlightPath.Visibility = Visibility.Collapsed;
            _moveSelectionGroupBoundsPath.Visibility = Visibility.Collapsed;
            return;
        }

        _moveGroupBounds = combinedBounds.Value;
        // The colour is sampled at the centre of the group rectangle. For a group at (8,8,24,34)
        // the sample point is (20,25) in window DIPs, converted to global pixels first.
        ApplyAdaptiveMoveDashedColors(new Point(
            _moveGroupBounds.Left + (_moveGroupBounds.Width / 2d),
            _moveGroupBounds.Top + (_moveGroupBounds.Height / 2d)));
        _moveSelectionHighlightPath.Data = geometry;
        _moveSelectionHighlightPath.Visibility = Visibility.Visible;

        // The group outline uses a larger corner radius (6) than the per-item outlines (4). It
        // encloses the union of all inflated rectangles.
        _moveSelectionGroupBoundsPath.Data = new RectangleGeometry(_moveGroupBounds, 6, 6);
        _moveSelectionGroupBoundsPath.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The resolver picks the dash colour at the given screen point. That one colour is applied to
    /// the stroke brushes of the lasso, the per-item highlight and the group outline, so all three
    /// always match.
    /// </summary>
    private void ApplyAdaptiveMoveDashedColors(Point samplePointInWindowDip)
    {
        Color dashColor = AdaptiveDashColorResolver.ResolveDashColor(ConvertWindowPointToGlobalPixels(samplePointInWindowDip));
        // Pure black dashes get a black fill and any other colour gets a white fill. Either fill
        // uses alpha 26 of 255, about 10% opacity.
        Color fillColor = dashColor.R == 0 && dashColor.G == 0 && dashColor.B == 0
            ? Color.FromArgb(26, 0, 0, 0)
            : Color.FromArgb(26, 255, 255, 255);

        _moveLassoStrokeBrush.Color = dashColor;
        _moveLassoFillBrush.Color = fillColor;
        _moveHighlightStrokeBrush.Color = dashColor;
        _moveHighlightFillBrush.Color = fillColor;
        _moveGroupStrokeBrush.Color = dashColor;
    }

    /// <summary>
    /// This iterator runs lazily and prunes as a side effect: an id or stroke whose element is gone
    /// is removed from its selection set and yields nothing. Each loop walks a ToList copy, so
    /// removing from the live set during iteration is allowed.
    /// </summary>
    private IEnumerable<Rect> ResolveMoveSelectionBounds()
    {
        foreach (Stroke stroke in _moveSelectedStrokes.ToList())
        {
            if (!DrawingCanvas.Strokes.Contains(stroke))
            {
                _moveSelectedStrokes.Remove(stroke);
                continue;
            }

            // Stroke bounds are yielded as-is, including empty or zero-size ones. The caller skips
            // those.
            yield return stroke.GetBounds();
        }

        if (_moveSelectedTextIds.Count > 0)
        {
            // The lookup table is built only when text is selected. ToDictionary needs unique ids
            // and throws if the text tool reports the same id twice. The focus, counter and
            // post-it blocks below follow the same pattern.
            var textById = _textTool.GetElementBounds().ToDictionary(item => item.Id, item => item.Bounds);
            foreach (Guid id in _moveSelectedTextIds.ToList())
            {
                if (!textById.TryGetValue(id, out Rect bounds))
                {
                    _moveSelectedTextIds.Remove(id);
                    continue;
                }

                yield return bounds;
            }
        }

        if (_moveSelectedFocusIds.Count > 0)
        {
            var focusById = _focusTool.GetRegionBounds().ToDictionary(item => item.Id, item => item.Bounds);
            foreach (Guid id in _moveSelectedFocusIds.ToList())
            {
                if (!focusById.TryGetValue(id, out Rect bounds))
                {
                    _moveSelectedFocusIds.Remove(id);
                    continue;
                }

                yield return bounds;
            }
        }

        if (_moveSelectedCounterIds.Count > 0)
        {
            var counterById = _counterTool.GetMarkerBounds().ToDictionary(item => item.Id, item => item.Bounds);
            foreach (Guid id in _moveSelectedCounterIds.ToList())
            {
                if (!counterById.TryGetValue(id, out Rect bounds))
                {
                    _moveSelectedCounterIds.Remove(id);
                    continue;
                }

                yield return bounds;
            }
        }

        if (_moveSelectedPostItIds.Count > 0)
        {
            var postById = _postItTool.GetItemBounds().ToDictionary(item => item.Id, item => item.Bounds);
            foreach (Guid id in _moveSelectedPostItIds.ToList())
            {
                if (!postById.TryGetValue(id, out Rect bounds))
                {
                    _moveSelectedPostItIds.Remove(id);
                    continue;
                }

                yield return bounds;
            }
        }
    }

    /// <summary>
    /// Snap candidates for a move-tool drag are every element except the ones being moved, so the
    /// selection never snaps to itself.
    /// </summary>
    private IEnumerable<ISnappable> EnumerateMoveSnapTargets()
    {
        foreach (Stroke stroke in DrawingCanvas.Strokes)
        {
            if (_moveSelectedStrokes.Contains(stroke))
            {
                continue;
            }

            // Strokes in the expiring set are skipped so that elements do not snap to ink that is
            // about to disappear.
            if (_expiringStrokes.Contains(stroke))
            {
                continue;
            }

            Rect bounds = stroke.GetBounds();
            // Empty or zero-size stroke bounds are skipped because they give no usable edges or
            // centre to align with. Bounds from the other tools are passed through unchecked.
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            {
                continue;
            }

            yield return new SnapTarget(bounds);
        }

        foreach (TextToolController.TextElementBounds item in _textTool.GetElementBounds())
        {
            if (_moveSelectedTextIds.Contains(item.Id))
            {
                continue;
            }

            yield return new SnapTarget(item.Bounds);
        }

        foreach (FocusToolController.FocusRegionBounds item in _focusTool.GetRegionBounds())
        {
            if (_moveSelectedFocusIds.Contains(item.Id))
            {
                continue;
            }

            yield return new SnapTarget(item.Bounds);
        }

        foreach (CounterToolController.CounterBoundsItem item in _counterTool.GetMarkerBounds())
        {
            if (_moveSelectedCounterIds.Contains(item.Id))
            {
                continue;
            }

            yield return new SnapTarget(item.Bounds);
        }

        foreach (PostItToolController.PostItBoundsItem item in _postItTool.GetItemBounds())
        {
            if (_moveSelectedPostItIds.Contains(item.Id))
            {
                continue;
            }

            yield return new SnapTarget(item.Bounds);
        }
    }

    /// <summary>
    /// Snap candidates for editing selected drawable strokes. Only the selected strokes are
    /// excluded; every text, focus, counter and post-it element counts as a target.
    /// </summary>
    private IEnumerable<ISnappable> EnumerateDrawableEditSnapTargets()
    {
        // The selection is copied into a HashSet so each per-stroke lookup costs a hash check.
        // When nothing is selected the set is null and the check is skipped.
        HashSet<Stroke>? excluded = _selectedDrawableStrokes.Count > 0
            ? new HashSet<Stroke>(_selectedDrawableStrokes)
            : null;

        foreach (Stroke stroke in DrawingCanvas.Strokes)
        {
            if (excluded is not null && excluded.Contains(stroke))
            {
                continue;
            }

            if (_expiringStrokes.Contains(stroke))
            {
                continue;
            }

            Rect bounds = stroke.GetBounds();
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            {
                continue;
            }

            yield return new SnapTarget(bounds);
        }

        foreach (TextToolController.TextElementBounds item in _textTool.GetElementBounds())
        {
            yield return new SnapTarget(item.Bounds);
        }

        foreach (FocusToolController.FocusRegionBounds item in _focusTool.GetRegionBounds())
        {
            yield return new SnapTarget(item.Bounds);
        }

        foreach (CounterToolController.CounterBoundsItem item in _counterTool.GetMarkerBounds())
        {
            yield return new SnapTarget(item.Bounds);
        }

        foreach (PostItToolController.PostItBoundsItem item in _postItTool.GetItemBounds())
        {
            yield return new SnapTarget(item.Bounds);
        }
    }

    /// <summary>
    /// Ctrl held, snapping turned off, or empty start bounds each bypass snapping. In those cases
    /// the guides are hidden and the raw delta is returned unchanged.
    /// </summary>
    private (double dx, double dy) OnCounterToolMoveDragFilter(Guid draggedId, Rect startBounds, double dx, double dy)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || !_snapSettings.Enabled || startBounds.IsEmpty)
        {
            UpdateSnapGuides(SnapResult.None);
            return (dx, dy);
        }

        // The candidate is the element's starting rectangle moved by the full drag delta, so
        // snapping is always judged from the drag origin and not from the previous frame.
        var candidateRect = new Rect(startBounds.X + dx, startBounds.Y + dy, startBounds.Width, startBounds.Height);
        var result = _snapService.GetSnapOffset(
            new SnapTarget(candidateRect),
            EnumerateCounterEditSnapTargets(draggedId),
            _snapSettings,
            GetCanvasCenterForSnap());

        UpdateSnapGuides(result);
        // The correction is added per axis, only where that axis snapped. For example, dx=10 with
        // OffsetX=-3 gives 7, while dy passes through untouched if HasSnapY is false.
        return (result.HasSnapX ? dx + result.OffsetX : dx, result.HasSnapY ? dy + result.OffsetY : dy);
    }

    /// <summary>
    /// Snap candidates for a single counter drag: all elements except the counter with the given
    /// id, minus expiring and degenerate strokes.
    /// </summary>
    private IEnumerable<ISnappable> EnumerateCounterEditSnapTargets(Guid excludedCounterId)
    {
        foreach (Stroke stroke in DrawingCanvas.Strokes)
        {
            if (_expiringStrokes.Contains(stroke))
            {
                continue;
            }

            Rect bounds = stroke.GetBounds();
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            {
                continue;
            }

            yield return new SnapTarget(bounds);
        }

        foreach (TextToolController.TextElementBounds item in _textTool.GetElementBounds())
        {
            yield return new SnapTarget(item.Bounds);
        }

        foreach (FocusToolController.FocusRegionBounds item in _focusTool.GetRegionBounds())
        {
            yield return new SnapTarget(item.Bounds);
        }

        foreach (CounterToolController.CounterBoundsItem item in _counterTool.GetMarkerBounds())
        {
            if (item.Id == excludedCounterId)
            {
                continue;
            }

            yield return new SnapTarget(item.Bounds);
        }

        foreach (PostItToolController.PostItBoundsItem item in _postItTool.GetItemBounds())
        {
            yield return new SnapTarget(item.Bounds);
        }
    }

    /// <summary>
    /// This mirrors the counter drag filter but collects targets that exclude the dragged post-it.
    /// </summary>
    private (double dx, double dy) OnPostItToolMoveDragFilter(Guid draggedId, Rect startBounds, double dx, double dy)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || !_snapSettings.Enabled || startBounds.IsEmpty)
        {
            UpdateSnapGuides(SnapResult.None);
            return (dx, dy);
        }

        var candidateRect = new Rect(startBounds.X + dx, startBounds.Y + dy, startBounds.Width, startBounds.Height);
        var result = _snapService.GetSnapOffset(
            new SnapTarget(candidateRect),
            EnumeratePostItEditSnapTargets(draggedId),
            _snapSettings,
            GetCanvasCenterForSnap());

        UpdateSnapGuides(result);
        return (result.HasSnapX ? dx + result.OffsetX : dx, result.HasSnapY ? dy + result.OffsetY : dy);
    }

    /// <summary>
    /// Snap candidates for a single post-it drag: every element except the post-it with the given
    /// id.
    /// </summary>
    private IEnumerable<ISnappable> EnumeratePostItEditSnapTargets(Guid excludedPostItId)
    {
        foreach (Stroke stroke in DrawingCanvas.Strokes)
        {
            if (_expiringStrokes.Contains(stroke))
            {
                continue;
            }

            Rect bounds = stroke.GetBounds();
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            {
                continue;
            }

            yield return new SnapTarget(bounds);
        }

        foreach (TextToolController.TextElementBounds item in _textTool.GetElementBounds())
        {
            yield return new SnapTarget(item.Bounds);
        }

        foreach (FocusToolController.FocusRegionBounds item in _focusTool.GetRegionBounds())
        {
            yield return new SnapTarget(item.Bounds);
        }

        foreach (CounterToolController.CounterBoundsItem item in _counterTool.GetMarkerBounds())
        {
            yield return new SnapTarget(item.Bounds);
        }

        foreach (PostItToolController.PostItBoundsItem item in _postItTool.GetItemBounds())
        {
            if (item.Id == excludedPostItId)
            {
                continue;
            }

            yield return new SnapTarget(item.Bounds);
        }
    }

    /// <summary>
    /// This mirrors the counter drag filter but collects targets that exclude the dragged text
    /// element.
    /// </summary>
    private (double dx, double dy) OnTextToolMoveDragFilter(Guid draggedId, Rect startBounds, double dx, double dy)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || !_snapSettings.Enabled || startBounds.IsEmpty)
        {
            UpdateSnapGuides(SnapResult.None);
            return (dx, dy);
        }

        var candidateRect = new Rect(startBounds.X + dx, startBounds.Y + dy, startBounds.Width, startBounds.Height);
        var result = _snapService.GetSnapOffset(
            new SnapTarget(candidateRect),
            EnumerateTextEditSnapTargets(draggedId),
            _snapSettings,
            GetCanvasCenterForSnap());

        UpdateSnapGuides(result);
        return (result.HasSnapX ? dx + result.OffsetX : dx, result.HasSnapY ? dy + result.OffsetY : dy);
    }

    /// <summary>
    /// Snap candidates for a single text drag: every element except the text element with the given
    /// id.
    /// </summary>
    private IEnumerable<ISnappable> EnumerateTextEditSnapTargets(Guid excludedTextId)
    {
        foreach (Stroke stroke in DrawingCanvas.Strokes)
        {
            if (_expiringStrokes.Contains(stroke))
            {
                continue;
            }

            Rect bounds = stroke.GetBounds();
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            {
                continue;
            }

            yield return new SnapTarget(bounds);
        }

        foreach (TextToolController.TextElementBounds item in _textTool.GetElementBounds())
        {
            if (item.Id == excludedTextId)
            {
                continue;
            }

            yield return new SnapTarget(item.Bounds);
        }

        foreach (FocusToolController.FocusRegionBounds item in _focusTool.GetRegionBounds())
        {
            yield return new SnapTarget(item.Bounds);
        }

        foreach (CounterToolController.CounterBoundsItem item in _counterTool.GetMarkerBounds())
        {
            yield return new SnapTarget(item.Bounds);
        }

        foreach (PostItToolController.PostItBoundsItem item in _postItTool.GetItemBounds())
        {
            yield return new SnapTarget(item.Bounds);
        }
    }

    /// <summary>
    /// The canvas centre is offered to the snap service as an extra alignment point. For an 800×600
    /// canvas it is (400,300).
    /// </summary>
    private Point? GetCanvasCenterForSnap()
    {
        double width = DrawingCanvas.ActualWidth;
        double height = DrawingCanvas.ActualHeight;
        // Before layout, the actual size is 0. Returning null then avoids offering a bogus centre
        // at the origin.
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        return new Point(width / 2, height / 2);
    }

    private void UpdateSnapGuides(SnapResult result)
    {
        // A vertical guide appears only when the X axis snapped and the service also supplied a
        // guide position. Otherwise it is collapsed, so stale guides from an earlier frame
        // disappear.
        if (result.HasSnapX && result.GuideX.HasValue)
        {
            double x = result.GuideX.Value;
            _snapGuideVerticalLine.X1 = x;
            _snapGuideVerticalLine.X2 = x;
            _snapGuideVerticalLine.Y1 = 0;
            // The guide spans the full height of the move-selection layer. If that layer has not
            // been laid out yet, it falls back to the window's height.
            _snapGuideVerticalLine.Y2 = MoveSelectionLayer.ActualHeight > 0 ? MoveSelectionLayer.ActualHeight : ActualHeight;
            _snapGuideVerticalLine.Visibility = Visibility.Visible;
        }
        else
        {
            _snapGuideVerticalLine.Visibility = Visibility.Collapsed;
        }

        if (result.HasSnapY && result.GuideY.HasValue)
        {
            double y = result.GuideY.Value;
            _snapGuideHorizontalLine.Y1 = y;
            _snapGuideHorizontalLine.Y2 = y;
            _snapGuideHorizontalLine.X1 = 0;
            // The horizontal guide runs across the layer's width, with the same fallback to the
            // window's width before layout.
            _snapGuideHorizontalLine.X2 = MoveSelectionLayer.ActualWidth > 0 ? MoveSelectionLayer.ActualWidth : ActualWidth;
            _snapGuideHorizontalLine.Visibility = Visibility.Visible;
        }
        else
        {
            _snapGuideHorizontalLine.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Slots are numbered 1 through 9 inclusive. Slots that already exist keep their documents, and
    /// no slot 0 is created.
    /// </summary>
    private void EnsureAllSlotDocumentsInitialized()
    {
        for (int slot = 1; slot <= 9; slot++)
        {
            if (!_slotDocumentsByIndex.ContainsKey(slot))
            {
                _slotDocumentsByIndex[slot] = new SlotDocument();
            }
        }
    }

    private void SaveActiveSlotRuntime()
    {
        // All nine slots are filled first, so the dictionary stays complete even when the active
        // index is saved for the first time.
        EnsureAllSlotDocumentsInitialized();
        // Runtime state and document content are stored under the same active index. A later
        // switch back to this slot therefore finds both.
        _slotRuntimeByIndex[_activeSlotIndex] = CaptureCurrentSlotRuntime();
        _slotDocumentsByIndex[_activeSlotIndex] = CaptureCurrentSlotDocument();
    }

    private SlotRuntimeState CaptureCurrentSlotRuntime()
    {
        // Each ToList takes a new list of the stack as it stands now, so later pushes and pops on
        // the live stacks do not change this capture. The background is cloned for the same
        // reason, while history entries inside the lists are not cloned here.
        return new SlotRuntimeState(
            CaptureMoveToolSnapshot(),
            _history.CaptureState(),
            _textTool.CaptureHistoryState(),
            _counterTool.CaptureHistoryState(),
            _focusTool.CaptureHistoryState(),
            CloneBackground(_activeBackground),
            _backgroundUndoStack.ToList(),
            _backgroundRedoStack.ToList(),
            _moveUndoStack.ToList(),
            _moveRedoStack.ToList(),
            _globalUndoStack.ToList(),
            _globalRedoStack.ToList());
    }

    private void ApplySlotRuntime(SlotRuntimeState runtime)
    {
        // The move-tool snapshot is restored first, then the stroke, text, counter and focus
        // histories, each from its own captured state.
        RestoreMoveToolSnapshot(runtime.Snapshot);
        _history.RestoreState(runtime.StrokeHistory);
        _textTool.RestoreHistoryState(runtime.TextHistory);
        _counterTool.RestoreHistoryState(runtime.CounterHistory);
        _focusTool.RestoreHistoryState(runtime.FocusHistory);

        // The stored background is cloned again, so edits in the restored slot cannot change the
        // saved runtime, and the same runtime could be applied more than once.
        _activeBackground = CloneBackground(runtime.Background);
        // The background visual is re-rendered because assigning the field alone does not update
        // what is shown.
        RenderBackgroundVisual();

        // Each stack is cleared and refilled with AddLast in the order the capture's ToList
        // produced. This keeps the same end as the top after a capture-and-apply round trip.
        _backgroundUndoStack.Clear();
        foreach (BackgroundHistoryEntry entry in runtime.BackgroundUndo)
        {
            // Background history entries are rebuilt with cloned before and after states, so the
            // live undo stack shares no background objects with the saved runtime.
            _backgroundUndoStack.AddLast(new BackgroundHistoryEntry(
                CloneBackground(entry.Before),
                CloneBackground(entry.After)));
        }

        _backgroundRedoStack.Clear();
        foreach (BackgroundHistoryEntry entry in runtime.BackgroundRedo)
        {
            _backgroundRedoStack.AddLast(new BackgroundHistoryEntry(
                CloneBackground(entry.Before),
                CloneBackground(entry.After)));
        }

        _moveUndoStack.Clear();
        foreach (MoveToolHistoryEntry entry in runtime.MoveUndo)
        {
            // Move history entries are added as the same objects held by the runtime, without
            // cloning.
            _moveUndoStack.AddLast(entry);
        }

        _moveRedoStack.Clear();
        foreach (MoveToolHistoryEntry entry in runtime.MoveRedo)
        {
            _moveRedoStack.AddLast(entry);
        }

        // The global undo and redo lists are rebuilt last, in the same order.
        _globalUndoStack.Clear();
        foreach (GlobalUndoOperationKind operation in runtime.GlobalUndo)
        {
            _globalUndoStack.AddLast(operation);
        }

        _globalRedoStack.Clear();
        foreach (GlobalUndoOperationKind operation in runtime.GlobalRedo)
        {
            _globalRedoStack.AddLast(operation);
        }
    }
}
