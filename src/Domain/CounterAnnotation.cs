/*
 * Mutable model of a numbered counter marker: a round body at a position, a text label offset from
 * it, font styling, selection and editing flags and any number of arrows.
 */
using System.Drawing;

namespace QuickPen.App.Domain;

public sealed class CounterAnnotation
{
    public const double DefaultBodyRadius = 18;
    public const double DefaultLabelOffsetX = 28;
    public const double DefaultLabelOffsetY = 0;

    public Guid Id { get; init; } = Guid.NewGuid();

    public int Number { get; set; }

    public string UserText { get; set; } = string.Empty;

    public double BodyX { get; set; }

    public double BodyY { get; set; }

    public Color Color { get; set; } = Color.White;

    public double BodyRadius { get; set; } = DefaultBodyRadius;

    public double LabelOffsetX { get; set; } = DefaultLabelOffsetX;

    public double LabelOffsetY { get; set; } = DefaultLabelOffsetY;

    /// <summary>
    /// Nothing in this type sets this flag when LabelOffsetX or LabelOffsetY change, so it must be
    /// kept in step by whoever edits the offsets.
    /// </summary>
    public bool HasCustomLabelOffset { get; set; }

    public DrawingFontId FontId { get; set; }

    public bool Bold { get; set; }

    public bool Italic { get; set; }

    public bool Underline { get; set; }

    /// <summary>
    /// Get-only list, so arrows are added and removed in place rather than by replacing the list.
    /// </summary>
    public List<CounterArrowAnnotation> Arrows { get; } = [];

    public bool IsSelected { get; set; }

    public bool IsEditing { get; set; }

    /// <summary>
    /// Falls back to the bare number when UserText is null, empty or whitespace: Number 3 with
    /// "Login" gives "3. Login", with "  " gives "3".
    /// </summary>
    public string DisplayText => string.IsNullOrWhiteSpace(UserText) ? Number.ToString() : $"{Number}. {UserText}";
}
