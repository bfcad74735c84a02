using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QuickPen.App.Overlay;

/// <summary>
/// The WPF elements that draw one counter marker on the counter layer: body circle, number, label
/// badge, handles and one set of arrow elements per arrow. CounterToolController styles and places
/// them; this class only creates, sizes and attaches them.
/// </summary>
internal sealed class CounterMarkerVisual
{
    private const double TipHandleSize = 16;
    private const double ControlHandleSize = 18;
    private const double LabelDragHandleSize = 10;

    public CounterMarkerVisual()
    {
        LabelBadge = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 3, 8, 3),
            Child = LabelText
        };
    }

    public Ellipse BodyCircle { get; } = new() { IsHitTestVisible = false };

    public TextBlock NumberText { get; } = new() { IsHitTestVisible = false };

    public Border LabelBadge { get; }

    public TextBlock LabelText { get; } = new() { IsHitTestVisible = false };

    public Ellipse LabelDragHandle { get; } = new() { Width = LabelDragHandleSize, Height = LabelDragHandleSize, IsHitTestVisible = false };

    public Ellipse BodyArrowStartHandle { get; } = new() { Width = TipHandleSize, Height = TipHandleSize, IsHitTestVisible = false };

    public List<CounterArrowVisual> ArrowVisuals { get; } = new();

    public void Attach(Canvas layer)
    {
        foreach (var element in OwnElements())
        {
            layer.Children.Add(element);
        }
    }

    public void Detach(Canvas layer)
    {
        foreach (var element in OwnElements())
        {
            layer.Children.Remove(element);
        }

        EnsureArrowVisualCount(layer, 0);
    }

    /// <summary>
    /// Adds or removes arrow element sets on the layer until there are exactly count of them.
    /// </summary>
    public void EnsureArrowVisualCount(Canvas layer, int count)
    {
        while (ArrowVisuals.Count < count)
        {
            var arrow = new CounterArrowVisual();
            foreach (var element in arrow.Elements)
            {
                layer.Children.Add(element);
            }

            ArrowVisuals.Add(arrow);
        }

        while (ArrowVisuals.Count > count)
        {
            foreach (var element in ArrowVisuals[^1].Elements)
            {
                layer.Children.Remove(element);
            }

            ArrowVisuals.RemoveAt(ArrowVisuals.Count - 1);
        }
    }

    private IEnumerable<UIElement> OwnElements() =>
        [BodyCircle, NumberText, LabelBadge, BodyArrowStartHandle, LabelDragHandle];

    internal sealed class CounterArrowVisual
    {
        public System.Windows.Shapes.Path ArrowLine { get; } = new() { IsHitTestVisible = false };

        public Polygon ArrowHead { get; } = new() { IsHitTestVisible = false };

        public Ellipse TipHandle { get; } = new() { Width = TipHandleSize, Height = TipHandleSize, IsHitTestVisible = false };

        public Ellipse ControlHandle { get; } = new() { Width = ControlHandleSize, Height = ControlHandleSize, IsHitTestVisible = false };

        public UIElement[] Elements => [ArrowLine, ArrowHead, TipHandle, ControlHandle];
    }
}
