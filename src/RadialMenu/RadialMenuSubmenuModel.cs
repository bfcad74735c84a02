/*
 * Builds the fixed table of second-ring options for the radial menu. Each of fifteen sectors maps
 * to an ordered list of RadialSubOption entries, and each entry holds an Id, a display Label and
 * an icon path taken from the RadialAssetCatalog passed in. Build returns a new dictionary on
 * every call and reads the icon paths from the catalog at that moment. RadialSelectionService
 * looks options up by sector in this map and then picks one by its position in the list. A sector
 * with no key here gets no submenu.
 */
using QuickPen.App.Domain;

namespace QuickPen.App.RadialMenu;

/// <summary>
/// Has no fields and caches nothing. Every Build call allocates a new dictionary and new
/// RadialSubOption objects, so callers that compare options by reference must keep one returned map
/// rather than call Build again.
/// </summary>
public static class RadialMenuSubmenuModel
{
    /// <summary>
    /// Several options share an icon. Text and LabelText reuse the same three alignment icons,
    /// focus_clear_all and clear_all both use IconClearAll, and all five font entries use IconFont.
    /// Ids are unique inside each list but not across the whole map: bg_remove and
    /// post_it_remove_all appear under their own sector and again under ClearAll, with the same
    /// Label and icon. Code that keys only on an option Id therefore needs the parent sector to
    /// tell these two uses apart.
    /// </summary>
    public static IReadOnlyDictionary<RadialMenuSector, IReadOnlyList<RadialSubOption>> Build(RadialAssetCatalog assets)
    {
        // Each list's order is its on-screen order. The selection service splits the parent's
        // submenu arc into as many equal steps as the list has entries and returns the entry at
        // floor(offset / step), so index 0 sits at the start of the highlight range. Moving an
        // entry moves its slice, and the list length sets the slice count: nine for Slots, two for
        // Settings and RecordingControls. With the indexer-style initializer, a sector written
        // twice would keep the later list without any error.
        return new Dictionary<RadialMenuSector, IReadOnlyList<RadialSubOption>>
        {
            [RadialMenuSector.Pen] =
            [
                new RadialSubOption { Id = "pen", Label = "Pen", IconAssetPath = assets.IconPen },
                new RadialSubOption { Id = "arrow_pen", Label = "Arrow Pen", IconAssetPath = assets.IconArrowPen },
                new RadialSubOption { Id = "highlighter", Label = "Highlighter", IconAssetPath = assets.IconHighlighter },
                new RadialSubOption { Id = "highlighter_multipoint", Label = "Highlighter MultiPoint", IconAssetPath = assets.IconHighlighterMultiPoint }
            ],

            [RadialMenuSector.Shapes] =
            [
                new RadialSubOption { Id = "shape_circle", Label = "Circle", IconAssetPath = assets.IconShapeCircle },
                new RadialSubOption { Id = "shape_circle_filled", Label = "Circle Filled", IconAssetPath = assets.IconShapeCircleFilled },
                new RadialSubOption { Id = "shape_rectangle", Label = "Rectangle", IconAssetPath = assets.IconShapeRectangle },
                new RadialSubOption { Id = "shape_rectangle_filled", Label = "Rectangle Filled", IconAssetPath = assets.IconShapeRectangleFilled },
                new RadialSubOption { Id = "shape_multipoint", Label = "MultiPoint", IconAssetPath = assets.IconShapeMultiPoint },
                new RadialSubOption { Id = "shape_multipoint_filled", Label = "Shape Filled", IconAssetPath = assets.IconShapeMultiPointFilled },
                new RadialSubOption { Id = "shape_line", Label = "Line", IconAssetPath = assets.IconShapeLine },
                new RadialSubOption { Id = "shape_arrow", Label = "Arrow", IconAssetPath = assets.IconShapeArrow }
            ],

            [RadialMenuSector.Font] =
            [
                new RadialSubOption
                {
                    // The five font entries share one IconAssetPath and the same GlyphText. They
                    // differ only in Id, Label and GlyphFontId, so a view that must show them
                    // apart has to use the glyph fields rather than the icon. The sixth entry,
                    // font_style, has no glyph fields and is the only option in the map with
                    // HasChildren set.
                    Id = "font_inter",
                    Label = "Inter",
                    IconAssetPath = assets.IconFont,
                    GlyphFontId = DrawingFontId.Inter,
                    GlyphText = "Aa"
                },
                new RadialSubOption
                {
                    Id = "font_patrick_hand",
                    Label = "Patrick Hand",
                    IconAssetPath = assets.IconFont,
                    GlyphFontId = DrawingFontId.PatrickHand,
                    GlyphText = "Aa"
                },
                new RadialSubOption
                {
                    Id = "font_architects_daughter",
                    Label = "Architects Daughter",
                    IconAssetPath = assets.IconFont,
                    GlyphFontId = DrawingFontId.ArchitectsDaughter,
                    GlyphText = "Aa"
                },
                new RadialSubOption
                {
                    Id = "font_comic_neue",
                    Label = "Comic Neue",
                    IconAssetPath = assets.IconFont,
                    GlyphFontId = DrawingFontId.ComicNeue,
                    GlyphText = "Aa"
                },
                new RadialSubOption
                {
                    Id = "font_cascadia_code",
                    Label = "Cascadia Code",
                    IconAssetPath = assets.IconFont,
                    GlyphFontId = DrawingFontId.CascadiaCode,
                    GlyphText = "Aa"
                },
                new RadialSubOption
                {
                    Id = "font_style",
                    Label = "Style",
                    IconAssetPath = assets.IconFontStyle,
                    HasChildren = true
                }
            ],

            [RadialMenuSector.Text] =
            [
                new RadialSubOption { Id = "text_right", Label = "Right aligned text", IconAssetPath = assets.IconTextRight },
                new RadialSubOption { Id = "text_center", Label = "Middle aligned text", IconAssetPath = assets.IconTextCenter },
                new RadialSubOption { Id = "text_left", Label = "Left aligned text", IconAssetPath = assets.IconTextLeft }
            ],

            [RadialMenuSector.PostIt] =
            [
                new RadialSubOption { Id = "post_it", Label = "PostIt", IconAssetPath = assets.IconPostIt },
                new RadialSubOption { Id = "post_it_visibility", Label = "Toggle Visibility", IconAssetPath = assets.IconPostItVisibility },
                new RadialSubOption { Id = "post_it_remove_all", Label = "Clear Post-Its", IconAssetPath = assets.IconPostItRemoveAll }
            ],

            [RadialMenuSector.Settings] =
            [
                new RadialSubOption { Id = "settings_open", Label = "Settings", IconAssetPath = assets.IconSettings },
                new RadialSubOption { Id = "settings_icon", Label = "Icon", IconAssetPath = assets.IconSettingsIcon }
            ],

            [RadialMenuSector.LabelText] =
            [
                new RadialSubOption { Id = "label_text_right", Label = "Right aligned label", IconAssetPath = assets.IconTextRight },
                new RadialSubOption { Id = "label_text_center", Label = "Middle aligned label", IconAssetPath = assets.IconTextCenter },
                new RadialSubOption { Id = "label_text_left", Label = "Left aligned label", IconAssetPath = assets.IconTextLeft }
            ],
            [RadialMenuSector.Focus] =
            [
                new RadialSubOption { Id = "focus_blur", Label = "Blur", IconAssetPath = assets.IconFocusBlur },
                new RadialSubOption { Id = "focus_spotlight", Label = "Spotlight", IconAssetPath = assets.IconFocusSpotlight },
                new RadialSubOption { Id = "focus_mask", Label = "Mask", IconAssetPath = assets.IconFocusMask },
                new RadialSubOption { Id = "focus_snapshot", Label = "Snapshot", IconAssetPath = assets.IconFocusSnapshot },
                new RadialSubOption { Id = "focus_clear_all", Label = "Clear Focus Areas", IconAssetPath = assets.IconClearAll }
            ],

            [RadialMenuSector.Timer] =
            [
                new RadialSubOption { Id = "timer_off", Label = "Disabled", IconAssetPath = assets.IconTimerOff },
                new RadialSubOption { Id = "timer_1", Label = "1 second", IconAssetPath = assets.IconTimerOneSecond },
                new RadialSubOption { Id = "timer_2", Label = "2 seconds", IconAssetPath = assets.IconTimerTwoSeconds },
                new RadialSubOption { Id = "timer_3", Label = "3 seconds", IconAssetPath = assets.IconTimerThreeSeconds },
                new RadialSubOption { Id = "timer_4", Label = "4 seconds", IconAssetPath = assets.IconTimerFourSeconds },
                new RadialSubOption { Id = "timer_5", Label = "5 seconds", IconAssetPath = assets.IconTimerFiveSeconds }
            ],

            [RadialMenuSector.Slots] =
            [
                new RadialSubOption { Id = "slot_1", Label = "Slot 1", IconAssetPath = assets.IconSlot1 },
                new RadialSubOption { Id = "slot_2", Label = "Slot 2", IconAssetPath = assets.IconSlot2 },
                new RadialSubOption { Id = "slot_3", Label = "Slot 3", IconAssetPath = assets.IconSlot3 },
                new RadialSubOption { Id = "slot_4", Label = "Slot 4", IconAssetPath = assets.IconSlot4 },
                new RadialSubOption { Id = "slot_5", Label = "Slot 5", IconAssetPath = assets.IconSlot5 },
                new RadialSubOption { Id = "slot_6", Label = "Slot 6", IconAssetPath = assets.IconSlot6 },
                new RadialSubOption { Id = "slot_7", Label = "Slot 7", IconAssetPath = assets.IconSlot7 },
                new RadialSubOption { Id = "slot_8", Label = "Slot 8", IconAssetPath = assets.IconSlot8 },
                new RadialSubOption { Id = "slot_9", Label = "Slot 9", IconAssetPath = assets.IconSlot9 }
            ],

            [RadialMenuSector.Screenshot] =
            [
                new RadialSubOption { Id = "screenshot_printscreen", Label = "Printscreen", IconAssetPath = assets.IconScreenshotPrintscreen },
                new RadialSubOption { Id = "screenshot_ocr", Label = "OCR", IconAssetPath = assets.IconScreenshotOcr },
                new RadialSubOption { Id = "screenshot_video", Label = "Video", IconAssetPath = assets.IconScreenshotVideo },
                new RadialSubOption { Id = "screenshot_gif", Label = "GIF", IconAssetPath = assets.IconScreenshotGif },
                new RadialSubOption { Id = "screenshot_clipboard", Label = "Copy to Clipboard", IconAssetPath = assets.IconScreenshotClipboard },
                new RadialSubOption { Id = "screenshot_folder", Label = "Open Folder", IconAssetPath = assets.IconScreenshotFolder },
                new RadialSubOption { Id = "screenshot_input_label", Label = "Input Label", IconAssetPath = assets.IconInputShortcutLabel }
            ],

            [RadialMenuSector.Background] =
            [
                new RadialSubOption { Id = "bg_solid", Label = "Solid", IconAssetPath = assets.IconBackgroundSolid },
                new RadialSubOption { Id = "bg_pattern", Label = "Pattern", IconAssetPath = assets.IconBackgroundPattern },
                new RadialSubOption { Id = "bg_black_canvas", Label = "Black Canvas", IconAssetPath = assets.IconBackgroundPatternBlack },
                new RadialSubOption { Id = "bg_remove", Label = "Clear BG", IconAssetPath = assets.IconBackgroundRemove }
            ],

            [RadialMenuSector.ClearAll] =
            [
                new RadialSubOption { Id = "clear_all", Label = "Clear All", IconAssetPath = assets.IconClearAll },
                new RadialSubOption { Id = "bg_remove", Label = "Clear BG", IconAssetPath = assets.IconBackgroundRemove },
                new RadialSubOption { Id = "post_it_remove_all", Label = "Clear Post-Its", IconAssetPath = assets.IconPostItRemoveAll }
            ],

            [RadialMenuSector.RecordingControls] =
            [
                new RadialSubOption { Id = "recording_pause_resume", Label = "Pause Recording", IconAssetPath = assets.IconPauseRecording },
                new RadialSubOption { Id = "recording_stop", Label = "Stop / Cancel Recording", IconAssetPath = assets.IconStopRecording }
            ],

            [RadialMenuSector.PointerMode] =
            [
                new RadialSubOption { Id = "pointer", Label = "Pointer", IconAssetPath = assets.IconPointerMode },
                new RadialSubOption { Id = "move", Label = "Move", IconAssetPath = assets.IconMove },
                new RadialSubOption { Id = "mouse_highlight", Label = "Mouse Highlight", IconAssetPath = assets.IconMouseHighlight },
                new RadialSubOption { Id = "pointer_spotlight", Label = "Pointer Spotlight", IconAssetPath = assets.IconPointerSpotlight }
            ]
        };
    }
}
