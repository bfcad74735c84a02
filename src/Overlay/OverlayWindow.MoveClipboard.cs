/*
 * Handles duplicate, copy and paste shortcuts for the overlay's selections, and runs the Move
 * tool's lasso selection, translation and drag completion. The _moveSelected* lists are the state
 * everything shares: lasso selection, duplicates and promotion write them, while translation,
 * highlight and escape read or clear them. Each duplicate or paste path takes a Move tool snapshot
 * before any change, clones the items, requests move mode, selects the clones offset by 20 on each
 * axis, then pushes the before/after pair as one history entry. A lasso runs BeginMoveSelection,
 * then AppendMoveSelectionPoint and RenderMoveSelectionPreview per point, then
 * FinalizeMoveSelection, which may hand a single-item selection back to the tool that owns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using QuickPen.App.Domain;
using QuickPen.App.Snapping;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow
{
    /// <summary>
    /// Returns true when something was duplicated, so the caller can treat the shortcut as handled.
    /// The sources are tried in priority order (move selection, drawable selection, text, focus),
    /// and the first success ends the search, so only one source is duplicated per press.
    /// </summary>
    private bool HandleDuplicateSelectionShortcut()
    {
        // While the text tool or the counter tool is editing text, returns false so the key press
        // goes to the editor instead of duplicating.
        if (_textTool.IsEditing || _counterTool.IsTextEditingActive)
        {
            return false;
        }

        if (HandleMoveSelectionDuplicate())
        {
            return true;
        }

        if (HandleDrawableSelectionDuplicate())
        {
            return true;
        }

        if (HandleTextSelectionDuplicate())
        {
            return true;
        }

        if (HandleFocusSelectionDuplicate())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Copy stores references to the selected strokes and the ids of other items, not clones.
    /// Duplication happens at paste time, so an item changed between copy and paste is pasted in
    /// its changed form, and one deleted in between is skipped.
    /// </summary>
    private bool HandleCopySelectionShortcut()
    {
        if (_textTool.IsEditing || _counterTool.IsTextEditingActive)
        {
            return false;
        }

        var strokes = new List<Stroke>();
        var textIds = new List<Guid>();
        var focusIds = new List<Guid>();
        var counterIds = new List<Guid>();

        // Uses the same source priority as the duplicate shortcut. Drawable strokes count only
        // while a drawable interaction tool is active.
        if (HasMoveSelection())
        {
            strokes.AddRange(_moveSelectedStrokes);
            textIds.AddRange(_moveSelectedTextIds);
            focusIds.AddRange(_moveSelectedFocusIds);
            counterIds.AddRange(_moveSelectedCounterIds);
        }
        else if (_selectedDrawableStrokes.Count > 0 && IsDrawableInteractionTool(_activeTool))
        {
            strokes.AddRange(_selectedDrawableStrokes);
        }
        else if (_textTool.TryGetSelectedElementId(out var textId))
        {
            textIds.Add(textId);
        }
        else if (_focusTool.TryGetSelectedRegionId(out var focusId))
        {
            focusIds.Add(focusId);
        }
        else
        {
            return false;
        }

        // A move selection can hold only post-it ids, which are not copied here, leaving all four
        // lists empty. In that case the previous clipboard contents stay unchanged.
        if (strokes.Count == 0 && textIds.Count == 0 && focusIds.Count == 0 && counterIds.Count == 0)
        {
            return false;
        }

        // All four lists are replaced together, so a paste never mixes items from two different
        // copies.
        _clipboardStrokes.Clear();
        _clipboardStrokes.AddRange(strokes);
        _clipboardTextIds.Clear();
        _clipboardTextIds.AddRange(textIds);
        _clipboardFocusIds.Clear();
        _clipboardFocusIds.AddRange(focusIds);
        _clipboardCounterIds.Clear();
        _clipboardCounterIds.AddRange(counterIds);
        _hasInternalClipboard = true;
        return true;
    }

    private bool HandlePasteSelectionShortcut()
    {
        if (!_hasInternalClipboard)
        {
            return false;
        }

        if (_textTool.IsEditing || _counterTool.IsTextEditingActive)
        {
            return false;
        }

        // Strokes removed from the canvas since the copy are dropped. Text, focus and counter ids
        // are passed to their tools unfiltered.
        var strokesToDuplicate = _clipboardStrokes.Where(stroke => DrawingCanvas.Strokes.Contains(stroke)).ToList();
        // The snapshot is taken before any clone is added, so undoing the history entry returns to
        // the state before the paste.
        var beforeSnapshot = CaptureMoveToolSnapshot();
        var duplicatedStrokes = DuplicateInteractiveStrokes(strokesToDuplicate);
        _textTool.DuplicateElements(_clipboardTextIds, out var duplicatedTextIds, false);
        _focusTool.DuplicateRegions(_clipboardFocusIds, out var duplicatedFocusIds, false);
        _counterTool.DuplicateMarkers(_clipboardCounterIds, out var duplicatedCounterIds);

        // When nothing could be duplicated, the before snapshot is discarded and no history entry
        // is pushed. The clipboard is kept, so the same paste can be tried again later.
        if (duplicatedStrokes.Count == 0 && duplicatedTextIds.Count == 0 && duplicatedFocusIds.Count == 0 && duplicatedCounterIds.Count == 0)
        {
            return false;
        }

        // The after snapshot is taken only once the clones are selected and shifted, so a single
        // undo removes the pasted items including their offset.
        RequestMoveMode();
        ClearDrawableInteractionSelection();
        ApplyMoveSelectionForDuplicates(duplicatedStrokes, duplicatedTextIds, duplicatedFocusIds, duplicatedCounterIds);
        var afterSnapshot = CaptureMoveToolSnapshot();
        PushMoveToolHistory(beforeSnapshot, afterSnapshot);
        return true;
    }

    /// <summary>
    /// Duplicates the whole current move selection in place and then moves the selection onto the
    /// copies. The originals keep their positions.
    /// </summary>
    private bool HandleMoveSelectionDuplicate()
    {
        if (!HasMoveSelection())
        {
            return false;
        }

        var beforeSnapshot = CaptureMoveToolSnapshot();
        var duplicatedStrokes = DuplicateInteractiveStrokes(_moveSelectedStrokes);
        _textTool.DuplicateElements(_moveSelectedTextIds, out var duplicatedTextIds, false);
        _focusTool.DuplicateRegions(_moveSelectedFocusIds, out var duplicatedFocusIds, false);
        _counterTool.DuplicateMarkers(_moveSelectedCounterIds, out var duplicatedCounterIds);
        if (duplicatedStrokes.Count == 0 && duplicatedTextIds.Count == 0 && duplicatedFocusIds.Count == 0 && duplicatedCounterIds.Count == 0)
        {
            return false;
        }

        RequestMoveMode();
        ApplyMoveSelectionForDuplicates(duplicatedStrokes, duplicatedTextIds, duplicatedFocusIds, duplicatedCounterIds);
        var afterSnapshot = CaptureMoveToolSnapshot();
        PushMoveToolHistory(beforeSnapshot, afterSnapshot);
        return true;
    }

    private bool HandleDrawableSelectionDuplicate()
    {
        // A drawable selection left over from a tool that is not a drawable interaction tool is
        // ignored.
        if (_selectedDrawableStrokes.Count == 0 || !IsDrawableInteractionTool(_activeTool))
        {
            return false;
        }

        var beforeSnapshot = CaptureMoveToolSnapshot();
        var duplicatedStrokes = DuplicateInteractiveStrokes(_selectedDrawableStrokes);
        if (duplicatedStrokes.Count == 0)
        {
            return false;
        }

        RequestMoveMode();
        // Drops the originals' drawable selection, so that only the copies end up selected under
        // the Move tool.
        ClearDrawableInteractionSelection();
        ApplyMoveSelectionForDuplicates(duplicatedStrokes, Array.Empty<Guid>(), Array.Empty<Guid>(), Array.Empty<Guid>());
        var afterSnapshot = CaptureMoveToolSnapshot();
        PushMoveToolHistory(beforeSnapshot, afterSnapshot);
        return true;
    }

    private bool HandleTextSelectionDuplicate()
    {
        if (!_textTool.TryGetSelectedElementId(out var selectedTextId))
        {
            return false;
        }

        var beforeSnapshot = CaptureMoveToolSnapshot();
        // A false return and an empty id list are both treated as no duplicate, and no history
        // entry is pushed in either case.
        if (!_textTool.DuplicateElements(new[] { selectedTextId }, out var duplicatedTextIds, false) ||
            duplicatedTextIds.Count == 0)
        {
            return false;
        }

        // Clears the text tool's own selection so the original is not left selected next to the
        // copy, which is now held by the move selection.
        _textTool.ClearSelectionState();
        RequestMoveMode();
        ApplyMoveSelectionForDuplicates(Array.Empty<Stroke>(), duplicatedTextIds, Array.Empty<Guid>(), Array.Empty<Guid>());
        var afterSnapshot = CaptureMoveToolSnapshot();
        PushMoveToolHistory(beforeSnapshot, afterSnapshot);
        return true;
    }

    private bool HandleFocusSelectionDuplicate()
    {
        if (!_focusTool.TryGetSelectedRegionId(out var selectedFocusId))
        {
            return false;
        }

        var beforeSnapshot = CaptureMoveToolSnapshot();
        if (!_focusTool.DuplicateRegions(new[] { selectedFocusId }, out var duplicatedFocusIds, false) ||
            duplicatedFocusIds.Count == 0)
        {
            return false;
        }

        // Same as the text path: the original region is deselected in the focus tool before its
        // copy becomes the move selection.
        _focusTool.ClearSelection();
        RequestMoveMode();
        ApplyMoveSelectionForDuplicates(Array.Empty<Stroke>(), Array.Empty<Guid>(), duplicatedFocusIds, Array.Empty<Guid>());
        var afterSnapshot = CaptureMoveToolSnapshot();
        PushMoveToolHistory(beforeSnapshot, afterSnapshot);
        return true;
    }

    /// <summary>
    /// Clones only strokes that are still on the canvas and are interactive. The clones are added
    /// to the canvas and returned in source order. If no stroke qualifies, an empty list is
    /// returned and the canvas is left untouched.
    /// </summary>
    private List<Stroke> DuplicateInteractiveStrokes(IEnumerable<Stroke> sourceStrokes)
    {
        var sourceList = sourceStrokes
            .Where(stroke => DrawingCanvas.Strokes.Contains(stroke) && IsStrokeInteractive(stroke))
            .ToList();
        if (sourceList.Count == 0)
        {
            return new List<Stroke>();
        }

        // Maps each source element id to one new id, so strokes of a multi-stroke element stay
        // grouped in the copy, apart from the original. Example: A and B with element E1 and C
        // with E2 yield A' and B' sharing N1, and C' with N2.
        var groupIdMapping = new Dictionary<Guid, Guid>();
        var duplicated = new List<Stroke>(sourceList.Count);
        foreach (var source in sourceList)
        {
            var clone = source.Clone();
            // The clone's drawing attributes are replaced with the editable attributes resolved
            // from the source stroke, rather than the ones Clone copied.
            clone.DrawingAttributes = GetEditableDrawingAttributes(source);
            if (DrawableStrokeMetadata.TryGetFamily(source, out var family))
            {
                // A stroke with a family but no element id gets its own fresh id, so each such
                // clone becomes a separate element.
                var newElementId = Guid.NewGuid();
                if (DrawableStrokeMetadata.TryGetElementId(source, out var sourceElementId))
                {
                    if (!groupIdMapping.TryGetValue(sourceElementId, out newElementId))
                    {
                        newElementId = Guid.NewGuid();
                        groupIdMapping[sourceElementId] = newElementId;
                    }
                }

                // If the source stroke records no tool, the clone is tagged with the currently
                // active tool.
                var tool = DrawableStrokeMetadata.TryGetTool(source, out var sourceTool)
                    ? sourceTool
                    : _activeTool;
                ApplyDrawableMetadata(clone, family, newElementId, tool);
            }

            // Style metadata is copied for every clone, including strokes that carry no family
            // metadata.
            DrawableStrokeMetadata.CopyStyleMetadata(source, clone);
            duplicated.Add(clone);
        }

        // The clones are added as one batch outside the canvas history. Callers record the change
        // through Move tool snapshots instead, which avoids a second history entry.
        _history.RunWithoutRecording(() =>
        {
            DrawingCanvas.Strokes.Add(new StrokeCollection(duplicated));
        });
        return duplicated;
    }

    /// <summary>
    /// Only raises the event, and it does nothing when there is no subscriber. Whether the tool
    /// actually switches is up to the handler.
    /// </summary>
    private void RequestMoveMode()
    {
        MoveModeRequested?.Invoke();
    }

    /// <summary>
    /// Replaces the move selection with the given duplicates, then shifts them by 20 on each axis.
    /// Example: a stroke whose top-left is at (100,50) ends up at (120,70). Strokes, text and
    /// counters are kept only if they still exist; focus ids are added as given.
    /// </summary>
    private void ApplyMoveSelectionForDuplicates(
        IReadOnlyCollection<Stroke> duplicatedStrokes,
        IReadOnlyCollection<Guid> duplicatedTextIds,
        IReadOnlyCollection<Guid> duplicatedFocusIds,
        IReadOnlyCollection<Guid> duplicatedCounterIds)
    {
        // Besides emptying the selection, this cancels any lasso or drag in progress and may
        // restore a tool through TryRestoreToolAfterMiddleMoveSelectionClears.
        ClearMoveToolSelectionState();

        foreach (var stroke in duplicatedStrokes)
        {
            if (DrawingCanvas.Strokes.Contains(stroke))
            {
                _moveSelectedStrokes.Add(stroke);
            }
        }

        foreach (var textId in duplicatedTextIds)
        {
            if (_textTool.ContainsElement(textId))
            {
                _moveSelectedTextIds.Add(textId);
            }
        }

        foreach (var focusId in duplicatedFocusIds)
        {
            _moveSelectedFocusIds.Add(focusId);
        }

        foreach (var counterId in duplicatedCounterIds)
        {
            if (_counterTool.ContainsMarker(counterId))
            {
                _moveSelectedCounterIds.Add(counterId);
            }
        }

        TranslateMoveSelection(20d, 20d);
        UpdateMoveSelectionHighlight();
    }

    /// <summary>
    /// Acts only under the Move tool. During a drag it restores the positions from before the drag,
    /// then drops the drag and the selection. It returns true even when nothing was selected, so
    /// Escape is always consumed in Move mode.
    /// </summary>
    private bool HandleMoveToolEscape()
    {
        if (_activeTool != DrawingTool.Move)
        {
            return false;
        }

        if (_isMoveDragging && _moveDragBeforeSnapshot is not null)
        {
            RestoreMoveToolSnapshot(_moveDragBeforeSnapshot);
        }

        CancelMoveToolTransientState();
        ClearMoveToolSelectionState();
        return true;
    }

    /// <summary>
    /// Starts a fresh lasso with an empty selection. Resetting the sample flag means the refresh
    /// throttle starts with no earlier sample. With just the start point, the preview collapses the
    /// path.
    /// </summary>
    private void BeginMoveSelection(Point startPoint)
    {
        CancelMoveToolTransientState();
        ClearMoveToolSelectionState();
        _isMoveSelectionInProgress = true;
        _hasMoveSelectionVisualSample = false;
        _moveSelectionLassoPoints.Add(startPoint);
        _moveSelectionLassoPath.Visibility = Visibility.Visible;
        RenderMoveSelectionPreview();
    }

    /// <summary>
    /// Skips a point that lies within 0.5 of the last point on both axes. Example: after (10,10),
    /// the point (10.3,10.4) is dropped but (10.6,10) is kept. Only the last point is compared.
    /// </summary>
    private void AppendMoveSelectionPoint(Point point)
    {
        if (_moveSelectionLassoPoints.Count == 0)
        {
            _moveSelectionLassoPoints.Add(point);
            return;
        }

        var last = _moveSelectionLassoPoints[^1];
        if (Math.Abs(last.X - point.X) < 0.5 && Math.Abs(last.Y - point.Y) < 0.5)
        {
            return;
        }

        _moveSelectionLassoPoints.Add(point);
    }

    /// <summary>
    /// Needs at least two points. Redraws are throttled by ShouldRefreshSelectionVisual, keyed on
    /// the centre of the points' bounding box; a skipped call leaves the earlier geometry on
    /// screen. The dash colours are also chosen from that centre.
    /// </summary>
    private void RenderMoveSelectionPreview()
    {
        if (_moveSelectionLassoPoints.Count < 2)
        {
            _moveSelectionLassoPath.Visibility = Visibility.Collapsed;
            return;
        }

        var previewBounds = ResolveBounds(_moveSelectionLassoPoints);
        var previewCenter = new Point(
            previewBounds.Left + (previewBounds.Width / 2d),
            previewBounds.Top + (previewBounds.Height / 2d));
        if (!ShouldRefreshSelectionVisual(
                ref _lastMoveSelectionVisualUtc,
                ref _lastMoveSelectionVisualPoint,
                ref _hasMoveSelectionVisualSample,
                previewCenter))
        {
            return;
        }

        ApplyAdaptiveMoveDashedColors(new Point(
            previewBounds.Left + (previewBounds.Width / 2d),
            previewBounds.Top + (previewBounds.Height / 2d)));

        // The figure is open but filled. WPF fills an open figure as if it were closed, while the
        // outline is left without a closing segment back to the start.
        var figure = new PathFigure
        {
            StartPoint = _moveSelectionLassoPoints[0],
            IsClosed = false,
            IsFilled = true
        };

        for (var i = 1; i < _moveSelectionLassoPoints.Count; i++)
        {
            figure.Segments.Add(new LineSegment(_moveSelectionLassoPoints[i], isStroked: true));
        }

        _moveSelectionLassoPath.Data = new PathGeometry([figure]);
        _moveSelectionLassoPath.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Selection uses the lasso's bounding rectangle, not its drawn shape. Every stroke, text,
    /// focus region, counter and post-it whose bounds intersect that rectangle is selected.
    /// </summary>
    private void FinalizeMoveSelection()
    {
        _isMoveSelectionInProgress = false;
        _hasMoveSelectionVisualSample = false;
        _moveSelectionLassoPath.Visibility = Visibility.Collapsed;
        _moveSelectionLassoPath.Data = null;

        // A lasso with no points simply clears the selection.
        if (_moveSelectionLassoPoints.Count == 0)
        {
            _moveSelectionLassoPoints.Clear();
            ClearMoveToolSelectionState();
            return;
        }

        var selectionBounds = ResolveBounds(_moveSelectionLassoPoints);
        _moveSelectionLassoPoints.Clear();
        // A click without dragging gives a near zero-size rectangle, which is widened to 4x4
        // around its corner. Example: bounds at (50,50) with size 0 become (48,48,4,4). Both sides
        // must be under 1, so a thin 30x0 line is left as it is.
        if (selectionBounds.Width < 1 && selectionBounds.Height < 1)
        {
            selectionBounds = new Rect(selectionBounds.X - 2, selectionBounds.Y - 2, 4, 4);
        }

        // The lists are cleared directly rather than through ClearMoveToolSelectionState, which
        // would also cancel transient state and try to restore a tool.
        _moveSelectedStrokes.Clear();
        _moveSelectedTextIds.Clear();
        _moveSelectedPostItIds.Clear();
        _moveSelectedFocusIds.Clear();
        _moveSelectedCounterIds.Clear();

        // Non-interactive strokes are never selected, even if they fall inside the rectangle.
        foreach (var stroke in DrawingCanvas.Strokes)
        {
            if (!IsStrokeInteractive(stroke))
            {
                continue;
            }

            if (stroke.GetBounds().IntersectsWith(selectionBounds))
            {
                _moveSelectedStrokes.Add(stroke);
            }
        }

        foreach (var textBounds in _textTool.GetElementBounds())
        {
            if (textBounds.Bounds.IntersectsWith(selectionBounds))
            {
                _moveSelectedTextIds.Add(textBounds.Id);
            }
        }

        foreach (var focusBounds in _focusTool.GetRegionBounds())
        {
            if (focusBounds.Bounds.IntersectsWith(selectionBounds))
            {
                _moveSelectedFocusIds.Add(focusBounds.Id);
            }
        }

        foreach (var counterBounds in _counterTool.GetMarkerBounds())
        {
            if (counterBounds.Bounds.IntersectsWith(selectionBounds))
            {
                _moveSelectedCounterIds.Add(counterBounds.Id);
            }
        }

        foreach (var postItBounds in _postItTool.GetItemBounds())
        {
            if (postItBounds.Bounds.IntersectsWith(selectionBounds))
            {
                _moveSelectedPostItIds.Add(postItBounds.Id);
            }
        }

        // The highlight is drawn before promotion, which may then clear the move selection and
        // hand the items to another tool.
        UpdateMoveSelectionHighlight();

        PromoteSingleMoveSelectionToSourceToolIfEligible();
    }

    /// <summary>
    /// If the selection is exactly one text, counter, post-it or focus item and holds no strokes,
    /// that item is selected in its own tool and that tool is requested. If it holds only strokes
    /// from one drawable group with a mappable tool, they become the drawable selection. In every
    /// other case the move selection stays. Ids are first reduced to distinct ones that still
    /// exist.
    /// </summary>
    private void PromoteSingleMoveSelectionToSourceToolIfEligible()
    {
        var selectedTextIds = _moveSelectedTextIds
            .Where(_textTool.ContainsElement)
            .Distinct()
            .ToList();
        var selectedCounterIds = _moveSelectedCounterIds
            .Where(_counterTool.ContainsMarker)
            .Distinct()
            .ToList();
        var validPostItIds = _postItTool.GetItemBounds()
            .Select(item => item.Id)
            .ToHashSet();
        var selectedPostItIds = _moveSelectedPostItIds
            .Where(validPostItIds.Contains)
            .Distinct()
            .ToList();
        var validFocusIds = _focusTool.GetRegionBounds()
            .Select(region => region.Id)
            .ToHashSet();
        var selectedFocusIds = _moveSelectedFocusIds
            .Where(validFocusIds.Contains)
            .Distinct()
            .ToList();
        var movedSecondaryToolItemCount =
            selectedTextIds.Count +
            selectedCounterIds.Count +
            selectedPostItIds.Count +
            selectedFocusIds.Count;
        // Example: one text plus one counter gives a count of 2, so the selection stays a move
        // selection.
        if (movedSecondaryToolItemCount > 0)
        {
            if (movedSecondaryToolItemCount != 1)
            {
                return;
            }

            var hasDrawingStrokes = _moveSelectedStrokes.Any(DrawingCanvas.Strokes.Contains);
            if (hasDrawingStrokes)
            {
                return;
            }

            if (selectedTextIds.Count == 1)
            {
                var selectedTextId = selectedTextIds[0];
                // Text with the Label style is promoted to the LabelText shortcut; any other text
                // goes to Text.
                var isLabel = _textTool.TryGetElementStyle(selectedTextId, out var style) &&
                              style == TextElementStyle.Label;
                // If the tool refuses to select the item, nothing is promoted and the move
                // selection stays as it is.
                if (!_textTool.SelectElement(selectedTextId))
                {
                    return;
                }

                PromoteMoveSelectionToShortcut(isLabel
                    ? ToolShortcutAction.LabelText
                    : ToolShortcutAction.Text);
                return;
            }

            if (selectedCounterIds.Count == 1)
            {
                if (!_counterTool.SelectMarker(selectedCounterIds[0]))
                {
                    return;
                }

                PromoteMoveSelectionToShortcut(ToolShortcutAction.Counter);
                return;
            }

            if (selectedPostItIds.Count == 1)
            {
                if (!_postItTool.SelectItem(selectedPostItIds[0]))
                {
                    return;
                }

                PromoteMoveSelectionToShortcut(ToolShortcutAction.PostIt);
                return;
            }

            // The count is exactly 1 at this point, so exactly one of the four lists has the item;
            // focus is the last remaining case.
            if (selectedFocusIds.Count != 1)
            {
                return;
            }

            if (!_focusTool.SelectRegion(selectedFocusIds[0]))
            {
                return;
            }

            PromoteMoveSelectionToShortcut(ToolShortcutAction.FocusBlur);
            return;
        }

        var strokesInCanvas = _moveSelectedStrokes
            .Where(DrawingCanvas.Strokes.Contains)
            .Distinct()
            .ToList();
        if (strokesInCanvas.Count == 0)
        {
            return;
        }

        // The first stroke decides both the tool and the group. Every selected stroke must belong
        // to that group. Example: two strokes of one arrow are promoted, while a pen stroke plus
        // an unrelated stroke are not.
        var referenceStroke = strokesInCanvas[0];
        if (!DrawableStrokeMetadata.TryGetTool(referenceStroke, out var referenceTool))
        {
            return;
        }

        if (!TryMapDrawingToolToShortcutAction(referenceTool, out var targetAction))
        {
            return;
        }

        var strokeGroup = BuildDrawableStrokeGroup(referenceStroke)
            .Where(DrawingCanvas.Strokes.Contains)
            .Distinct()
            .ToList();
        if (strokeGroup.Count == 0)
        {
            return;
        }

        var everyMovedStrokeInGroup = strokesInCanvas.All(strokeGroup.Contains);
        if (!everyMovedStrokeInGroup)
        {
            return;
        }

        // The move selection is cleared first, so the strokes are not held by both the move and
        // the drawable selection.
        ClearMoveToolSelectionState();
        SetSelectedDrawableStrokes(strokeGroup);
        PromoteMoveSelectionToShortcut(targetAction);
    }

    /// <summary>
    /// The flag is set while the event runs so handlers can tell a promotion apart from a tool
    /// switch by the user. The finally block resets it even if a handler throws.
    /// </summary>
    private void PromoteMoveSelectionToShortcut(ToolShortcutAction action)
    {
        _isApplyingMoveSelectionPromotion = true;
        try
        {
            ToolShortcutRequested?.Invoke(action);
        }
        finally
        {
            _isApplyingMoveSelectionPromotion = false;
        }
    }

    /// <summary>
    /// Counter is never produced by any listed drawing tool, so it serves as the no-mapping value.
    /// Example: DrawingTool.Move falls to the default arm and the method returns false.
    /// </summary>
    private static bool TryMapDrawingToolToShortcutAction(DrawingTool tool, out ToolShortcutAction action)
    {
        action = tool switch
        {
            DrawingTool.Pen => ToolShortcutAction.Pen,
            DrawingTool.ArrowPen => ToolShortcutAction.ArrowPen,
            DrawingTool.Highlighter => ToolShortcutAction.Highlighter,
            DrawingTool.HighlighterMultiPoint => ToolShortcutAction.HighlighterMultiPoint,
            DrawingTool.ShapeCircle => ToolShortcutAction.ShapeCircle,
            DrawingTool.ShapeCircleFilled => ToolShortcutAction.ShapeCircleFilled,
            DrawingTool.ShapeRectangle => ToolShortcutAction.ShapeRectangle,
            DrawingTool.ShapeRectangleFilled => ToolShortcutAction.ShapeRectangleFilled,
            DrawingTool.ShapeMultiPoint => ToolShortcutAction.ShapeMultiPoint,
            DrawingTool.ShapeMultiPointFilled => ToolShortcutAction.ShapeMultiPointFilled,
            DrawingTool.ShapeLine => ToolShortcutAction.ShapeLine,
            DrawingTool.ShapeArrow => ToolShortcutAction.ShapeArrow,
            _ => ToolShortcutAction.Counter
        };

        return action != ToolShortcutAction.Counter;
    }

    /// <summary>
    /// Each stroke on the canvas is moved by a pure translation matrix; applyToStylusTip false
    /// keeps the tip shape unchanged. Its stored base path and curve control point are shifted by
    /// the same amount, so later reshaping starts from the new place. Strokes no longer on the
    /// canvas are skipped.
    /// </summary>
    private void TranslateMoveSelection(double dx, double dy)
    {
        if (!HasMoveSelection())
        {
            return;
        }

        foreach (var stroke in _moveSelectedStrokes)
        {
            if (!DrawingCanvas.Strokes.Contains(stroke))
            {
                continue;
            }

            stroke.Transform(new Matrix(1, 0, 0, 1, dx, dy), applyToStylusTip: false);
            var basePath = DrawableStrokeMetadata.ResolveBasePath(stroke);
            if (basePath.Count > 0)
            {
                var translatedPath = basePath
                    .Select(point => new Point(point.X + dx, point.Y + dy))
                    .ToList();
                DrawableStrokeMetadata.SetBasePath(stroke, translatedPath);
            }

            TranslateDrawableCurveControlPoint(stroke, dx, dy);
        }

        if (_moveSelectedTextIds.Count > 0)
        {
            _textTool.MoveElements(_moveSelectedTextIds, dx, dy);
        }

        if (_moveSelectedFocusIds.Count > 0)
        {
            _focusTool.MoveRegions(_moveSelectedFocusIds, dx, dy);
        }

        if (_moveSelectedCounterIds.Count > 0)
        {
            _counterTool.MoveMarkers(_moveSelectedCounterIds, dx, dy);
        }

        if (_moveSelectedPostItIds.Count > 0)
        {
            _postItTool.MoveItems(_moveSelectedPostItIds, dx, dy);
        }

        // Fill visuals and the highlight are refreshed after every move, so they follow the moved
        // items.
        RefreshSolidFillVisuals();
        UpdateMoveSelectionHighlight();
    }

    /// <summary>
    /// A drag that was only pending never moved anything, so it records no history. Only a real
    /// drag with a before snapshot pushes an entry. The axis lock, start bounds and snap guides are
    /// reset in both cases.
    /// </summary>
    private void FinalizeMoveDrag()
    {
        if (!_isMoveDragging && !_isMoveDragPending)
        {
            return;
        }

        var movedFromOriginalPosition = _isMoveDragging;
        _isMoveDragging = false;
        _isMoveDragPending = false;
        _moveDragLockedAxis = MoveDragAxis.None;
        _hasMoveDragGroupBoundsAtStart = false;
        _moveDragGroupBoundsAtStart = Rect.Empty;
        UpdateSnapGuides(SnapResult.None);

        if (movedFromOriginalPosition && _moveDragBeforeSnapshot is not null)
        {
            var afterSnapshot = CaptureMoveToolSnapshot();
            PushMoveToolHistory(_moveDragBeforeSnapshot, afterSnapshot);
        }

        _moveDragBeforeSnapshot = null;
    }

    /// <summary>
    /// Discards lasso and drag state without touching the selection. Dropping the before snapshot
    /// means an interrupted drag never pushes a history entry.
    /// </summary>
    private void CancelMoveToolTransientState()
    {
        _isMoveSelectionInProgress = false;
        _isMoveDragPending = false;
        _isMoveDragging = false;
        _hasMoveSelectionVisualSample = false;
        _moveDragLockedAxis = MoveDragAxis.None;
        _moveDragBeforeSnapshot = null;
        _hasMoveDragGroupBoundsAtStart = false;
        _moveDragGroupBoundsAtStart = Rect.Empty;
        UpdateSnapGuides(SnapResult.None);
        _moveSelectionLassoPoints.Clear();
        _moveSelectionLassoPath.Visibility = Visibility.Collapsed;
        _moveSelectionLassoPath.Data = null;
    }

    /// <summary>
    /// Full reset: it runs the transient cancel, empties all five id and stroke lists, and hides
    /// both highlight paths. The tool-restore attempt at the end runs on every clear, including the
    /// one done before duplicates are selected.
    /// </summary>
    private void ClearMoveToolSelectionState()
    {
        CancelMoveToolTransientState();
        _moveSelectedStrokes.Clear();
        _moveSelectedTextIds.Clear();
        _moveSelectedPostItIds.Clear();
        _moveSelectedFocusIds.Clear();
        _moveSelectedCounterIds.Clear();
        _moveGroupBounds = Rect.Empty;
        _moveSelectionHighlightPath.Data = null;
        _moveSelectionHighlightPath.Visibility = Visibility.Collapsed;
        _moveSelectionGroupBoundsPath.Data = null;
        _moveSelectionGroupBoundsPath.Visibility = Visibility.Collapsed;
        TryRestoreToolAfterMiddleMoveSelectionClears();
    }

    /// <summary>
    /// True when any of the five lists is non-empty, so a selection of post-its alone also counts.
    /// </summary>
    private bool HasMoveSelection()
    {
        return _moveSelectedStrokes.Count > 0
            || _moveSelectedTextIds.Count > 0
            || _moveSelectedPostItIds.Count > 0
            || _moveSelectedFocusIds.Count > 0
            || _moveSelectedCounterIds.Count > 0;
    }
}
