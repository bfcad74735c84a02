/*
 * Radial style controls a pick can target; None is the zero default.
 */
namespace QuickPen.App.RadialMenu;

public enum RadialStyleSelectionKind
{
    None,
    Color,
    Opacity,
    Brightness,
    Eyedropper,
    Pin,
    StrokeStyle
}
