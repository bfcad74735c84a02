/*
 * Works out text color, color mode and font size for text shown inside shapes, and builds the live
 * previews for drag and multi-point shapes. A shape element can span several strokes in
 * DrawingCanvas.Strokes, each tagged with the element's Guid, so the per-element helpers scan the
 * strokes and match on that id. Adaptive contrast colors are sampled from the screen and cached
 * per element in three dictionaries (color, sample point, sample time); they are resampled only
 * after movement or a time interval. The selection helpers compute bounds, handle positions and
 * rotations from the selected strokes. The preview methods read the active drag or multi-point
 * session and write into shared preview paths and a first-point marker, which ClearShapePreview
 * and CancelShapeSessions reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuickPen.App.Domain;
using QuickPen.App.Overlay.Shapes;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow
{
    /// <summary>
    /// Writes the mode onto every stroke of the element, so all of its strokes agree on the mode.
    /// </summary>
    private void ApplyShapeTextColorModeToElement(Guid elementId, int mode)
    {
        foreach (var stroke in DrawingCanvas.Strokes)
        {
            if (!DrawableStrokeMetadata.TryGetElementId(stroke, out var metadataElementId) || metadataElementId != elementId)
            {
                continue;
            }

            DrawableStrokeMetadata.SetShapeTextColorMode(stroke, mode);
        }
    }

    /// <summary>
    /// Returns the mode of the first stroke carrying the element id, or 0 when no stroke matches.
    /// </summary>
    private int ResolveShapeTextColorModeForElement(Guid elementId)
    {
        foreach (var stroke in DrawingCanvas.Strokes)
        {
            if (!DrawableStrokeMetadata.TryGetElementId(stroke, out var metadataElementId) || metadataElementId != elementId)
            {
                continue;
            }

            return DrawableStrokeMetadata.GetShapeTextColorMode(stroke);
        }

        return 0;
    }

    /// <summary>
    /// An explicitly stored text color takes precedence. Otherwise the adaptive sampled color is
    /// used, with background as the fallback when bounds are empty.
    /// </summary>
    private Color ResolveShapeTextColor(Guid elementId, Color background, int mode, Rect bounds)
    {
        if (TryResolveCustomShapeTextColor(elementId, out var customColor))
        {
            return customColor;
        }

        return ResolveShapeTextAdaptiveColor(elementId, bounds, background);
    }

    /// <summary>
    /// Guid.Empty never matches, so it returns false with White in the out value. Matching strokes
    /// with no stored ARGB are skipped, and the first stroke that has one wins.
    /// </summary>
    private bool TryResolveCustomShapeTextColor(Guid elementId, out Color color)
    {
        color = Colors.White;
        if (elementId == Guid.Empty)
        {
            return false;
        }

        foreach (var stroke in DrawingCanvas.Strokes)
        {
            if (!DrawableStrokeMetadata.TryGetElementId(stroke, out var metadataElementId) || metadataElementId != elementId)
            {
                continue;
            }

            if (!DrawableStrokeMetadata.TryGetShapeTextColorArgb(stroke, out var argb))
            {
                continue;
            }

            // The signed int is reinterpreted as uint so the shifts extract clean bytes. For
            // example, -16777216 is 0xFF000000, which gives A=255 and R=G=B=0, opaque black.
            var value = unchecked((uint)argb);
            color = Color.FromArgb(
                (byte)((value >> 24) & 0xFF),
                (byte)((value >> 16) & 0xFF),
                (byte)((value >> 8) & 0xFF),
                (byte)(value & 0xFF));
            return true;
        }

        return false;
    }

    private Color ResolveShapeTextAdaptiveColor(Guid elementId, Rect bounds, Color fallbackBackground)
    {
        // Without a usable area there is no point to sample, so the color is derived from the
        // fallback background instead.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return ResolveLabelTextPreviewColor(fallbackBackground);
        }

        var currentCenter = new Point(bounds.Left + (bounds.Width / 2.0), bounds.Top + (bounds.Height / 2.0));
        var now = DateTime.UtcNow;
        // The cached color is reused only if the center moved less than 8 DIPs (squared distance
        // compared with 64) and the last sample is younger than ShapeTextDynamicResampleInterval.
        // For example, dx=5 and dy=6 give 61 < 64, so the shape counts as not moved. A missing
        // sample time forces a resample.
        if (elementId != Guid.Empty &&
            _shapeTextDynamicColorByElementId.TryGetValue(elementId, out var cachedColor) &&
            _shapeTextDynamicSamplePointByElementId.TryGetValue(elementId, out var cachedCenter))
        {
            var dx = currentCenter.X - cachedCenter.X;
            var dy = currentCenter.Y - cachedCenter.Y;
            var movedFar = (dx * dx) + (dy * dy) >= (8.0 * 8.0);
            var needsResample = !_shapeTextDynamicSampleUtcByElementId.TryGetValue(elementId, out var sampledAt) ||
                (now - sampledAt) >= ShapeTextDynamicResampleInterval;
            if (!movedFar && !needsResample)
            {
                return cachedColor;
            }
        }

        // The shape's center is converted to global pixels before sampling. The sampled alpha is
        // discarded and the result is made fully opaque.
        var sampled = AdaptiveDashColorResolver.ResolveContrastColor(
            ConvertWindowPointToGlobalPixels(currentCenter),
            255,
            255,
            24);

        var resolved = Color.FromArgb(255, sampled.R, sampled.G, sampled.B);
        // Guid.Empty is never cached, so such elements are resampled on every call.
        if (elementId != Guid.Empty)
        {
            _shapeTextDynamicColorByElementId[elementId] = resolved;
            _shapeTextDynamicSamplePointByElementId[elementId] = currentCenter;
            _shapeTextDynamicSampleUtcByElementId[elementId] = now;
        }

        return resolved;
    }

    /// <summary>
    /// Among the element's strokes from text-capable shape tools, the first non-dash-eligible
    /// stroke is preferred and the first dash-eligible one is the fallback. White is returned when
    /// no stroke qualifies.
    /// </summary>
    private Color ResolveShapeTextColorSource(Guid elementId)
    {
        var strokes = DrawingCanvas.Strokes.Where(stroke =>
            DrawableStrokeMetadata.TryGetElementId(stroke, out var metadataElementId) &&
            metadataElementId == elementId).ToList();
        if (strokes.Count == 0)
        {
            return Colors.White;
        }

        Stroke? preferred = null;
        Stroke? fallback = null;
        foreach (var stroke in strokes)
        {
            if (!DrawableStrokeMetadata.TryGetTool(stroke, out var strokeTool) || !SupportsShapeText(strokeTool))
            {
                continue;
            }

            if (!DrawableStrokeMetadata.IsDashEligible(stroke))
            {
                preferred ??= stroke;
            }
            else
            {
                fallback ??= stroke;
            }
        }

        var source = preferred ?? fallback;
        if (source is null)
        {
            return Colors.White;
        }

        return GetEditableDrawingAttributes(source).Color;
    }

    /// <summary>
    /// Only rectangle, circle and multi-point shapes (filled or not) carry text; lines, arrows and
    /// highlighters do not.
    /// </summary>
    private static bool SupportsShapeText(DrawingTool tool)
    {
        return tool is
            DrawingTool.ShapeRectangle or
            DrawingTool.ShapeCircle or
            DrawingTool.ShapeMultiPoint or
            DrawingTool.ShapeRectangleFilled or
            DrawingTool.ShapeCircleFilled or
            DrawingTool.ShapeMultiPointFilled;
    }

    /// <summary>
    /// Tries sizes from 20 down to 9 in steps of 1 and returns the first whose wrapped text height
    /// fits the available height, within 0.5 DIP. If 20 through 15 are too tall and 14 fits, the
    /// result is 14. An area of 1 DIP or less, or text that never fits, yields 9.
    /// </summary>
    private double ResolveAdaptiveFontSizeForShapeText(
        string text,
        double availableWidth,
        double availableHeight,
        DrawingFontId fontId)
    {
        if (availableWidth <= 1 || availableHeight <= 1)
        {
            return 9.0;
        }

        var resolvedFontFamily = QuickPen.App.Application.FontCatalog.Resolve(fontId, true, false, out var fontWeight, out var fontStyle);
        var typeface = new Typeface(resolvedFontFamily, fontStyle, fontWeight, FontStretches.Normal);
        var value = text ?? string.Empty;
        // PixelsPerDip makes the measured height match the monitor's DPI scaling.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        for (var fontSize = 20.0; fontSize >= 9.0; fontSize -= 1.0)
        {
            var probe = new FormattedText(
                string.IsNullOrEmpty(value) ? " " : value,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                Brushes.White,
                dpi)
            {
                MaxTextWidth = availableWidth,
                MaxTextHeight = double.MaxValue,
                Trimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Center
            };

            if (probe.Height <= availableHeight + 0.5)
            {
                return fontSize;
            }
        }

        return 9.0;
    }

    /// <summary>
    /// Unions the bounds of selected strokes still present on the canvas, skipping removed strokes
    /// and empty bounds. It returns false when nothing remains or the union is under 1 DIP in
    /// either dimension.
    /// </summary>
    private bool TryGetDrawableSelectionBounds(out Rect bounds)
    {
        bounds = Rect.Empty;
        var found = false;

        foreach (var stroke in _selectedDrawableStrokes)
        {
            if (!DrawingCanvas.Strokes.Contains(stroke))
            {
                continue;
            }

            var strokeBounds = stroke.GetBounds();
            if (strokeBounds.IsEmpty)
            {
                continue;
            }

            if (!found)
            {
                bounds = strokeBounds;
                found = true;
            }
            else
            {
                bounds.Union(strokeBounds);
            }
        }

        if (!found)
        {
            return false;
        }

        bounds = NormalizeRect(bounds);
        return bounds.Width >= 1 && bounds.Height >= 1;
    }

    private static Rect NormalizeRect(Rect rect)
    {
        var left = Math.Min(rect.Left, rect.Right);
        var top = Math.Min(rect.Top, rect.Bottom);
        var right = Math.Max(rect.Left, rect.Right);
        var bottom = Math.Max(rect.Top, rect.Bottom);
        return new Rect(new Point(left, top), new Point(right, bottom));
    }

    /// <summary>
    /// Edge handles map to edge midpoints and corner handles to corners. Any other value falls back
    /// to the top-left corner.
    /// </summary>
    private static Point ResolveDrawableResizeHandleCenter(DrawableResizeHandle handle, Rect bounds)
    {
        return handle switch
        {
            DrawableResizeHandle.Left => new Point(bounds.Left, bounds.Top + (bounds.Height / 2.0)),
            DrawableResizeHandle.Top => new Point(bounds.Left + (bounds.Width / 2.0), bounds.Top),
            DrawableResizeHandle.Right => new Point(bounds.Right, bounds.Top + (bounds.Height / 2.0)),
            DrawableResizeHandle.Bottom => new Point(bounds.Left + (bounds.Width / 2.0), bounds.Bottom),
            DrawableResizeHandle.TopLeft => new Point(bounds.Left, bounds.Top),
            DrawableResizeHandle.TopRight => new Point(bounds.Right, bounds.Top),
            DrawableResizeHandle.BottomRight => new Point(bounds.Right, bounds.Bottom),
            DrawableResizeHandle.BottomLeft => new Point(bounds.Left, bounds.Bottom),
            _ => new Point(bounds.Left, bounds.Top)
        };
    }

    /// <summary>
    /// Reads the angle from the first selected stroke still on the canvas only; 0 when there is
    /// none.
    /// </summary>
    private double ResolveDrawableSelectionRotationAngle()
    {
        foreach (var stroke in _selectedDrawableStrokes)
        {
            if (!DrawingCanvas.Strokes.Contains(stroke))
            {
                continue;
            }

            return DrawableStrokeMetadata.GetRotationAngleDegrees(stroke);
        }

        return 0.0;
    }

    /// <summary>
    /// Standard 2D rotation in WPF's y-down coordinates, so positive angles turn clockwise on
    /// screen. For example, (10, 0) rotated 90° around the origin gives (0, 10), directly below.
    /// </summary>
    private static Point RotatePointAround(Point point, Point center, double angleDegrees)
    {
        var angleRadians = angleDegrees * (Math.PI / 180.0);
        var cos = Math.Cos(angleRadians);
        var sin = Math.Sin(angleRadians);
        var dx = point.X - center.X;
        var dy = point.Y - center.Y;
        return new Point(
            center.X + (dx * cos) - (dy * sin),
            center.Y + (dx * sin) + (dy * cos));
    }

    /// <summary>
    /// Axis-aligned min/max over all points; an empty collection gives Rect.Empty.
    /// </summary>
    private static Rect ComputeStylusBounds(StylusPointCollection points)
    {
        if (points.Count == 0)
        {
            return Rect.Empty;
        }

        var minX = points[0].X;
        var minY = points[0].Y;
        var maxX = points[0].X;
        var maxY = points[0].Y;

        for (var i = 1; i < points.Count; i++)
        {
            var point = points[i];
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }

        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }

    /// <summary>
    /// Each point is rotated around the override center when given, else around the center of the
    /// points' bounds. Only X and Y are copied into the new points.
    /// </summary>
    private static StylusPointCollection BuildRotatedStylusPoints(
        StylusPointCollection basePoints,
        double angleDegrees,
        Point? rotationCenterOverride = null)
    {
        if (basePoints.Count == 0)
        {
            return new StylusPointCollection();
        }

        var center = rotationCenterOverride ?? ResolveStylusCenter(basePoints);
        var rotated = new StylusPointCollection(basePoints.Count);

        foreach (var point in basePoints)
        {
            var rotatedPoint = RotatePointAround(new Point(point.X, point.Y), center, angleDegrees);
            rotated.Add(new StylusPoint(rotatedPoint.X, rotatedPoint.Y));
        }

        return rotated;
    }

    private static Point ResolveStylusCenter(StylusPointCollection points)
    {
        var bounds = ComputeStylusBounds(points);
        return new Point(
            bounds.Left + (bounds.Width / 2.0),
            bounds.Top + (bounds.Height / 2.0));
    }

    /// <summary>
    /// Multi-point tools preview the session's path, closed once the state is ReadyToClose, with
    /// the adaptive dash style and first-point marker. Other tools use the drag session: closed
    /// shapes close the path, arrows get a head, and a missing or inactive session clears the
    /// preview.
    /// </summary>
    private void RefreshShapePreviewFromSession()
    {
        if (IsMultiPointTool(_activeTool))
        {
            var previewPath = _multiPointSession.BuildPreviewPath();
            var closePath = _multiPointSession.State == MultiPointState.ReadyToClose;
            UpdatePreviewPath(previewPath, closePath);
            ApplyAdaptiveHighlighterMultiPointPreviewStyle(previewPath);
            HideShapeArrowPreview();
            UpdateMultiPointFirstPointMarker();
            return;
        }

        if (_dragShapeSession == null || !_dragShapeSession.IsActive)
        {
            ClearShapePreview();
            return;
        }

        var mainPath = _dragShapeSession.BuildCurrentPath();
        var isClosedTool = IsClosedDragShapeTool(_activeTool);
        UpdatePreviewPath(mainPath, isClosedTool);
        UpdateShapeArrowPreview(mainPath);
        HideMultiPointFirstPointMarker();
    }

    private void UpdatePreviewPath(IReadOnlyList<Point> points, bool closePath)
    {
        // A single point cannot form a segment, so the preview is hidden.
        if (points.Count < 2)
        {
            _shapePreviewPath.Visibility = Visibility.Collapsed;
            return;
        }

        var figure = new PathFigure
        {
            StartPoint = points[0],
            IsClosed = closePath,
            IsFilled = closePath
        };

        for (var i = 1; i < points.Count; i++)
        {
            figure.Segments.Add(new LineSegment(points[i], true));
        }

        _shapePreviewPath.Data = new PathGeometry(new[] { figure });
        // Only closed paths of filled shape tools get a fill, and highlighter previews have their
        // opacity capped at HighlighterPreviewOpacityMax.
        _shapePreviewPath.Fill = closePath && IsFilledShapeTool(_activeTool)
            ? BuildShapePreviewFillBrush()
            : Brushes.Transparent;
        _shapePreviewPath.Opacity = _activeTool is DrawingTool.Highlighter or DrawingTool.HighlighterMultiPoint
            ? Math.Min(_currentOpacity, HighlighterPreviewOpacityMax)
            : 1.0;
        _shapePreviewPath.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Applies only to the three multi-point tools. It samples a contrasting dash color under the
    /// last point and overrides the preview stroke with a 4/3 dash at 1.8 thickness.
    /// </summary>
    private void ApplyAdaptiveHighlighterMultiPointPreviewStyle(IReadOnlyList<Point> previewPath)
    {
        if (previewPath.Count == 0 ||
            _activeTool is not DrawingTool.ShapeMultiPoint and not DrawingTool.ShapeMultiPointFilled and not DrawingTool.HighlighterMultiPoint)
        {
            return;
        }

        var lastPoint = previewPath[^1];
        var resolvedDashColor = AdaptiveDashColorResolver.ResolveDashColor(
            ConvertWindowPointToGlobalPixels(lastPoint));

        _shapePreviewPath.Stroke = new SolidColorBrush(resolvedDashColor);
        _shapePreviewPath.StrokeDashArray = new DoubleCollection { 4, 3 };
        _shapePreviewPath.StrokeThickness = 1.8;
    }

    private Brush BuildShapePreviewFillBrush()
    {
        // Highlighter fill keeps the brightened color's own alpha; every other tool uses alpha 46,
        // about 18% opacity.
        if (_activeTool is DrawingTool.Highlighter or DrawingTool.HighlighterMultiPoint)
        {
            return new SolidColorBrush(GetBrightenedColor());
        }

        var fillColor = GetBrightenedColor();
        var fill = Color.FromArgb(46, fillColor.R, fillColor.G, fillColor.B);
        return new SolidColorBrush(fill);
    }

    /// <summary>
    /// Runs only for ShapeArrow, and needs a last direction from segments at least MinSegmentLength
    /// long. The head is built at the path's final point; polylines shorter than two points are
    /// skipped, and the path is shown only if a figure remains.
    /// </summary>
    private void UpdateShapeArrowPreview(IReadOnlyList<Point> mainPath)
    {
        if (_activeTool != DrawingTool.ShapeArrow ||
            mainPath.Count < 2 ||
            !ShapeMathUtility.TryGetLastValidDirection(mainPath, _arrowHeadSettings.MinSegmentLength, out var direction))
        {
            HideShapeArrowPreview();
            return;
        }

        var arrowHeadPaths = _arrowGeometryBuilder.BuildArrowHead(mainPath[^1], direction, _arrowHeadSettings);
        if (arrowHeadPaths.Count == 0)
        {
            HideShapeArrowPreview();
            return;
        }

        var geometry = new PathGeometry();
        foreach (var polyline in arrowHeadPaths)
        {
            if (polyline.Count < 2)
            {
                continue;
            }

            var figure = new PathFigure
            {
                StartPoint = polyline[0],
                IsClosed = false,
                IsFilled = false
            };

            for (var i = 1; i < polyline.Count; i++)
            {
                figure.Segments.Add(new LineSegment(polyline[i], true));
            }

            geometry.Figures.Add(figure);
        }

        _shapePreviewArrowHeadPath.Data = geometry;
        _shapePreviewArrowHeadPath.Visibility = geometry.Figures.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HideShapeArrowPreview()
    {
        _shapePreviewArrowHeadPath.Data = null;
        _shapePreviewArrowHeadPath.Visibility = Visibility.Collapsed;
    }

    private void UpdateMultiPointFirstPointMarker()
    {
        if (_multiPointSession.Points.Count == 0)
        {
            HideMultiPointFirstPointMarker();
            return;
        }

        var firstPoint = _multiPointSession.Points[0];
        // The marker is offset by half its size so it is centered on the first point.
        Canvas.SetLeft(_multiPointFirstPointMarker, firstPoint.X - (_multiPointFirstPointMarker.Width / 2.0));
        Canvas.SetTop(_multiPointFirstPointMarker, firstPoint.Y - (_multiPointFirstPointMarker.Height / 2.0));
        _multiPointFirstPointMarker.Visibility = Visibility.Visible;
    }

    private void HideMultiPointFirstPointMarker()
    {
        _multiPointFirstPointMarker.Visibility = Visibility.Collapsed;
    }

    private void ClearShapePreview()
    {
        _shapePreviewPath.Data = null;
        _shapePreviewPath.Visibility = Visibility.Collapsed;
        HideShapeArrowPreview();
        HideMultiPointFirstPointMarker();
    }

    /// <summary>
    /// Cancels the drag session before dropping the reference, then cancels the multi-point session
    /// and clears all preview visuals.
    /// </summary>
    private void CancelShapeSessions()
    {
        _dragShapeSession?.Cancel();
        _dragShapeSession = null;
        _multiPointSession.Cancel();
        ClearShapePreview();
    }

    /// <summary>
    /// Both highlighter tools count as shape tools here alongside the geometric shapes, which makes
    /// them accept canvas input in the hit-test policy.
    /// </summary>
    private static bool IsShapeTool(DrawingTool tool)
    {
        return tool == DrawingTool.Highlighter ||
               tool is DrawingTool.ShapeRectangle or DrawingTool.ShapeCircle or DrawingTool.ShapeMultiPoint or
                   DrawingTool.ShapeLine or DrawingTool.ShapeArrow or
                   DrawingTool.ShapeRectangleFilled or DrawingTool.ShapeCircleFilled or DrawingTool.ShapeMultiPointFilled ||
               tool == DrawingTool.HighlighterMultiPoint;
    }

    /// <summary>
    /// Stops the timer and clears both pending and active text along with collapsing the panel, so
    /// no tooltip state survives the hide.
    /// </summary>
    private void HideHoverTooltip()
    {
        _hoverTooltipTimer.Stop();
        _pendingHoverTooltipText = null;
        _activeHoverTooltipText = null;
        HoverTooltipPanel.Visibility = Visibility.Collapsed;
    }
}
