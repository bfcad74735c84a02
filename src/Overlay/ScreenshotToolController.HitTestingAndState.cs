/*
 * Selection overlay plumbing for the screenshot controller: converts between global pixel
 * coordinates and the layer's DIP space, turns pointer drags into selection rectangles, and places
 * the eight resize handles and the interaction surface over the current selection. HitTest reads
 * handle positions back from the canvas, so UpdateHandleVisuals must have run for the current
 * selection before hit results are meaningful. Small predicates over the shared mode, session
 * state, recording state and selection fields decide which controls are shown, whether expanded
 * window suggestions apply, and which recording panel kind owns the collapse flag. Public setters
 * store recording state from outside and redraw only when a value changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using QuickPen.App.Domain;
using QuickPen.App.Overlay.Recording;
using WpfPoint = System.Windows.Point;

namespace QuickPen.App.Overlay;

internal sealed partial class ScreenshotToolController
{
    /// <summary>
    /// The layer takes pointer input only while one of its interactive parts is up. A transparent
    /// background is hit-testable in WPF while a null one is not, so the whole layer captures
    /// clicks only while the selection is editable; otherwise only its visible children receive
    /// them.
    /// </summary>
    private void UpdateLayerHitTesting()
    {
        if (!IsActive || _layer.Visibility != Visibility.Visible)
        {
            _layer.IsHitTestVisible = false;
            _layer.Background = null;
            return;
        }

        var autoSuggestEdit = _isSelectionEditable;
        var showRecordingControls = IsRecordingControlsVisible();
        var showSelectionSurface = _selectionInteractionSurface.Visibility == Visibility.Visible;
        var showSaveSelectionNamePrompt = _saveSelectionNamePromptPanel.Visibility == Visibility.Visible;

        _layer.IsHitTestVisible = autoSuggestEdit
            || showRecordingControls
            || showSelectionSurface
            || showSaveSelectionNamePrompt;
        _layer.Background = autoSuggestEdit ? TransparentHitTestBrush : null;
    }

    private void UpdateHandleVisuals(Rect rectLocal, bool show)
    {
        // A non-finite rect hides every handle whatever the show flag says, so NaN or infinite
        // positions never reach the canvas.
        if (!rectLocal.IsFiniteRect())
        {
            foreach (var handle in _handles.Values)
            {
                handle.Visibility = Visibility.Collapsed;
            }

            return;
        }

        foreach (var pair in _handles)
        {
            var handle = pair.Value;
            var position = pair.Key switch
            {
                ScreenshotHandle.TopLeft => new WpfPoint(rectLocal.Left, rectLocal.Top),
                ScreenshotHandle.Top => new WpfPoint(rectLocal.Left + rectLocal.Width / 2d, rectLocal.Top),
                ScreenshotHandle.TopRight => new WpfPoint(rectLocal.Right, rectLocal.Top),
                ScreenshotHandle.Right => new WpfPoint(rectLocal.Right, rectLocal.Top + rectLocal.Height / 2d),
                ScreenshotHandle.BottomRight => new WpfPoint(rectLocal.Right, rectLocal.Bottom),
                ScreenshotHandle.Bottom => new WpfPoint(rectLocal.Left + rectLocal.Width / 2d, rectLocal.Bottom),
                ScreenshotHandle.BottomLeft => new WpfPoint(rectLocal.Left, rectLocal.Bottom),
                ScreenshotHandle.Left => new WpfPoint(rectLocal.Left, rectLocal.Top + rectLocal.Height / 2d),
                _ => new WpfPoint(rectLocal.Left, rectLocal.Top)
            };

            // Shifting by 5 puts the handle's center on the computed point; HitTest adds the same
            // 5 back to recover that center.
            Canvas.SetLeft(handle, position.X - 5d);
            Canvas.SetTop(handle, position.Y - 5d);
            handle.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void UpdateSelectionInteractionSurface(Rect rectLocal, bool show)
    {
        // When hidden, the surface is also shrunk to zero size, so an invisible leftover rectangle
        // keeps no layout size.
        if (!show || !rectLocal.IsRenderableSelection() || !rectLocal.IsFiniteRect())
        {
            _selectionInteractionSurface.Visibility = Visibility.Collapsed;
            _selectionInteractionSurface.Width = 0d;
            _selectionInteractionSurface.Height = 0d;
            return;
        }

        _selectionInteractionSurface.Width = rectLocal.Width;
        _selectionInteractionSurface.Height = rectLocal.Height;
        Canvas.SetLeft(_selectionInteractionSurface, rectLocal.Left);
        Canvas.SetTop(_selectionInteractionSurface, rectLocal.Top);
        _selectionInteractionSurface.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns which handle, if any, lies under a global point. A handle wins over Inside, so
    /// grabbing a corner resizes rather than moves. For a very small selection the hit boxes can
    /// overlap, and the first matching entry in _handles is returned.
    /// </summary>
    private ScreenshotHandle HitTest(WpfPoint globalPoint)
    {
        // No valid selection, a locked auto-capture UI, or an active pointer tool on a
        // non-editable selection means nothing is grabbable.
        if (!_selectionGlobal.IsSelectionValid())
        {
            return ScreenshotHandle.None;
        }

        if (IsAutoCaptureUiLocked())
        {
            return ScreenshotHandle.None;
        }

        if (!_isSelectionEditable && _isPointerToolActive)
        {
            return ScreenshotHandle.None;
        }

        var localPoint = ToLocalPoint(globalPoint);
        var localRect = ToLocalRect(_selectionGlobal);

        foreach (var pair in _handles)
        {
            // The handle center is recovered from its canvas position plus the 5 offset applied in
            // UpdateHandleVisuals; the hit box is HandleHitBoxSize square around it and can be
            // larger than the drawn handle.
            var position = new WpfPoint(Canvas.GetLeft(pair.Value) + 5d, Canvas.GetTop(pair.Value) + 5d);
            var hitBox = new Rect(
                position.X - (HandleHitBoxSize / 2d),
                position.Y - (HandleHitBoxSize / 2d),
                HandleHitBoxSize,
                HandleHitBoxSize);

            if (hitBox.Contains(localPoint))
            {
                return pair.Key;
            }
        }

        if (localRect.Contains(localPoint))
        {
            return ScreenshotHandle.Inside;
        }

        return ScreenshotHandle.None;
    }

    /// <summary>
    /// Builds the drawn rectangle from the drag start and the current pointer. Control makes the
    /// anchor the center, and Shift, where the mode allows it, forces a square. The result is at
    /// least 1×1 and normalized.
    /// </summary>
    private Rect BuildSelectionRect(WpfPoint anchor, WpfPoint current, ModifierKeys modifiers, double aspectRatio)
    {
        var lockAspect = modifiers.HasFlag(ModifierKeys.Shift) && ShouldKeepShiftAspectDuringSelectionDraw();
        double left;
        double top;
        double width;
        double height;

        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            // Center mode example: anchor (100,100), pointer (130,80) gives half sizes 30 and 20,
            // so the rect is left 70, top 80, 60×40; with the aspect lock both halves become 30.
            var halfWidth = Math.Abs(current.X - anchor.X);
            var halfHeight = Math.Abs(current.Y - anchor.Y);
            if (lockAspect)
            {
                var lockedHalf = Math.Max(halfWidth, halfHeight);
                halfWidth = lockedHalf;
                halfHeight = lockedHalf;
            }

            left = anchor.X - halfWidth;
            top = anchor.Y - halfHeight;
            width = halfWidth * 2d;
            height = halfHeight * 2d;
        }
        else
        {
            var deltaX = current.X - anchor.X;
            var deltaY = current.Y - anchor.Y;

            // Corner mode with lock: anchor (100,100), pointer (130,80) gives deltas 30 and −20,
            // locked size 30, signs +1 and −1, so the rect is left 100, top 70, 30×30. A zero
            // delta counts as positive, so the square grows right or down.
            if (lockAspect)
            {
                var lockedSize = Math.Max(Math.Abs(deltaX), Math.Abs(deltaY));
                var signX = Math.Sign(deltaX == 0 ? 1d : deltaX);
                var signY = Math.Sign(deltaY == 0 ? 1d : deltaY);
                deltaX = signX * lockedSize;
                deltaY = signY * lockedSize;
            }

            left = Math.Min(anchor.X, anchor.X + deltaX);
            top = Math.Min(anchor.Y, anchor.Y + deltaY);
            width = Math.Abs(deltaX);
            height = Math.Abs(deltaY);
        }

        return new Rect(left, top, Math.Max(1d, width), Math.Max(1d, height)).NormalizeRect();
    }

    private bool ShouldKeepShiftAspectDuringSelectionDraw()
    {
        // Printscreen and Video ignore Shift for squaring; every other mode keeps it.
        return _mode is not (ScreenshotMode.Printscreen or ScreenshotMode.Video);
    }

    private Rect ResolveViewportGlobalBounds()
    {
        // Maps the layer's DIP corners to global pixels; normalizing keeps width and height
        // positive whatever the mapping's orientation.
        var topLeftGlobal = _windowDipToGlobalPixels(new WpfPoint(0d, 0d));
        var bottomRightGlobal = _windowDipToGlobalPixels(new WpfPoint(_layer.ActualWidth, _layer.ActualHeight));
        return new Rect(topLeftGlobal, bottomRightGlobal).NormalizeRect();
    }

    private WpfPoint ToLocalPoint(WpfPoint globalPoint)
    {
        return _globalPixelsToWindowDip(globalPoint);
    }

    private Rect ToLocalRect(Rect globalRect)
    {
        // Selections that cannot be rendered map to Rect.Empty instead of being converted.
        if (!globalRect.IsRenderableSelection())
        {
            return Rect.Empty;
        }

        var topLeft = ToLocalPoint(new WpfPoint(globalRect.Left, globalRect.Top));
        var bottomRight = ToLocalPoint(new WpfPoint(globalRect.Right, globalRect.Bottom));
        return new Rect(topLeft, bottomRight).NormalizeRect();
    }

    private static void ConfigureDashedBorder(Rectangle rectangle, Color strokeColor, double strokeThickness, double dashLength)
    {
        rectangle.Stroke = new SolidColorBrush(strokeColor);
        rectangle.StrokeThickness = strokeThickness;
        // A dash length of zero or less clears the dash array and gives a solid line; WPF measures
        // dash lengths in multiples of the stroke thickness.
        rectangle.StrokeDashArray = dashLength > 0 ? new DoubleCollection { dashLength, dashLength } : null;
        rectangle.StrokeDashOffset = 0;
        rectangle.StrokeStartLineCap = PenLineCap.Flat;
        rectangle.StrokeEndLineCap = PenLineCap.Flat;
    }

    /// <summary>
    /// Frozen brushes cannot be modified, carry no change tracking and can be shared across
    /// threads, which suits these shared constant brushes.
    /// </summary>
    private static SolidColorBrush CreateFrozenSolidColorBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static SolidColorBrush CreateOutsideMaskBrush()
    {
        // Black at alpha 115 of 255, roughly 45% opaque, to dim the area outside the selection.
        var brush = new SolidColorBrush(Color.FromArgb(115, 0, 0, 0));
        brush.Freeze();
        return brush;
    }

    private static SolidColorBrush CreateDragSelectionBorderBrush()
    {
        var brush = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255));
        brush.Freeze();
        return brush;
    }

    private static SolidColorBrush CreateTransparentHitTestBrush()
    {
        // Fully transparent yet non-null, so a surface painted with it still receives hit tests.
        var brush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Shrinks the rect by inset on every side with a 1×1 floor: a 100×50 rect at (10,10) with
    /// inset 2 becomes 96×46 at (12,12).
    /// </summary>
    private static void ApplyBorder(Rectangle rectangle, Rect rect, double inset)
    {
        rectangle.Width = Math.Max(1d, rect.Width - (inset * 2d));
        rectangle.Height = Math.Max(1d, rect.Height - (inset * 2d));
        Canvas.SetLeft(rectangle, rect.Left + inset);
        Canvas.SetTop(rectangle, rect.Top + inset);
    }

    private static WpfPoint CursorPoint()
    {
        // Reads the cursor through Windows Forms in raw screen coordinates; no DIP conversion is
        // applied here.
        var cursor = System.Windows.Forms.Cursor.Position;
        return new WpfPoint(cursor.X, cursor.Y);
    }

    private static bool IsShiftKey(Key key)
    {
        return key is Key.LeftShift or Key.RightShift;
    }

    private static bool IsControlKey(Key key)
    {
        return key is Key.LeftCtrl or Key.RightCtrl;
    }

    /// <summary>
    /// Walks up from the event source and reports true on the first Button or TextBox, so pointer
    /// handling can leave clicks on those controls alone.
    /// </summary>
    private static bool IsInsideInteractiveControl(DependencyObject source)
    {
        for (var current = source; current is not null; current = VisualTreeHelperGetParent(current))
        {
            if (current is Button or TextBox)
            {
                return true;
            }
        }

        return false;
    }

    private static DependencyObject? VisualTreeHelperGetParent(DependencyObject node)
    {
        // VisualTreeHelper.GetParent only accepts visuals; other nodes, such as content elements
        // inside text, are walked through the logical tree instead.
        if (node is Visual or System.Windows.Media.Media3D.Visual3D)
        {
            return VisualTreeHelper.GetParent(node);
        }

        return LogicalTreeHelper.GetParent(node);
    }

    private void TrySetSuggestionGranularity(SuggestionGranularity desired)
    {
        // Whenever expanded suggestions are not allowed, the request is forced to Base, so a held
        // modifier cannot switch granularity mid-drag or after a selection exists.
        if (!CanUseExpandedSuggestionGranularity())
        {
            desired = SuggestionGranularity.Base;
        }

        // Returning early on an unchanged value skips recomputing the suggestion and redrawing on
        // every repeated key event.
        if (_suggestionGranularity == desired)
        {
            return;
        }

        _suggestionGranularity = desired;
        UpdateSuggestedSelection(_lastPointerGlobal);
        UpdateVisuals();
    }

    /// <summary>
    /// Expanded granularity applies only while hovering for a target in an auto-suggest mode, with
    /// the selection editable, no drag in progress, the primary button up and no selection made
    /// yet.
    /// </summary>
    private bool CanUseExpandedSuggestionGranularity()
    {
        return SupportsAutoSuggestion(_mode)
            && _state == ScreenshotSessionState.SuggestingTarget
            && _isSelectionEditable
            && !_customDragActive
            && !_isPrimaryButtonDown
            && !_selectionGlobal.IsSelectionValid();
    }

    private IReadOnlyList<SelectionSuggestion> GetActiveSuggestions()
    {
        // Falls back to the base list when the expanded list is empty, so switching granularity
        // never leaves the pointer with nothing to snap to.
        if (_suggestionGranularity == SuggestionGranularity.WithChildWindows
            && CanUseExpandedSuggestionGranularity()
            && _expandedSuggestions.Count > 0)
        {
            return _expandedSuggestions;
        }

        return _baseSuggestions;
    }

    public void SetRecordingState(RecordingWorkflowState state, TimeSpan effectiveDuration)
    {
        // Outside Video and Gif modes recording updates are ignored; negative durations are
        // clamped to zero before display.
        if (!IsRecordingMode(_mode))
        {
            return;
        }

        _recordingState = state;
        _recordedDuration = effectiveDuration < TimeSpan.Zero ? TimeSpan.Zero : effectiveDuration;
        UpdateVisuals();
    }

    public void SetRecordingVideoQuality(VideoRecordingQuality quality)
    {
        if (_recordingVideoQuality == quality)
        {
            return;
        }

        _recordingVideoQuality = quality;
        UpdateVisuals();
    }

    public void SetRecordingZoomLevel(VideoRecordingZoomLevel zoomLevel)
    {
        if (_recordingZoomLevel == zoomLevel)
        {
            return;
        }

        _recordingZoomLevel = zoomLevel;
        // A zoom level change restyles only the zoom buttons instead of running a full visual
        // update.
        UpdateRecordingZoomButtonStyles();
    }

    public void SetRecordingZoomFrameState(VideoRecordingZoomFrameState? frameState)
    {
        if (_recordingZoomFrameState == frameState)
        {
            return;
        }

        _recordingZoomFrameState = frameState;
        UpdateRecordingZoomGuide();
    }

    public void SetScreenFreezeLocked(bool isLocked)
    {
        if (_isScreenFreezeLocked == isLocked)
        {
            return;
        }

        _isScreenFreezeLocked = isLocked;
        // The toggle can change the panel's contents, so the cached controls layout is dropped; a
        // full redraw happens only when the controls are actually on screen.
        UpdateRecordingFreezeToggleButton();
        InvalidateRecordingControlsLayoutCache();

        if (IsRecordingControlsVisible())
        {
            UpdateVisuals();
        }
    }

    public void StopAutoCaptureFromExternal()
    {
        if (!_isAutoCaptureRunning)
        {
            return;
        }

        // Only acts while auto-capture is running; the two false arguments are passed through
        // unchanged to StopAutoCapture.
        StopAutoCapture(false, false);
        UpdateVisuals();
    }

    public bool TryGetRecordingControlsBoundsGlobal(out Rect boundsGlobalPixels)
    {
        boundsGlobalPixels = Rect.Empty;
        if (_recordingControlsPanel.Visibility != Visibility.Visible)
        {
            return false;
        }

        var left = Canvas.GetLeft(_recordingControlsPanel);
        var top = Canvas.GetTop(_recordingControlsPanel);
        var width = _recordingControlsPanel.ActualWidth;
        var height = _recordingControlsPanel.ActualHeight;
        // A NaN canvas position means the panel was never placed, and a size of 1 DIP or less
        // means it has not been measured yet; both report no bounds.
        if (double.IsNaN(left) || double.IsNaN(top) || width <= 1d || height <= 1d)
        {
            return false;
        }

        var topLeftGlobal = _windowDipToGlobalPixels(new WpfPoint(left, top));
        var bottomRightGlobal = _windowDipToGlobalPixels(new WpfPoint(left + width, top + height));
        boundsGlobalPixels = new Rect(topLeftGlobal, bottomRightGlobal).NormalizeRect();
        // The converted rect must still exceed 1 pixel on each side for the bounds to count.
        return boundsGlobalPixels.Width > 1d && boundsGlobalPixels.Height > 1d;
    }

    /// <summary>
    /// True only for a Printscreen session waiting for confirmation with a valid selection; the
    /// next two properties narrow or widen the mode test.
    /// </summary>
    public bool HasPendingPrintscreenSelection =>
        _mode == ScreenshotMode.Printscreen
        && _state == ScreenshotSessionState.PendingConfirmation
        && _selectionGlobal.IsSelectionValid();

    public bool HasPendingScreenshotSelection =>
        SupportsBookmarkSlots(_mode)
        && _state == ScreenshotSessionState.PendingConfirmation
        && _selectionGlobal.IsSelectionValid();

    public bool HasPendingPrintscreenBookmarkPreviewSelection =>
        _mode == ScreenshotMode.Printscreen
        && _state == ScreenshotSessionState.PendingConfirmation
        && _isBookmarkPreviewSelection
        && _selectionGlobal.IsSelectionValid();

    private static bool IsRecordingMode(ScreenshotMode mode)
    {
        return mode is ScreenshotMode.Video or ScreenshotMode.Gif;
    }

    private static bool SupportsAutoSuggestion(ScreenshotMode mode)
    {
        return mode is ScreenshotMode.Printscreen or ScreenshotMode.Video or ScreenshotMode.Gif;
    }

    private bool CanDeletePendingSelection()
    {
        // The trailing pattern binds to _mode alone, so the mode test requires Printscreen or
        // Video and is combined with the other three conditions.
        return _isSelectionEditable
            && _state == ScreenshotSessionState.PendingConfirmation
            && _selectionGlobal.IsSelectionValid()
            && _mode is ScreenshotMode.Printscreen or ScreenshotMode.Video;
    }

    private bool IsRecordingControlsVisible()
    {
        return IsVideoOrGifRecordingControlsVisible() || IsPrintscreenPendingConfirmationVisible();
    }

    private bool IsVideoOrGifRecordingControlsVisible()
    {
        // Video and Gif controls show through the whole recording lifecycle, from ready through
        // finalizing, but only while a valid selection exists.
        return IsRecordingMode(_mode)
            && _selectionGlobal.IsSelectionValid()
            && _recordingState is RecordingWorkflowState.ReadyToRecord
                or RecordingWorkflowState.Recording
                or RecordingWorkflowState.Paused
                or RecordingWorkflowState.Finalizing;
    }

    private bool IsPrintscreenPendingConfirmationVisible()
    {
        return _mode == ScreenshotMode.Printscreen
            && _state == ScreenshotSessionState.PendingConfirmation
            && _selectionGlobal.IsSelectionValid();
    }

    /// <summary>
    /// Printscreen always uses the screenshot panel. Other modes use the recording panel while
    /// recording, paused or finalizing, and the idle panel otherwise, including ReadyToRecord.
    /// </summary>
    private RecordingControlsPanelKind ResolveRecordingControlsPanelKind()
    {
        if (_mode == ScreenshotMode.Printscreen)
        {
            return RecordingControlsPanelKind.Screenshot;
        }

        return _recordingState is RecordingWorkflowState.Recording or RecordingWorkflowState.Paused or RecordingWorkflowState.Finalizing
            ? RecordingControlsPanelKind.VideoRecording
            : RecordingControlsPanelKind.VideoIdle;
    }

    /// <summary>
    /// Each panel kind keeps its own collapsed flag, so collapsing the recording panel leaves the
    /// idle and screenshot panels as they were; an unknown kind reads as expanded and is ignored
    /// when set.
    /// </summary>
    private bool IsPanelCollapsed(RecordingControlsPanelKind panelKind)
    {
        return panelKind switch
        {
            RecordingControlsPanelKind.Screenshot => _isScreenshotPanelCollapsed,
            RecordingControlsPanelKind.VideoIdle => _isVideoIdlePanelCollapsed,
            RecordingControlsPanelKind.VideoRecording => _isVideoRecordingPanelCollapsed,
            _ => false
        };
    }

    private void SetPanelCollapsed(RecordingControlsPanelKind panelKind, bool isCollapsed)
    {
        switch (panelKind)
        {
            case RecordingControlsPanelKind.Screenshot:
                _isScreenshotPanelCollapsed = isCollapsed;
                break;
            case RecordingControlsPanelKind.VideoIdle:
                _isVideoIdlePanelCollapsed = isCollapsed;
                break;
            case RecordingControlsPanelKind.VideoRecording:
                _isVideoRecordingPanelCollapsed = isCollapsed;
                break;
        }
    }

    private void ApplyRecordingControlsPanelCollapsedVisual(bool isCollapsed)
    {
        _recordingControlsContentHost.Visibility = isCollapsed ? Visibility.Collapsed : Visibility.Visible;
        // The arrow points in the direction the panel will move when clicked: ">" expands a
        // collapsed panel and "<" collapses an open one.
        _recordingControlsCollapseToggleButton.Content = isCollapsed ? ">" : "<";
    }

    private void OnRecordingControlsCollapseToggleRequested()
    {
        if (_recordingControlsPanel.Visibility != Visibility.Visible)
        {
            return;
        }

        // The panel kind is resolved at click time, so the flag flipped is the one for the panel
        // currently shown.
        var panelKind = ResolveRecordingControlsPanelKind();
        var nextCollapsed = !IsPanelCollapsed(panelKind);
        SetPanelCollapsed(panelKind, nextCollapsed);
        ApplyRecordingControlsPanelCollapsedVisual(nextCollapsed);

        // The current left edge, with 0 when unset, is stored together with the panel kind and the
        // horizontal anchor is flagged as pinned. The layout cache is then cleared before
        // redrawing so the new width is measured.
        _recordingControlsPinnedLeftDip = Canvas.GetLeft(_recordingControlsPanel);
        if (double.IsNaN(_recordingControlsPinnedLeftDip))
        {
            _recordingControlsPinnedLeftDip = 0d;
        }

        _recordingControlsPinnedKind = panelKind;
        _isRecordingControlsHorizontalAnchorPinned = true;

        InvalidateRecordingControlsLayoutCache();
        UpdateVisuals();
    }
}
