/*
 * One arrow of a counter: a tip position and an optional control point whose coordinates are each
 * nullable.
 */
namespace QuickPen.App.Domain;

public sealed class CounterArrowAnnotation
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public double TipX { get; set; }

    public double TipY { get; set; }

    public double? ControlX { get; set; }

    public double? ControlY { get; set; }
}
