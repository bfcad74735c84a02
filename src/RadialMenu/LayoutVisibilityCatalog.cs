/*
 * Maps each radial menu sector and each submenu option to a string layout id, and maps those ids
 * back again. The static constructor fills the reverse tables and the set of known ids from the
 * forward tables before any public method can run, so every lookup sees the complete catalog.
 * String-keyed lookups ignore case. Sector and option lookups instead use a (sector, option)
 * tuple, whose string part compares case-sensitively.
 */
using QuickPen.App.Domain;

namespace QuickPen.App.RadialMenu;

/// <summary>
/// Stable layout id catalog for radial menu sections and submenu options.
/// </summary>
public static class LayoutVisibilityCatalog
{
    /// <summary>
    /// This id appears in KnownIds but has no sector. TryGetMainSector therefore returns false for
    /// it, and callers must test it separately with IsColorPaletteId.
    /// </summary>
    public const string ColorPaletteSectionId = "section.colorPalette";

    /// <summary>
    /// Both pointer ids are named constants because NonHideableIds and the tables below refer to
    /// them.
    /// </summary>
    public const string PointerMainId = "tool.pointer";
    public const string PointerSubmenuId = "tool.pointer.pointer";

    /// <summary>
    /// This is the forward table for top-level sectors. Static field initializers run before the
    /// static constructor body, so this table is already filled when the constructor loops over it.
    /// </summary>
    private static readonly Dictionary<RadialMenuSector, string> MainIds = new()
    {
        [RadialMenuSector.Pen] = "tool.pen",
        [RadialMenuSector.Shapes] = "tool.shapes",
        [RadialMenuSector.Eraser] = "tool.eraser",
        [RadialMenuSector.Counter] = "tool.counter",
        [RadialMenuSector.PostIt] = "tool.postIt",
        [RadialMenuSector.Settings] = "tool.settings",
        [RadialMenuSector.Text] = "tool.text",
        [RadialMenuSector.LabelText] = "tool.labelText",
        [RadialMenuSector.Focus] = "tool.focus",
        [RadialMenuSector.Timer] = "tool.timer",
        [RadialMenuSector.Slots] = "tool.slots",
        [RadialMenuSector.Zoom] = "tool.zoom",
        [RadialMenuSector.Screenshot] = "tool.screenshot",
        [RadialMenuSector.Background] = "tool.background",
        [RadialMenuSector.RecordingControls] = "tool.recordingControls",
        [RadialMenuSector.PointerMode] = PointerMainId,
        [RadialMenuSector.Font] = "tool.font",
        [RadialMenuSector.HideShowDrawings] = "tool.canvasVisibility",
        [RadialMenuSector.ClearAll] = "tool.clearAll"
    };

    /// <summary>
    /// Filled from MainIds in the static constructor. Because of the comparer, "TOOL.PEN" resolves
    /// to RadialMenuSector.Pen just as "tool.pen" does.
    /// </summary>
    private static readonly Dictionary<string, RadialMenuSector> MainSectorsById =
        new(StringComparer.OrdinalIgnoreCase);

    // Command data identity, not the stable layout id.  Two sectors have local
    // command "post_it_remove_all", so reverse lookup must include RadialMenuSector.
    private static readonly Dictionary<(RadialMenuSector Sector, string OptionId), string> SubmenuIds = new();
    /// <summary>
    /// This is the reverse of SubmenuIds and is keyed by layout id, ignoring case. Each layout id
    /// registered below is distinct, so no entry here overwrites another.
    /// </summary>
    private static readonly Dictionary<string, (RadialMenuSector Sector, string OptionId)> SubmenuIdentityById =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds every main id, the color palette id and every submenu layout id. It is the single test
    /// of whether a layout id belongs to this catalog.
    /// </summary>
    private static readonly HashSet<string> KnownIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only the main pointer sector and its "pointer" option are listed. IsNonHideable returns
    /// false for every other id, including unknown ones.
    /// </summary>
    private static readonly HashSet<string> NonHideableIds = new(StringComparer.OrdinalIgnoreCase)
    {
        PointerMainId,
        PointerSubmenuId
    };

    /// <summary>
    /// The statements must stay in this order: main ids first, then the palette id, then the
    /// submenus. Each RegisterSubmenu call writes to both submenu tables and to KnownIds, so a new
    /// option needs only one line here.
    /// </summary>
    static LayoutVisibilityCatalog()
    {
        // Copies each sector and id pair into the reverse map, and adds the id to KnownIds, so the
        // three collections stay consistent.
        foreach (var (sector, id) in MainIds)
        {
            MainSectorsById[id] = sector;
            KnownIds.Add(id);
        }

        // The palette section is a layout entry with no sector, so it is added by hand rather than
        // through MainIds.
        KnownIds.Add(ColorPaletteSectionId);

        RegisterSubmenu(RadialMenuSector.Pen, "pen", "tool.pen.pen");
        RegisterSubmenu(RadialMenuSector.Pen, "arrow_pen", "tool.pen.arrowPen");
        RegisterSubmenu(RadialMenuSector.Pen, "highlighter", "tool.pen.highlighter");
        RegisterSubmenu(RadialMenuSector.Pen, "highlighter_multipoint", "tool.pen.highlighterMultiPoint");

        RegisterSubmenu(RadialMenuSector.Shapes, "shape_circle", "tool.shapes.circle");
        RegisterSubmenu(RadialMenuSector.Shapes, "shape_circle_filled", "tool.shapes.circleFilled");
        RegisterSubmenu(RadialMenuSector.Shapes, "shape_rectangle", "tool.shapes.rectangle");
        RegisterSubmenu(RadialMenuSector.Shapes, "shape_rectangle_filled", "tool.shapes.rectangleFilled");
        RegisterSubmenu(RadialMenuSector.Shapes, "shape_multipoint", "tool.shapes.multiPoint");
        RegisterSubmenu(RadialMenuSector.Shapes, "shape_multipoint_filled", "tool.shapes.shapeFilled");
        RegisterSubmenu(RadialMenuSector.Shapes, "shape_line", "tool.shapes.line");
        RegisterSubmenu(RadialMenuSector.Shapes, "shape_arrow", "tool.shapes.arrow");

        RegisterSubmenu(RadialMenuSector.Text, "text_right", "tool.text.right");
        RegisterSubmenu(RadialMenuSector.Text, "text_center", "tool.text.center");
        RegisterSubmenu(RadialMenuSector.Text, "text_left", "tool.text.left");

        RegisterSubmenu(RadialMenuSector.PostIt, "post_it", "tool.postIt.postIt");
        RegisterSubmenu(RadialMenuSector.PostIt, "post_it_visibility", "tool.postIt.toggleVisibility");
        RegisterSubmenu(RadialMenuSector.PostIt, "post_it_remove_all", "tool.postIt.removeAll");

        RegisterSubmenu(RadialMenuSector.Settings, "settings_open", "tool.settings.settings");
        RegisterSubmenu(RadialMenuSector.Settings, "settings_icon", "tool.settings.icon");

        RegisterSubmenu(RadialMenuSector.LabelText, "label_text_right", "tool.labelText.right");
        RegisterSubmenu(RadialMenuSector.LabelText, "label_text_center", "tool.labelText.center");
        RegisterSubmenu(RadialMenuSector.LabelText, "label_text_left", "tool.labelText.left");

        RegisterSubmenu(RadialMenuSector.Focus, "focus_blur", "tool.focus.blur");
        RegisterSubmenu(RadialMenuSector.Focus, "focus_spotlight", "tool.focus.spotlight");
        RegisterSubmenu(RadialMenuSector.Focus, "focus_mask", "tool.focus.mask");
        RegisterSubmenu(RadialMenuSector.Focus, "focus_snapshot", "tool.focus.snapshot");
        RegisterSubmenu(RadialMenuSector.Focus, "focus_clear_all", "tool.focus.clearAll");

        RegisterSubmenu(RadialMenuSector.Timer, "timer_off", "tool.timer.disabled");
        RegisterSubmenu(RadialMenuSector.Timer, "timer_1", "tool.timer.1s");
        RegisterSubmenu(RadialMenuSector.Timer, "timer_2", "tool.timer.2s");
        RegisterSubmenu(RadialMenuSector.Timer, "timer_3", "tool.timer.3s");
        RegisterSubmenu(RadialMenuSector.Timer, "timer_4", "tool.timer.4s");
        RegisterSubmenu(RadialMenuSector.Timer, "timer_5", "tool.timer.5s");

        RegisterSubmenu(RadialMenuSector.Slots, "slot_1", "tool.slots.1");
        RegisterSubmenu(RadialMenuSector.Slots, "slot_2", "tool.slots.2");
        RegisterSubmenu(RadialMenuSector.Slots, "slot_3", "tool.slots.3");
        RegisterSubmenu(RadialMenuSector.Slots, "slot_4", "tool.slots.4");
        RegisterSubmenu(RadialMenuSector.Slots, "slot_5", "tool.slots.5");
        RegisterSubmenu(RadialMenuSector.Slots, "slot_6", "tool.slots.6");
        RegisterSubmenu(RadialMenuSector.Slots, "slot_7", "tool.slots.7");
        RegisterSubmenu(RadialMenuSector.Slots, "slot_8", "tool.slots.8");
        RegisterSubmenu(RadialMenuSector.Slots, "slot_9", "tool.slots.9");

        RegisterSubmenu(RadialMenuSector.Screenshot, "screenshot_printscreen", "tool.screenshot.printscreen");
        RegisterSubmenu(RadialMenuSector.Screenshot, "screenshot_video", "tool.screenshot.video");
        RegisterSubmenu(RadialMenuSector.Screenshot, "screenshot_gif", "tool.screenshot.gif");
        RegisterSubmenu(RadialMenuSector.Screenshot, "screenshot_clipboard", "tool.screenshot.copyToClipboard");
        RegisterSubmenu(RadialMenuSector.Screenshot, "screenshot_folder", "tool.screenshot.openFolder");
        RegisterSubmenu(RadialMenuSector.Screenshot, "screenshot_ocr", "tool.screenshot.ocr");
        RegisterSubmenu(RadialMenuSector.Screenshot, "screenshot_input_label", "tool.screenshot.inputLabel");

        RegisterSubmenu(RadialMenuSector.Background, "bg_solid", "tool.background.solid");
        RegisterSubmenu(RadialMenuSector.Background, "bg_pattern", "tool.background.pattern");
        RegisterSubmenu(RadialMenuSector.Background, "bg_black_canvas", "tool.background.blackCanvas");
        RegisterSubmenu(RadialMenuSector.Background, "bg_remove", "tool.background.remove");

        RegisterSubmenu(RadialMenuSector.ClearAll, "clear_all", "tool.clearAll.clearAll");
        // "bg_remove" is also registered under Background. The keys do not collide because the
        // tuple includes the sector: (Background, "bg_remove") maps to tool.background.remove, and
        // (ClearAll, "bg_remove") maps to tool.clearAll.clearBg.
        RegisterSubmenu(RadialMenuSector.ClearAll, "bg_remove", "tool.clearAll.clearBg");
        RegisterSubmenu(RadialMenuSector.ClearAll, "post_it_remove_all", "tool.clearAll.clearPostIts");

        RegisterSubmenu(RadialMenuSector.Font, "font_inter", "tool.font.inter");
        RegisterSubmenu(RadialMenuSector.Font, "font_patrick_hand", "tool.font.patrickHand");
        RegisterSubmenu(RadialMenuSector.Font, "font_architects_daughter", "tool.font.architectsDaughter");
        RegisterSubmenu(RadialMenuSector.Font, "font_comic_neue", "tool.font.comicNeue");
        RegisterSubmenu(RadialMenuSector.Font, "font_cascadia_code", "tool.font.cascadiaCode");
        RegisterSubmenu(RadialMenuSector.Font, "font_style", "tool.font.style");

        // Passes PointerSubmenuId rather than a literal, so this option matches the id that
        // NonHideableIds protects.
        RegisterSubmenu(RadialMenuSector.PointerMode, "pointer", PointerSubmenuId);
        RegisterSubmenu(RadialMenuSector.PointerMode, "move", "tool.pointer.move");
        RegisterSubmenu(RadialMenuSector.PointerMode, "mouse_highlight", "tool.pointer.mouseHighlight");
        RegisterSubmenu(RadialMenuSector.PointerMode, "pointer_spotlight", "tool.pointer.pointerSpotlight");
    }

    /// <summary>
    /// Uses the dictionary indexer, so a sector with no entry in MainIds throws
    /// KeyNotFoundException. Use TryGetMainId when the sector may be missing.
    /// </summary>
    public static string GetMainId(RadialMenuSector sector) => MainIds[sector];

    public static bool TryGetMainId(RadialMenuSector sector, out string id)
        => MainIds.TryGetValue(sector, out id);

    /// <summary>
    /// Case-insensitive, and true only for main ids. Submenu ids and the palette id return false. A
    /// null layoutId makes the dictionary throw.
    /// </summary>
    public static bool TryGetMainSector(string layoutId, out RadialMenuSector sector)
        => MainSectorsById.TryGetValue(layoutId, out sector);

    /// <summary>
    /// The option id is matched exactly, including case. For example, (Pen, "Pen") finds nothing,
    /// while (Pen, "pen") gives tool.pen.pen.
    /// </summary>
    public static bool TryGetSubmenuId(RadialMenuSector sector, string optionId, out string id)
        => SubmenuIds.TryGetValue((sector, optionId), out id);

    /// <summary>
    /// Resolves a submenu layout id to the sector and option that registered it. For example,
    /// "TOOL.CLEARALL.CLEARBG" gives ClearAll and "bg_remove".
    /// </summary>
    public static bool TryGetSubmenuIdentity(string layoutId, out RadialMenuSector sector, out string optionId)
    {
        if (SubmenuIdentityById.TryGetValue(layoutId, out var identity))
        {
            sector = identity.Sector;
            optionId = identity.OptionId;
            return true;
        }

        // These out values only satisfy the compiler on failure. Pen is also a real sector, so
        // callers must check the return value rather than the sector.
        sector = RadialMenuSector.Pen;
        optionId = string.Empty;
        return false;
    }

    /// <summary>
    /// Compares ignoring case, and returns false for null instead of throwing.
    /// </summary>
    public static bool IsColorPaletteId(string layoutId)
        => string.Equals(layoutId, ColorPaletteSectionId, StringComparison.OrdinalIgnoreCase);

    public static bool IsNonHideable(string layoutId) => NonHideableIds.Contains(layoutId);

    /// <summary>
    /// Returns true for main, palette and submenu ids alike. Use the TryGet methods to tell which
    /// kind an id is.
    /// </summary>
    public static bool IsKnownLayoutId(string layoutId) => KnownIds.Contains(layoutId);

    /// <summary>
    /// Uses indexer assignment, so registering the same (sector, option) pair or the same layout id
    /// twice silently keeps the last value. KnownIds simply ignores the repeat.
    /// </summary>
    private static void RegisterSubmenu(RadialMenuSector sector, string optionId, string layoutId)
    {
        SubmenuIds[(sector, optionId)] = layoutId;
        SubmenuIdentityById[layoutId] = (sector, optionId);
        KnownIds.Add(layoutId);
    }
}
