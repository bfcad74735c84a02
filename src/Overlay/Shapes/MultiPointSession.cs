/*
 * Runs click-by-click placement of a polyline or polygon as a state machine. Activate starts at
 * PlacingFirstPoint, the first click moves to Building, and later clicks append points. Cursor
 * moves switch between Building and ReadyToClose, depending on whether the pointer is within the
 * closing radius of the first point. The shape is finalized closed by a click while ReadyToClose
 * or by a double-click, or finalized open by Enter. ResetAfterFinalize readies the next shape,
 * while Cancel leaves the session inactive.
 */
using System.Windows;
using System.Collections.Generic;
using System.Linq;

namespace QuickPen.App.Overlay.Shapes;

public sealed class MultiPointSession : IDrawingSession
{
    private readonly double _closingRadius;
    private readonly List<Point> _points = new();

    public MultiPointSession(double closingRadius)
    {
        _closingRadius = closingRadius;
        State = MultiPointState.Idle;
    }

    public MultiPointState State { get; private set; }
    public IReadOnlyList<Point> Points => _points;
    public Point CursorPoint { get; private set; }
    public bool IsClosed { get; private set; }

    /// <summary>
    /// Idle, Finalized and Cancelled count as inactive.
    /// </summary>
    public bool IsActive => State is MultiPointState.PlacingFirstPoint or MultiPointState.Building or MultiPointState.ReadyToClose;

    public void Activate()
    {
        _points.Clear();
        IsClosed = false;
        State = MultiPointState.PlacingFirstPoint;
    }

    public void UpdateCursor(Point cursor, bool lockOrthogonal = false)
    {
        var constrained = GetConstrainedPoint(cursor, lockOrthogonal);
        CursorPoint = constrained;
        if (State is not MultiPointState.Building and not MultiPointState.ReadyToClose)
        {
            return;
        }

        // Closing needs three placed points and is tested against the raw cursor, not the snapped
        // one. Moving back out of the radius drops the state to Building.
        if (_points.Count >= 3 && ShapeMathUtility.Distance(cursor, _points[0]) <= _closingRadius)
        {
            State = MultiPointState.ReadyToClose;
            return;
        }

        State = MultiPointState.Building;
    }

    public bool HandleClick(Point point, int clickCount = 1, bool lockOrthogonal = false)
    {
        var constrained = GetConstrainedPoint(point, lockOrthogonal);
        CursorPoint = constrained;
        switch (State)
        {
            case MultiPointState.PlacingFirstPoint:
                _points.Add(constrained);
                State = MultiPointState.Building;
                return false;

            case MultiPointState.Building:
                // A double-click needs two existing points, so the closed shape always has at
                // least three.
                if (clickCount >= 2 && _points.Count >= 2)
                {
                    _points.Add(constrained);
                    IsClosed = true;
                    State = MultiPointState.Finalized;
                    return true;
                }

                _points.Add(constrained);
                return false;

            // Closing does not add the clicked point; the edge back to the first point is implied
            // by IsClosed.
            case MultiPointState.ReadyToClose:
                IsClosed = true;
                State = MultiPointState.Finalized;
                return true;

            // Clicks in other states change nothing except the cursor point.
            default:
                return false;
        }
    }

    public bool HandleEnter()
    {
        if (State is not MultiPointState.Building and not MultiPointState.ReadyToClose)
        {
            return false;
        }

        // A single point cannot form an open shape, so the session is cancelled instead.
        if (_points.Count <= 1)
        {
            Cancel();
            return false;
        }

        IsClosed = false;
        State = MultiPointState.Finalized;
        return true;
    }

    public IReadOnlyList<Point> BuildPreviewPath()
    {
        if (_points.Count == 0)
        {
            return Array.Empty<Point>();
        }

        var path = _points.ToList();
        // While ready to close, the preview ends at the first point instead of at the cursor.
        if (State == MultiPointState.ReadyToClose && _points.Count >= 3)
        {
            path.Add(_points[0]);
            return path;
        }

        // Otherwise the preview ends with a rubber-band edge from the last placed point to the
        // cursor.
        path.Add(CursorPoint);
        return path;
    }

    public void ResetAfterFinalize()
    {
        _points.Clear();
        IsClosed = false;
        State = MultiPointState.PlacingFirstPoint;
    }

    public void Cancel()
    {
        _points.Clear();
        IsClosed = false;
        State = MultiPointState.Cancelled;
    }

    /// <summary>
    /// Example: last point (0,0) and candidate (3,5) give dx 3 &lt; dy 5, so the result is (0,5), a
    /// vertical edge. Equal offsets snap horizontally.
    /// </summary>
    private Point GetConstrainedPoint(Point candidate, bool lockOrthogonal)
    {
        if (!lockOrthogonal || _points.Count == 0)
        {
            return candidate;
        }

        var last = _points[^1];
        var dx = Math.Abs(candidate.X - last.X);
        var dy = Math.Abs(candidate.Y - last.Y);

        // Snap to the dominant axis relative to the last placed point.
        return dx < dy
            ? new Point(last.X, candidate.Y)
            : new Point(candidate.X, last.Y);
    }
}
