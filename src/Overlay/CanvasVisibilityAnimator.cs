using System.Windows;
using System.Windows.Media.Animation;

namespace QuickPen.App.Overlay;

/// <summary>
/// Fades the drawing layers in or out when the canvas visibility is toggled, then hands back to
/// the overlay, which applies the final visibility.
/// </summary>
internal sealed class CanvasVisibilityAnimator
{
    private static readonly Duration FadeDuration = new(TimeSpan.FromMilliseconds(180));
    private readonly UIElement _drawingCanvas;
    private readonly UIElement _strokePreview;
    private readonly List<UIElement> _animated = new();
    private int _generation;

    public CanvasVisibilityAnimator(UIElement drawingCanvas, UIElement strokePreview)
    {
        _drawingCanvas = drawingCanvas;
        _strokePreview = strokePreview;
    }

    /// <summary>
    /// Animates every element's opacity to 1 (show) or 0 (hide); onCompleted runs once, after the
    /// last element finishes, unless Cancel or another Start comes first.
    /// </summary>
    public void Start(bool visible, IEnumerable<UIElement> elements, Action onCompleted)
    {
        Cancel();
        var generation = _generation;
        _animated.AddRange(elements.Append(_drawingCanvas).Distinct());
        _strokePreview.Visibility = Visibility.Collapsed;
        var remaining = _animated.Count;
        if (remaining == 0)
        {
            onCompleted();
            return;
        }

        foreach (var element in _animated)
        {
            var animation = new DoubleAnimation(visible ? 0 : element.Opacity, visible ? 1 : 0, FadeDuration);
            animation.Completed += (_, _) =>
            {
                if (generation != _generation || --remaining > 0)
                {
                    return;
                }

                onCompleted();
                ClearAnimations();
            };
            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }
    }

    /// <summary>
    /// Stops a running fade and leaves every element fully opaque.
    /// </summary>
    public void Cancel()
    {
        _generation++;
        ClearAnimations();
    }

    private void ClearAnimations()
    {
        foreach (var element in _animated)
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1;
        }

        _animated.Clear();
    }
}
