/*
 * Moves a selection by a drag delta while keeping it wholly on the monitor. A dimension larger
 * than the monitor is shrunk to the monitor's size first, and then the top-left corner is clamped.
 * An empty selection or an empty monitor returns the selection unchanged.
 */
using System;

namespace QuickPen.App.Domain;

public static class ZoomSelectionMoveConstraint
{
    public static ZoomRect MoveSelectionWithinBounds(
        ZoomRect selection,
        ZoomRect monitorBounds,
        double deltaX,
        double deltaY)
    {
        if (selection.Width <= 0 || selection.Height <= 0)
        {
            return selection;
        }

        if (monitorBounds.Width <= 0 || monitorBounds.Height <= 0)
        {
            return selection;
        }

        var fittedWidth = Math.Min(selection.Width, monitorBounds.Width);
        var fittedHeight = Math.Min(selection.Height, monitorBounds.Height);

        var maxLeft = monitorBounds.Right - fittedWidth;
        var maxTop = monitorBounds.Bottom - fittedHeight;

        // maxLeft and maxTop never fall below Left and Top because the size was fitted first,
        // which keeps Math.Clamp's min-not-above-max requirement.
        var left = Math.Clamp(selection.Left + deltaX, monitorBounds.Left, maxLeft);
        var top = Math.Clamp(selection.Top + deltaY, monitorBounds.Top, maxTop);

        return new ZoomRect(left, top, fittedWidth, fittedHeight);
    }
}
