/*
 * Mutable text element holding position, rotation, alignment, font, styling and optional custom
 * background bounds, with its color as System.Drawing.Color rather than a packed int.
 */
using System.Drawing;

namespace QuickPen.App.Domain;

public sealed class TextElement
{
    /// <summary>
    /// Init-only with a new Guid as its default, so the identity is fixed after construction; a
    /// stored Id has to be supplied in an object initializer to be kept.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Text { get; set; } = string.Empty;
    public double AnchorX { get; set; }
    public double AnchorY { get; set; }
    public double RotationAngleDegrees { get; set; }
    public TextAlignmentMode Alignment { get; set; }
    public TextElementStyle Style { get; set; }
    public double FontSize { get; set; } = 24;
    /// <summary>
    /// Alpha 255 makes the default color fully opaque.
    /// </summary>
    public Color Color { get; set; } = Color.FromArgb(255, 229, 57, 53);
    public DrawingFontId FontId { get; set; } = DrawingFontId.ArchitectsDaughter;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public InputLabelMouseIconKind InputMouseIcon { get; set; }
    public double BackgroundOffsetX { get; set; }
    public double BackgroundOffsetY { get; set; }
    public double BackgroundWidth { get; set; }
    public double BackgroundHeight { get; set; }
    public bool HasCustomBackgroundBounds { get; set; }
    public bool IsSelected { get; set; }
}
