/*
 * Immutable description of one submenu option: identity, label, icon path, glyph text and font,
 * and hover, selection and label-display flags.
 */
namespace QuickPen.App.RadialMenu;

public sealed class RadialSubOption
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string IconAssetPath { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string GlyphText { get; init; } = string.Empty;
    public bool HasChildren { get; init; }
    /// <summary>
    /// Derived from HasChildren, so the two can never disagree.
    /// </summary>
    public bool IsTerminal => !HasChildren;
    public bool IsHovered { get; init; }
    public bool IsSelected { get; init; }
    public bool ShouldShowExpandedLabel { get; init; }
    public QuickPen.App.Domain.DrawingFontId? GlyphFontId { get; init; }
}
