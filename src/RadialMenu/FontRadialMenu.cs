/*
 * Builds the option lists for a two-level font menu in the radial menu and maps chosen option ids
 * back to fonts or style toggles. BuildFontOptions yields one entry per font plus a style entry
 * marked HasChildren. BuildStyleOptions builds a separate list of bold, italic and underline
 * toggles and a back entry. TryGetFontId and IsStyleToggleId match ids case-insensitively against
 * the same table and constants the builders use.
 */
using QuickPen.App.Application;
using QuickPen.App.Domain;

namespace QuickPen.App.RadialMenu;

public static class FontRadialMenu
{
    public const string StyleOptionId = "font_style";
    public const string StyleBackId = "font_style_back";
    public const string BoldId = "font_style_bold";
    public const string ItalicId = "font_style_italic";
    public const string UnderlineId = "font_style_underline";

    /// <summary>
    /// Single table behind both BuildFontOptions and TryGetFontId; its order is the menu order, and
    /// a font added here is both listed and resolvable.
    /// </summary>
    private static readonly IReadOnlyList<(string OptionId, DrawingFontId FontId)> FontOptionOrder =
    [
        ("font_inter", DrawingFontId.Inter),
        ("font_patrick_hand", DrawingFontId.PatrickHand),
        ("font_architects_daughter", DrawingFontId.ArchitectsDaughter),
        ("font_comic_neue", DrawingFontId.ComicNeue),
        ("font_cascadia_code", DrawingFontId.CascadiaCode)
    ];

    public static IReadOnlyList<RadialSubOption> BuildFontOptions(RadialAssetCatalog assets, Func<string, string> localize, DrawingFontId activeFontId)
    {
        var items = new List<RadialSubOption>(FontOptionOrder.Count + 1);
        foreach (var (optionId, fontId) in FontOptionOrder)
        {
            // Names come from FontCatalog, not from localize, and the same text is drawn in the
            // font itself through GlyphFontId and GlyphText.
            var label = FontCatalogDisplayName(fontId);
            // IsSelected is true only on the entry whose font equals activeFontId; a font absent
            // from the table leaves every entry unselected.
            items.Add(new RadialSubOption
            {
                Id = optionId,
                Label = label,
                IconAssetPath = assets.IconFont,
                GlyphFontId = fontId,
                GlyphText = label,
                IsSelected = fontId == activeFontId
            });
        }

        items.Add(new RadialSubOption
        {
            Id = StyleOptionId,
            Label = localize("tool.font.style"),
            IconAssetPath = assets.IconFontStyle,
            HasChildren = true
        });

        return items;
    }

    public static IReadOnlyList<RadialSubOption> BuildStyleOptions(
        RadialAssetCatalog assets,
        Func<string, string> localize,
        bool bold,
        bool italic,
        bool underline)
    {
        return
        [
            new RadialSubOption
            {
                // Each toggle shows the state passed in, and the trailing back entry has no
                // selection state.
                Id = BoldId,
                Label = localize("tool.font.bold"),
                IconAssetPath = assets.IconFontBold,
                IsSelected = bold
            },
            new RadialSubOption
            {
                Id = ItalicId,
                Label = localize("tool.font.italic"),
                IconAssetPath = assets.IconFontItalic,
                IsSelected = italic
            },
            new RadialSubOption
            {
                Id = UnderlineId,
                Label = localize("tool.font.underline"),
                IconAssetPath = assets.IconFontUnderline,
                IsSelected = underline
            },
            new RadialSubOption
            {
                Id = StyleBackId,
                Label = localize("tool.font.back"),
                IconAssetPath = assets.IconBack
            }
        ];
    }

    /// <summary>
    /// Case-insensitive, so "FONT_INTER" yields Inter; on a miss fontId is still set to Inter and
    /// false is returned, so callers must check the return value.
    /// </summary>
    public static bool TryGetFontId(string optionId, out DrawingFontId fontId)
    {
        foreach (var (id, candidate) in FontOptionOrder)
        {
            if (string.Equals(id, optionId, StringComparison.OrdinalIgnoreCase))
            {
                fontId = candidate;
                return true;
            }
        }

        fontId = DrawingFontId.Inter;
        return false;
    }

    /// <summary>
    /// True only for the three toggle ids; StyleOptionId, StyleBackId and null all return false.
    /// </summary>
    public static bool IsStyleToggleId(string optionId)
    {
        return string.Equals(optionId, BoldId, StringComparison.OrdinalIgnoreCase)
               || string.Equals(optionId, ItalicId, StringComparison.OrdinalIgnoreCase)
               || string.Equals(optionId, UnderlineId, StringComparison.OrdinalIgnoreCase);
    }

    private static string FontCatalogDisplayName(DrawingFontId fontId)
    {
        return FontCatalog.DisplayName(fontId);
    }
}
