/*
 * Exposes the overlay window's public surface for drawing visibility, screenshot and recording
 * state, slots, and undo/redo. It also places the radial menu at the cursor. Most screenshot and
 * recording calls forward to _screenshotTool and then reapply the canvas hit-test policy. Undo and
 * redo go through a shared stack that records only which tool acted; each tool keeps its own
 * history and undoes itself. Slots are held twice: as serialisable documents and as cached runtime
 * state. The active slot is re-captured before it is exported, queried or switched away from.
 * Radial placement resolves the cursor into window coordinates, recovers once if that point falls
 * outside the window, and then scales the menu for the monitor's DPI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Point = System.Windows.Point;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow
{
    public void SetDrawingsVisible(bool visible)
    {
        // Repeating the current state is a no-op, so a running fade is not restarted or cancelled.
        if (_drawingsVisible == visible)
        {
            return;
        }

        // Any fade still running is stopped before the new target is stored, so two animations
        // never overlap.
        _canvasVisibilityAnimator.Cancel();
        _drawingsVisible = visible;
        // A hidden or minimized window would show no fade, so the layers switch at once.
        if (!IsVisible || WindowState == WindowState.Minimized)
        {
            ApplyDrawingsVisibilityNow(visible);
            return;
        }

        // When showing, the layers are made visible first so the fade-in has elements to animate.
        if (visible)
        {
            ApplyDrawingsVisibilityNow(true);
            StartCanvasVisibilityAnimation(true);
            return;
        }

        // When hiding, the layers stay visible for the fade-out, but interaction, hit-testing,
        // renderer state and cursor are updated at once. These calls come after _drawingsVisible
        // changes, so input stops before the fade finishes.
        ApplyDrawingCanvasInteraction();
        ApplyCounterActivationState();
        ApplyOverlayCanvasHitTestPolicy();
        _renderer.SetDrawingsVisible(false);
        UpdateToolCursorVisual();
        StartCanvasVisibilityAnimation(false);
    }

    /// <summary>
    /// The completion callback collapses the layers only when hiding. When showing, they were
    /// already made visible before the animation started.
    /// </summary>
    private void StartCanvasVisibilityAnimation(bool visible)
    {
        try
        {
            // The element list is a lazy iterator, so the animator enumerates the layer children
            // as they are at that moment.
            _canvasVisibilityAnimator.Start(visible, GetCanvasVisibilityElements(), () =>
            {
                if (!visible)
                {
                    ApplyDrawingsVisibilityNow(false);
                }
            });
        }
        catch (Exception ex)
        {
            AppLogger.Error("Canvas visibility animation failed.", ex);
            _canvasVisibilityAnimator.Cancel();
            ApplyDrawingsVisibilityNow(visible);
        }
    }

    /// <summary>
    /// Yields the elements in back-to-front order: the background window only while it is visible,
    /// then the children of the background, focus and shape-fill layers, then the ink canvas, then
    /// the children of the shape-text, text, counter and post-it layers.
    /// </summary>
    private IEnumerable<UIElement> GetCanvasVisibilityElements()
    {
        if (_backgroundLayerWindow.Visibility == Visibility.Visible)
        {
            yield return _backgroundLayerWindow;
        }

        foreach (Canvas layer in new Canvas[] { BackgroundLayer, FocusLayer, ShapeFillLayer })
        {
            foreach (UIElement child in layer.Children)
            {
                yield return child;
            }
        }

        yield return DrawingCanvas;

        foreach (Canvas layer in new Canvas[] { ShapeTextLayer, TextLayer, CounterLayer, PostItLayer })
        {
            foreach (UIElement child in layer.Children)
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Sets every drawing layer, plus the tool-owned layers, to one visibility without animation.
    /// Interaction, hit-test policy, renderer, background visual and cursor are then refreshed from
    /// the new state.
    /// </summary>
    private void ApplyDrawingsVisibilityNow(bool visible)
    {
        BackgroundLayer.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ShapeFillLayer.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        DrawingCanvas.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ShapeTextLayer.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        TextLayer.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _textTool.SetLayerVisible(visible);
        PostItLayer.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _postItTool.SetGlobalVisible(visible);
        CounterLayer.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _focusTool.SetLayerVisible(visible);
        MoveSelectionLayer.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // Hiding also drops any move-tool selection, so a selection cannot be acted on while it is
        // unseen.
        if (!visible)
        {
            ClearMoveToolSelectionState();
        }
        ApplyDrawingCanvasInteraction();
        ApplyCounterActivationState();
        ApplyOverlayCanvasHitTestPolicy();
        _renderer.SetDrawingsVisible(visible);
        RenderBackgroundVisual();
        UpdateToolCursorVisual();
    }

    public void SetScreenFreezeBackground(ScreenFreezeCapture capture)
    {
        _screenFreezeCapture = capture;
        ApplyScreenFreezeBackgroundVisual();
    }

    /// <summary>
    /// Collapses the whole root visual, for example while a capture is being taken, and closes the
    /// hover tooltip so it does not linger.
    /// </summary>
    public void SetCaptureSuppressed(bool suppressed)
    {
        RootVisual.Visibility = suppressed ? Visibility.Collapsed : Visibility.Visible;
        if (suppressed)
        {
            HideHoverTooltip();
        }
    }

    /// <summary>
    /// The toast timer is stopped before the toast is hidden, so a pending tick cannot show it
    /// again once the mode starts.
    /// </summary>
    public void StartScreenshotMode(ScreenshotMode mode)
    {
        _screenshotSlotToastTimer.Stop();
        HideScreenshotSlotToast();
        _screenshotTool.Start(mode);
        ApplyOverlayCanvasHitTestPolicy();
        // Screenshot mode uses the plain arrow cursor instead of the tool cursor.
        // UpdateToolCursorVisual restores the tool cursor on cancel.
        SetWindowCursor(Cursors.Arrow);
    }

    public void CancelScreenshotMode()
    {
        _screenshotSlotToastTimer.Stop();
        _screenshotTool.Cancel();
        HideScreenshotSlotToast();
        ApplyOverlayCanvasHitTestPolicy();
        UpdateToolCursorVisual();
    }

    public void SetCaptureSelectionBookmarks(CaptureSelectionBookmarksSnapshot snapshot)
    {
        _screenshotTool.SetCaptureSelectionBookmarks(snapshot);
    }

    public CaptureSelectionBookmarksSnapshot ExportCaptureSelectionBookmarks()
    {
        return _screenshotTool.ExportCaptureSelectionBookmarks();
    }

    public void CompleteCaptureSelectionWorkflow(bool succeeded, bool commitIfCancelledWithBookmark = false)
    {
        _screenshotTool.CompleteCaptureSelectionWorkflow(succeeded, commitIfCancelledWithBookmark);
    }

    public void SetScreenshotSelectionEditable(bool editable)
    {
        _screenshotTool.SetSelectionEditable(editable);
        ApplyOverlayCanvasHitTestPolicy();
    }

    public void SetScreenshotCaptureWireframeSuppressed(bool suppressed)
    {
        _screenshotTool.SetCaptureWireframeSuppressed(suppressed);
    }

    public void SetScreenshotCaptureSelectionPadding(int paddingPixels)
    {
        _screenshotTool.SetCaptureSelectionPadding(paddingPixels);
    }

    public void SetRecordingState(RecordingWorkflowState state, TimeSpan effectiveDuration)
    {
        _screenshotTool.SetRecordingState(state, effectiveDuration);
        ApplyOverlayCanvasHitTestPolicy();
    }

    public void SetScreenshotFreezeLocked(bool isLocked)
    {
        _screenshotTool.SetScreenFreezeLocked(isLocked);
    }

    public void SetRecordingVideoQuality(VideoRecordingQuality quality)
    {
        _screenshotTool.SetRecordingVideoQuality(quality);
    }

    public void SetRecordingZoomLevel(VideoRecordingZoomLevel zoomLevel)
    {
        _screenshotTool.SetRecordingZoomLevel(zoomLevel);
    }

    public void SetRecordingZoomFrameState(VideoRecordingZoomFrameState? frameState)
    {
        _screenshotTool.SetRecordingZoomFrameState(frameState);
    }

    public void RegisterGlobalInputLabelWheel(int delta)
    {
        RegisterInputLabelWheelIndicator(delta);
    }

    public bool TryGetRecordingControlsBoundsGlobal(out Rect boundsGlobalPixels)
    {
        return _screenshotTool.TryGetRecordingControlsBoundsGlobal(out boundsGlobalPixels);
    }

    public bool HasPendingScreenshotSelection()
    {
        return _screenshotTool.HasPendingScreenshotSelection;
    }

    /// <summary>
    /// Sends a synthetic Enter to the screenshot tool. This is refused while any text is being
    /// edited, so the Enter belongs to the editor and cannot also confirm a capture.
    /// </summary>
    public bool TryConfirmScreenshotCapture()
    {
        if (IsAnyTextEditingActive())
        {
            return false;
        }

        return _screenshotTool.HandleKeyDown(Key.Enter);
    }

    public bool HasPendingPrintscreenSelection()
    {
        return _screenshotTool.HasPendingPrintscreenSelection;
    }

    public bool HasPendingPrintscreenBookmarkPreviewSelection()
    {
        return _screenshotTool.HasPendingPrintscreenBookmarkPreviewSelection;
    }

    public bool IsScreenshotAutoCaptureRunning()
    {
        return _screenshotTool.IsAutoCaptureRunning;
    }

    /// <summary>
    /// Negative limits are stored as 0, for example -3 becomes 0.
    /// </summary>
    public void SetSavedSelectionLimit(int limit)
    {
        _savedSelectionLimit = limit < 0 ? 0 : limit;
    }

    public void SetAutoCaptureAllowed(bool allowed)
    {
        _autoCaptureAllowed = allowed;
    }

    public void SetLockedRadialItems(IEnumerable<string> optionIds, IEnumerable<RadialMenuSector> sectors)
    {
        _renderer.SetLockedRadialItems(optionIds, sectors);
    }

    /// <summary>
    /// Any focused TextBox also counts, not only the tool editors.
    /// </summary>
    public bool IsAnyTextEditingActive()
    {
        return _textTool.IsEditing
               || _counterTool.IsTextEditingActive
               || _postItTool.IsEditing
               || IsShapeTextEditing
               || Keyboard.FocusedElement is TextBox;
    }

    public bool IsSelectionOrPointWorkflowActive()
    {
        if (_screenshotTool.IsActive || _multiPointSession.IsActive)
        {
            return true;
        }

        return false;
    }

    public void StopScreenshotAutoCapture()
    {
        _screenshotTool.StopAutoCaptureFromExternal();
        ApplyOverlayCanvasHitTestPolicy();
    }

    public bool HasInputLabelElement()
    {
        return _textTool.HasInputLabelElement();
    }

    public bool RemoveAllInputLabelElements()
    {
        var changed = _textTool.RemoveAllInputLabels(true);
        ResetInputLabelTransientState();
        return changed;
    }

    /// <summary>
    /// Starts a session with a null placeholder. The move-tool snapshot is taken later by
    /// AnchorScreenshotAnnotationSession, not here.
    /// </summary>
    public Guid BeginScreenshotAnnotationSession()
    {
        var token = Guid.NewGuid();
        _screenshotSessionSnapshots[token] = null;
        return token;
    }

    /// <summary>
    /// Ignores the empty GUID and unknown tokens. Only the first anchor captures a snapshot; later
    /// calls keep that first baseline.
    /// </summary>
    public void AnchorScreenshotAnnotationSession(Guid sessionToken)
    {
        if (sessionToken == Guid.Empty ||
            !_screenshotSessionSnapshots.TryGetValue(sessionToken, out var currentSnapshot))
        {
            return;
        }

        if (currentSnapshot is not null)
        {
            return;
        }

        _screenshotSessionSnapshots[sessionToken] = CaptureMoveToolSnapshot();
    }

    /// <summary>
    /// The token is removed whether or not restore is requested. Restoring needs a session that was
    /// anchored; an unanchored one has nothing to restore. After restoring, both kinds of selection
    /// are cleared so they do not refer to replaced elements.
    /// </summary>
    public void EndScreenshotAnnotationSession(Guid sessionToken, bool restore)
    {
        if (sessionToken == Guid.Empty ||
            !_screenshotSessionSnapshots.TryGetValue(sessionToken, out var sessionSnapshot))
        {
            return;
        }

        _screenshotSessionSnapshots.Remove(sessionToken);
        if (!restore)
        {
            return;
        }

        if (sessionSnapshot is null)
        {
            return;
        }

        RestoreMoveToolSnapshot(sessionSnapshot);
        ClearMoveToolSelectionState();
        ClearDrawableInteractionSelection();
    }

    /// <summary>
    /// Renders the annotation layers for a region given in global pixels into PNG bytes. pngBytes
    /// stays empty on every failure path.
    /// </summary>
    public bool TryCaptureAnnotationRegion(ScreenshotRegion region, out byte[] pngBytes)
    {
        pngBytes = Array.Empty<byte>();
        if (!region.IsValid)
        {
            return false;
        }

        try
        {
            var regionGlobalPixels = new Rect(region.X, region.Y, region.Width, region.Height);
            // Layers are laid out in window DIPs, so the source rectangle is converted from
            // pixels. The target rectangle stays in pixels. With the bitmap at 96 DPI, one target
            // unit is one output pixel, so a 200x100 pixel region yields a 200x100 image at any
            // display scale.
            var regionDip = ConvertGlobalPixelRectToWindowDip(regionGlobalPixels);
            // A conversion that collapses to zero width or height yields no image rather than an
            // empty bitmap.
            if (regionDip.Width <= 0 || regionDip.Height <= 0)
            {
                return false;
            }

            var visual = new DrawingVisual();
            using (var drawingContext = visual.RenderOpen())
            {
                var targetRect = new Rect(0, 0, region.Width, region.Height);
                // Draw order sets the stacking. Unlike the visibility order, post-its are drawn
                // before counters here, so counters end up on top.
                DrawLayerRegion(drawingContext, BackgroundLayer, regionDip, targetRect);
                DrawLayerRegion(drawingContext, FocusLayer, regionDip, targetRect);
                DrawLayerRegion(drawingContext, ShapeFillLayer, regionDip, targetRect);
                DrawLayerRegion(drawingContext, DrawingCanvas, regionDip, targetRect);
                DrawLayerRegion(drawingContext, ShapeTextLayer, regionDip, targetRect);
                DrawLayerRegion(drawingContext, TextLayer, regionDip, targetRect);
                DrawLayerRegion(drawingContext, PostItLayer, regionDip, targetRect);
                DrawLayerRegion(drawingContext, CounterLayer, regionDip, targetRect);
            }

            // Guards the bitmap constructor against a zero dimension.
            var width = Math.Max(1, region.Width);
            var height = Math.Max(1, region.Height);
            var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rendered.Render(visual);

            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered));
            using var memoryStream = new System.IO.MemoryStream();
            encoder.Save(memoryStream);
            pngBytes = memoryStream.ToArray();
            // An empty encoding is reported as failure.
            return pngBytes.Length > 0;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to capture annotation region.", ex);
            return false;
        }
    }

    /// <summary>
    /// Reports zoom only when the point lies on a monitor with a non-empty zoom rectangle, and that
    /// monitor's key has zoom state.
    /// </summary>
    public bool HasZoomLevelAtPoint(Point globalPoint)
    {
        var (monitorKey, _, zoomRect) = ResolveMonitorContext(globalPoint);
        return zoomRect.Width > 0
               && zoomRect.Height > 0
               && _fullscreenZoom.HasZoom(monitorKey);
    }

    /// <summary>
    /// Steps out one zoom level on the monitor under the point. Returns false if the monitor has no
    /// usable rectangle or nothing to pop.
    /// </summary>
    public bool TryStepOutZoomAtPoint(Point globalPoint)
    {
        var (monitorKey, _, zoomRect) = ResolveMonitorContext(globalPoint);
        if (zoomRect.Width <= 0 || zoomRect.Height <= 0)
        {
            return false;
        }

        if (!_fullscreenZoom.TryPop(monitorKey, out var restoredScale))
        {
            return false;
        }

        AppLogger.Info($"Zoom pop monitor={monitorKey} scale={restoredScale:F3}");
        UpdateZoomMainIconByCursor();
        return true;
    }

    /// <summary>
    /// The runtime cache is cleared so no slot keeps state from before the load. Null documents
    /// become empty ones. The selected slot is clamped to 1..9, so 0 becomes 1 and 12 becomes 9.
    /// Only the selected slot is applied and its runtime cached; the others are rebuilt from their
    /// documents when first switched to.
    /// </summary>
    public void LoadSlotsState(SlotsState state)
    {
        EnsureAllSlotDocumentsInitialized();
        _slotRuntimeByIndex.Clear();
        state.Normalize();
        foreach (var pair in state.ToIndexMap())
        {
            _slotDocumentsByIndex[pair.Key] = pair.Value ?? new SlotDocument();
        }

        _activeSlotIndex = Math.Clamp(state.SelectedSlot, 1, 9);
        ApplySlotDocument(_slotDocumentsByIndex[_activeSlotIndex], true, true);
        _slotRuntimeByIndex[_activeSlotIndex] = CaptureCurrentSlotRuntime();
    }

    public void SwitchToSlot(int slotIndex)
    {
        EnsureAllSlotDocumentsInitialized();
        // The outgoing slot is saved before _activeSlotIndex changes, so its state is stored under
        // the old index.
        SaveActiveSlotRuntime();

        var normalizedIndex = Math.Clamp(slotIndex, 1, 9);
        _activeSlotIndex = normalizedIndex;

        // A cached runtime is preferred over the document. A slot with no cached runtime is built
        // from its document, then cached.
        if (_slotRuntimeByIndex.TryGetValue(normalizedIndex, out var runtime))
        {
            ApplySlotRuntime(runtime);
            return;
        }

        ApplySlotDocument(_slotDocumentsByIndex[normalizedIndex], true, true);
        _slotRuntimeByIndex[normalizedIndex] = CaptureCurrentSlotRuntime();
    }

    public int GetActiveSlotIndex()
    {
        return _activeSlotIndex;
    }

    /// <summary>
    /// Saves the active slot first so live edits are included. The returned dictionary is a copy,
    /// but its SlotDocument values are the same instances as in _slotDocumentsByIndex.
    /// </summary>
    public IReadOnlyDictionary<int, SlotDocument> ExportSlotDocuments()
    {
        EnsureAllSlotDocumentsInitialized();
        SaveActiveSlotRuntime();
        return new Dictionary<int, SlotDocument>(_slotDocumentsByIndex);
    }

    /// <summary>
    /// For the active slot, the stored document is overwritten with a fresh capture so unsaved
    /// edits count. Other slots are judged by their stored documents.
    /// </summary>
    public bool SlotHasContent(int slotIndex)
    {
        EnsureAllSlotDocumentsInitialized();
        var normalizedIndex = Math.Clamp(slotIndex, 1, 9);
        if (normalizedIndex == _activeSlotIndex)
        {
            _slotDocumentsByIndex[normalizedIndex] = CaptureCurrentSlotDocument();
        }

        return _slotDocumentsByIndex.TryGetValue(normalizedIndex, out var document) &&
               document.HasAnyContent();
    }

    /// <summary>
    /// Uses the same refresh of the active slot as SlotHasContent. A null background and
    /// BackgroundType.None both count as no background.
    /// </summary>
    public bool SlotHasBackground(int slotIndex)
    {
        EnsureAllSlotDocumentsInitialized();
        var normalizedIndex = Math.Clamp(slotIndex, 1, 9);
        if (normalizedIndex == _activeSlotIndex)
        {
            _slotDocumentsByIndex[normalizedIndex] = CaptureCurrentSlotDocument();
        }

        return _slotDocumentsByIndex.TryGetValue(normalizedIndex, out var document) &&
               document.Background is not null &&
               document.Background.Type != BackgroundType.None;
    }

    /// <summary>
    /// Returns false only when no background is set and no background drag is in progress. The
    /// removal is applied without a history action.
    /// </summary>
    public bool RemoveActiveSlotBackground()
    {
        if (_activeBackground.Type == BackgroundType.None && !_isBackgroundDragInProgress)
        {
            return false;
        }

        ApplyBackgroundWithHistory(new SlotBackgroundSnapshot { Type = BackgroundType.None }, recordHistoryAction: false);
        return true;
    }

    /// <summary>
    /// Pending wheel history is committed first, so it is not recorded against cleared content.
    /// Post-its are not cleared here; ClearPostIts handles them.
    /// </summary>
    public void ClearDrawings()
    {
        CommitPendingDrawableWheelHistory();
        ClearFocusRegions();
        ClearDrawableInteractionSelection();
        ClearMoveToolSelectionState();
        ClearMoveToolHistory();
        ClearTimedStrokeState();
        DrawingCanvas.Strokes.Clear();
        _textTool.ClearAll();
        _counterTool.ClearAll();
        CancelShapeSessions();
        CancelBackgroundInteraction();
        _screenTracker.Clear();
        ClearHighlightTrackingMaps();
        // Both the runtime cache and the document of the active slot are refreshed. Otherwise
        // switching away and back would bring back the cleared content.
        _slotRuntimeByIndex[_activeSlotIndex] = CaptureCurrentSlotRuntime();
        _slotDocumentsByIndex[_activeSlotIndex] = CaptureCurrentSlotDocument();
    }

    public void ClearFocusRegions()
    {
        _focusTool.ClearAll();
    }

    public bool HasPostItElements()
    {
        return _postItTool.HasAnyItems();
    }

    /// <summary>
    /// The post-it preview is shown only when the layer is visible and the post-it tool is active.
    /// </summary>
    public void SetPostItLayerVisible(bool visible)
    {
        _postItTool.SetLayerVisible(visible);
        PostItPreviewRoot.Visibility = visible && _activeTool == DrawingTool.PostIt
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public void ClearPostIts()
    {
        _postItTool.ClearAll();
        // Move-selection ids of removed post-its are dropped, and the highlight is redrawn so it
        // does not outline missing items.
        _moveSelectedPostItIds.Clear();
        UpdateMoveSelectionHighlight();
    }

    public void ClearUndoRedoHistory()
    {
        // Pending wheel history is committed before the clear, so it is cleared too rather than
        // recorded afterwards. Every per-tool history and the global kind stacks are cleared
        // together, so no kind entry remains without history behind it.
        CommitPendingDrawableWheelHistory();
        _history.ClearHistory();
        _textTool.ClearHistory();
        _counterTool.ClearHistory();
        _focusTool.ClearHistory();
        ClearMoveToolHistory();
        ClearBackgroundHistory();
        ClearGlobalUndoRedoHistory();
    }

    public void UndoDrawings()
    {
        // A pending wheel adjustment is committed first so it becomes the newest entry and is what
        // gets undone.
        CommitPendingDrawableWheelHistory();
        TryUndoGlobalOperation();
    }

    public void RedoDrawings()
    {
        CommitPendingDrawableWheelHistory();
        TryRedoGlobalOperation();
    }

    /// <summary>
    /// Records only which tool acted; the tool's own history holds the change. Nothing is recorded
    /// while an undo or redo is being applied, so tools reacting to the replay cannot add entries.
    /// The stack is trimmed from its oldest end once it exceeds ClipboardPasteDebounceMilliseconds
    /// entries. Any new operation empties the redo stack.
    /// </summary>
    private void RegisterGlobalUndoOperation(GlobalUndoOperationKind kind)
    {
        if (_isApplyingGlobalUndoRedo)
        {
            return;
        }

        _globalUndoStack.AddLast(kind);
        while (_globalUndoStack.Count > ClipboardPasteDebounceMilliseconds)
        {
            _globalUndoStack.RemoveFirst();
        }

        _globalRedoStack.Clear();
    }

    private void ClearGlobalUndoRedoHistory()
    {
        _globalUndoStack.Clear();
        _globalRedoStack.Clear();
    }

    /// <summary>
    /// Pops kinds from newest to oldest until one tool actually undoes something. Kinds whose tool
    /// had nothing to undo are dropped, not moved to redo. For example, with [Stroke, Text] and an
    /// empty text history, Text is discarded, Stroke is undone and pushed onto redo, and true is
    /// returned.
    /// </summary>
    private bool TryUndoGlobalOperation()
    {
        while (_globalUndoStack.Last is not null)
        {
            var kind = _globalUndoStack.Last.Value;
            _globalUndoStack.RemoveLast();

            // The flag is reset in finally, so an exception inside a tool's undo cannot leave
            // registration turned off.
            _isApplyingGlobalUndoRedo = true;
            bool applied;
            try
            {
                applied = TryApplyUndoOperation(kind);
            }
            finally
            {
                _isApplyingGlobalUndoRedo = false;
            }

            if (!applied)
            {
                continue;
            }

            _globalRedoStack.AddLast(kind);
            while (_globalRedoStack.Count > ClipboardPasteDebounceMilliseconds)
            {
                _globalRedoStack.RemoveFirst();
            }

            return true;
        }

        _isApplyingGlobalUndoRedo = false;
        return false;
    }

    /// <summary>
    /// Mirrors TryUndoGlobalOperation. Redo kinds that no longer apply are discarded, and an
    /// applied kind goes back onto the undo stack under the same size limit.
    /// </summary>
    private bool TryRedoGlobalOperation()
    {
        while (_globalRedoStack.Last is not null)
        {
            var kind = _globalRedoStack.Last.Value;
            _globalRedoStack.RemoveLast();

            _isApplyingGlobalUndoRedo = true;
            bool applied;
            try
            {
                applied = TryApplyRedoOperation(kind);
            }
            finally
            {
                _isApplyingGlobalUndoRedo = false;
            }

            if (!applied)
            {
                continue;
            }

            _globalUndoStack.AddLast(kind);
            while (_globalUndoStack.Count > ClipboardPasteDebounceMilliseconds)
            {
                _globalUndoStack.RemoveFirst();
            }

            return true;
        }

        _isApplyingGlobalUndoRedo = false;
        return false;
    }

    /// <summary>
    /// Maps a kind to the undo of the tool that owns it. Kinds not listed return false and so are
    /// dropped by the caller.
    /// </summary>
    private bool TryApplyUndoOperation(GlobalUndoOperationKind kind)
    {
        return kind switch
        {
            GlobalUndoOperationKind.Stroke => TryUndoStrokeOperation(),
            GlobalUndoOperationKind.Text => _textTool.TryUndo(),
            GlobalUndoOperationKind.Counter => _counterTool.TryUndo(),
            GlobalUndoOperationKind.Focus => _focusTool.TryUndo(),
            GlobalUndoOperationKind.Move => TryUndoMoveToolOperation(),
            GlobalUndoOperationKind.Background => TryUndoBackgroundOperation(),
            _ => false
        };
    }

    private bool TryApplyRedoOperation(GlobalUndoOperationKind kind)
    {
        return kind switch
        {
            GlobalUndoOperationKind.Stroke => TryRedoStrokeOperation(),
            GlobalUndoOperationKind.Text => _textTool.TryRedo(),
            GlobalUndoOperationKind.Counter => _counterTool.TryRedo(),
            GlobalUndoOperationKind.Focus => _focusTool.TryRedo(),
            GlobalUndoOperationKind.Move => TryRedoMoveToolOperation(),
            GlobalUndoOperationKind.Background => TryRedoBackgroundOperation(),
            _ => false
        };
    }

    /// <summary>
    /// Checks CanUndo first so an empty stroke history is reported as not applied, rather than
    /// calling Undo on it.
    /// </summary>
    private bool TryUndoStrokeOperation()
    {
        if (!_history.CanUndo())
        {
            return false;
        }

        _history.Undo();
        return true;
    }

    private bool TryRedoStrokeOperation()
    {
        if (!_history.CanRedo())
        {
            return false;
        }

        _history.Redo();
        return true;
    }

    /// <summary>
    /// Idle is allowed only when nothing is mid-interaction. An active screenshot tool blocks it,
    /// unless a video or GIF recording is running. Any drag, selection or freehand stroke blocks
    /// it, as do text editing and any mouse button physically held down.
    /// </summary>
    public bool CanSafelyAutoEnterIdle()
    {
        if (_screenshotTool.IsActive && !_screenshotTool.IsVideoOrGifRecordingInProgress)
        {
            return false;
        }

        if (_isZoomDragInProgress ||
            _isMoveSelectionInProgress ||
            _isMoveDragPending ||
            _isMoveDragging ||
            _isDrawableDragPending ||
            _isDrawableDragging ||
            _isFreehandStrokeInProgress ||
            _isFreehandSyntheticCaptureActive)
        {
            return false;
        }

        if (_textTool.IsEditing ||
            _counterTool.IsTextEditingActive ||
            _postItTool.IsEditing)
        {
            return false;
        }

        if (Mouse.LeftButton == MouseButtonState.Pressed ||
            Mouse.RightButton == MouseButtonState.Pressed ||
            Mouse.MiddleButton == MouseButtonState.Pressed)
        {
            return false;
        }

        return true;
    }

    private void ReportInteraction()
    {
        InteractionObserved?.Invoke();
    }

    /// <summary>
    /// Any background, ink stroke, regular text element, focus region, counter marker or post-it
    /// makes the canvas non-empty.
    /// </summary>
    private bool IsCanvasEffectivelyEmpty()
    {
        if (_activeBackground.Type != BackgroundType.None)
        {
            return false;
        }

        if (DrawingCanvas.Strokes.Count > 0)
        {
            return false;
        }

        if (_textTool.HasRegularElements())
        {
            return false;
        }

        if (_focusTool.GetRegionBounds().Count > 0)
        {
            return false;
        }

        if (_counterTool.GetMarkerBounds().Count > 0)
        {
            return false;
        }

        return !_postItTool.HasAnyItems();
    }

    /// <summary>
    /// Bounds are reconfigured before the cursor is resolved, so the conversion uses the current
    /// virtual-desktop layout.
    /// </summary>
    private void PositionRadialRootFromGlobalCursor(Point globalCursor)
    {
        ConfigureVirtualDesktopBounds();

        var (localCursor, monitorBounds, monitorKey) = ResolveLocalCursor(globalCursor);
        localCursor = EnsureLocalCursorIsInsideOverlayBounds(localCursor, globalCursor);

        if (_renderer.IsDebugMode)
        {
            var iconsSummary = BuildDebugIconPositionSummary(localCursor);
            AppLogger.Info(
                $"DebugRadial mouseGlobal=({globalCursor.X:F0},{globalCursor.Y:F0}) " +
                $"monitor={monitorKey} bounds=({monitorBounds.X:F0},{monitorBounds.Y:F0},{monitorBounds.Width:F0},{monitorBounds.Height:F0}) " +
                $"radialLocalCenter=({localCursor.X:F1},{localCursor.Y:F1}) " +
                $"debugMainRingSize={_layoutConfig.DebugMainRingSize:F0} debugCenterHubSize={_layoutConfig.DebugCenterHubSize:F0} " +
                $"debugDividerThickness={_layoutConfig.DebugDividerThickness:F1} debugDividerOpacity={_layoutConfig.DebugDividerOpacity:F2} debugDividerCount={_layoutConfig.MainItemCount} " +
                $"debugMainSectorInnerRadius={_layoutConfig.DebugMainSectorInnerRadius:F0} debugMainSectorOuterRadius={_layoutConfig.DebugMainSectorOuterRadius:F0} " +
                $"debugMainIconSize={_layoutConfig.DebugMainIconSize:F0} debugMainIconRadius={_layoutConfig.DebugMainIconRadius:F0} " +
                $"debugIcons={iconsSummary} " +
                $"window=({Left:F0},{Top:F0},{Width:F0},{Height:F0})");
        }

        // Centres the menu on the cursor. With a 300-wide root and local x of 500, the left edge
        // is 350.
        Canvas.SetLeft(RadialRoot, localCursor.X - (RadialRoot.Width / 2d));
        Canvas.SetTop(RadialRoot, localCursor.Y - (RadialRoot.Height / 2d));
        _radialCenterInWindow = localCursor;
        // Scaling is applied after positioning. The transform origin is the root's centre, so
        // scaling keeps it centred on the cursor.
        ApplyRadialPerMonitorScale(globalCursor);
        UpdateToolPreviewPlacement();
    }

    /// <summary>
    /// Scales the radial menu root by the ratio of the DPI of the monitor under
    /// the cursor to the window's DPI, so the menu keeps its visual size there.
    /// </summary>
    private void ApplyRadialPerMonitorScale(Point globalCursor)
    {
        var windowDpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // An unusable DPI value falls back to a scale of 1.
        if (windowDpiScale <= 0) windowDpiScale = 1d;

        var monitorDpiScale = GetMonitorDpiScaleForGlobalPoint(globalCursor);
        // A 150% monitor under a 100% window gives 1.5. The reverse case gives about 0.667.
        var relativeScale = monitorDpiScale / windowDpiScale;

        // NaN, infinite or non-positive ratios fall back to 1.
        if (!double.IsFinite(relativeScale) || relativeScale <= 0)
        {
            relativeScale = 1d;
        }

        _radialPerMonitorScale = relativeScale;

        RadialRoot.RenderTransformOrigin = new Point(0.5, 0.5);
        // Ratios within 0.001 of 1 use the identity transform instead of a near-1 scale.
        RadialRoot.RenderTransform = Math.Abs(relativeScale - 1d) < 0.001
            ? Transform.Identity
            : new ScaleTransform(relativeScale, relativeScale);
    }

    public double RadialPerMonitorScale => _radialPerMonitorScale;

    /// <summary>
    /// Returns a window-local point for the radial menu. If the point falls outside the window,
    /// bounds are reconfigured and a layout pass is forced once. A second failure raises
    /// OverlayBoundsRecoveryFailed with the consecutive-failure count. It then returns the point
    /// clamped into the window so the menu still opens on screen.
    /// </summary>
    private Point EnsureLocalCursorIsInsideOverlayBounds(Point localCursor, Point globalCursor)
    {
        if (IsPointInsideOverlayBounds(localCursor))
        {
            // Any in-bounds result resets the failure streak.
            _consecutiveRadialOutOfBoundsFailures = 0;
            return localCursor;
        }

        AppLogger.Info(
            $"Overlay bounds mismatch detected before radial render: local=({localCursor.X:F1},{localCursor.Y:F1}) " +
            $"window=({Left:F0},{Top:F0},{Width:F0},{Height:F0}). Reconfiguring virtual bounds.");

        ConfigureVirtualDesktopBounds();
        // UpdateLayout forces a layout pass so ActualWidth and ActualHeight reflect the new bounds
        // before the check is repeated.
        UpdateLayout();

        var (recoveredLocal, _, _) = ResolveLocalCursor(globalCursor);
        if (IsPointInsideOverlayBounds(recoveredLocal))
        {
            _consecutiveRadialOutOfBoundsFailures = 0;
            AppLogger.Info(
                $"Overlay bounds recovery succeeded: local=({recoveredLocal.X:F1},{recoveredLocal.Y:F1}) " +
                $"window=({Left:F0},{Top:F0},{Width:F0},{Height:F0}).");
            return recoveredLocal;
        }
        _consecutiveRadialOutOfBoundsFailures++;
        AppLogger.Info(
            $"Overlay bounds recovery failed: local=({recoveredLocal.X:F1},{recoveredLocal.Y:F1}) " +
            $"window=({Left:F0},{Top:F0},{Width:F0},{Height:F0}) " +
            $"consecutiveFailures={_consecutiveRadialOutOfBoundsFailures} restartThreshold=2.");
        OverlayBoundsRecoveryFailed?.Invoke(_consecutiveRadialOutOfBoundsFailures);
        return ClampPointToOverlayBounds(recoveredLocal);
    }

    /// <summary>
    /// Edges count as inside. The size is the larger of the actual and requested dimensions, and at
    /// least 1, so an unmeasured window is not treated as zero-sized.
    /// </summary>
    private bool IsPointInsideOverlayBounds(Point point)
    {
        var width = Math.Max(1d, Math.Max(ActualWidth, Width));
        var height = Math.Max(1d, Math.Max(ActualHeight, Height));
        return point.X >= 0d && point.Y >= 0d && point.X <= width && point.Y <= height;
    }

    /// <summary>
    /// Uses the same size as IsPointInsideOverlayBounds, so a clamped point always passes that
    /// check.
    /// </summary>
    private Point ClampPointToOverlayBounds(Point point)
    {
        var width = Math.Max(1d, Math.Max(ActualWidth, Width));
        var height = Math.Max(1d, Math.Max(ActualHeight, Height));
        var x = Math.Clamp(point.X, 0d, width);
        var y = Math.Clamp(point.Y, 0d, height);
        return new Point(x, y);
    }
}
