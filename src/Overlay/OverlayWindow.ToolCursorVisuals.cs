/*
 * Drives the overlay's custom pointer visuals. From the active tool, screenshot selection state,
 * radial menu state and window visibility, it decides which cursor overlays to show and whether
 * the native window cursor is hidden. UpdateToolCursorVisual is the central pass: it sets each
 * visual's visibility, size and colors, then positions it at _lastPointerPositionInOverlay.
 * UpdateToolCursorPosition sends a new pointer point to every position updater, and each updater
 * returns early while its visual is collapsed. SetWindowCursor repeats the native-cursor override
 * checks from the top of UpdateToolCursorVisual and caches the last applied cursor. The remaining
 * helpers filter radial style hits, sample eyedropper colors, pick contrasting colors and classify
 * tools for Escape and middle-button moves.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.RadialMenu;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow
{
    private void UpdateToolCursorVisual()
    {
        // Three states take priority over every tool visual: editing a screenshot selection, a
        // forced native cursor, and an open radial menu that is not pinned. In each of them every
        // custom visual is collapsed and the arrow cursor is used.
        var hasScreenshotSelection = _screenshotTool.IsActive && _screenshotTool.IsSelectionEditingEnabled;
        var isRadialStyleModeOpen = (_isRadialVisible || IsRadialInterfaceVisible()) && !_isRadialPinned;
        if (hasScreenshotSelection || _forceNativeMouseCursor || isRadialStyleModeOpen)
        {
            // The slot toast is hidden only when no screenshot selection is being edited, so a
            // toast stays visible during selection editing.
            if (!hasScreenshotSelection)
            {
                HideScreenshotSlotToast();
            }
            ToolCursorRoot.Visibility = Visibility.Collapsed;
            PostItPreviewRoot.Visibility = Visibility.Collapsed;
            EraserCursorIcon.Visibility = Visibility.Collapsed;
            EraserCursorBackdrop.Visibility = Visibility.Collapsed;
            EyedropperCursorIcon.Visibility = Visibility.Collapsed;
            EyedropperCursorPreviewDot.Visibility = Visibility.Collapsed;
            TextCursorBadge.Visibility = Visibility.Collapsed;
            ZoomCursorIcon.Visibility = Visibility.Collapsed;
            ZoomCursorBackdrop.Visibility = Visibility.Collapsed;
            // In this branch the slot badge can show only while a selection is being edited and
            // the label is not blank. The forced-cursor and radial cases always collapse it.
            var selectionSlotLabel = _screenshotTool.GetCurrentBookmarkSlotLabel();
            var showSelectionCursorBadge = hasScreenshotSelection &&
                                           !string.IsNullOrWhiteSpace(selectionSlotLabel) &&
                                           IsVisible &&
                                           WindowState != WindowState.Minimized;
            ScreenshotCursorBadge.Visibility = showSelectionCursorBadge ? Visibility.Visible : Visibility.Collapsed;
            if (showSelectionCursorBadge)
            {
                ScreenshotCursorSlotText.Text = selectionSlotLabel;
                UpdateScreenshotCursorPosition(_lastPointerPositionInOverlay);
            }
            SetWindowCursor(Cursors.Arrow);
            return;
        }

        // While the suppression depth is positive, every visual is collapsed, including the slot
        // badge and toast, and the native cursor is hidden as well. Because this is a depth
        // counter, nested suppressions keep visuals off until all of them are released.
        if (_trackerCaptureVisualSuppressionDepth > 0)
        {
            HideScreenshotSlotToast();
            ToolCursorRoot.Visibility = Visibility.Collapsed;
            PostItPreviewRoot.Visibility = Visibility.Collapsed;
            EraserCursorIcon.Visibility = Visibility.Collapsed;
            EraserCursorBackdrop.Visibility = Visibility.Collapsed;
            EyedropperCursorIcon.Visibility = Visibility.Collapsed;
            EyedropperCursorPreviewDot.Visibility = Visibility.Collapsed;
            TextCursorBadge.Visibility = Visibility.Collapsed;
            ZoomCursorIcon.Visibility = Visibility.Collapsed;
            ZoomCursorBackdrop.Visibility = Visibility.Collapsed;
            ScreenshotCursorBadge.Visibility = Visibility.Collapsed;
            SetWindowCursor(Cursors.None);
            return;
        }

        // Every flag below also requires the window to be visible and not minimized, so a hidden
        // or minimized overlay shows nothing. Most flags also require _drawingsVisible, but the
        // eyedropper, zoom and slot badge flags do not.
        var showToolCursor = _activeTool != DrawingTool.PostIt &&
            SupportsToolCursorPreview(_activeTool) &&
            _drawingsVisible &&
            IsVisible &&
            WindowState != WindowState.Minimized;
        _lastComputedShowToolCursor = showToolCursor;
        var showEraserCursor = _activeTool == DrawingTool.Eraser && _drawingsVisible && IsVisible &&
                               WindowState != WindowState.Minimized;
        var showEyedropperCursor = _isEyedropperCaptureActive && IsVisible &&
                                   WindowState != WindowState.Minimized;
        // The text badge stays hidden while text is being edited or selected, or while the pointer
        // is over a text element. In those cases no custom visual is shown for text tools, and the
        // window cursor falls back to null below.
        var showTextCursor = (_activeTool == DrawingTool.Text || _activeTool == DrawingTool.LabelText || _activeTool == DrawingTool.InputLabel) &&
                             !_textTool.IsEditing &&
                             !_textTool.HasSelection &&
                             !_isPointerOverTextElement &&
                             _drawingsVisible &&
                             IsVisible &&
                             WindowState != WindowState.Minimized;
        var showZoomCursor = _activeTool == DrawingTool.Zoom && IsVisible &&
                             WindowState != WindowState.Minimized;
        var showPostItPreview = _activeTool == DrawingTool.PostIt && _drawingsVisible && IsVisible &&
                                WindowState != WindowState.Minimized;
        var screenshotSlotLabel = _screenshotTool.GetCurrentBookmarkSlotLabel();
        // Outside selection editing, the slot badge depends only on a non-blank label and window
        // visibility, not on the active tool or _drawingsVisible.
        var showScreenshotCursorBadge = !string.IsNullOrWhiteSpace(screenshotSlotLabel) &&
                                        IsVisible &&
                                        WindowState != WindowState.Minimized;

        ToolCursorRoot.Visibility = showToolCursor ? Visibility.Visible : Visibility.Collapsed;
        if (showToolCursor)
        {
            var diameter = ResolveToolCursorDiameter();
            // The four ellipse elements are resized only when the diameter changes by more than
            // 0.1, so repeated passes at the same size skip the layout work. For example, a pen
            // size of 3 gives a diameter of 6, which is applied once and then cached.
            if (Math.Abs(diameter - _lastToolCursorDiameter) > 0.1d)
            {
                ApplyToolCursorDiameter(diameter);
                _lastToolCursorDiameter = diameter;
            }
            // The cached fill brush is mutated in place each pass rather than replaced, and its
            // opacity follows the current stroke opacity.
            var color = GetBrightenedColor();
            _toolCursorFillBrush.Color = color;
            _toolCursorFillBrush.Opacity = _currentOpacity;
            ToolCursorFill.Fill = _toolCursorFillBrush;
            ToolCursorLightStroke.Stroke = _toolCursorLightStrokeBrush;
            ToolCursorDarkStroke.Stroke = _toolCursorDarkStrokeBrush;
            UpdateToolCursorPosition(_lastPointerPositionInOverlay);
        }

        EraserCursorIcon.Visibility = showEraserCursor ? Visibility.Visible : Visibility.Collapsed;
        EraserCursorBackdrop.Visibility = showEraserCursor ? Visibility.Visible : Visibility.Collapsed;
        if (showEraserCursor)
        {
            // Only the icon is resized here, and only when its width has drifted from
            // EraserCursorSize. The backdrop keeps whatever size it already has.
            if (Math.Abs(EraserCursorIcon.Width - EraserCursorSize) > 0.1d)
            {
                EraserCursorIcon.Width = EraserCursorSize;
                EraserCursorIcon.Height = EraserCursorSize;
            }
            UpdateEraserCursorPosition(_lastPointerPositionInOverlay);
        }

        EyedropperCursorIcon.Visibility = showEyedropperCursor ? Visibility.Visible : Visibility.Collapsed;
        EyedropperCursorPreviewDot.Visibility = showEyedropperCursor ? Visibility.Visible : Visibility.Collapsed;
        if (showEyedropperCursor)
        {
            UpdateEyedropperCursorVisual();
            UpdateEyedropperCursorPosition(_lastPointerPositionInOverlay);
        }

        ZoomCursorIcon.Visibility = showZoomCursor ? Visibility.Visible : Visibility.Collapsed;
        ZoomCursorBackdrop.Visibility = showZoomCursor ? Visibility.Visible : Visibility.Collapsed;
        if (showZoomCursor)
        {
            UpdateZoomCursorPosition(_lastPointerPositionInOverlay);
        }

        ScreenshotCursorBadge.Visibility = showScreenshotCursorBadge ? Visibility.Visible : Visibility.Collapsed;
        if (showScreenshotCursorBadge)
        {
            ScreenshotCursorSlotText.Text = screenshotSlotLabel;
            UpdateScreenshotCursorPosition(_lastPointerPositionInOverlay);
        }

        TextCursorBadge.Visibility = showTextCursor ? Visibility.Visible : Visibility.Collapsed;
        if (showTextCursor)
        {
            // Label tools draw the badge on the stroke color with a dark border. Plain Text uses a
            // neutral background with a light border.
            if (_activeTool == DrawingTool.LabelText || _activeTool == DrawingTool.InputLabel)
            {
                _textCursorLabelBackgroundBrush.Color = GetFinalStrokeColor();
                TextCursorBadge.Background = _textCursorLabelBackgroundBrush;
                TextCursorBadge.BorderBrush = _textCursorDarkBorderBrush;
            }
            else
            {
                TextCursorBadge.Background = _textCursorNeutralBackgroundBrush;
                TextCursorBadge.BorderBrush = _textCursorLightBorderBrush;
            }
            TextCursorGlyph.FontSize = _textTool.PreviewFontSize;
            // For label tools the glyph takes a black or white color that contrasts with the
            // stroke-colored background. For plain Text the glyph is the stroke color itself. For
            // example, a stroke of (253,216,53) gives a black glyph on label tools.
            var previewBackgroundColor = ResolveLabelTextPreviewColor(GetFinalStrokeColor());
            _textCursorForegroundBrush.Color = (_activeTool == DrawingTool.LabelText || _activeTool == DrawingTool.InputLabel) ? previewBackgroundColor : GetFinalStrokeColor();
            TextCursorGlyph.Foreground = _textCursorForegroundBrush;
            TextCursorAlignmentDot.HorizontalAlignment = _textTool.DefaultAlignment switch
            {
                TextAlignmentMode.Center => HorizontalAlignment.Center,
                TextAlignmentMode.Right => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Left
            };
            // Plain Text gets a new purple brush on every pass, while label tools share the static
            // white brush.
            TextCursorAlignmentDot.Fill = (_activeTool == DrawingTool.LabelText || _activeTool == DrawingTool.InputLabel)
                ? Brushes.White
                : new SolidColorBrush(Color.FromRgb(142, 36, 170));
            TextCursorAlignmentDot.Visibility = Visibility.Visible;
            UpdateTextCursorPosition(_lastPointerPositionInOverlay);
        }
        else
        {
            TextCursorAlignmentDot.Visibility = Visibility.Collapsed;
        }

        // No overlay element is shown for the counter here. This flag only hides the native cursor
        // further down.
        var showCounterCursor = _drawingsVisible && _activeTool == DrawingTool.Counter && IsVisible &&
                                WindowState != WindowState.Minimized;
        PostItPreviewRoot.Visibility = showPostItPreview ? Visibility.Visible : Visibility.Collapsed;
        // The post-it preview keeps the arrow cursor visible next to the placement preview.
        if (showPostItPreview)
        {
            UpdatePostItPreviewPlacement(_lastPointerPositionInOverlay);
            SetWindowCursor(Cursors.Arrow);
        }
        else
        {
            // Move-Tool: Crosshair/Vollkreuz-Cursor
            if (_activeTool == DrawingTool.Move && _drawingsVisible && IsVisible &&
                WindowState != WindowState.Minimized)
            {
                SetWindowCursor(Cursors.Cross);
            }
            else
            {
                // Cursors.None hides the native pointer whenever a custom visual stands in for it,
                // and the counter case hides it too. Null clears the window's own cursor, so the
                // default applies. A slot badge on its own does not hide the native pointer.
                SetWindowCursor(showCounterCursor || showToolCursor || showEraserCursor || showEyedropperCursor || showTextCursor || showZoomCursor ? Cursors.None : null);
            }
        }
    }

    /// <summary>
    /// The overrides are re-checked here, so any caller asking for None or Cross still gets the
    /// arrow during selection editing, a forced native cursor or an unpinned open radial menu.
    /// </summary>
    private void SetWindowCursor(Cursor? cursor)
    {
        var hasScreenshotSelection = _screenshotTool.IsActive && _screenshotTool.IsSelectionEditingEnabled;
        var isRadialStyleModeOpen = (_isRadialVisible || IsRadialInterfaceVisible()) && !_isRadialPinned;
        var effectiveCursor = hasScreenshotSelection || _forceNativeMouseCursor || isRadialStyleModeOpen
            ? Cursors.Arrow
            : cursor;
        // The cursor property is assigned only when the requested object differs by reference from
        // the one applied last.
        if (ReferenceEquals(effectiveCursor, _lastAppliedWindowCursor))
        {
            return;
        }

        Cursor = effectiveCursor;
        _lastAppliedWindowCursor = effectiveCursor;
    }

    /// <summary>
    /// While the color palette is not interactive, only a stroke-style hit survives, and only for
    /// tools that have that ring. Every other kind of hit is turned into None.
    /// </summary>
    private RadialStyleHitTestResult ResolveStyleHit(Point pointInRadial)
    {
        if (!IsColorPaletteInteractive())
        {
            var defaultModeHit = _styleSelectionService.HitTest(GetRadialLocalCenter(), pointInRadial);
            return defaultModeHit.Kind == RadialStyleSelectionKind.StrokeStyle && IsStrokeStyleRingAvailableForTool(_activeTool)
                ? defaultModeHit
                : new RadialStyleHitTestResult(RadialStyleSelectionKind.None, null, null, null, null);
        }

        var hit = _styleSelectionService.HitTest(GetRadialLocalCenter(), pointInRadial);
        // While the palette is interactive, stroke-style hits are still limited by tool, and pin
        // hits are dropped unless pin interaction is enabled.
        if (hit.Kind == RadialStyleSelectionKind.StrokeStyle && !IsStrokeStyleRingAvailableForTool(_activeTool))
        {
            return new RadialStyleHitTestResult(RadialStyleSelectionKind.None, null, null, null, null);
        }
        if (!_isRadialPinInteractionEnabled && hit.Kind == RadialStyleSelectionKind.Pin)
        {
            return new RadialStyleHitTestResult(RadialStyleSelectionKind.None, null, null, null, null);
        }
        return hit;
    }

    /// <summary>
    /// The stroke-style ring is offered for the pen, the arrow pen and the outlined and filled
    /// shapes. Neither highlighter tool has it.
    /// </summary>
    private static bool IsStrokeStyleRingAvailableForTool(DrawingTool tool) =>
        tool == DrawingTool.Pen ||
        tool == DrawingTool.ArrowPen ||
        tool == DrawingTool.ShapeCircle ||
        tool == DrawingTool.ShapeRectangle ||
        tool == DrawingTool.ShapeMultiPoint ||
        tool == DrawingTool.ShapeLine ||
        tool == DrawingTool.ShapeArrow ||
        tool == DrawingTool.ShapeCircleFilled ||
        tool == DrawingTool.ShapeRectangleFilled ||
        tool == DrawingTool.ShapeMultiPointFilled;

    private void LogPinnedDialSuppression(string source, Point? pointInOverlay = null)
    {
        var radialVisible = IsRadialInterfaceVisible();
        // The signature describes the input-routing state but leaves out the pointer position, so
        // pointer movement alone never produces a new log line.
        var reasonSignature = $"src={source}|tool={_activeTool}|force={_forceRadialInputWhileVisible}|pinned={_isRadialPinned}|radial={_isRadialVisible}|radialUi={radialVisible}|overlayHit={OverlayCanvas.IsHitTestVisible}|drawHit={DrawingCanvas.IsHitTestVisible}|counterCursor={_counterTool.IsCustomCursorVisible}";
        // A signature identical to the last logged one is skipped, so an unchanged state is logged
        // once rather than on every event.
        if (string.Equals(reasonSignature, _lastPinnedDialSuppressionSignature, StringComparison.Ordinal))
        {
            return;
        }

        var p = pointInOverlay ?? _lastPointerPositionInOverlay;
        AppLogger.Info($"[PinnedDialInput] {reasonSignature} " + $"overlayPoint=({p.X:F1},{p.Y:F1})");
        _lastPinnedDialSuppressionSignature = reasonSignature;
    }

    private double ResolveToolCursorDiameter()
    {
        // Both highlighter tools use a fixed stroke of 7, which gives a diameter of 14. Shape
        // tools use _shapeSize, and every other tool uses _penSize.
        var strokeSize = _activeTool switch
        {
            DrawingTool.Highlighter or DrawingTool.HighlighterMultiPoint => 7d,
            _ when IsShapeTool(_activeTool) => _shapeSize,
            _ => _penSize
        };

        // The diameter is twice the stroke size, with a floor of 2. For example, a pen size of 0.5
        // gives 1, which is raised to 2.
        return Math.Max(2d, strokeSize * 2d);
    }

    private void ApplyToolCursorDiameter(double diameter)
    {
        ToolCursorRoot.Width = diameter;
        ToolCursorRoot.Height = diameter;
        ToolCursorFill.Width = diameter;
        ToolCursorFill.Height = diameter;
        ToolCursorLightStroke.Width = diameter;
        ToolCursorLightStroke.Height = diameter;
        ToolCursorDarkStroke.Width = diameter;
        ToolCursorDarkStroke.Height = diameter;
    }

    private void UpdateToolCursorPosition(Point point)
    {
        // Even when the size circle is hidden, the other visuals still follow the pointer, so
        // every updater is called in both branches.
        if (ToolCursorRoot.Visibility != Visibility.Visible)
        {
            UpdateEraserCursorPosition(point);
            UpdateEyedropperCursorPosition(point);
            UpdateTextCursorPosition(point);
            UpdateZoomCursorPosition(point);
            UpdateScreenshotCursorPosition(point);
            return;
        }

        // The circle is centered on the pointer using the diameter that ApplyToolCursorDiameter
        // stored in Width and Height.
        Canvas.SetLeft(ToolCursorRoot, point.X - ToolCursorRoot.Width / 2d);
        Canvas.SetTop(ToolCursorRoot, point.Y - ToolCursorRoot.Height / 2d);
        UpdateEraserCursorPosition(point);
        UpdateEyedropperCursorPosition(point);
        UpdateTextCursorPosition(point);
        UpdateZoomCursorPosition(point);
        UpdateScreenshotCursorPosition(point);
    }

    private void UpdateEraserCursorPosition(Point point)
    {
        if (EraserCursorIcon.Visibility != Visibility.Visible)
        {
            return;
        }

        Canvas.SetLeft(EraserCursorIcon, point.X - EraserCursorIcon.Width / 2d);
        Canvas.SetTop(EraserCursorIcon, point.Y - EraserCursorIcon.Height / 2d);
        Canvas.SetLeft(EraserCursorBackdrop, point.X - EraserCursorBackdrop.Width / 2d);
        Canvas.SetTop(EraserCursorBackdrop, point.Y - EraserCursorBackdrop.Height / 2d);
    }

    private void UpdateEyedropperCursorPosition(Point point)
    {
        if (EyedropperCursorIcon.Visibility != Visibility.Visible)
        {
            return;
        }

        // The icon and dot sizes are reset on every call. The icon is centered on the pointer, and
        // the dot sits 14 to the right and 12 above it.
        EyedropperCursorIcon.Width = 24d;
        EyedropperCursorIcon.Height = 24d;
        EyedropperCursorPreviewDot.Width = 10d;
        EyedropperCursorPreviewDot.Height = 10d;

        Canvas.SetLeft(EyedropperCursorIcon, point.X - EyedropperCursorIcon.Width / 2d);
        Canvas.SetTop(EyedropperCursorIcon, point.Y - EyedropperCursorIcon.Height / 2d);
        Canvas.SetLeft(EyedropperCursorPreviewDot, point.X + 14d);
        Canvas.SetTop(EyedropperCursorPreviewDot, point.Y - 12d);
    }

    private void UpdateEyedropperSampleFromCursor()
    {
        // The pointer is read in screen pixels through WinForms rather than from overlay
        // coordinates, because the sample is taken from the screen capture.
        var cursorPosition = System.Windows.Forms.Cursor.Position;
        if (TrySampleColorAtScreenPoint(
                cursorPosition.X,
                cursorPosition.Y,
                out var sampledColor))
        {
            // The stored preview color, the renderer and the dot change only on a successful
            // sample. On a failure the previous color stays.
            _eyedropperPreviewColor = sampledColor;
            _renderer.SetEyedropperPreviewColor(_eyedropperPreviewColor);
            UpdateEyedropperCursorVisual();
        }
    }

    private bool TrySampleColorAtScreenPoint(int x, int y, out Color sampledColor)
    {
        // The out value starts as the current preview color, so a failed sample hands back the
        // unchanged color. The sampled pixel's alpha is not used, so the result is fully opaque.
        sampledColor = _eyedropperPreviewColor;
        if (!_screenCaptureService.TrySamplePixelColor(x, y, out var sampledPixel))
        {
            return false;
        }

        sampledColor = Color.FromRgb(sampledPixel.R, sampledPixel.G, sampledPixel.B);
        return true;
    }

    private void UpdateEyedropperCursorVisual()
    {
        // New brushes are created on each call, in contrast to the cached brushes used for the
        // tool and text cursors.
        EyedropperCursorPreviewDot.Fill = new SolidColorBrush(_eyedropperPreviewColor);
        var borderColor = IsLightColor(_eyedropperPreviewColor)
            ? Color.FromArgb(220, 0x00, 0x00, 0x00)
            : Color.FromArgb(220, 0xFF, 0xFF, 0xFF);
        EyedropperCursorPreviewDot.Stroke = new SolidColorBrush(borderColor);
    }

    private static bool IsLightColor(Color color)
    {
        // Uses the standard 0.299/0.587/0.114 luma weights with a threshold of 186 out of 255.
        // Pure yellow (255,255,0) gives about 225.9, so it counts as light and gets a black
        // border. Pure blue gives about 29.1, so it gets a white border.
        var luma = (0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B);
        return luma >= 186d;
    }

    private void UpdateTextCursorPosition(Point point)
    {
        if (TextCursorBadge.Visibility != Visibility.Visible)
        {
            return;
        }

        // The badge is measured with unlimited space because its size depends on the preview font
        // size. The resulting DesiredSize is used to center it on the pointer.
        TextCursorBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var desiredSize = TextCursorBadge.DesiredSize;
        Canvas.SetLeft(TextCursorBadge, point.X - desiredSize.Width / 2d);
        Canvas.SetTop(TextCursorBadge, point.Y - desiredSize.Height / 2d);
    }

    private void UpdateZoomCursorPosition(Point point)
    {
        if (ZoomCursorIcon.Visibility != Visibility.Visible)
        {
            return;
        }

        // The minus icon appears while any zoom is active. A null source leaves the current image
        // in place.
        var hasAnyZoomActive = _fullscreenZoom.HasAnyZoom();
        var desiredSource = hasAnyZoomActive ? _zoomMinusCursorSource : _zoomCursorSource;
        if (desiredSource != null && !ReferenceEquals(ZoomCursorIcon.Source, desiredSource))
        {
            ZoomCursorIcon.Source = desiredSource;
        }

        Canvas.SetLeft(ZoomCursorIcon, point.X - ZoomCursorIcon.Width / 2d);
        Canvas.SetTop(ZoomCursorIcon, point.Y - ZoomCursorIcon.Height / 2d);
        Canvas.SetLeft(ZoomCursorBackdrop, point.X - ZoomCursorBackdrop.Width / 2d);
        Canvas.SetTop(ZoomCursorBackdrop, point.Y - ZoomCursorBackdrop.Height / 2d);
    }

    private void UpdateScreenshotCursorPosition(Point point)
    {
        // The toast is positioned whenever it is visible, even if the badge is hidden. Both are
        // vertically centered on the pointer's Y plus ScreenshotSlotIndicatorOffsetY. The toast
        // starts 8 to the right of the pointer and the badge starts 4 to the right.
        if (ScreenshotSlotToastPanel.Visibility == Visibility.Visible)
        {
            ScreenshotSlotToastPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var toastSize = ScreenshotSlotToastPanel.DesiredSize;
            Canvas.SetLeft(ScreenshotSlotToastPanel, point.X + 8d);
            Canvas.SetTop(ScreenshotSlotToastPanel, point.Y + ScreenshotSlotIndicatorOffsetY - toastSize.Height / 2d);
        }

        if (ScreenshotCursorBadge.Visibility != Visibility.Visible)
        {
            return;
        }

        ScreenshotCursorBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var badgeSize = ScreenshotCursorBadge.DesiredSize;
        Canvas.SetLeft(ScreenshotCursorBadge, point.X + 4d);
        Canvas.SetTop(ScreenshotCursorBadge, point.Y + ScreenshotSlotIndicatorOffsetY - badgeSize.Height / 2d);
    }

    private void ShowScreenshotSlotToast(string text)
    {
        ScreenshotSlotToastText.Text = text;
        ScreenshotSlotToastPanel.Visibility = Visibility.Visible;
        UpdateScreenshotCursorPosition(_lastPointerPositionInOverlay);
        // Stopping before starting restarts the timer interval from zero, so each new toast gets
        // the full interval.
        _screenshotSlotToastTimer.Stop();
        _screenshotSlotToastTimer.Start();
    }

    private void HideScreenshotSlotToast()
    {
        ScreenshotSlotToastPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The size-circle preview is offered only for the pen, arrow pen, both highlighters and the
    /// shapes. The eraser, text, zoom, eyedropper and post-it use their own visuals or none.
    /// </summary>
    private static bool SupportsToolCursorPreview(DrawingTool tool) =>
        tool is DrawingTool.Pen or DrawingTool.Highlighter or DrawingTool.ArrowPen or DrawingTool.ShapeCircle or
            DrawingTool.ShapeRectangle or DrawingTool.ShapeMultiPoint or DrawingTool.ShapeLine or
            DrawingTool.ShapeArrow or DrawingTool.ShapeCircleFilled or DrawingTool.ShapeRectangleFilled or
            DrawingTool.ShapeMultiPointFilled or DrawingTool.HighlighterMultiPoint;

    private static Color ResolveLabelTextPreviewColor(Color backgroundColor)
    {
        // White means all three channels are at least 245. Yellowish means each channel is within
        // 10 of (253,216,53). For example, (245,210,60) differs by 8, 6 and 7, so it counts as
        // yellowish and gets black text. Any other color gets white text.
        var isWhite = backgroundColor.R >= 245 && backgroundColor.G >= 245 && backgroundColor.B >= 245;
        var isYellowish = Math.Abs(backgroundColor.R - 0xFD) <= 10 &&
                          Math.Abs(backgroundColor.G - 0xD8) <= 10 &&
                          Math.Abs(backgroundColor.B - 0x35) <= 10;
        return isWhite || isYellowish ? Colors.Black : Colors.White;
    }

    private bool ShouldSwitchToPointerOnEscape()
    {
        // Escape never switches to the pointer while the radial menu is shown.
        if (IsRadialInterfaceVisible() || _isRadialVisible)
        {
            return false;
        }

        // Escape also never switches while any mouse button is held, so an in-progress drag is not
        // cut off.
        if (Mouse.LeftButton == MouseButtonState.Pressed ||
            Mouse.RightButton == MouseButtonState.Pressed ||
            Mouse.MiddleButton == MouseButtonState.Pressed)
        {
            return false;
        }

        if (_activeTool == DrawingTool.Counter)
        {
            // The counter switches only while its text is not being edited, so Escape can end the
            // editing first.
            return !_counterTool.IsTextEditingActive;
        }

        // The Move tool and any tool not listed in IsDirectDrawingTool return false.
        return IsDirectDrawingTool(_activeTool);
    }

    /// <summary>
    /// This list covers the drawing, shape, focus, background, text, zoom and post-it tools. It
    /// leaves out Move and Counter, and Counter is handled separately above.
    /// </summary>
    private static bool IsDirectDrawingTool(DrawingTool tool) =>
        tool is DrawingTool.Pen or DrawingTool.Highlighter or DrawingTool.Eraser or DrawingTool.Text
            or DrawingTool.LabelText or DrawingTool.ArrowPen or DrawingTool.ShapeCircle
            or DrawingTool.ShapeRectangle or DrawingTool.ShapeMultiPoint or DrawingTool.ShapeLine or DrawingTool.ShapeArrow
            or DrawingTool.ShapeCircleFilled or DrawingTool.ShapeRectangleFilled or DrawingTool.ShapeMultiPointFilled
            or DrawingTool.FocusBlur or DrawingTool.FocusSpotlight or DrawingTool.FocusMask or DrawingTool.FocusSnapshot
            or DrawingTool.HighlighterMultiPoint or DrawingTool.Zoom or DrawingTool.InputLabel
            or DrawingTool.BackgroundSolid or DrawingTool.BackgroundPattern or DrawingTool.BackgroundBlackCanvas
            or DrawingTool.PostIt;

    private bool IsMiddlePrimaryPressedForTemporaryMove(MouseButtonState middleButtonState)
    {
        // The middle button state is taken as a parameter rather than read from Mouse. The result
        // is true only when the override flag is set, Move is active and that state is Pressed.
        return _isMiddleMoveOverrideActive &&
               _activeTool == DrawingTool.Move &&
               middleButtonState == MouseButtonState.Pressed;
    }
}
