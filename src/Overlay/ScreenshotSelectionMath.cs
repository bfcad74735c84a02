/*
 * Pure geometry for a screenshot selection rectangle: moving it by a drag, resizing it from one of
 * eight handles, testing its size, clamping it to the box around all monitors and turning it into
 * a whole-pixel region. ResizeSelection reads which axes move from HandleDirections and returns
 * its result through NormalizeRect. Nothing is stored between calls, so each drag event must pass
 * the rectangle and point captured when the drag began.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace QuickPen.App.Overlay;

internal static class ScreenshotSelectionMath
{
    /// <summary>
    /// ResizeSelection's floor of 12 per half-size yields exactly this size.
    /// </summary>
    public const double MinimumSelectionSize = 24;

    /// <summary>
    /// The offset is measured from dragStart, so startRect must be the rect from the drag's start,
    /// not the last result.
    /// </summary>
    public static Rect MoveSelection(Rect startRect, Point dragStart, Point dragCurrent)
    {
        var dx = dragCurrent.X - dragStart.X;
        var dy = dragCurrent.Y - dragStart.Y;
        return new Rect(startRect.Left + dx, startRect.Top + dy, startRect.Width, startRect.Height);
    }

    /// <summary>
    /// Builds a center plus half-sizes; an axis whose handle direction is 0 keeps its original
    /// half-size and center coordinate.
    /// </summary>
    public static Rect ResizeSelection(
        Rect startRect,
        ScreenshotHandle handle,
        Point dragStart,
        Point dragCurrent,
        ModifierKeys modifiers)
    {
        var keepRatio = false;
        // With Control the center stays fixed and the cursor's distance from it becomes the
        // half-size.
        var resizeFromCenter = modifiers.HasFlag(ModifierKeys.Control);
        var startCenter = new Point(startRect.Left + startRect.Width / 2.0, startRect.Top + startRect.Height / 2.0);
        var aspectRatio = Math.Max(0.0001, startRect.Width / Math.Max(1, startRect.Height));
        var (directionX, directionY) = HandleDirections(handle);
        double halfWidth;
        double halfHeight;
        Point centerPoint;
        if (resizeFromCenter)
        {
            var distance = new Point(dragCurrent.X - startCenter.X, dragCurrent.Y - startCenter.Y);
            halfWidth = directionX == 0 ? startRect.Width / 2.0 : Math.Abs(distance.X);
            halfHeight = directionY == 0 ? startRect.Height / 2.0 : Math.Abs(distance.Y);
            centerPoint = startCenter;
        }
        else
        {
            // Otherwise the opposite edge is anchored: startRect (100,100,200,100) with the Right
            // handle anchors x=100, and a drag to x=350 gives halfWidth 125, center x 225, result
            // (100,100,250,100).
            var anchor = new Point(
                directionX < 0 ? startRect.Right : directionX > 0 ? startRect.Left : startCenter.X,
                directionY < 0 ? startRect.Bottom : directionY > 0 ? startRect.Top : startCenter.Y);
            var movingPoint = new Point(
                directionX == 0 ? startCenter.X : dragCurrent.X,
                directionY == 0 ? startCenter.Y : dragCurrent.Y);
            // Math.Abs lets the cursor cross the anchor: dragging that handle to x=40 flips the
            // rect to span 40..100.
            halfWidth = directionX == 0 ? startRect.Width / 2.0 : Math.Abs(movingPoint.X - anchor.X) / 2.0;
            halfHeight = directionY == 0 ? startRect.Height / 2.0 : Math.Abs(movingPoint.Y - anchor.Y) / 2.0;
            centerPoint = directionX == 0
                ? new Point(startCenter.X, (anchor.Y + movingPoint.Y) / 2.0)
                : directionY == 0
                    ? new Point((anchor.X + movingPoint.X) / 2.0, startCenter.Y)
                    : new Point((anchor.X + movingPoint.X) / 2.0, (anchor.Y + movingPoint.Y) / 2.0);
        }

        if (keepRatio)
        {
            if (directionX == 0 && directionY != 0)
            {
                halfWidth = halfHeight * aspectRatio;
            }
            else if (directionY == 0 && directionX != 0)
            {
                halfHeight = halfWidth / aspectRatio;
            }
            else
            {
                var widthDrivenHeight = halfWidth / aspectRatio;
                if (widthDrivenHeight > halfHeight)
                {
                    halfHeight = widthDrivenHeight;
                }
                else
                {
                    halfWidth = halfHeight * aspectRatio;
                }
            }
        }

        // The floor grows around the center, so a drag ending near the anchor can pass it: x=105
        // in the example above gives left 90.5.
        halfWidth = Math.Max(12, halfWidth);
        halfHeight = Math.Max(12, halfHeight);
        // These hold the left and top edges, not a center.
        var centerX = centerPoint.X - halfWidth;
        var centerY = centerPoint.Y - halfHeight;
        return NormalizeRect(new Rect(centerX, centerY, halfWidth * 2.0, halfHeight * 2.0));
    }

    /// <summary>
    /// Gives each axis -1 for the left or top edge, 1 for right or bottom, 0 if unmoved; other
    /// values give (0, 0), which leaves size and center as they were, apart from the size floor.
    /// </summary>
    public static (int X, int Y) HandleDirections(ScreenshotHandle handle)
    {
        switch (handle)
        {
            case ScreenshotHandle.TopLeft:
                return (-1, -1);
            case ScreenshotHandle.Top:
                return (0, -1);
            case ScreenshotHandle.TopRight:
                return (1, -1);
            case ScreenshotHandle.Right:
                return (1, 0);
            case ScreenshotHandle.BottomRight:
                return (1, 1);
            case ScreenshotHandle.Bottom:
                return (0, 1);
            case ScreenshotHandle.BottomLeft:
                return (-1, 1);
            case ScreenshotHandle.Left:
                return (-1, 0);
            default:
                return (0, 0);
        }
    }

    public static bool IsSelectionValid(this Rect rect) =>
        rect.Width >= MinimumSelectionSize && rect.Height >= MinimumSelectionSize;

    public static Rect ClampToVirtualDesktop(Rect rect)
    {
        // Empty or zero-area input yields Rect.Empty; with no screens the rect returns unchanged.
        if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
        {
            return Rect.Empty;
        }

        var screens = Screen.AllScreens;
        if (screens.Length == 0)
        {
            return rect;
        }

        // One box spans every monitor, so gaps between monitors stay inside it; the rect must use
        // Screen.Bounds units.
        var desktopLeft = screens.Min(screen => (double)screen.Bounds.Left);
        var desktopTop = screens.Min(screen => (double)screen.Bounds.Top);
        var desktopRight = screens.Max(screen => (double)screen.Bounds.Right);
        var desktopBottom = screens.Max(screen => (double)screen.Bounds.Bottom);
        var bounds = new Rect(
            desktopLeft,
            desktopTop,
            Math.Max(1, desktopRight - desktopLeft),
            Math.Max(1, desktopBottom - desktopTop));
        // Intersect gives Rect.Empty if the selection lies wholly outside.
        return Rect.Intersect(NormalizeRect(rect), bounds);
    }

    public static QuickPen.App.Domain.ScreenshotRegion CreateRegionFromGlobalRect(Rect globalRect)
    {
        // Near edges floor and far edges ceil so partly covered pixels are kept: (10.4, 20.6, 5.2,
        // 3) becomes (10, 20, 6, 4).
        var left = (int)Math.Floor(globalRect.Left);
        var top = (int)Math.Floor(globalRect.Top);
        var right = (int)Math.Ceiling(globalRect.Right);
        var bottom = (int)Math.Ceiling(globalRect.Bottom);
        var width = Math.Max(1, right - left);
        var height = Math.Max(1, bottom - top);
        return new QuickPen.App.Domain.ScreenshotRegion(left, top, width, height);
    }

    public static bool IsRenderableSelection(this Rect rect) =>
        rect.Width >= 1d && rect.Height >= 1d;

    /// <summary>
    /// Right and Bottom are sums that can overflow to infinity even when the parts are finite.
    /// </summary>
    public static bool IsFiniteRect(this Rect rect) =>
        IsFinite(rect.Left) &&
        IsFinite(rect.Top) &&
        IsFinite(rect.Width) &&
        IsFinite(rect.Height) &&
        IsFinite(rect.Right) &&
        IsFinite(rect.Bottom);

    public static double Distance(Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Left and top become the smaller of each pair of opposite edges.
    /// </summary>
    public static Rect NormalizeRect(this Rect rect)
    {
        var left = Math.Min(rect.Left, rect.Right);
        var top = Math.Min(rect.Top, rect.Bottom);
        var right = Math.Max(rect.Left, rect.Right);
        var bottom = Math.Max(rect.Top, rect.Bottom);
        return new Rect(left, top, right - left, bottom - top);
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
