/*
 * Constrains a dragged point to one axis while Shift is held. Passing the resolved axis back in as
 * lockedAxis keeps it fixed for later moves, while None lets it be decided again from the current
 * offset. Releasing Shift returns the raw point and resets the axis to None.
 */
namespace QuickPen.App.Domain;

public static class MoveDragAxisConstraint
{
    public static (double X, double Y) ConstrainDragPoint(
        double startX,
        double startY,
        double currentX,
        double currentY,
        bool shiftPressed,
        MoveDragAxis lockedAxis,
        out MoveDragAxis resolvedAxis)
    {
        if (!shiftPressed)
        {
            resolvedAxis = MoveDragAxis.None;
            return (currentX, currentY);
        }

        var effectiveAxis = lockedAxis == MoveDragAxis.None
            ? ResolveAxis(startX, startY, currentX, currentY)
            : lockedAxis;

        resolvedAxis = effectiveAxis;

        return effectiveAxis switch
        {
            MoveDragAxis.Horizontal => (currentX, startY),
            MoveDragAxis.Vertical => (startX, currentY),
            _ => (currentX, currentY)
        };
    }

    private static MoveDragAxis ResolveAxis(double startX, double startY, double currentX, double currentY)
    {
        var deltaX = Math.Abs(currentX - startX);
        var deltaY = Math.Abs(currentY - startY);

        // Ties go to horizontal: a drag from (0,0) to (5,5) resolves Horizontal and yields (5,0).
        return deltaX >= deltaY
            ? MoveDragAxis.Horizontal
            : MoveDragAxis.Vertical;
    }
}
