namespace QuickPen.App.Overlay;

/// <summary>
/// What the mouse wheel changes on the selected drawables, chosen by the held modifier keys.
/// </summary>
internal enum DrawableWheelAdjustmentKind
{
    None,
    Stroke,
    Alpha,
    Brightness
}
