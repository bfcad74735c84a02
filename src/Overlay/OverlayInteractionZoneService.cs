/*
 * Decides whether a point in the window is open for drawing or belongs to overlay controls. It
 * returns false while keyboard focus is on a slider, button or text box, or when the point lies
 * inside the rectangle of any registered element that is visible, not nearly transparent and of
 * nonzero size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace QuickPen.App.Overlay;

internal sealed class OverlayInteractionZoneService
{
    private readonly Window _window;
    private readonly List<FrameworkElement> _interactiveElements = [];

    public OverlayInteractionZoneService(Window window)
    {
        _window = window;
    }

    public void RegisterInteractiveElement(FrameworkElement element)
    {
        // Duplicate registrations are ignored, so each element is checked once.
        if (_interactiveElements.Contains(element))
        {
            return;
        }

        _interactiveElements.Add(element);
    }

    public bool IsCursorOverFreeDrawingArea(Point pointInWindow)
    {
        if (IsInteractiveUiFocused())
        {
            return false;
        }

        foreach (var element in _interactiveElements)
        {
            if (IsElementInteractiveAtPoint(element, pointInWindow))
            {
                return false;
            }
        }

        return true;
    }

    private bool IsInteractiveUiFocused()
    {
        var focusedElement = System.Windows.Input.Keyboard.FocusedElement;
        return focusedElement is RangeBase or ButtonBase or TextBoxBase;
    }

    private bool IsElementInteractiveAtPoint(FrameworkElement element, Point pointInWindow)
    {
        if (!element.IsVisible || element.Opacity <= 0.01d || element.ActualWidth <= 0d || element.ActualHeight <= 0d)
        {
            return false;
        }

        // The rectangle is the element's top-left corner mapped into window coordinates plus its
        // layout size.
        var topLeft = element.TranslatePoint(new Point(0d, 0d), _window);
        var bounds = new Rect(topLeft, new Size(element.ActualWidth, element.ActualHeight));
        return bounds.Contains(pointInWindow);
    }
}
