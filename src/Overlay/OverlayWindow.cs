/*
 * Turns a freehand pen stroke into a recognized shape when the pointer pauses while the left
 * button is still held. BeginFreehandDwell arms a DispatcherTimer, and UpdateFreehandDwell
 * restarts it whenever the pointer moves away. OnFreehandDwellTick hands the captured synthetic
 * path to TriggerFreehandRecognition, which ends the freehand stroke and asks the recognition
 * service for a shape. A recognized result is rebuilt as synthetic ink strokes tagged with
 * drawable metadata, then selected, animated and tracked. If recognition fails or yields no
 * strokes, the plain freehand stroke is committed instead. The class also declares the events it
 * exposes to subscribers.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Ink;
using IoPath = System.IO.Path;
using DrawingImage = System.Drawing.Image;
using DrawingRectangle = System.Drawing.Rectangle;
using WpfPath = System.Windows.Shapes.Path;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Overlay.Shapes;
using QuickPen.App.Overlay.Shapes.Recognition;
using QuickPen.App.RadialMenu;
using Microsoft.Win32;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow : Window
{
    private void BeginFreehandDwell(Point anchor)
    {
        // Dwell recognition only applies to the plain pen; strokes already constrained to angles
        // never arm the timer.
        if (_activeTool != DrawingTool.Pen || _isFreehandStrokeConstrainedToAngles)
            return;
        // The timer is created once and its Tick handler attached once, so calling this for each
        // new stroke never adds duplicate subscriptions.
        if (_freehandDwellTimer == null)
        {
            _freehandDwellTimer = new DispatcherTimer { Interval = FreehandDwellInterval };
            _freehandDwellTimer.Tick += OnFreehandDwellTick;
        }

        _freehandDwellAnchor = anchor;
        // Stop followed by Start restarts the full interval from zero, even if the timer was
        // already running.
        _freehandDwellTimer.Stop();
        _freehandDwellTimer.Start();
    }

    private void UpdateFreehandDwell(Point current)
    {
        // Movement only matters while a dwell is pending; after a cancel or a tick, moving the
        // pointer does not re-arm the timer.
        if (_freehandDwellTimer == null || !_freehandDwellTimer.IsEnabled)
            return;
        // Small jitter does not reset the pause. With the anchor at (0,0), a move to (4,4) is
        // about 5.66 away and the countdown keeps running. A move to (5,5) is about 7.07 away, so
        // the anchor moves there and the interval starts over.
        if (StrokeGeometry.Distance(current, _freehandDwellAnchor) > 6.0)
        {
            _freehandDwellAnchor = current;
            _freehandDwellTimer.Stop();
            _freehandDwellTimer.Start();
        }
    }

    private void CancelFreehandDwell() => _freehandDwellTimer?.Stop();

    private void OnFreehandDwellTick(object? sender, EventArgs e)
    {
        // Stopping first makes each dwell fire at most once, whether or not recognition goes
        // ahead.
        _freehandDwellTimer?.Stop();
        // The tick can arrive after the stroke ended, the tool changed or the button was released,
        // so it re-checks all of these before recognizing.
        if (_activeTool != DrawingTool.Pen
            || !_isFreehandStrokeInProgress
            || _isConstrainedFreehandSyntheticCapture
            || Mouse.LeftButton != MouseButtonState.Pressed)
            return;
        // A snapshot is taken because the live path is cleared at the end of
        // TriggerFreehandRecognition.
        var path = _freehandSyntheticPath.ToArray();
        if (path.Length < 2)
            return;
        // A pending tap stroke whose gesture extent is at most 5 is treated as a tap held in
        // place, not as a shape to recognize.
        if (_pendingDrawableTapStroke != null && GestureExtent(path) <= 5.0)
            return;
        TriggerFreehandRecognition(path);
    }

    private void TriggerFreehandRecognition(IReadOnlyList<Point> path)
    {
        _pendingDrawableTapStroke = null;
        _deferLifetimeUntilPointerUp = true;

        // Read before the capture flags are reset below, because that reset would otherwise erase
        // which capture path is in use.
        var usesSyntheticCapture = _isFreehandSyntheticCaptureActive;
        var dashed = IsActiveFreehandDashed();

        // Synthetic capture owns the mouse, so it is released. On the native InkCanvas path, the
        // capture state is told to ignore the next collected stroke and editing mode is switched
        // to None, so the InkCanvas stops collecting ink for this gesture.
        if (usesSyntheticCapture)
        {
            if (DrawingCanvas.IsMouseCaptured)
                DrawingCanvas.ReleaseMouseCapture();
        }
        else
        {
            _freehandCaptureState.IgnoreNextNativeStrokeCollected();
            DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
        }

        // Clearing the in-progress flags makes later moves and dwell ticks for this gesture return
        // early.
        _freehandRecognitionPending = true;
        _isFreehandStrokeInProgress = false;
        _isFreehandSyntheticCaptureActive = false;
        _isConstrainedFreehandSyntheticCapture = false;

        var committedStrokes = new List<Stroke>();
        // committedStrokes stays empty when recognition fails or when the conversion rejects the
        // control points, and the else branch handles both cases the same way.
        if (_shapeRecognitionService.TryRecognize(path, out var result))
            committedStrokes = ConvertRecognizedShapeToStrokes(result, dashed);

        if (committedStrokes.Count > 0)
        {
            HideFreehandConstraintPreview();
            ClearShapePreview();
            SetSelectedDrawableStrokes(committedStrokes);
            PlayRecognitionPreviewAnimation(committedStrokes);
            TrackCommittedStrokes(committedStrokes);
        }
        else
            CommitSyntheticFreehandStroke(path[^1]);

        // Cleared on both branches so the next stroke starts from an empty path.
        _freehandSyntheticPath.Clear();
    }

    private List<Stroke> ConvertRecognizedShapeToStrokes(ShapeRecognitionResult result, bool dashed)
    {
        // Every case needs a minimum number of control points. Too few returns an empty list,
        // which makes the caller fall back to the freehand stroke.
        var points = result.ControlPoints;
        // Straight and polygonal results use attributes without FitToCurve so their corners stay
        // sharp. Ellipses and multi-bend curves use FitToCurve so they are smoothed.
        var bodyAttributes = BuildRecognizedShapeAttributes(fitToCurve: false);
        var shapeAttributes = BuildRecognizedShapeAttributes(fitToCurve: true);
        switch (result.Type)
        {
            case RecognizedShapeType.Line:
                if (points.Count >= 2) return CommitRecognizedLinearShape(new LinearCurveShape(points[0], points[^1]), DrawingTool.ShapeLine, bodyAttributes, dashed);
                return new();
            case RecognizedShapeType.CurvedLine:
                if (points.Count < 2) return new();
                // A curve that bends only one way becomes a single line shape with a fitted
                // quadratic control point. An S-shaped curve is kept as its point path under the
                // multi-point tool.
                if (!IsMultiBendCurve(points))
                    return CommitRecognizedLinearShape(new LinearCurveShape(points[0], points[^1], FitQuadraticControlPoint(points)), DrawingTool.ShapeLine, bodyAttributes, dashed);
                return CommitRecognizedPath(points, DrawingTool.ShapeMultiPoint, shapeAttributes, dashed);
            case RecognizedShapeType.CurvedArrow:
                // bodyAttributes is passed as the head attributes, so the arrow head is drawn
                // without curve fitting too.
                return ConvertRecognizedArrow(points, bodyAttributes, dashed);
            case RecognizedShapeType.Ellipse:
                if (points.Count >= 2) return CommitRecognizedPath(_shapeGeometryBuilder.BuildEllipse(points[0], points[1]), DrawingTool.ShapeCircle, shapeAttributes, dashed);
                return new();
            case RecognizedShapeType.Rectangle:
                // Four points are the corners of a rotated fit; two are the upright box's corners.
                if (points.Count >= 4) return CommitRecognizedPath(_shapeGeometryBuilder.BuildPoly(points, true), DrawingTool.ShapeRectangle, bodyAttributes, dashed);
                if (points.Count >= 2) return CommitRecognizedPath(_shapeGeometryBuilder.BuildRectangle(points[0], points[1]), DrawingTool.ShapeRectangle, bodyAttributes, dashed);
                return new();
            case RecognizedShapeType.RoundedRectangle:
                if (points.Count >= 2) return CommitRecognizedPath(BuildRoundedRectanglePath(points[0], points[1], result.CornerRadius), DrawingTool.ShapeMultiPoint, bodyAttributes, dashed);
                return new();
            case RecognizedShapeType.GenericClosedShape:
                if (points.Count >= 3) return CommitRecognizedPath(_shapeGeometryBuilder.BuildPoly(points, true), DrawingTool.ShapeMultiPoint, bodyAttributes, dashed);
                return new();
            default:
                return new();
        }
    }

    private DrawingAttributes BuildRecognizedShapeAttributes(bool fitToCurve)
        => new()
        {
            Color = GetFinalStrokeColor(),
            Width = _penSize,
            Height = _penSize,
            FitToCurve = fitToCurve,
            IgnorePressure = true
        };

    /// <summary>
    /// Only interior vertices are checked, so a path of fewer than 3 points never has a corner. For
    /// a 45-degree threshold, an interior angle of 120 degrees is a 60-degree turn, which exceeds
    /// 45 and returns true.
    /// </summary>
    private static bool HasSharpCorner(IReadOnlyList<Point> path, double thresholdDegrees)
    {
        var threshold = thresholdDegrees * Math.PI / 180.0;
        for (var index = 1; index < path.Count - 1; index++)
        {
            var interiorAngle = StrokeGeometry.AngleAt(path[index - 1], path[index], path[index + 1]);
            // A perfectly straight section forms a Pi-radian angle.
            // We measure the deviation (turn) from the straight line instead.
            var turnAngle = Math.PI - interiorAngle;
            if (turnAngle > threshold)
                return true;
        }

        return false;
    }

    private List<Stroke> ConvertRecognizedArrow(IReadOnlyList<Point> body, DrawingAttributes headAttributes, bool dashed)
    {
        if (body.Count < 2)
            return new();

        // A smooth arrow body becomes one line-shape arrow with an optional quadratic bend. A body
        // with a sharp corner keeps its polyline and gets separate head segments.
        if (!HasSharpCorner(body, OpenStrokeCornerThresholdDegrees))
        {
            var bodyAttributes = BuildRecognizedShapeAttributes(fitToCurve: false);
            var shape = new LinearCurveShape(body[0], body[^1], FitQuadraticControlPoint(body));
            return CommitRecognizedLinearShape(shape, DrawingTool.ShapeArrow, bodyAttributes, dashed);
        }

        var attributes = BuildRecognizedShapeAttributes(fitToCurve: false);
        var specs = dashed
            ? BuildDashedSyntheticStrokeSpecs(body, attributes, body)
            : new List<SyntheticStrokeSpec> { new(body, attributes, true, false, false, false, null, body) };
        // If no head can be built, the arrow is committed with its body alone. Every head segment
        // keeps the full body as its base path.
        if (_freehandPenSession.TryBuildArrowHead(body, _arrowHeadSettings, _arrowGeometryBuilder, out var segments))
            specs.AddRange(segments.Select(segment =>
                new SyntheticStrokeSpec(segment, headAttributes, true, false, false, false, null, body)));

        return CommitRecognizedSpecs(specs, DrawingTool.ArrowPen);
    }

    /// <summary>
    /// The normalized cross product is the sine of the turn between consecutive segments. Turns
    /// below the threshold count as straight, and zero-length segments are skipped. The result is
    /// true once a significant turn has the opposite sign from the previous significant one. A left
    /// bend followed by a right bend is multi-bend, while any number of bends in one direction is
    /// not. Paths of fewer than 4 points return false.
    /// </summary>
    private static bool IsMultiBendCurve(IReadOnlyList<Point> path)
    {
        if (path.Count < 4)
            return false;

        const double straightnessThreshold = FilledShapeAlpha;
        var lastSignificantSignedCross = 0;
        for (var index = 1; index < path.Count - 1; index++)
        {
            var previous = path[index] - path[index - 1];
            var next = path[index + 1] - path[index];
            if (previous.Length <= double.Epsilon || next.Length <= double.Epsilon)
                continue;

            var normalizedCross = (previous.X * next.Y - previous.Y * next.X)
                / (previous.Length * next.Length);
            if (Math.Abs(normalizedCross) < straightnessThreshold)
                continue;

            var signedCross = normalizedCross > 0 ? 1 : -1;
            if (lastSignificantSignedCross != 0 && signedCross != lastSignificantSignedCross)
                return true;

            lastSignificantSignedCross = signedCross;
        }

        return false;
    }

    /// <summary>
    /// The result is the control point of a quadratic Bezier through both ends whose midpoint
    /// matches the path's arc-length midpoint. Null means the path is close enough to straight.
    /// </summary>
    private static Point? FitQuadraticControlPoint(IReadOnlyList<Point> path)
    {
        if (path.Count < 3)
            return null;

        var start = path[0];
        var end = path[^1];
        var total = StrokeGeometry.PathLength(path);
        if (total <= double.Epsilon)
            return null;

        var targetLength = total / 2.0;
        var traversed = 0.0;
        // This is the fallback midpoint for when the walk below never reaches half the length
        // through floating-point rounding.
        var middle = path[path.Count / 2];
        for (var index = 1; index < path.Count; index++)
        {
            var segment = StrokeGeometry.Distance(path[index - 1], path[index]);
            if (traversed + segment < targetLength)
            {
                traversed += segment;
                continue;
            }
            // The midpoint is interpolated inside the segment that crosses half the total length.
            // A zero-length segment resolves to its starting point.
            var along = segment <= double.Epsilon ? 0.0 : (targetLength - traversed) / segment;
            middle = new Point(
                path[index - 1].X + (path[index].X - path[index - 1].X) * along,
                path[index - 1].Y + (path[index].Y - path[index - 1].Y) * along);
            break;
        }

        // A quadratic at t = 0.5 equals 0.25 times the start, plus 0.5 times the control, plus
        // 0.25 times the end, so the control is 2 times the midpoint minus 0.5 times the start
        // plus end. With start (0,0), end (10,0) and midpoint (5,4), the control is (5,8).
        var candidate = new Point(
            2.0 * middle.X - 0.5 * (start.X + end.X),
            2.0 * middle.Y - 0.5 * (start.Y + end.Y));
        var chord = new Point((start.X + end.X) / 2.0, (start.Y + end.Y) / 2.0);
        // In the example, the chord midpoint is (5,0) and the control is 8 away, so it is kept. A
        // control within 4 of the chord midpoint returns null, which gives a straight segment.
        return StrokeGeometry.Distance(candidate, chord) >= 4.0 ? candidate : null;
    }

    private List<Stroke> CommitRecognizedPath(
        IReadOnlyList<Point> path,
        DrawingTool tool,
        DrawingAttributes attributes,
        bool dashed)
    {
        if (path.Count < 2)
            return new();

        // A dashed path is split into dash specs, while a solid path becomes one spec. In both
        // cases the full path is recorded as the source and base path.
        var specs = dashed
            ? BuildDashedSyntheticStrokeSpecs(path, attributes, path)
            : new List<SyntheticStrokeSpec> { new(path, attributes, true, false, false, false, null, path) };
        return CommitRecognizedSpecs(specs, tool);
    }

    private List<Stroke> CommitRecognizedLinearShape(
        LinearCurveShape shape,
        DrawingTool tool,
        DrawingAttributes attributes,
        bool dashed)
    {
        // Unlike CommitRecognizedSpecs, these strokes are added to the canvas one by one. They
        // share one shape id and also store the curve control point.
        var specs = BuildLinearShapeStrokeSpecs(shape, tool, attributes, dashed);
        if (specs.Count == 0)
            return new();

        var family = ResolveDrawableFamilyForTool(tool);
        var shapeId = Guid.NewGuid();
        var strokes = new List<Stroke>(specs.Count);
        // The flag is set while strokes are added and cleared in finally, so an exception while
        // adding cannot leave it set.
        _isAddingSyntheticStrokes = true;
        try
        {
            foreach (var spec in specs)
            {
                var stroke = CreateStroke(spec.Path, spec.Attributes, false);
                // Strokes that CreateStroke rejects are skipped, so the returned list can hold
                // fewer strokes than there were specs.
                if (stroke == null)
                    continue;
                ApplyDrawableMetadata(stroke, family, shapeId, tool);
                DrawableStrokeMetadata.SetStrokeStyle(
                    stroke, spec.IsDashed, spec.DashEligible, spec.SourcePath);
                DrawableStrokeMetadata.SetBasePath(stroke, spec.BasePath);
                DrawableStrokeMetadata.SetSolidFill(stroke, false, false);
                DrawableStrokeMetadata.SetCurveControlPoint(stroke, spec.CurveControlPoint);
                DrawingCanvas.Strokes.Add(stroke);
                strokes.Add(stroke);
            }
        }
        finally
        {
            _isAddingSyntheticStrokes = false;
        }

        return strokes;
    }

    private List<Stroke> CommitRecognizedSpecs(IReadOnlyList<SyntheticStrokeSpec> specs, DrawingTool tool)
    {
        var family = ResolveDrawableFamilyForTool(tool);
        var shapeId = Guid.NewGuid();
        var strokes = new List<Stroke>(specs.Count);
        _isAddingSyntheticStrokes = true;
        try
        {
            // All strokes are collected and added to the canvas in a single Strokes.Add call. An
            // empty group is not added at all.
            var group = new StrokeCollection();
            foreach (var spec in specs)
            {
                var stroke = CreateStroke(spec.Path, spec.Attributes, false);
                if (stroke == null)
                    continue;

                // Specs without their own source or base path fall back to the stroke's drawn
                // path.
                var sourcePath = spec.SourcePath ?? spec.Path;
                var basePath = spec.BasePath ?? spec.Path;
                ApplyDrawableMetadata(stroke, family, shapeId, tool);
                DrawableStrokeMetadata.SetStrokeStyle(
                    stroke, spec.IsDashed, spec.DashEligible, sourcePath);
                DrawableStrokeMetadata.SetBasePath(stroke, basePath);
                DrawableStrokeMetadata.SetSolidFill(
                    stroke, spec.HasSolidFill, spec.IsSolidFillProxy);
                group.Add(stroke);
                strokes.Add(stroke);
            }

            if (group.Count > 0)
                DrawingCanvas.Strokes.Add(group);
        }
        finally
        {
            _isAddingSyntheticStrokes = false;
        }

        return strokes;
    }

    /// <summary>
    /// Any two opposite corners are normalized into an upright rect, and the same radius is used
    /// for all four corners.
    /// </summary>
    private static IReadOnlyList<Point> BuildRoundedRectanglePath(Point a, Point b, double radius)
        => BuildRoundedRectanglePath(
            new Rect(
                Math.Min(a.X, b.X),
                Math.Min(a.Y, b.Y),
                Math.Abs(a.X - b.X),
                Math.Abs(a.Y - b.Y)),
            radius,
            radius,
            radius,
            radius);

    internal static IReadOnlyList<Point> BuildRoundedRectanglePath(
        Rect rect,
        double topLeftRadius,
        double topRightRadius,
        double bottomRightRadius,
        double bottomLeftRadius)
    {
        // Each radius is clamped to half the shorter side, so opposite arcs can meet but never
        // overlap. A zero-width or zero-height rect forces every radius to 0.
        var maxRadius = Math.Min(rect.Width, rect.Height) / 2.0;
        var topLeft = Math.Clamp(topLeftRadius, 0.0, maxRadius);
        var topRight = Math.Clamp(topRightRadius, 0.0, maxRadius);
        var bottomRight = Math.Clamp(bottomRightRadius, 0.0, maxRadius);
        var bottomLeft = Math.Clamp(bottomLeftRadius, 0.0, maxRadius);
        // When every radius is under 1, the result is a closed five-point rectangle with no arcs.
        if (topLeft < 1.0 && topRight < 1.0 && bottomRight < 1.0 && bottomLeft < 1.0)
        {
            return new[]
            {
                new Point(rect.Left, rect.Top),
                new Point(rect.Right, rect.Top),
                new Point(rect.Right, rect.Bottom),
                new Point(rect.Left, rect.Bottom),
                new Point(rect.Left, rect.Top)
            };
        }

        var points = new List<Point>();
        void AddCorner(Point center, double r, double startAngle, double endAngle)
        {
            // A corner whose radius is under 1 collapses to a single sharp point at its center,
            // which is the rect corner itself.
            if (r < 1.0)
            {
                points.Add(center);
                return;
            }
            // The step count is about half the quarter-arc length, with a floor of 8. A radius of
            // 20 gives ceil(15.7) = 16 steps, or 17 points. A radius of 5 gives ceil(3.93) = 4
            // steps, which is raised to 8.
            var steps = Math.Max(8, (int)Math.Ceiling(Math.PI * r / 4.0));
            for (var step = 0; step <= steps; step++)
            {
                var angle = startAngle + (endAngle - startAngle) * step / steps;
                points.Add(new Point(
                    center.X + Math.Cos(angle) * r,
                    center.Y + Math.Sin(angle) * r));
            }
        }

        // In Y-down screen coordinates the corners are traced clockwise from top-left to
        // bottom-left, each arc sweeping a quarter turn. Repeating the first point then closes the
        // outline.
        AddCorner(new Point(rect.Left + topLeft, rect.Top + topLeft), topLeft, Math.PI, Math.PI * 1.5);
        AddCorner(new Point(rect.Right - topRight, rect.Top + topRight), topRight, Math.PI * 1.5, Math.PI * 2.0);
        AddCorner(new Point(rect.Right - bottomRight, rect.Bottom - bottomRight), bottomRight, 0.0, Math.PI / 2.0);
        AddCorner(new Point(rect.Left + bottomLeft, rect.Bottom - bottomLeft), bottomLeft, Math.PI / 2.0, Math.PI);
        points.Add(points[0]);
        return points;
    }

    private void PlayRecognitionPreviewAnimation(IReadOnlyList<Stroke> strokes)
    {
        try
        {
            // Nothing is animated when none of the strokes has at least two stylus points.
            var geometry = BuildStrokesGeometry(strokes);
            if (geometry is null || geometry.IsEmpty())
                return;

            var bounds = geometry.Bounds;
            var center = new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
            // The first stroke's color is used with full alpha; callers only invoke this with a
            // non-empty list.
            var color = strokes[0].DrawingAttributes.Color;
            var overlay = new WpfPath
            {
                Data = geometry,
                Stroke = new SolidColorBrush(Color.FromArgb(255, color.R, color.G, color.B)),
                StrokeThickness = Math.Max(2, _penSize + 2),
                StrokeLineJoin = PenLineJoin.Round,
                Fill = null,
                IsHitTestVisible = false,
                Opacity = 0
            };
            // The outline starts 8 percent larger around the shape's center and shrinks onto the
            // committed strokes while fading from 0.65 to 0 over 180 ms.
            var scale = new ScaleTransform(1.08, 1.08, center.X, center.Y);
            overlay.RenderTransform = scale;
            ShapePreviewLayer.Children.Add(overlay);

            var duration = new Duration(TimeSpan.FromMilliseconds(180));
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            var opacityAnimation = new DoubleAnimationUsingKeyFrames { Duration = duration };
            opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0.65, KeyTime.FromPercent(0)));
            opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromPercent(1)));
            // When the fade completes, the temporary outline is removed from the preview layer.
            opacityAnimation.Completed += (_, _) => ShapePreviewLayer.Children.Remove(overlay);
            var scaleAnimation = new DoubleAnimation(1.08, 1.0, duration) { EasingFunction = easing };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
            overlay.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
        }
        catch (Exception ex)
        {
            // A failure here is logged and swallowed, so the shapes already committed stay on the
            // canvas.
            AppLogger.Error("Shape recognition preview animation failed.", ex);
        }
    }

    private static Geometry? BuildStrokesGeometry(IReadOnlyList<Stroke> strokes)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            var hasFigure = false;
            foreach (var stroke in strokes)
            {
                var points = stroke.StylusPoints;
                if (points.Count < 2)
                    continue;
                // Each qualifying stroke becomes an open, unfilled polyline figure through its
                // stylus points.
                context.BeginFigure(new Point(points[0].X, points[0].Y), isFilled: false, isClosed: false);
                 var tail = new List<Point>(points.Count - 1);
                for (var index = 1; index < points.Count; index++)
                     tail.Add(new Point(points[index].X, points[index].Y));
                context.PolyLineTo(tail, isStroked: true, isSmoothJoin: true);
                hasFigure = true;
            }
            if (!hasFigure)
                return null;
        }

        // Freezing makes the geometry immutable before it is handed to the overlay path.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Events exposed for subscribers. The type parameters carry each request's data, such as a
    /// size step, a point, a captured color or a recording option.
    /// </summary>
    public event Action<int>? ToolSizeAdjustmentRequested;
    public event Action<int>? FocusBlurAdjustmentRequested;
    public event Action<Point, bool>? RadialMenuClickRequested;
    public event Action<RadialStyleSelectionRequest>? RadialStyleSelectionRequested;
    public event Action<System.Windows.Media.Color>? EyedropperColorCaptureConfirmed;
    public event Action? EyedropperCaptureCancelled;
    public event Action? PointerModeEscapeRequested;
    public event Action? PinnedRadialPointerHoverRequested;
    public event Action<Point>? PinnedRadialHoverRequested;
    public event Action<Point>? PinnedRadialDragRequested;
    public event Action? MoveModeRequested;
    public event Action<ToolShortcutAction>? ToolShortcutRequested;
    public event Action<string>? ShortcutActionRequested;
    public event Action<ScreenshotCaptureRequest>? ScreenshotCaptureConfirmed;
    public event Action? ScreenshotCaptureCancelled;
    public event Action? ScreenshotSelectionPendingConfirmationReached;
    public event Action<ScreenshotCaptureRequest>? RecordingStartRequested;
    public event Action? RecordingPauseRequested;
    public event Action? RecordingResumeRequested;
    public event Action? RecordingStopRequested;
    public event Action? RecordingCancelRequested;
    public event Action? ScreenshotFreezeToggleRequested;
    public event Action<VideoRecordingZoomLevel>? RecordingZoomLevelRequested;
    public event Action<bool>? RecordingCursorCaptureToggled;
    public event Action<bool>? RecordingSystemAudioCaptureToggled;
    public event Action<bool>? RecordingMicrophoneCaptureToggled;
    public event Action<VideoRecordingQuality>? RecordingVideoQualityChanged;
    public event Action<float>? RecordingSpeedMultiplierRequested;
    public event Action<ScreenshotMode>? ScreenshotCaptureModeChanged;
    public event Action<bool>? LayoutEditModeChanged;
    public event Action? LayoutResetRequested;
    public event Action? InteractionObserved;
    public event Action? IdleCanvasPrimaryClickRequested;
    public event Action<IdleSecondaryInputKind, int>? IdleCanvasSecondaryInputRequested;
    public event Action<bool>? BatchDeleteCompleted;
    public event Action? PendingScreenshotBackgroundClickRequested;
    public event Action? ScreenshotSelectionEditExitRequested;
    public event Action? ScreenshotRecordingControlsClicked;
    public event Action<bool>? ScreenshotAutoCaptureRunningChanged;
    public event Action? SavedSelectionLimitReached;
    public event Action? AutoCaptureBlocked;
    public event Action<int>? OverlayBoundsRecoveryFailed;
    public event Action? CaptureSelectionBookmarksChanged;
}
