/*
 * Tracks one press-drag-release shape. Begin records the anchor and the modifier flags, and each
 * Update moves the current point and refreshes the flags. BuildCurrentPath then turns the two
 * points into a point list through ShapeGeometryBuilder, choosing the shape by the tool fixed at
 * construction. The flags are re-read on every update, so pressing or releasing a modifier in the
 * middle of a drag reshapes the preview.
 */
using System.Windows;
using System.Collections.Generic;
using QuickPen.App.Domain;

namespace QuickPen.App.Overlay.Shapes;

public sealed class DragShapeSession : IDrawingSession
{
    private readonly ShapeGeometryBuilder _geometryBuilder;
    private readonly DrawingTool _tool;
    private bool _isConstrained;
    private bool _isCenteredFromStart;

    public DragShapeSession(DrawingTool tool, ShapeGeometryBuilder geometryBuilder)
    {
        _tool = tool;
        _geometryBuilder = geometryBuilder;
    }

    public bool IsActive { get; private set; }
    public Point StartPoint { get; private set; }
    public Point CurrentPoint { get; private set; }

    public void Begin(Point start, bool isConstrained, bool isCenteredFromStart)
    {
        StartPoint = start;
        CurrentPoint = start;
        _isConstrained = isConstrained;
        _isCenteredFromStart = isCenteredFromStart;
        IsActive = true;
    }

    /// <summary>
    /// Calls made before Begin or after Cancel are ignored.
    /// </summary>
    public void Update(Point current, bool isConstrained, bool isCenteredFromStart)
    {
        if (!IsActive)
        {
            return;
        }

        CurrentPoint = current;
        _isConstrained = isConstrained;
        _isCenteredFromStart = isCenteredFromStart;
    }

    public IReadOnlyList<Point> BuildCurrentPath()
    {
        if (!IsActive)
        {
            return Array.Empty<Point>();
        }

        // The highlighter is drawn as a rectangle. Line and arrow both get a two-point line and
        // ignore centeredFromStart. Any other tool yields an empty path.
        return _tool switch
        {
            DrawingTool.Highlighter => _geometryBuilder.BuildRectangle(StartPoint, CurrentPoint, _isConstrained, _isCenteredFromStart),
            DrawingTool.ShapeCircle or DrawingTool.ShapeCircleFilled => _geometryBuilder.BuildEllipse(StartPoint, CurrentPoint, _isConstrained, _isCenteredFromStart),
            DrawingTool.ShapeRectangle or DrawingTool.ShapeRectangleFilled => _geometryBuilder.BuildRectangle(StartPoint, CurrentPoint, _isConstrained, _isCenteredFromStart),
            DrawingTool.ShapeLine => _geometryBuilder.BuildLine(StartPoint, CurrentPoint, _isConstrained),
            DrawingTool.ShapeArrow => _geometryBuilder.BuildLine(StartPoint, CurrentPoint, _isConstrained),
            _ => Array.Empty<Point>()
        };
    }

    /// <summary>
    /// Only clears the active flag; StartPoint and CurrentPoint keep their last values until the
    /// next Begin.
    /// </summary>
    public void Cancel()
    {
        IsActive = false;
    }
}
