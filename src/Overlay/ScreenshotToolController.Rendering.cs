/*
 * Draws and tears down the screen-capture overlay: it confirms a selection, picks the pointer
 * cursor, hides and resets the session, and repaints the dimming mask, borders and helper widgets.
 * UpdateVisuals is the central repaint. It chooses the selection or, failing that, the suggested
 * rectangle and pads it. It tiles four dimming rectangles around it, limited to the monitor under
 * it, then draws borders and runs the other widget updaters. It ends by recording a snapshot of
 * what it drew. QueueDragVisualUpdate compares live state against that snapshot, so drag-time
 * repaints go through the timer only after a change of at least one pixel or a state change. Hide
 * is both the teardown path and what UpdateVisuals falls back to when the session is not active.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using QuickPen.App.Domain;

namespace QuickPen.App.Overlay;

internal sealed partial class ScreenshotToolController
{
    /// <summary>
    /// The selection is validated twice: once as drawn and again after clamping to the virtual
    /// desktop, since a rectangle lying off the desktop can clamp to an invalid one. With
    /// keepSelectionActive true the overlay stays visible and the session state is left alone; the
    /// flag also travels inside the capture request.
    /// </summary>
    private void ConfirmCurrentSelection(bool keepSelectionActive = false)
    {
        if (!ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal))
        {
            return;
        }

        var clamped = ScreenshotSelectionMath.ClampToVirtualDesktop(_selectionGlobal);
        if (!ScreenshotSelectionMath.IsSelectionValid(clamped))
        {
            return;
        }

        var region = ScreenshotSelectionMath.CreateRegionFromGlobalRect(clamped);
        LogRegionCommit("ConfirmSelection", clamped, region);
        // The region that was just logged is also recorded as a pending bookmark commit.
        TrackPendingBookmarkCommit(region);
        if (!keepSelectionActive)
        {
            _state = ScreenshotSessionState.Processing;
            Hide();
        }

        // The request is raised from a one-shot Background-priority timer on the layer's
        // dispatcher after 40 ms instead of inline, giving the dispatcher a chance to process the
        // hide before capture starts. The tick stops the timer first so it fires once.
        var settleTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, _layer.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(40)
        };
        settleTimer.Tick += (_, _) =>
        {
            settleTimer.Stop();
            // region and keepSelectionActive are captured now, but _mode and
            // _confirmedSelectionProcessName are read when the tick runs, so changes made during
            // the 40 ms show up in the request. The remaining arguments are fixed values on this
            // path.
            CaptureConfirmed?.Invoke(new ScreenshotCaptureRequest(_mode, region, keepSelectionActive, false, true, false, false, VideoRecordingQuality.High, 1f, _confirmedSelectionProcessName));
        };
        settleTimer.Start();
    }

    /// <summary>
    /// Returns Arrow when the session is inactive or the auto-capture UI is locked. While a valid
    /// selection awaits confirmation, edges give resize cursors and corners give diagonal ones.
    /// Inside gives the move cursor only when the selection is editable and the Pointer tool is
    /// active; anything else gives Cross. Outside that state, a non-editable selection gives Arrow
    /// and otherwise Cross.
    /// </summary>
    public Cursor ResolveCursor(Point pointInWindowDip, DrawingTool activeTool)
    {
        if (!IsActive)
        {
            return Cursors.Arrow;
        }

        if (IsAutoCaptureUiLocked())
        {
            return Cursors.Arrow;
        }

        if (_state == ScreenshotSessionState.PendingConfirmation && ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal))
        {
            // HitTest works in the same global pixel space as _selectionGlobal, so the window DIP
            // point is converted first.
            var pointInVirtual = _windowDipToGlobalPixels(pointInWindowDip);
            var handle = HitTest(pointInVirtual);
            return handle switch
            {
                ScreenshotHandle.Right or ScreenshotHandle.Left => Cursors.SizeWE,
                ScreenshotHandle.Top or ScreenshotHandle.Bottom => Cursors.SizeNS,
                ScreenshotHandle.TopLeft or ScreenshotHandle.BottomRight => Cursors.SizeNWSE,
                ScreenshotHandle.TopRight or ScreenshotHandle.BottomLeft => Cursors.SizeNESW,
                ScreenshotHandle.Inside when _isSelectionEditable && activeTool == DrawingTool.Pointer => Cursors.SizeAll,
                _ => Cursors.Cross
            };
        }

        if (!_isSelectionEditable)
        {
            return Cursors.Arrow;
        }

        return Cursors.Cross;
    }

    /// <summary>
    /// Resets session, recording, zoom, speed, padding and pointer-button state to defaults.
    /// Collapses the layer and turns off its hit testing so input reaches whatever lies beneath. It
    /// also collapses every border, mask, handle and recording widget. The drag timer is stopped
    /// and its pending flag cleared in the same call.
    /// </summary>
    private void Hide()
    {
        StopAutoCapture(true, true);
        _dragVisualUpdateTimer.Stop();
        _pendingDragVisualUpdate = false;
        _state = ScreenshotSessionState.Idle;
        _recordingState = RecordingWorkflowState.Idle;
        _recordedDuration = TimeSpan.Zero;
        _recordingZoomLevel = VideoRecordingZoomLevel.Zoom1x;
        _recordingZoomFrameState = null;
        _recordingSpeed = 1f;
        _isRecordingSpeedRowExpanded = false;
        _isCaptureWireframeSuppressed = false;
        _captureSelectionPaddingPixels = 0;
        _isPrimaryButtonDown = false;
        _layer.Visibility = Visibility.Collapsed;
        _layer.IsHitTestVisible = false;
        _layer.Background = null;
        // Emptying each mask through SetMaskRect also zeroes its size, so a later SetMaskRect with
        // an empty rect short-circuits.
        SetMaskRect(_maskTop, Rect.Empty);
        SetMaskRect(_maskLeft, Rect.Empty);
        SetMaskRect(_maskRight, Rect.Empty);
        SetMaskRect(_maskBottom, Rect.Empty);
        _outerBorder.Visibility = Visibility.Collapsed;
        _innerBorder.Visibility = Visibility.Collapsed;
        _suggestedOuterBorder.Visibility = Visibility.Collapsed;
        _suggestedInnerBorder.Visibility = Visibility.Collapsed;
        _selectionInteractionSurface.Visibility = Visibility.Collapsed;
        _selectionSizeBadge.Hide();
        foreach (var handle in _handles.Values)
        {
            handle.Visibility = Visibility.Collapsed;
        }
        _recordingControlsPanel.Visibility = Visibility.Collapsed;
        // The recording panel's inner content is made visible and its toggle label reset to "<",
        // so the next session does not start with a collapsed panel from this one.
        _recordingControlsContentHost.Visibility = Visibility.Visible;
        _recordingControlsCollapseToggleButton.Content = "<";
        _recordingAutoRow.Visibility = Visibility.Collapsed;
        _recordingZoomRow.Visibility = Visibility.Collapsed;
        _recordingZoomGuide.Visibility = Visibility.Collapsed;
        _recordingSpeedButton.Visibility = Visibility.Collapsed;
        _recordingSpeedRow.Visibility = Visibility.Collapsed;
        _bookmarkEditorRow.Visibility = Visibility.Collapsed;
        _bookmarkDeleteButton.Visibility = Visibility.Collapsed;
        _recordingSavedSelectionDeleteButton.Visibility = Visibility.Collapsed;
        _magnifier.Hide();
        // Clearing the snapshot flag makes HasMeaningfulVisualDelta report a change for the first
        // drag update after the overlay returns.
        _hasRenderedVisualSnapshot = false;
        _isRecordingControlsHorizontalAnchorPinned = false;
        _recordingControlsPinnedKind = null;
        _selectionWheelPanel.Visibility = Visibility.Collapsed;
        // Any open save-name prompt is closed as cancelled rather than committed.
        HideSaveSelectionNamePrompt(cancelled: true);
        InvalidateRecordingControlsLayoutCache();
    }

    private void UpdateVisuals()
    {
        if (!IsActive)
        {
            Hide();
            return;
        }
        // Auto capture is stopped here when its conditions no longer hold, even though the session
        // itself stays active.
        if (_isAutoCaptureRunning && !CanRunAutoCapture())
        {
            StopAutoCapture(false, false);
        }

        var hasRenderableSelection = ScreenshotSelectionMath.IsRenderableSelection(_selectionGlobal);
        // The real selection wins whenever it is renderable; otherwise the suggested target
        // rectangle drives the mask and borders.
        var overlayRectGlobal = hasRenderableSelection ? _selectionGlobal : _suggestedGlobal;
        // Padding applies only to a real selection. The rect is rounded to an integer region with
        // a 1 px minimum size, expanded and clamped. Example: (100.4, 50.6, 200, 99.5) with
        // padding 8 rounds to (100, 51, 200, 100), which becomes (92, 43, 216, 116) when it lies
        // well inside the virtual screen.
        if (hasRenderableSelection && _captureSelectionPaddingPixels > 0)
        {
            var paddedRegion = ExpandScreenshotRegion(
                new ScreenshotRegion(
                    (int)Math.Round(overlayRectGlobal.Left),
                    (int)Math.Round(overlayRectGlobal.Top),
                    Math.Max(1, (int)Math.Round(overlayRectGlobal.Width)),
                    Math.Max(1, (int)Math.Round(overlayRectGlobal.Height))),
                _captureSelectionPaddingPixels);
            overlayRectGlobal = new Rect(paddedRegion.X, paddedRegion.Y, paddedRegion.Width, paddedRegion.Height);
        }
        var localSelection = ToLocalRect(overlayRectGlobal);
        // OCR mode never dims anything outside the selection.
        if (_mode == ScreenshotMode.Ocr)
        {
            SetMaskRect(_maskTop, Rect.Empty);
            SetMaskRect(_maskLeft, Rect.Empty);
            SetMaskRect(_maskRight, Rect.Empty);
            SetMaskRect(_maskBottom, Rect.Empty);
        }
        else if (ShouldSuppressOutsideMaskDuringDrag())
        {
            // While the selection is being dragged, resized or moved, the mask is removed outright
            // rather than recomputed on every update.
            ClearOutsideMask();
        }
        else
        {
            // The mask only covers the viewport resolved here, normally the monitor under the
            // rectangle, so parts of the layer on other monitors get no dimming rectangles.
            var maskViewport = ResolveMaskViewportLocal(overlayRectGlobal);
            // With neither a selection nor a suggestion to show, an empty selection makes
            // ApplyOutsideMask dim the whole viewport through the top rectangle.
            var selectionForMask = ScreenshotSelectionMath.IsRenderableSelection(overlayRectGlobal) ? localSelection : Rect.Empty;
            ApplyOutsideMask(maskViewport, selectionForMask);
        }
        // Remembers that the bookmark preview borrowed the suggested outer border, so the
        // suggestion block further down does not collapse it again.
        var bookmarkPreviewOutlineShown = false;
        if (ScreenshotSelectionMath.IsRenderableSelection(overlayRectGlobal))
        {
            // Recording modes draw the selection only when ReadyToRecord. A suppressed wireframe,
            // or a non-editable selection awaiting confirmation, also hides it.
            var canDrawSelection = !IsRecordingMode(_mode) || _recordingState == RecordingWorkflowState.ReadyToRecord;
            if (_isCaptureWireframeSuppressed)
            {
                canDrawSelection = false;
            }
            if (!_isSelectionEditable && _state == ScreenshotSessionState.PendingConfirmation)
            {
                canDrawSelection = false;
            }
            if (canDrawSelection)
            {
                var selectionDashColor = ResolveAdaptiveSelectionDashColor(overlayRectGlobal);
                // True only when the resolver returned pure white in all three channels, ignoring
                // alpha. It is used only to decide dashing while the shape is changing.
                var renderingDashedSelection = selectionDashColor.R == 255 && selectionDashColor.G == 255 && selectionDashColor.B == 255;
                // A bookmark preview is drawn with the suggested outer border as a 1.8 px dashed
                // outline, and every other border is collapsed.
                if (_isBookmarkPreviewSelection)
                {
                    bookmarkPreviewOutlineShown = true;
                    ApplyBorder(_suggestedOuterBorder, localSelection, 0);
                    _suggestedOuterBorder.Stroke = new SolidColorBrush(selectionDashColor);
                    _suggestedOuterBorder.StrokeThickness = 1.8;
                    _suggestedOuterBorder.StrokeDashArray = DashedStrokePattern;
                    _suggestedOuterBorder.StrokeDashOffset = 0;
                    _suggestedOuterBorder.StrokeStartLineCap = PenLineCap.Flat;
                    _suggestedOuterBorder.StrokeEndLineCap = PenLineCap.Flat;
                    _suggestedOuterBorder.Visibility = Visibility.Visible;
                    _suggestedInnerBorder.Visibility = Visibility.Collapsed;
                    _outerBorder.Visibility = Visibility.Collapsed;
                    _innerBorder.Visibility = Visibility.Collapsed;
                }
                else if (hasRenderableSelection)
                {
                    // While the shape is changing, a single 1.5 px outline is drawn. At rest, a 2
                    // px dashed outline is drawn plus the inner border, placed through ApplyBorder
                    // with 1.5.
                    ApplyBorder(_outerBorder, localSelection, 0);
                    _outerBorder.Visibility = Visibility.Visible;
                    if (IsInteractingSelection())
                    {
                        _outerBorder.Stroke = new SolidColorBrush(selectionDashColor);
                        _outerBorder.StrokeThickness = 1.5;
                        // The `is ... or ...` pattern binds tighter than &&, so this reads as
                        // "mode is Printscreen or Video, and the colour is white"; every other
                        // case draws a solid line.
                        _outerBorder.StrokeDashArray = _mode is ScreenshotMode.Printscreen or ScreenshotMode.Video && renderingDashedSelection ? DashedStrokePattern : null;
                        _outerBorder.StrokeDashOffset = 0;
                        _outerBorder.StrokeStartLineCap = PenLineCap.Flat;
                        _outerBorder.StrokeEndLineCap = PenLineCap.Flat;
                        _innerBorder.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        _outerBorder.Stroke = new SolidColorBrush(selectionDashColor);
                        _outerBorder.StrokeThickness = 2;
                        _outerBorder.StrokeDashArray = DashedStrokePattern;
                        _outerBorder.StrokeDashOffset = 0;
                        _outerBorder.StrokeStartLineCap = PenLineCap.Flat;
                        _outerBorder.StrokeEndLineCap = PenLineCap.Flat;
                        ApplyBorder(_innerBorder, localSelection, 1.5);
                        _innerBorder.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // Reached when the rectangle came from the suggestion: only the selection
                    // borders are hidden here, and the suggestion borders are handled in the block
                    // below.
                    _outerBorder.Visibility = Visibility.Collapsed;
                    _innerBorder.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                _outerBorder.Visibility = Visibility.Collapsed;
                _innerBorder.Visibility = Visibility.Collapsed;
                _suggestedOuterBorder.Visibility = Visibility.Collapsed;
                _suggestedInnerBorder.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            _outerBorder.Visibility = Visibility.Collapsed;
            _innerBorder.Visibility = Visibility.Collapsed;
        }

        // Suggestion outlines appear only while SuggestingTarget with no renderable selection.
        // Their strokes are not set on this path, so they keep whatever stroke was last assigned.
        if (_state == ScreenshotSessionState.SuggestingTarget && !ScreenshotSelectionMath.IsRenderableSelection(_selectionGlobal) && ScreenshotSelectionMath.IsRenderableSelection(_suggestedGlobal))
        {
            var localSuggested = ToLocalRect(_suggestedGlobal);
            ApplyBorder(_suggestedOuterBorder, localSuggested, 0);
            ApplyBorder(_suggestedInnerBorder, localSuggested, 1.5);
            _suggestedOuterBorder.Visibility = Visibility.Visible;
            _suggestedInnerBorder.Visibility = Visibility.Visible;
        }
        else
        {
            // Keeps the bookmark preview outline drawn above.
            if (!bookmarkPreviewOutlineShown)
            {
                _suggestedOuterBorder.Visibility = Visibility.Collapsed;
            }
            _suggestedInnerBorder.Visibility = Visibility.Collapsed;
        }

        // Handles need an editable, unlocked, valid selection awaiting confirmation. They are then
        // vetoed by a suppressed wireframe, a bookmark preview, or a recording that is not
        // ReadyToRecord.
        var showHandles = _isSelectionEditable && !IsAutoCaptureUiLocked() && _state == ScreenshotSessionState.PendingConfirmation && ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal);
        if (_isCaptureWireframeSuppressed)
        {
            showHandles = false;
        }
        if (_isBookmarkPreviewSelection)
        {
            showHandles = false;
        }
        if (IsRecordingMode(_mode) && _recordingState != RecordingWorkflowState.ReadyToRecord)
        {
            showHandles = false;
        }
        // The interaction surface requires a non-editable selection while the handles require an
        // editable one, so the two are never shown together.
        var showSelectionInteractionSurface = !_isSelectionEditable && !IsAutoCaptureUiLocked() && !_isPointerToolActive && _state == ScreenshotSessionState.PendingConfirmation && ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal) && !_isBookmarkPreviewSelection;
        if (IsRecordingMode(_mode) && _recordingState != RecordingWorkflowState.ReadyToRecord)
        {
            showSelectionInteractionSurface = false;
        }
        // The widget updaters run after the borders. The snapshot is taken last so it reflects
        // exactly what this pass drew.
        UpdateSelectionSizeBadge();
        UpdateSelectionInteractionSurface(localSelection, showSelectionInteractionSurface);
        UpdateHandleVisuals(localSelection, showHandles);
        UpdateRecordingControls(localSelection);
        UpdateRecordingZoomGuide();
        UpdateSelectionWheelVisual();
        UpdateSaveSelectionNamePromptPosition();
        UpdateLayerHitTesting();
        UpdateMagnifierVisual();
        CaptureRenderedVisualSnapshot();
    }

    /// <summary>
    /// Shown only for Printscreen, Gif and Video. The size comes from the valid selection or else
    /// the suggestion, after clamping. The label uses the confirmed selection's process name, or
    /// the active suggestion's when there is no valid selection.
    /// </summary>
    private void UpdateSelectionSizeBadge()
    {
        if (_mode is not (ScreenshotMode.Printscreen or ScreenshotMode.Gif or ScreenshotMode.Video))
        {
            _selectionSizeBadge.Hide();
            return;
        }

        var candidateGlobal = ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal) ? _selectionGlobal : _suggestedGlobal;
        if (!TryResolveEffectiveSelectionSize(candidateGlobal, out var widthPx, out var heightPx, out var clampedGlobal))
        {
            _selectionSizeBadge.Hide();
            return;
        }

        var localSelection = ToLocalRect(clampedGlobal);
        if (!ScreenshotSelectionMath.IsRenderableSelection(localSelection))
        {
            _selectionSizeBadge.Hide();
            return;
        }

        // A 1 px floor keeps the viewport non-empty before the layer has been measured and
        // ActualWidth/ActualHeight are still 0.
        var viewport = new Rect(0, 0, Math.Max(1, _layer.ActualWidth), Math.Max(1, _layer.ActualHeight));
        var processNameForBadge = ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal)
            ? _confirmedSelectionProcessName
            : _activeSuggestion?.ProcessName;
        _selectionSizeBadge.Update(widthPx, heightPx, localSelection, viewport, processNameForBadge);
    }

    /// <summary>
    /// Returns false when the rect is not renderable before or after clamping; the out values stay
    /// 0/Empty then. Math.Round rounds midpoints to even, so a clamped width of 299.5 gives 300 and
    /// 300.5 also gives 300, and the result is never below 1.
    /// </summary>
    private static bool TryResolveEffectiveSelectionSize(Rect selectionGlobal, out int widthPx, out int heightPx, out Rect clampedSelectionGlobal)
    {
        widthPx = 0;
        heightPx = 0;
        clampedSelectionGlobal = Rect.Empty;

        if (!ScreenshotSelectionMath.IsRenderableSelection(selectionGlobal))
        {
            return false;
        }

        clampedSelectionGlobal = ScreenshotSelectionMath.ClampToVirtualDesktop(selectionGlobal);
        if (!ScreenshotSelectionMath.IsRenderableSelection(clampedSelectionGlobal))
        {
            return false;
        }

        widthPx = Math.Max(1, (int)Math.Round(clampedSelectionGlobal.Width));
        heightPx = Math.Max(1, (int)Math.Round(clampedSelectionGlobal.Height));
        return true;
    }

    /// <summary>
    /// Samples the selection's centre; (100, 50, 200, 100) samples (200, 100). The fallback
    /// brightnesses and the 24 px offset are passed straight to the resolver.
    /// </summary>
    private static System.Windows.Media.Color ResolveAdaptiveSelectionDashColor(Rect selectionGlobal)
    {
        var sampleAnchor = new Point(
            selectionGlobal.Left + (selectionGlobal.Width / 2),
            selectionGlobal.Top + (selectionGlobal.Height / 2));
        return AdaptiveDashColorResolver.ResolveContrastColor(
            sampleAnchor,
            darkFallbackBrightness: 230,
            lightFallbackBrightness: 230,
            offsetPixels: 24);
    }

    /// <summary>
    /// Same centre sampling as the selection colour, but over the zoom camera viewport and with 224
    /// as the fallback brightness.
    /// </summary>
    private static System.Windows.Media.Color ResolveAdaptiveRecordingZoomGuideColor(VideoRecordingZoomFrameState frameState)
    {
        var sampleAnchor = new Point(
            frameState.CameraViewport.Left + (frameState.CameraViewport.Width / 2),
            frameState.CameraViewport.Top + (frameState.CameraViewport.Height / 2));
        return AdaptiveDashColorResolver.ResolveContrastColor(
            sampleAnchor,
            darkFallbackBrightness: 224,
            lightFallbackBrightness: 224,
            offsetPixels: 24);
    }

    /// <summary>
    /// shiftOverride lets a caller supply the Shift state; without it the current
    /// Keyboard.Modifiers value is read.
    /// </summary>
    private void UpdateMagnifierVisual(bool? shiftOverride = null)
    {
        _magnifier.Update(
            _mode,
            ResolveMagnifierPhase(),
            _lastPointerGlobal,
            shiftOverride ?? Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
    }

    /// <summary>
    /// Processing, Idle and any other unlisted state fall to Inactive.
    /// </summary>
    private CaptureMagnifierPhase ResolveMagnifierPhase()
    {
        if (!IsActive)
        {
            return CaptureMagnifierPhase.Inactive;
        }

        return _state switch
        {
            ScreenshotSessionState.SuggestingTarget => CaptureMagnifierPhase.AwaitingFirstClick,
            ScreenshotSessionState.DraggingSelection => CaptureMagnifierPhase.DraggingSelection,
            ScreenshotSessionState.ResizingSelection or ScreenshotSessionState.MovingSelection => CaptureMagnifierPhase.AdjustingSelection,
            ScreenshotSessionState.PendingConfirmation => CaptureMagnifierPhase.PendingConfirmation,
            _ => CaptureMagnifierPhase.Inactive
        };
    }

    /// <summary>
    /// Only a changing shape with a meaningful delta queues work. Setting the flag and starting a
    /// stopped timer means repeated calls between ticks coalesce into one pending repaint.
    /// </summary>
    private void QueueDragVisualUpdate()
    {
        if (!IsSelectionShapeChanging())
        {
            return;
        }

        if (!HasMeaningfulVisualDelta())
        {
            return;
        }

        _pendingDragVisualUpdate = true;
        if (!_dragVisualUpdateTimer.IsEnabled)
        {
            _dragVisualUpdateTimer.Start();
        }
    }

    /// <summary>
    /// Reports a change when nothing has been drawn since the last Hide, when state, mode,
    /// recording state or editability changed, or when either rectangle moved or resized by a pixel
    /// or more.
    /// </summary>
    private bool HasMeaningfulVisualDelta()
    {
        if (!_hasRenderedVisualSnapshot)
        {
            return true;
        }

        if (_lastRenderedState != _state
            || _lastRenderedMode != _mode
            || _lastRenderedRecordingState != _recordingState
            || _lastRenderedSelectionEditable != _isSelectionEditable)
        {
            return true;
        }

        return RectDifferenceIsMeaningful(_lastRenderedSelectionGlobal, _selectionGlobal)
               || RectDifferenceIsMeaningful(_lastRenderedSuggestedGlobal, _suggestedGlobal);
    }

    private void CaptureRenderedVisualSnapshot()
    {
        _hasRenderedVisualSnapshot = true;
        _lastRenderedSelectionGlobal = _selectionGlobal;
        _lastRenderedSuggestedGlobal = _suggestedGlobal;
        _lastRenderedState = _state;
        _lastRenderedMode = _mode;
        _lastRenderedRecordingState = _recordingState;
        _lastRenderedSelectionEditable = _isSelectionEditable;
    }

    /// <summary>
    /// A change of at least 1 in any coordinate counts: Left 10 to 10.6 does not, 10 to 11 does. An
    /// empty/non-empty switch always counts. Two Rect.Empty values compare equal because their
    /// infinite fields give NaN differences, and NaN &gt;= 1 is false.
    /// </summary>
    private static bool RectDifferenceIsMeaningful(Rect previous, Rect next)
    {
        if (previous.IsEmpty != next.IsEmpty)
        {
            return true;
        }

        return Math.Abs(previous.Left - next.Left) >= 1
               || Math.Abs(previous.Top - next.Top) >= 1
               || Math.Abs(previous.Width - next.Width) >= 1
               || Math.Abs(previous.Height - next.Height) >= 1;
    }

    private bool IsInteractingSelection()
    {
        return IsSelectionShapeChanging();
    }

    private bool IsSelectionShapeChanging()
    {
        return _state is ScreenshotSessionState.DraggingSelection
            or ScreenshotSessionState.ResizingSelection
            or ScreenshotSessionState.MovingSelection;
    }

    private bool ShouldSuppressOutsideMaskDuringDrag()
    {
        return IsSelectionShapeChanging();
    }

    /// <summary>
    /// Falls back to the whole layer when the rect is not renderable or no monitor overlaps it. It
    /// also falls back when the monitor's local rect is not renderable or does not intersect the
    /// layer.
    /// </summary>
    private Rect ResolveMaskViewportLocal(Rect activeRect)
    {
        var fullViewport = new Rect(0, 0, Math.Max(1, _layer.ActualWidth), Math.Max(1, _layer.ActualHeight));
        if (!ScreenshotSelectionMath.IsRenderableSelection(activeRect) || !ResolveMonitorBoundsForRect(activeRect, out var monitor))
        {
            return fullViewport;
        }

        // Screen bounds are in the same global pixel space as the selection, so ToLocalRect brings
        // them into layer coordinates.
        var monitorLocal = ToLocalRect(new Rect(monitor.Left, monitor.Top, monitor.Width, monitor.Height));
        if (!ScreenshotSelectionMath.IsRenderableSelection(monitorLocal))
        {
            return fullViewport;
        }

        var intersected = Rect.Intersect(fullViewport, monitorLocal);
        if (!ScreenshotSelectionMath.IsRenderableSelection(intersected))
        {
            return fullViewport;
        }

        return intersected;
    }

    /// <summary>
    /// Picks the screen with the largest overlap area. The strict comparison keeps the earlier
    /// screen on ties and returns false when nothing overlaps. Floor and Ceiling round outward for
    /// the origin and size: (10.5, 20.2, 99.1, 50) becomes (10, 20, 100, 50).
    /// </summary>
    private static bool ResolveMonitorBoundsForRect(Rect globalRect, out System.Drawing.Rectangle bounds)
    {
        bounds = System.Drawing.Rectangle.Empty;
        if (!ScreenshotSelectionMath.IsRenderableSelection(globalRect))
        {
            return false;
        }

        var surface = new System.Drawing.Rectangle(
            (int)Math.Floor(globalRect.Left),
            (int)Math.Floor(globalRect.Top),
            Math.Max(1, (int)Math.Ceiling(globalRect.Width)),
            Math.Max(1, (int)Math.Ceiling(globalRect.Height)));

        var best = 0;
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            var intersection = System.Drawing.Rectangle.Intersect(surface, screen.Bounds);
            var area = intersection.Width * intersection.Height;
            if (area <= best)
            {
                continue;
            }

            best = area;
            bounds = screen.Bounds;
        }

        return best > 0;
    }

    /// <summary>
    /// Each padded edge is clamped to the virtual screen separately. Example: region (5, 5, 100,
    /// 100), padding 10, screen origin (0, 0) and large enough gives left 0, right 115, so the
    /// width is 115.
    /// </summary>
    private static ScreenshotRegion ExpandScreenshotRegion(ScreenshotRegion region, int paddingPixels)
    {
        if (!region.IsValid || paddingPixels <= 0)
        {
            return region;
        }

        var virtualScreen = System.Windows.Forms.SystemInformation.VirtualScreen;
        var left = Math.Max(virtualScreen.Left, region.X - paddingPixels);
        var top = Math.Max(virtualScreen.Top, region.Y - paddingPixels);
        var right = Math.Min(virtualScreen.Right, region.X + region.Width + paddingPixels);
        var bottom = Math.Min(virtualScreen.Bottom, region.Y + region.Height + paddingPixels);
        var width = Math.Max(1, right - left);
        var height = Math.Max(1, bottom - top);
        return new ScreenshotRegion(left, top, width, height);
    }

    /// <summary>
    /// Top and bottom strips span the full viewport width, while the left and right strips span
    /// only the selection's height, so the four tile without overlapping. Viewport (0, 0, 1920,
    /// 1080) and selection (100, 200, 300, 400) give top (0, 0, 1920, 200), left (0, 200, 100,
    /// 400), right (400, 200, 1520, 400) and bottom (0, 600, 1920, 480).
    /// </summary>
    private void ApplyOutsideMask(Rect viewportLocal, Rect selectionLocal)
    {
        if (!ScreenshotSelectionMath.IsRenderableSelection(selectionLocal))
        {
            SetMaskRect(_maskTop, viewportLocal);
            SetMaskRect(_maskLeft, Rect.Empty);
            SetMaskRect(_maskRight, Rect.Empty);
            SetMaskRect(_maskBottom, Rect.Empty);
            return;
        }

        // Only the part of the selection inside the viewport cuts a hole; a selection wholly
        // outside leaves the top strip covering everything.
        var intersected = Rect.Intersect(selectionLocal, viewportLocal);
        if (!ScreenshotSelectionMath.IsRenderableSelection(intersected))
        {
            SetMaskRect(_maskTop, viewportLocal);
            SetMaskRect(_maskLeft, Rect.Empty);
            SetMaskRect(_maskRight, Rect.Empty);
            SetMaskRect(_maskBottom, Rect.Empty);
            return;
        }

        var topHeight = Math.Max(0, intersected.Top - viewportLocal.Top);
        var leftWidth = Math.Max(0, intersected.Left - viewportLocal.Left);
        var rightWidth = Math.Max(0, viewportLocal.Right - intersected.Right);
        var bottomHeight = Math.Max(0, viewportLocal.Bottom - intersected.Bottom);

        var topRect = new Rect(viewportLocal.Left, viewportLocal.Top, viewportLocal.Width, topHeight);
        var leftRect = new Rect(viewportLocal.Left, intersected.Top, leftWidth, intersected.Height);
        var rightRect = new Rect(intersected.Right, intersected.Top, rightWidth, intersected.Height);
        var bottomRect = new Rect(viewportLocal.Left, intersected.Bottom, viewportLocal.Width, bottomHeight);

        SetMaskRect(_maskTop, topRect);
        SetMaskRect(_maskLeft, leftRect);
        SetMaskRect(_maskRight, rightRect);
        SetMaskRect(_maskBottom, bottomRect);
    }

    /// <summary>
    /// A rect that IsRenderableSelection rejects collapses the shape and zeroes its size, and is
    /// skipped when that is already the case. Otherwise the update is skipped when the shape
    /// already matches within 0.1 px. This avoids repeated property sets on every repaint.
    /// </summary>
    private void SetMaskRect(Rectangle rectangle, Rect rect)
    {
        if (!ScreenshotSelectionMath.IsRenderableSelection(rect))
        {
            if (rectangle.Visibility == Visibility.Collapsed && Math.Abs(rectangle.Width) < 0.1 && Math.Abs(rectangle.Height) < 0.1)
            {
                return;
            }

            rectangle.Visibility = Visibility.Collapsed;
            rectangle.Width = 0;
            rectangle.Height = 0;
            return;
        }

        if (IsSameMaskRect(rectangle, rect))
        {
            return;
        }

        // The fill is compared by reference so the shared brush is assigned only once.
        if (!ReferenceEquals(rectangle.Fill, OutsideMaskBrush))
        {
            rectangle.Fill = OutsideMaskBrush;
        }

        rectangle.Width = rect.Width;
        rectangle.Height = rect.Height;
        Canvas.SetLeft(rectangle, rect.Left);
        Canvas.SetTop(rectangle, rect.Top);
        rectangle.Visibility = Visibility.Visible;
    }

    private void ClearOutsideMask()
    {
        SetMaskRect(_maskTop, Rect.Empty);
        SetMaskRect(_maskLeft, Rect.Empty);
        SetMaskRect(_maskRight, Rect.Empty);
        SetMaskRect(_maskBottom, Rect.Empty);
    }

    /// <summary>
    /// A collapsed shape, or one with a different fill, never counts as a match, so it gets fully
    /// reapplied. An unset Canvas position reads as NaN and is treated as 0.
    /// </summary>
    private static bool IsSameMaskRect(Rectangle rectangle, Rect rect)
    {
        if (rectangle.Visibility != Visibility.Visible)
        {
            return false;
        }

        var left = double.IsNaN(Canvas.GetLeft(rectangle)) ? 0 : Canvas.GetLeft(rectangle);
        var top = double.IsNaN(Canvas.GetTop(rectangle)) ? 0 : Canvas.GetTop(rectangle);
        var widthMatches = Math.Abs(rectangle.Width - rect.Width) < 0.1;
        var heightMatches = Math.Abs(rectangle.Height - rect.Height) < 0.1;
        var leftMatches = Math.Abs(left - rect.Left) < 0.1;
        var topMatches = Math.Abs(top - rect.Top) < 0.1;
        return widthMatches && heightMatches && leftMatches && topMatches && ReferenceEquals(rectangle.Fill, OutsideMaskBrush);
    }
}
