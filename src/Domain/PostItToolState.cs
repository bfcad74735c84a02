/*
 * Tool-wide settings: the same colour, alpha and brightness defaults as PostItItem, a default size
 * of 160 and layer visibility on.
 */
using System.Drawing;

namespace QuickPen.App.Domain;

public sealed class PostItToolState
{
    public Color Color { get; set; } = Color.FromArgb(255, 229, 57, 53);

    public float Alpha { get; set; } = 1f;

    public float Brightness { get; set; } = 1f;

    public double DefaultSize { get; set; } = 160;

    public bool IsLayerVisible { get; set; } = true;
}
