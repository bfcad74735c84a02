/*
 * Handles temporary tool overrides, the freehand constraint preview, and timed expiry of committed
 * strokes and text. The middle-button Move override and the Alt Eraser override are flags.
 * ResolveTemporaryOverrideTool turns those flags into a tool, and ApplyTemporaryToolOverrideState
 * switches to that tool or back to _toolBeforeTemporaryOverride through SetTool. During a Pen or
 * ArrowPen stroke, holding Shift moves capture from native ink to a synthetic point path.
 * CommitSyntheticFreehandStroke turns that path into strokes and hands them to
 * TrackCommittedStrokes. TrackCommittedStrokes records highlight mappings and lifetime elements.
 * UpdateTimedStrokeLifetimes, driven by _lifetimeTickTimer, fades, wipes and removes those
 * elements on each tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Overlay.Shapes;
using QuickPen.App.Overlay.Shapes.Recognition;
using WinColors = System.Windows.Media.Colors;
using WinColor = System.Windows.Media.Color;
using WinPoint = System.Windows.Point;
using FormsCursor = System.Windows.Forms.Cursor;
using FormsScreen = System.Windows.Forms.Screen;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow
{
    /// <see cref="P:System.Windows.Input.Mouse.MiddleButton" />
    /// <see cref="F:System.Windows.Input.MouseButtonState.Pressed" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.HandleMoveToolMouseLeftButtonDown(System.Windows.Point,System.Int32)" />
    private void BeginMiddleMovePrimaryInteractionIfPressed()
    {
        // This runs only while the middle-move override holds the Move tool and the middle button
        // is physically down. Any other combination returns without starting a move interaction.
        if (!_isMiddleMoveOverrideActive || _activeTool != DrawingTool.Move || Mouse.MiddleButton != MouseButtonState.Pressed)
        {
            return;
        }

        // No mouse event is available here, so the position comes from the global cursor in screen
        // pixels. ConvertGlobalPixelsToWindowDip converts it so the move handler gets window
        // coordinates, just as it would from a real left click.
        DrawingPoint globalPointerPosition = FormsCursor.Position;
        WinPoint windowPoint = ConvertGlobalPixelsToWindowDip(new WinPoint(globalPointerPosition.X, globalPointerPosition.Y));
        // The middle press is passed to the left-button handler as a single click (clickCount 1),
        // never as a double click.
        HandleMoveToolMouseLeftButtonDown(windowPoint, clickCount: 1);
    }

    /// <see cref="F:QuickPen.App.Domain.DrawingTool.Move" />
    /// <see cref="P:QuickPen.App.Overlay.OverlayWindow._isMoveSelectionInProgress" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.HandleMoveToolMouseLeftButtonUp(System.Windows.Point)" />
    private void EndMiddleMovePrimaryInteractionIfActive()
    {
        // A release is forwarded only while Move is active and a selection rectangle, a pending
        // drag or a drag is under way. Otherwise there is nothing to finish.
        if (_activeTool != DrawingTool.Move ||
            (!_isMoveSelectionInProgress && !_isMoveDragPending && !_isMoveDragging))
        {
            return;
        }

        DrawingPoint globalPointerPosition = FormsCursor.Position;
        WinPoint windowPoint = ConvertGlobalPixelsToWindowDip(new WinPoint(globalPointerPosition.X, globalPointerPosition.Y));
        // This is the counterpart of BeginMiddleMovePrimaryInteractionIfPressed: the release
        // reaches the move tool as a left-button-up at the current cursor position.
        HandleMoveToolMouseLeftButtonUp(windowPoint);
    }

    /// <see cref="F:QuickPen.App.Domain.DrawingTool.Idle" />
    /// <see cref="F:QuickPen.App.Domain.DrawingTool.Pointer" />
    private static bool IsMouseHighlightSuppressedByTool(DrawingTool tool)
    {
        // Only Idle and Pointer suppress the highlight; every other tool keeps it.
        return tool is DrawingTool.Idle or DrawingTool.Pointer;
    }

    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.ApplyTemporaryToolOverrideState" />
    private bool HasAnyTemporaryToolOverride()
    {
        // These are the same two flags that ResolveTemporaryOverrideTool turns into a tool.
        return _isMiddleMoveOverrideActive || _isAltEraserOverrideActive;
    }

    /// <see cref="P:System.Windows.Input.Mouse.MiddleButton" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.HasMoveSelection" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.ApplyTemporaryToolOverrideState" />
    private void TryRestoreToolAfterMiddleMoveSelectionClears()
    {
        // Without the pending flag there is no deferred restore to complete.
        if (!_isMiddleMoveRestorePendingSelectionClear)
        {
            return;
        }

        // The Move override stays while the middle button is still held or a move selection still
        // exists. The method returns, and a later call tries again once both have cleared.
        if (Mouse.MiddleButton == MouseButtonState.Pressed || HasMoveSelection())
        {
            return;
        }

        // Both flags are cleared before reapplying. ApplyTemporaryToolOverrideState then sees no
        // middle-move and falls through to the Alt eraser or to the saved tool.
        _isMiddleMoveRestorePendingSelectionClear = false;
        _isMiddleMoveOverrideActive = false;
        ApplyTemporaryToolOverrideState();
    }

    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.ResolveTemporaryOverrideTool" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.SetTool(QuickPen.App.Domain.DrawingTool)" />
    /// <see cref="P:QuickPen.App.Overlay.OverlayWindow._toolBeforeTemporaryOverride" />
    private void ApplyTemporaryToolOverrideState()
    {
        // When neither override flag is set, the result is null and the branch below restores the
        // tool saved before the override.
        DrawingTool? overrideTool = ResolveTemporaryOverrideTool();
        if (overrideTool.HasValue)
        {
            // SetTool is not called again when the override tool is already active.
            if (_activeTool == overrideTool.Value)
            {
                return;
            }

            // _isApplyingTemporaryToolOverride is true only while SetTool runs. The finally block
            // resets it even if SetTool throws.
            _isApplyingTemporaryToolOverride = true;
            try
            {
                SetTool(overrideTool.Value);
            }
            finally
            {
                _isApplyingTemporaryToolOverride = false;
            }
            return;
        }

        // This method does not assign _toolBeforeTemporaryOverride; whatever it holds becomes the
        // active tool again.
        DrawingTool restoredTool = _toolBeforeTemporaryOverride;
        if (_activeTool == restoredTool)
        {
            return;
        }

        _isApplyingTemporaryToolOverride = true;
        try
        {
            SetTool(restoredTool);
        }
        finally
        {
            _isApplyingTemporaryToolOverride = false;
        }
    }

    /// <see cref="P:QuickPen.App.Overlay.OverlayWindow._isMiddleMoveOverrideActive" />
    /// <see cref="P:QuickPen.App.Overlay.OverlayWindow._isAltEraserOverrideActive" />
    private DrawingTool? ResolveTemporaryOverrideTool()
    {
        // The order of the checks sets priority: when both flags are true, Move is returned, not
        // Eraser.
        if (_isMiddleMoveOverrideActive)
        {
            return DrawingTool.Move;
        }

        if (_isAltEraserOverrideActive)
        {
            return DrawingTool.Eraser;
        }

        return null;
    }

    /// <see cref="P:QuickPen.App.Overlay.OverlayWindow._activeTool" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.CanTemporarilySwitchToEraser(QuickPen.App.Domain.DrawingTool)" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.HasAnyDrawableOrElementSelection" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.IsPointerActionInProgressForTemporaryOverride" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.IsRadialInterfaceVisible" />
    private bool CanActivateAltEraserOverrideNow()
    {
        // The Alt eraser cannot start while the middle-move override is active.
        if (_isMiddleMoveOverrideActive)
        {
            return false;
        }

        // Only direct drawing tools qualify, and Eraser, Move, Pointer and Idle are excluded.
        if (!CanTemporarilySwitchToEraser(_activeTool))
        {
            return false;
        }

        // A selection from any source blocks the switch: strokes, a move selection, text, focus,
        // post-it or counter.
        if (HasAnyDrawableOrElementSelection())
        {
            return false;
        }

        // An ongoing drag, stroke, edit, screenshot or held mouse button also blocks it, so the
        // tool does not change in the middle of a gesture.
        if (IsPointerActionInProgressForTemporaryOverride())
        {
            return false;
        }

        // Both radial visibility checks are consulted, and layout edit mode blocks the switch as
        // well.
        if (IsRadialInterfaceVisible() || _isRadialVisible || _isLayoutEditMode)
        {
            return false;
        }

        return true;
    }

    /// <see cref="P:QuickPen.App.Overlay.OverlayWindow._selectedDrawableStrokes" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.HasMoveSelection" />
    private bool HasAnyDrawableOrElementSelection()
    {
        // This returns true when any one of the six selection sources holds something.
        return _selectedDrawableStrokes.Count > 0
               || HasMoveSelection()
               || _textTool.HasSelection
               || _focusTool.HasSelection
               || _postItTool.HasSelection
               || _counterTool.HasSelection;
    }

    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.ClearDrawableInteractionSelection" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.ClearMoveToolSelectionState" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.UpdateToolCursorVisual" />
    private void ClearAllDrawableAndElementSelections()
    {
        ClearDrawableInteractionSelection();
        ClearMoveToolSelectionState();
        _textTool.ClearSelectionState();
        _focusTool.ClearSelection();
        _postItTool.ClearSelection();
        _counterTool.ClearSelectionState();
        // The cursor visual is refreshed last, after every selection has been cleared.
        UpdateToolCursorVisual();
    }

    /// <see cref="P:System.Windows.Input.Mouse.LeftButton" />
    /// <see cref="P:System.Windows.Input.Mouse.RightButton" />
    /// <see cref="P:System.Windows.Input.Mouse.MiddleButton" />
    /// <see cref="P:QuickPen.App.Overlay.OverlayWindow._isZoomDragInProgress" />
    /// <see cref="P:QuickPen.App.Overlay.OverlayWindow._isFreehandSyntheticCaptureActive" />
    /// <see cref="P:QuickPen.App.Overlay.OverlayWindow._screenshotTool" />
    private bool IsPointerActionInProgressForTemporaryOverride()
    {
        // Internal state flags are checked first. Zoom drags, move selection or drags, drawable
        // drags, freehand strokes (native or synthetic) and text or counter editing all count as
        // in progress.
        if (_isZoomDragInProgress ||
            _isMoveSelectionInProgress ||
            _isMoveDragPending ||
            _isMoveDragging ||
            _isDrawableDragPending ||
            _isDrawableDragging ||
            _isFreehandStrokeInProgress ||
            _isFreehandSyntheticCaptureActive ||
            _textTool.IsEditing ||
            _counterTool.IsTextEditingActive)
        {
            return true;
        }

        // An active screenshot tool also counts as an action in progress.
        if (_screenshotTool.IsActive)
        {
            return true;
        }

        // As a last check, any physically held button counts, even with no flag set. So holding
        // the middle button alone also prevents the Alt eraser from activating.
        return Mouse.LeftButton == MouseButtonState.Pressed ||
               Mouse.RightButton == MouseButtonState.Pressed ||
               Mouse.MiddleButton == MouseButtonState.Pressed;
    }

    /// <see cref="F:QuickPen.App.Domain.DrawingTool.Pointer" />
    /// <see cref="F:QuickPen.App.Domain.DrawingTool.Move" />
    /// <see cref="F:QuickPen.App.Domain.DrawingTool.Idle" />
    private static bool CanTemporarilySwitchToMove(DrawingTool tool)
    {
        // This returns false for Move itself and for Idle and Pointer. Every other tool may be
        // switched to Move temporarily.
        if (tool == DrawingTool.Move || tool == DrawingTool.Idle || tool == DrawingTool.Pointer)
        {
            return false;
        }

        return true;
    }

    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.IsDirectDrawingTool(QuickPen.App.Domain.DrawingTool)" />
    private static bool CanTemporarilySwitchToEraser(DrawingTool tool)
    {
        // IsDirectDrawingTool must pass first. Eraser, Move, Pointer and Idle are then rejected
        // explicitly, whatever that check returned for them.
        if (!IsDirectDrawingTool(tool))
        {
            return false;
        }

        if (tool == DrawingTool.Eraser || tool == DrawingTool.Move || tool == DrawingTool.Pointer || tool == DrawingTool.Idle)
        {
            return false;
        }

        return true;
    }

    /// <see cref="P:QuickPen.App.Overlay.OverlayWindow._isLayoutEditMode" />
    /// <see cref="E:QuickPen.App.Overlay.OverlayWindow.LayoutEditModeChanged" />
    private void SetLayoutEditMode(bool isActive)
    {
        // Setting the current value again does nothing, so LayoutEditModeChanged fires only on a
        // real transition.
        if (_isLayoutEditMode == isActive)
        {
            return;
        }

        _isLayoutEditMode = isActive;
        // The badge is updated before listeners are notified.
        UpdateLayoutEditBadge();
        LayoutEditModeChanged?.Invoke(isActive);
    }

    /// <see cref="P:System.Windows.UIElement.Visibility" />
    private void UpdateLayoutEditBadge()
    {
        // The badge shows only in layout edit mode while the radial UI is visible by either check.
        // In every other case it is collapsed.
        if (!_isLayoutEditMode || (!IsRadialInterfaceVisible() && !_isRadialVisible))
        {
            LayoutEditBadge.Visibility = Visibility.Collapsed;
            return;
        }

        // The badge is placed relative to RadialRoot's canvas position: 8 DIPs right of its left
        // edge and EraserCursorSize above its top. For example, a radial at (200, 150) with an
        // EraserCursorSize of 24 puts the badge at (208, 126).
        double left = Canvas.GetLeft(RadialRoot);
        double top = Canvas.GetTop(RadialRoot);

        Canvas.SetLeft(LayoutEditBadge, left + 8);
        Canvas.SetTop(LayoutEditBadge, top - EraserCursorSize);
        LayoutEditBadge.Visibility = Visibility.Visible;
    }

    private static bool IsAltKeyEvent(KeyEventArgs e)
    {
        // In WPF, a bare Alt press arrives with Key set to Key.System and the real key in
        // SystemKey, so both properties are checked for LeftAlt and RightAlt.
        if (e.Key is Key.LeftAlt or Key.RightAlt ||
            e.SystemKey is Key.LeftAlt or Key.RightAlt)
        {
            return true;
        }

        // Any other system key counts as an Alt event only while the Alt modifier is down, for
        // example Alt plus a letter reported as Key.System.
        return e.Key == Key.System && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
    }

    /// <see cref="F:QuickPen.App.Domain.DrawingTool.FocusBlur" />
    /// <see cref="F:QuickPen.App.Domain.DrawingTool.FocusSpotlight" />
    private static bool IsFocusBlurTool(DrawingTool tool)
    {
        return tool is DrawingTool.FocusBlur or DrawingTool.FocusSpotlight;
    }

    /// <see cref="F:QuickPen.App.Domain.DrawingTool.Pen" />
    /// <see cref="F:QuickPen.App.Domain.DrawingTool.ArrowPen" />
    private static bool IsFreehandTool(DrawingTool tool)
    {
        // This is true only for Pen and ArrowPen; Highlighter does not count as a freehand tool in
        // this check.
        return tool == DrawingTool.Pen || tool == DrawingTool.ArrowPen;
    }

    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.GetBrightenedColor" />
    /// <see cref="P:QuickPen.App.Overlay.OverlayWindow._currentOpacity" />
    /// <see cref="P:QuickPen.App.Overlay.OverlayWindow._shapeSize" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.BuildPreviewDashArray(System.Double,System.Double)" />
    private void ApplyShapePreviewStyle()
    {
        // The preview uses the brightened color with alpha taken from _currentOpacity, clamped to
        // 80..255. Opacity 0.2 gives round(51) = 51, which is raised to 80; opacity 1 gives 255.
        WinColor brightened = GetBrightenedColor();
        byte previewAlpha = (byte)Math.Clamp((int)Math.Round(_currentOpacity * 255), 80, 255);
        WinColor strokeColor = WinColor.FromArgb(
            previewAlpha,
            brightened.R,
            brightened.G,
            brightened.B);
        // For the highlighter tools the preview outline gets a transparent brush, so no outline is
        // drawn.
        SolidColorBrush strokeBrush = _activeTool is DrawingTool.Highlighter or DrawingTool.HighlighterMultiPoint
            ? Brushes.Transparent
            : new SolidColorBrush(strokeColor);
        double previewSize = _shapeSize;
        // Thickness is never below 2 DIPs; a shape size of 1 still previews at thickness 2.
        double thickness = Math.Max(2d, previewSize);
        DoubleCollection strokeDashArray = BuildPreviewDashArray(previewSize, thickness);
        // Dashes are never shown for the highlighter tools, even when the active shape is set to
        // dashed.
        bool showDashedStroke =
            IsActiveShapeDashed() &&
            _activeTool is not DrawingTool.Highlighter and not DrawingTool.HighlighterMultiPoint;
        // The body path and the arrowhead path get the same brush, dash pattern and thickness so
        // the two parts match.
        _shapePreviewPath.Stroke = strokeBrush;
        _shapePreviewPath.StrokeDashArray = showDashedStroke ? strokeDashArray : new DoubleCollection();
        _shapePreviewPath.StrokeThickness = thickness;
        _shapePreviewArrowHeadPath.Stroke = strokeBrush;
        _shapePreviewArrowHeadPath.StrokeDashArray = showDashedStroke ? strokeDashArray : new DoubleCollection();
        _shapePreviewArrowHeadPath.StrokeThickness = thickness;
    }

    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.SwitchToConstrainedFreehandSyntheticCapture(System.Windows.Point)" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.UpdatePreviewPath(System.Collections.Generic.IReadOnlyList{System.Windows.Point},System.Boolean)" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.ApplyFreehandConstraintPreviewStyle" />
    private void UpdateFreehandConstraintPreview(WinPoint currentPoint, bool isPrimaryPressed)
    {
        // Outside an active Pen or ArrowPen stroke with the primary button down, the constraint
        // preview is cleared.
        if (!IsFreehandTool(_activeTool) || !_isFreehandStrokeInProgress || !isPrimaryPressed)
        {
            HideFreehandConstraintPreview();
            return;
        }

        bool isShiftPressed = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // The first time Shift is seen during a stroke, capture moves to synthetic mode. Nothing
        // in this method switches it back for the rest of the stroke.
        if (!_isFreehandSyntheticCaptureActive && isShiftPressed)
        {
            SwitchToConstrainedFreehandSyntheticCapture(currentPoint);
        }

        if (_isFreehandSyntheticCaptureActive)
        {
            // Once capture is synthetic, releasing Shift does not return to native ink. The
            // constrained flag just follows Shift, which switches the preview between a snapped
            // straight line and the recorded synthetic path.
            _isConstrainedFreehandSyntheticCapture = isShiftPressed;
            _isFreehandStrokeConstrainedToAngles = _isConstrainedFreehandSyntheticCapture;
            ApplyFreehandConstraintPreviewStyle();
            if (_isConstrainedFreehandSyntheticCapture)
            {
                // The end point is snapped to one of eight directions measured from the stroke's
                // start point.
                WinPoint constrainedEndPoint =
                    ShapeMathUtility.SnapLineTo8Directions(_freehandStrokeStartPoint, currentPoint);
                UpdatePreviewPath(
                    new List<WinPoint>
                    {
                        _freehandStrokeStartPoint,
                        constrainedEndPoint
                    },
                    false);
            }
            else
            {
                // The unconstrained synthetic preview shows the points gathered so far in
                // _freehandSyntheticPath.
                UpdatePreviewPath(_freehandSyntheticPath, false);
            }

            // The arrow preview and the multi-point first-point marker are hidden so that only the
            // line preview is visible.
            HideShapeArrowPreview();
            HideMultiPointFirstPointMarker();
            return;
        }

        // On the native-ink path, holding Shift overlays a snapped straight-line preview. Without
        // Shift, the preview is hidden and native ink shows the stroke.
        _isFreehandStrokeConstrainedToAngles = isShiftPressed;
        if (!_isFreehandStrokeConstrainedToAngles)
        {
            HideFreehandConstraintPreview();
            return;
        }

        ApplyFreehandConstraintPreviewStyle();
        WinPoint snappedEndPoint =
            ShapeMathUtility.SnapLineTo8Directions(_freehandStrokeStartPoint, currentPoint);
        UpdatePreviewPath(
            new List<WinPoint>
            {
                _freehandStrokeStartPoint,
                snappedEndPoint
            },
            false);
        HideShapeArrowPreview();
        HideMultiPointFirstPointMarker();
    }

    private void SwitchToConstrainedFreehandSyntheticCapture(WinPoint currentPoint)
    {
        // This guard makes the switch happen at most once, and only during an in-progress Pen or
        // ArrowPen stroke.
        if (_isFreehandSyntheticCaptureActive || !IsFreehandTool(_activeTool) || !_isFreehandStrokeInProgress)
        {
            return;
        }

        _isFreehandSyntheticCaptureActive = true;
        _isConstrainedFreehandSyntheticCapture = true;
        // Before taking over, dwell is cancelled and the next native stroke-collected event is
        // marked to be ignored. EditingMode None stops the InkCanvas collecting ink, and mouse
        // capture keeps moves and the release coming to the canvas.
        CancelFreehandDwell();
        _freehandCaptureState.IgnoreNextNativeStrokeCollected();
        DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
        DrawingCanvas.CaptureMouse();
        // The snapped preview is drawn right away, on the same move that first saw Shift.
        ApplyFreehandConstraintPreviewStyle();
        WinPoint constrainedEndPoint =
            ShapeMathUtility.SnapLineTo8Directions(_freehandStrokeStartPoint, currentPoint);
        UpdatePreviewPath(
            new List<WinPoint>
            {
                _freehandStrokeStartPoint,
                constrainedEndPoint
            },
            false);
    }

    /// <see cref="P:QuickPen.App.Overlay.OverlayWindow._activeTool" />
    private void HideFreehandConstraintPreview()
    {
        // Shape tools use the same preview path for their own preview, so it is left untouched for
        // them.
        if (IsShapeTool(_activeTool))
        {
            return;
        }

        // The geometry is cleared as well as hidden, so no stale path remains when the preview is
        // shown again.
        _shapePreviewPath.Data = null;
        _shapePreviewPath.Visibility = Visibility.Collapsed;

        HideShapeArrowPreview();
    }

    /// <see cref="P:System.Windows.Media.Color.A" />
    /// <see cref="P:System.Windows.Media.Color.R" />
    /// <see cref="P:System.Windows.Media.Color.G" />
    /// <see cref="P:System.Windows.Media.Color.B" />
    /// <see cref="F:QuickPen.App.Domain.DrawingTool.Highlighter" />
    /// <see cref="P:QuickPen.App.Overlay.OverlayWindow._penSize" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.IsActiveFreehandDashed" />
    /// <see cref="M:QuickPen.App.Overlay.OverlayWindow.BuildPreviewDashArray(System.Double,System.Double)" />
    private void ApplyFreehandConstraintPreviewStyle()
    {
        // The brush copies the canvas's default color including its alpha; a new brush is created
        // on each call.
        WinColor color = DrawingCanvas.DefaultDrawingAttributes.Color;
        SolidColorBrush strokeBrush =
            new(WinColor.FromArgb(color.A, color.R, color.G, color.B));
        // The highlighter uses the fixed width of 7, matching
        // BuildCurrentFreehandDrawingAttributes, so the preview width matches the committed
        // stroke.
        double size =
            _activeTool == DrawingTool.Highlighter
                ? 7d
                : _penSize;
        double thickness = Math.Max(2d, size);
        _shapePreviewPath.Stroke = strokeBrush;
        _shapePreviewPath.StrokeDashArray =
            IsActiveFreehandDashed()
                ? BuildPreviewDashArray(size, thickness)
                : new DoubleCollection();
        _shapePreviewPath.StrokeThickness = thickness;
    }

    /// <see cref="M:QuickPen.App.Overlay.Shapes.Recognition.StrokeGeometry.Smooth(System.Collections.Generic.IReadOnlyList{System.Windows.Point},System.Int32)" />
    private static IReadOnlyList<WinPoint> StabilizeFreehandStrokePath(IReadOnlyList<WinPoint> points)
    {
        // Paths of fewer than six points are returned as they are; longer ones are passed to
        // StrokeGeometry.Smooth with the argument 2.
        if (points.Count < 6)
        {
            return points;
        }

        return StrokeGeometry.Smooth(points, 2);
    }

    /// <see cref="F:QuickPen.App.Domain.DrawingTool.Pen" />
    private bool ShouldStabilizeFreehandStroke()
    {
        DrawingTool activeTool = _activeTool;
        // Only Pen and ArrowPen strokes that are not angle-constrained are smoothed, so a snapped
        // straight line stays exact.
        return (activeTool == DrawingTool.Pen || activeTool == DrawingTool.ArrowPen) &&
               !_isFreehandStrokeConstrainedToAngles;
    }

    /// <see cref="F:QuickPen.App.Domain.DrawingTool.Highlighter" />
    /// <see cref="P:System.Windows.Ink.DrawingAttributes.IsHighlighter" />
    private DrawingAttributes BuildCurrentFreehandDrawingAttributes()
    {
        // The highlighter gets a fixed 7 DIP width and pen tools use _penSize. Pressure is
        // ignored, so the width stays uniform along the stroke.
        bool isHighlighter = _activeTool == DrawingTool.Highlighter;
        double size = isHighlighter ? 7d : _penSize;
        return new DrawingAttributes
        {
            Color = GetFinalStrokeColor(),
            Width = size,
            Height = size,
            FitToCurve = true,
            IgnorePressure = true,
            IsHighlighter = isHighlighter
        };
    }

    /// <see cref="F:QuickPen.App.Domain.DrawingTool.Pen" />
    /// <see cref="F:QuickPen.App.Domain.DrawingTool.Highlighter" />
    private void RestoreCurrentFreehandDrawingAttributes()
    {
        DrawingTool activeTool = _activeTool;
        // Pen and ArrowPen get their pen attributes back and return to Ink mode, undoing the None
        // mode set when synthetic capture began. The highlighter stays in None mode, and other
        // tools are left unchanged.
        if (activeTool == DrawingTool.Pen || activeTool == DrawingTool.ArrowPen)
        {
            ConfigurePenAttributes(_penSize);
            DrawingCanvas.EditingMode = InkCanvasEditingMode.Ink;
            return;
        }

        if (_activeTool == DrawingTool.Highlighter)
        {
            DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
        }
    }

    private void AppendFreehandSyntheticPoint(WinPoint point)
    {
        // The first point is always kept, with no distance check.
        if (_freehandSyntheticPath.Count == 0)
        {
            _freehandSyntheticPath.Add(point);
            return;
        }

        WinPoint previous = _freehandSyntheticPath[^1];
        // A point closer than 0.5 DIP to the last kept point is dropped. With the last point at
        // (10,10), a new point at (10.3,10.3) is about 0.42 away and is dropped; one at
        // (10.4,10.4) is about 0.57 away and is kept.
        if (ShapeMathUtility.Distance(previous, point) < 0.5d)
        {
            return;
        }

        _freehandSyntheticPath.Add(point);
    }

    private void CommitSyntheticFreehandStroke(WinPoint endPoint)
    {
        IReadOnlyList<WinPoint> pointsToCommit;
        // A constrained commit always has exactly two points, the start and the snapped end; the
        // recorded path is ignored.
        if (_isConstrainedFreehandSyntheticCapture)
        {
            WinPoint constrainedEndPoint =
                ShapeMathUtility.SnapLineTo8Directions(_freehandStrokeStartPoint, endPoint);
            pointsToCommit = new List<WinPoint> { _freehandStrokeStartPoint, constrainedEndPoint };
        }
        else
        {
            // ToArray copies the list, so the smoothing and the commit work on a snapshot of
            // _freehandSyntheticPath.
            WinPoint[] rawPath = _freehandSyntheticPath.ToArray();
            pointsToCommit =
                ShouldStabilizeFreehandStroke()
                    ? StabilizeFreehandStrokePath(rawPath)
                    : rawPath;
        }
        // An unconstrained path of fewer than two points, such as a single recorded point, commits
        // nothing.
        if (pointsToCommit.Count < 2)
        {
            return;
        }

        DrawingAttributes attributes = BuildCurrentFreehandDrawingAttributes();

        // A dashed freehand stroke is split into several specs by BuildDashedSyntheticStrokeSpecs;
        // otherwise the whole path becomes one spec.
        List<SyntheticStrokeSpec> specs = IsActiveFreehandDashed()
            ? BuildDashedSyntheticStrokeSpecs(pointsToCommit, attributes)
            : new List<SyntheticStrokeSpec>
            {
                new SyntheticStrokeSpec(
                    pointsToCommit,
                    attributes,
                    true)
            };

        // For ArrowPen, the arrowhead is built from the same final points, including any smoothing
        // or snapping. Its strokes are added as extra specs with the same attributes, but only
        // when TryBuildArrowHead succeeds.
        if (_activeTool == DrawingTool.ArrowPen &&
            _freehandPenSession.TryBuildArrowHead(
                pointsToCommit,
                _arrowHeadSettings,
                _arrowGeometryBuilder,
                out IReadOnlyList<IReadOnlyList<WinPoint>> arrowHead))
        {
            foreach (IReadOnlyList<WinPoint> arrowStrokePoints in arrowHead)
            {
                specs.Add(new SyntheticStrokeSpec(
                    arrowStrokePoints,
                    attributes,
                    true));
            }
        }

        // All specs are added in one call, and only the strokes that call returns are passed on to
        // lifetime tracking.
        IReadOnlyList<Stroke> committed = AddSyntheticStrokeSpecs(specs);
        TrackCommittedStrokes(committed);
    }

    private void FlushDeferredLifetime()
    {
        // The deferral flag is cleared first, so the TrackCommittedStrokes call below times the
        // strokes instead of deferring them again.
        _deferLifetimeUntilPointerUp = false;
        if (_deferredLifetimeStrokes.Count == 0)
        {
            return;
        }

        // The list is copied and cleared before tracking, so tracking works on the copy while the
        // deferred list starts empty.
        List<Stroke> deferred = _deferredLifetimeStrokes.ToList();
        _deferredLifetimeStrokes.Clear();
        TrackCommittedStrokes(deferred);
    }

    /// <see cref="F:QuickPen.App.Domain.DrawingTool.Highlighter" />
    /// <see cref="F:QuickPen.App.Domain.DrawingTool.HighlighterMultiPoint" />
    private void TrackCommittedStrokes(IReadOnlyList<Stroke> strokes)
    {
        // Visuals are refreshed, and highlighter mappings recorded, on every commit, even when no
        // lifetime is configured.
        RefreshShapeTextVisuals();
        if (_activeTool is DrawingTool.Highlighter or DrawingTool.HighlighterMultiPoint)
        {
            TrackHighlightStrokeMappings(strokes);
        }

        TimeSpan? lifetime = _drawingLifetime.ToLifetime();
        // Lifetime tracking stops here when no lifetime is configured, the list is empty or the
        // active tool is not eligible.
        if (!lifetime.HasValue || strokes.Count == 0 || !IsLifetimeEligibleTool(_activeTool))
        {
            return;
        }

        // While deferred, the strokes are only collected. FlushDeferredLifetime times them later,
        // so their clock starts from that call.
        if (_deferLifetimeUntilPointerUp)
        {
            _deferredLifetimeStrokes.AddRange(strokes);
            return;
        }

        DateTime initiatedAt = GetEffectiveLifetimeNowUtc();
        List<TimedStroke> timedStrokes = new(strokes.Count);

        foreach (Stroke stroke in strokes)
        {
            // Strokes already removed from the canvas are skipped. Each kept stroke records its
            // current alpha as the base for fading.
            if (!DrawingCanvas.Strokes.Contains(stroke))
            {
                continue;
            }

            timedStrokes.Add(new TimedStroke(stroke, stroke.DrawingAttributes.Color.A));
        }

        if (timedStrokes.Count == 0)
        {
            return;
        }

        // Fade duration comes from the lifetime through ResolveFadeDuration. Pen and ArrowPen
        // elements are flagged for the directional wipe rather than a plain fade.
        TimeSpan fadeDuration = ResolveFadeDuration(lifetime.Value);
        _timedStrokeElements.Add(
            new TimedStrokeElement(timedStrokes, initiatedAt, lifetime.Value, fadeDuration)
            {
                DirectionalWipe = IsDirectionalWipeTool(_activeTool)
            });
        // The tick timer is started only if it is not already running.
        if (!_lifetimeTickTimer.IsEnabled)
        {
            _lifetimeTickTimer.Start();
        }
    }

    private void TrackHighlightStrokeMappings(IReadOnlyList<Stroke> strokes)
    {
        if (strokes.Count == 0)
        {
            return;
        }

        // Only strokes that carry a highlight id are mapped, and only those sharing the first id
        // found. For ids A, none, B, A, two strokes map to A and the B stroke is skipped.
        List<Stroke> newHighlightStrokes = new();
        Guid? highlightId = null;
        foreach (Stroke stroke in strokes)
        {
            Guid? strokeHighlightId = TryGetHighlightId(stroke);
            if (!strokeHighlightId.HasValue)
            {
                continue;
            }

            highlightId ??= strokeHighlightId.Value;
            if (strokeHighlightId.Value != highlightId.Value)
            {
                continue;
            }

            newHighlightStrokes.Add(stroke);
        }

        if (!highlightId.HasValue || newHighlightStrokes.Count == 0)
        {
            return;
        }

        Guid id = highlightId.Value;
        // The bucket for an id is created on first use. Three maps are kept together: id to
        // strokes, stroke to id, and stroke to base alpha.
        if (!_highlightStrokesById.TryGetValue(id, out HashSet<Stroke>? bucket))
        {
            bucket = new HashSet<Stroke>();
            _highlightStrokesById[id] = bucket;
        }

        foreach (Stroke stroke in newHighlightStrokes)
        {
            bucket.Add(stroke);
            _highlightIdByStroke[stroke] = id;
            _highlightBaseAlphaByStroke[stroke] = stroke.DrawingAttributes.Color.A;
        }
    }

    private void OnTextElementInserted(Guid elementId)
    {
        TrackCommittedText(elementId);
    }

    private void TrackCommittedText(Guid elementId)
    {
        // Text is timed only when a lifetime is configured and the element still exists in the
        // text tool.
        TimeSpan? lifetime = _drawingLifetime.ToLifetime();
        if (!lifetime.HasValue || !_textTool.ContainsElement(elementId))
        {
            return;
        }

        // Tracking the same element again replaces its entry, so each element has at most one
        // expiry time, set to now plus the lifetime.
        _timedTextElements.RemoveAll(item => item.ElementId == elementId);
        _timedTextElements.Add(
            new TimedTextElement(
                elementId,
                GetEffectiveLifetimeNowUtc() + lifetime.Value));
        if (!_lifetimeTickTimer.IsEnabled)
        {
            _lifetimeTickTimer.Start();
        }
    }

    private void UpdateTimedStrokeLifetimes()
    {
        // With nothing tracked, the pause bookkeeping is reset unless suppression is active, and
        // the timer is stopped.
        if (_timedStrokeElements.Count == 0 && _timedTextElements.Count == 0)
        {
            if (!_isTimedExpirationSuppressed)
            {
                _timedExpirationPausedDuration = TimeSpan.Zero;
                _timedExpirationSuppressedStartedUtc = null;
            }

            StopLifetimeTimer();
            return;
        }

        try
        {
            DateTime now = GetEffectiveLifetimeNowUtc();
            // The loop runs backwards so that RemoveAt(i) does not skip the next element.
            for (int i = _timedStrokeElements.Count - 1; i >= 0; i--)
            {
                TimedStrokeElement element = _timedStrokeElements[i];
                // Wipe elements are handled entirely by UpdateDirectionalWipeElement; a true
                // result means the element is finished and is dropped.
                if (element.DirectionalWipe)
                {
                    if (UpdateDirectionalWipeElement(element, now))
                    {
                        _timedStrokeElements.RemoveAt(i);
                        RefreshDrawableSelectionVisuals();
                    }

                    continue;
                }

                // Strokes erased or removed elsewhere are dropped, and an element left with no
                // strokes is discarded.
                element.Strokes.RemoveAll(item =>
                    !DrawingCanvas.Strokes.Contains(item.Stroke));

                if (element.Strokes.Count == 0)
                {
                    _timedStrokeElements.RemoveAt(i);
                    continue;
                }

                // When FadeStartUtc is reached, the element is marked as expiring once and its
                // strokes join _expiringStrokes.
                if (!element.IsExpiring && now >= element.FadeStartUtc)
                {
                    element.IsExpiring = true;
                    foreach (TimedStroke item in element.Strokes)
                    {
                        _expiringStrokes.Add(item.Stroke);
                    }
                }

                // Expiry is checked before opacity, so strokes past ExpiresAtUtc are removed
                // without a final fade step.
                if (now >= element.ExpiresAtUtc)
                {
                    RemoveTimedStrokesSilently(element.Strokes);
                    _timedStrokeElements.RemoveAt(i);
                    continue;
                }

                if (!element.IsExpiring)
                {
                    continue;
                }

                // Fade progress is the time elapsed since fade start divided by the fade duration,
                // clamped to 0..1. For example, 300 ms into a 1200 ms fade gives 0.25.
                double fadedProgress = Math.Clamp(
                    (now - element.FadeStartUtc).TotalMilliseconds / element.FadeDuration.TotalMilliseconds,
                    0d,
                    1d);
                foreach (TimedStroke item in element.Strokes)
                {
                    ApplyTimedStrokeOpacity(item, fadedProgress);
                }
            }

            for (int i = _timedTextElements.Count - 1; i >= 0; i--)
            {
                TimedTextElement timedText = _timedTextElements[i];
                // Text elements already deleted elsewhere are dropped from tracking.
                if (!_textTool.ContainsElement(timedText.ElementId))
                {
                    _timedTextElements.RemoveAt(i);
                    continue;
                }

                if (now < timedText.ExpiresAtUtc)
                {
                    continue;
                }

                // An entry is removed from tracking only when the silent removal succeeds;
                // otherwise it is tried again on the next tick.
                if (_textTool.TryRemoveElementSilently(timedText.ElementId))
                {
                    _timedTextElements.RemoveAt(i);
                }
            }
        }
        catch (Exception exception)
        {
            // Any exception is logged, all tracking lists are cleared and the timer stops. Strokes
            // and text still on the canvas then stay there with no expiry.
            AppLogger.Error("Timed stroke expiration update failed.", exception);
            _timedStrokeElements.Clear();
            _timedTextElements.Clear();
            _expiringStrokes.Clear();
            StopLifetimeTimer();
        }

        // After the tick, the timer stops once both lists are empty.
        if (_timedStrokeElements.Count == 0 && _timedTextElements.Count == 0)
        {
            StopLifetimeTimer();
        }
    }

    private void RemoveTimedStrokesSilently(
        IReadOnlyList<TimedStroke> timedStrokes)
    {
        // An empty list returns before history or visuals are touched.
        if (timedStrokes.Count == 0)
        {
            return;
        }

        HashSet<Guid> removedHighlightIds = new();
        // Removal runs through RunWithoutRecording, so expiry is not added to _history.
        _history.RunWithoutRecording(() =>
        {
            foreach (TimedStroke item in timedStrokes)
            {
                // The highlight id is read before UntrackHighlightStroke runs for the same stroke.
                Guid? highlightId = TryGetHighlightId(item.Stroke);
                // Each stroke leaves the selection, drag base points, saved original attributes
                // and the expiring set before it is removed from the canvas.
                _selectedDrawableStrokes.Remove(item.Stroke);
                _drawableDragBasePoints.Remove(item.Stroke);
                _selectedDrawableOriginalAttributes.Remove(item.Stroke);
                _expiringStrokes.Remove(item.Stroke);
                DrawingCanvas.Strokes.Remove(item.Stroke);
                UntrackHighlightStroke(item.Stroke);
                if (highlightId.HasValue)
                {
                    removedHighlightIds.Add(highlightId.Value);
                }
            }
        });

        // After every removal, each affected highlight id whose strokes are all gone gets
        // OnHighlightDestroyed, once per id.
        foreach (Guid highlightId in removedHighlightIds)
        {
            if (!HasTrackedHighlightStrokes(highlightId))
            {
                OnHighlightDestroyed(highlightId);
            }
        }

        RefreshDrawableSelectionVisuals();
    }

    /// <see cref="F:QuickPen.App.Domain.DrawingTool.Pen" />
    /// <see cref="F:QuickPen.App.Domain.DrawingTool.ArrowPen" />
    private static bool IsDirectionalWipeTool(DrawingTool tool) =>
        tool is DrawingTool.Pen or DrawingTool.ArrowPen;

    private bool UpdateDirectionalWipeElement(
        TimedStrokeElement element,
        DateTime now)
    {
        // Setup runs once, on the first tick at or after FadeStartUtc; strokes already gone from
        // the canvas are pruned on every tick before then.
        if (!element.WipeStarted)
        {
            element.Strokes.RemoveAll(item =>
                !DrawingCanvas.Strokes.Contains(item.Stroke));
            if (element.Strokes.Count == 0)
            {
                return true;
            }

            if (now < element.FadeStartUtc)
            {
                return false;
            }

            element.IsExpiring = true;
            element.WipeStarted = true;
            // An element with a total arc length under 4 DIPs fades uniformly instead of wiping.
            // An element that yields no wipe segments is reported as finished.
            double totalArc = ComputeElementArcLength(element);
            if (totalArc < 4d)
            {
                element.UniformFade = true;
                foreach (TimedStroke item in element.Strokes)
                {
                    _expiringStrokes.Add(item.Stroke);
                }
            }
            else
            {
                element.Segments = BuildWipeSegments(element, totalArc);
                if (element.Segments.Count == 0)
                {
                    return true;
                }
            }

            // The tick interval switches to DirectionalWipeTickInterval when a wipe starts; this
            // method never changes it back.
            _lifetimeTickTimer.Interval = DirectionalWipeTickInterval;
        }

        // Wipe progress is measured against DirectionalWipeTotalMs, not the element's
        // FadeDuration.
        double progress = Math.Clamp(
            (now - element.FadeStartUtc).TotalMilliseconds / DirectionalWipeTotalMs,
            0d,
            1d);

        if (element.UniformFade)
        {
            element.Strokes.RemoveAll(item =>
                !DrawingCanvas.Strokes.Contains(item.Stroke));
            if (element.Strokes.Count == 0)
            {
                return true;
            }

            // The uniform fade removes its strokes silently once progress reaches 1.
            if (progress >= 1d)
            {
                RemoveTimedStrokesSilently(element.Strokes);
                return true;
            }

            foreach (TimedStroke item in element.Strokes)
            {
                ApplyTimedStrokeOpacity(item, progress);
            }

            return false;
        }

        // The front moves from 0 to 1 + band. A segment stays opaque while front ≤ ArcMid, is
        // removed once front ≥ ArcMid + band, and fades by 1 − Smoothstep(t) in between. With band
        // 0.2 and progress 0.5, the front is 0.6: a segment at ArcMid 0.5 gets t = 0.5, one at 0.3
        // is removed, and one at 0.7 stays opaque.
        double band = DirectionalWipeBandFraction;
        double front = progress * (1d + band);
        bool allGone = true;
        foreach (WipeSegment segment in element.Segments)
        {
            if (segment.Removed)
            {
                continue;
            }

            if (front <= segment.ArcMid)
            {
                allGone = false;
            }
            else if (front >= segment.ArcMid + band)
            {
                RemoveWipeSegmentStroke(segment);
                segment.Removed = true;
            }
            else
            {
                double t = (front - segment.ArcMid) / band;
                ApplySegmentOpacity(segment, 1d - Smoothstep(t));
                allGone = false;
            }
        }

        // The result is true only when every segment has been removed; the caller then drops the
        // element.
        return allGone;
    }
}
