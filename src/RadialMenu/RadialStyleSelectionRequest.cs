/*
 * Holds one style selection as an init-only kind plus optional palette index, color, opacity and
 * brightness values.
 */
using System.Windows.Media;

namespace QuickPen.App.RadialMenu;

public sealed class RadialStyleSelectionRequest
{
    public RadialStyleSelectionKind Kind { get; init; }

    public int? ColorIndex { get; init; }

    public Color? Color { get; init; }

    public double? Opacity { get; init; }

    public double? Brightness { get; init; }
}
