/*
 * State of one sticky note: WPF Rect bounds and a System.Drawing colour, opaque red by default,
 * with separate alpha and brightness factors. It also holds title and body text with their font
 * sizes, rotation in degrees, a text colour mode, and visibility and selection flags.
 */
using System.Drawing;
using System.Windows;

namespace QuickPen.App.Domain;

public sealed class PostItItem
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public Rect Bounds { get; set; }

    public Color Color { get; set; } = Color.FromArgb(255, 229, 57, 53);

    public float Alpha { get; set; } = 1f;

    public float Brightness { get; set; } = 1f;

    public string Title { get; set; } = string.Empty;

    public string Body { get; set; } = string.Empty;

    public double RotationAngleDegrees { get; set; }

    public double TitleFontSize { get; set; }

    public double BodyFontSize { get; set; }

    public int TextColorMode { get; set; }

    public bool IsVisible { get; set; } = true;

    public bool IsSelected { get; set; }
}
