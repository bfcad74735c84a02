/*
 * Maps short string keys to relative SVG paths for the radial menu, using three separate lookup
 * tables for base shapes, effects and icons. Each named property is a fixed shortcut that passes
 * one hard-coded key to the matching Get*Asset method. That method looks the key up in its own
 * table and throws if the key is absent. Nothing is cached or read from disk: every property
 * access repeats the dictionary lookup and returns only the path string. The tables are filled at
 * construction and are not changed by any member afterwards.
 */
using System;
using System.Collections.Generic;

namespace QuickPen.App.RadialMenu
{
    // Catalog of radial menu asset paths (base shapes, effects and icons) keyed by name.
    public sealed class RadialAssetCatalog
    {
        /// <summary>
        /// Base ring and segment shapes, reachable only through GetBaseAsset. The OrdinalIgnoreCase
        /// comparer makes lookups ignore letter case, so "Ring_Base" finds the same entry as
        /// "ring_base". The entries use indexer syntax, so a repeated key would silently replace
        /// the earlier path instead of throwing. The table is an instance field rather than static,
        /// so each catalog builds its own copy.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _baseAssets =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ring_base"] = "assets/base/ring_base.svg",
                ["main_segment"] = "assets/base/main_segment.svg",
                ["main_segment_highlight"] = "assets/base/main_segment_highlight.svg",
                ["outer_segment"] = "assets/base/outer_segment.svg",
                ["outer_segment_highlight"] = "assets/base/outer_segment_highlight.svg",
                ["divider"] = "assets/base/divider.svg"
            };

        /// <summary>
        /// Effect overlays, reachable only through GetEffectAsset. The three tables are searched
        /// independently, so asking GetIconAsset or GetBaseAsset for "glow" throws even though this
        /// table holds it.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _effectAssets =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["center_frame"] = "assets/effects/center_frame.svg",
                ["center_pulse"] = "assets/effects/center_pulse.svg",
                ["glow"] = "assets/effects/glow.svg",
                ["hover_halo"] = "assets/effects/hover_halo.svg",
                ["selected_dot"] = "assets/effects/selected_dot.svg"
            };

        private readonly IReadOnlyDictionary<string, string> _iconAssets =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["pen"] = "assets/icons/pen.svg",
                ["highlighter"] = "assets/icons/highlighter.svg",
                ["highlighter_multipoint"] = "assets/icons/highlighter_multipoint.svg",
                ["eraser"] = "assets/icons/eraser.svg",
                ["counter"] = "assets/icons/counter.svg",
                ["post_it"] = "assets/icons/post_it.svg",
                ["settings"] = "assets/icons/settings.svg",
                ["settings_icon"] = "assets/icons/settings_icon.svg",
                ["settings_icon_hidden"] = "assets/icons/settings_icon_hidden.svg",
                ["post_it_cursor"] = "assets/icons/post_it_cursor.svg",
                ["post_it_visibility"] = "assets/icons/post_it_visibility.svg",
                ["post_it_remove_all"] = "assets/icons/post_it_remove_all.svg",
                ["text"] = "assets/icons/text.svg",
                ["label_text"] = "assets/icons/label_text.svg",
                ["font"] = "assets/icons/font.svg",
                ["font_bold"] = "assets/icons/font_bold.svg",
                ["font_italic"] = "assets/icons/font_italic.svg",
                ["font_underline"] = "assets/icons/font_underline.svg",
                ["font_style"] = "assets/icons/font_style.svg",
                ["back"] = "assets/icons/back.svg",
                ["focus"] = "assets/icons/focus.svg",
                ["focus_blur"] = "assets/icons/focus_blur.svg",
                ["focus_spotlight"] = "assets/icons/focus_spotlight.svg",
                ["focus_mask"] = "assets/icons/focus_mask.svg",
                ["focus_snapshot"] = "assets/icons/focus_snapshot.svg",
                ["text_left"] = "assets/icons/text_left.svg",
                ["text_right"] = "assets/icons/text_right.svg",
                ["text_center"] = "assets/icons/text_center.svg",
                ["timer"] = "assets/icons/timer.svg",
                ["timer_off"] = "assets/icons/timer_off.svg",
                ["timer_1"] = "assets/icons/timer_1.svg",
                ["timer_2"] = "assets/icons/timer_2.svg",
                ["timer_3"] = "assets/icons/timer_3.svg",
                ["timer_4"] = "assets/icons/timer_4.svg",
                ["timer_5"] = "assets/icons/timer_5.svg",
                ["slots"] = "assets/icons/slot_1.svg",
                ["slot_1"] = "assets/icons/slot_1.svg",
                ["slot_2"] = "assets/icons/slot_2.svg",
                ["slot_3"] = "assets/icons/slot_3.svg",
                ["slot_4"] = "assets/icons/slot_4.svg",
                ["slot_5"] = "assets/icons/slot_5.svg",
                ["slot_6"] = "assets/icons/slot_6.svg",
                ["slot_7"] = "assets/icons/slot_7.svg",
                ["slot_8"] = "assets/icons/slot_8.svg",
                ["slot_9"] = "assets/icons/slot_9.svg",
                ["lock_unlocked"] = "assets/icons/lock_unlocked.svg",
                ["lock_locked"] = "assets/icons/lock_locked.svg",
                ["lock_active"] = "assets/icons/lock_active.svg",
                ["zoom"] = "assets/icons/zoom.svg",
                ["zoom_minus"] = "assets/icons/zoom_minus.svg",
                ["screenshot"] = "assets/icons/screenshot.svg",
                ["background"] = "assets/icons/background.svg",
                ["background_solid"] = "assets/icons/background_solid.svg",
                ["background_pattern"] = "assets/icons/background_pattern.svg",
                ["background_pattern_black"] = "assets/icons/background_pattern_black.svg",
                ["background_remove"] = "assets/icons/background_remove.svg",
                ["video_recording_tool"] = "assets/icons/video-recording-tool.svg",
                ["pause_recording"] = "assets/icons/pause-recording.svg",
                ["stop_recording"] = "assets/icons/stop-recording.svg",
                ["screenshot_printscreen"] = "assets/icons/screenshot_printscreen.svg",
                ["screenshot_video"] = "assets/icons/screenshot_video.svg",
                ["screenshot_gif"] = "assets/icons/screenshot_gif.svg",
                ["screenshot_clipboard"] = "assets/icons/screenshot_clipboard.svg",
                ["screenshot_folder"] = "assets/icons/screenshot_folder.svg",
                ["screenshot_ocr"] = "assets/icons/screenshot_ocr.svg",
                ["input_shortcut_label"] = "assets/icons/input-shortcut-label.svg",
                ["input_shortcut_label_active"] = "assets/icons/input-shortcut-label-active.svg",
                ["left_mouse_click"] = "assets/icons/left-mouse-click.svg",
                ["right_mouse_click"] = "assets/icons/right-mouse-click.svg",
                ["middle_mouse_click"] = "assets/icons/middle-mouse-click.svg",
                ["scroll_up_mouse"] = "assets/icons/scroll-up-mouse.svg",
                ["scroll_down_mouse"] = "assets/icons/scroll-down-mouse.svg",
                ["shapes"] = "assets/icons/shapes.svg",
                ["shape_circle"] = "assets/icons/shape_circle.svg",
                ["shape_circle_filled"] = "assets/icons/shape_circle_filled.svg",
                ["shape_rectangle"] = "assets/icons/shape_rectangle.svg",
                ["shape_rectangle_filled"] = "assets/icons/shape_rectangle_filled.svg",
                ["shape_multipoint"] = "assets/icons/shape_multipoint.svg",
                ["shape_multipoint_filled"] = "assets/icons/shape_multipoint_filled.svg",
                ["shape_line"] = "assets/icons/shape_line.svg",
                ["shape_arrow"] = "assets/icons/shape_arrow.svg",
                ["dashed_brush"] = "assets/icons/dashed_brush.svg",
                ["dashed_brush_active"] = "assets/icons/dashed_brush_active.svg",
                ["arrow_pen"] = "assets/icons/arrow_pen.svg",
                ["pointer"] = "assets/icons/pointer.svg",
                ["move"] = "assets/icons/move.svg",
                ["mouse_highlight"] = "assets/icons/mouse-highlight.svg",
                ["mouse_highlight_active"] = "assets/icons/mouse-highlight-active.svg",
                ["pointer_spotlight"] = "assets/icons/pointer-spotlight.svg",
                ["pointer_spotlight_active"] = "assets/icons/pointer-spotlight-active.svg",
                ["cursor"] = "assets/icons/cursor.svg",
                ["sound"] = "assets/icons/sound.svg",
                ["hide"] = "assets/icons/hide.svg",
                ["show"] = "assets/icons/show.svg",
                ["clear"] = "assets/icons/clear.svg",
                ["pen_thin"] = "assets/icons/pen_thin.svg",
                ["pen_medium"] = "assets/icons/pen_medium.svg",
                ["pen_thick"] = "assets/icons/pen_thick.svg",
                ["highlighter_tip"] = "assets/icons/highlighter_tip.svg",
                ["brush"] = "assets/icons/brush.svg",
                ["eyedropper"] = "assets/icons/eyedropper.svg",
                ["pin"] = "assets/icons/pin.svg",
                ["pin_active"] = "assets/icons/pin_active.svg",
                ["eraser_stroke"] = "assets/icons/eraser_stroke.svg",
                ["eraser_precise"] = "assets/icons/eraser_precise.svg"
            };

        /// <summary>
        /// Base and effect properties go through the same throwing lookup as the icons. A key
        /// mistyped in one of these expression bodies therefore surfaces as KeyNotFoundException on
        /// the first read of that property, not when the catalog is created.
        /// </summary>
        public string BaseRing => GetBaseAsset("ring_base");

        public string MainSegmentNormal => GetBaseAsset("main_segment");

        /// <summary>
        /// Segment shapes come in normal and highlight variants under separate keys. Switching a
        /// segment's look means reading the other property, since nothing here takes a selected
        /// flag.
        /// </summary>
        public string MainSegmentSelected => GetBaseAsset("main_segment_highlight");

        public string OuterSegmentNormal => GetBaseAsset("outer_segment");

        /// <summary>
        /// Outer segments follow the same pairing, "outer_segment" and "outer_segment_highlight".
        /// </summary>
        public string OuterSegmentSelected => GetBaseAsset("outer_segment_highlight");

        public string RadialDivider => GetBaseAsset("divider");

        public string CenterFrame => GetEffectAsset("center_frame");

        public string CenterPulse => GetEffectAsset("center_pulse");

        public string Glow => GetEffectAsset("glow");

        public string HoverHalo => GetEffectAsset("hover_halo");

        /// <summary>
        /// SelectedMarker reads the "selected_dot" entry, so here the property name and the key
        /// differ.
        /// </summary>
        public string SelectedMarker => GetEffectAsset("selected_dot");

        /// <summary>
        /// Each icon property is computed on every access. Reading one repeatedly costs a hash
        /// lookup each time but returns the same string, since the table is never modified.
        /// </summary>
        public string IconPen => GetIconAsset("pen");

        public string IconHighlighter => GetIconAsset("highlighter");

        public string IconHighlighterMultiPoint => GetIconAsset("highlighter_multipoint");

        public string IconEraser => GetIconAsset("eraser");

        public string IconCounter => GetIconAsset("counter");

        public string IconPostIt => GetIconAsset("post_it");

        public string IconSettings => GetIconAsset("settings");

        public string IconSettingsIcon => GetIconAsset("settings_icon");

        public string IconSettingsIconHidden => GetIconAsset("settings_icon_hidden");

        public string IconPostItCursor => GetIconAsset("post_it_cursor");

        public string IconPostItVisibility => GetIconAsset("post_it_visibility");

        public string IconPostItRemoveAll => GetIconAsset("post_it_remove_all");

        public string IconText => GetIconAsset("text");

        public string IconFont => GetIconAsset("font");

        public string IconFontBold => GetIconAsset("font_bold");

        public string IconFontItalic => GetIconAsset("font_italic");

        public string IconFontUnderline => GetIconAsset("font_underline");

        public string IconFontStyle => GetIconAsset("font_style");

        public string IconBack => GetIconAsset("back");

        public string IconLabelText => GetIconAsset("label_text");

        public string IconFocus => GetIconAsset("focus");

        public string IconFocusBlur => GetIconAsset("focus_blur");

        public string IconFocusSpotlight => GetIconAsset("focus_spotlight");

        public string IconFocusMask => GetIconAsset("focus_mask");

        public string IconFocusSnapshot => GetIconAsset("focus_snapshot");

        public string IconTextLeft => GetIconAsset("text_left");

        public string IconTextRight => GetIconAsset("text_right");

        public string IconTextCenter => GetIconAsset("text_center");

        /// <summary>
        /// IconTimerOff reads "timer_off", and the worded properties map to the numbered keys; for
        /// example, IconTimerThreeSeconds reads "timer_3".
        /// </summary>
        public string IconTimer => GetIconAsset("timer");

        public string IconTimerOff => GetIconAsset("timer_off");

        public string IconTimerOneSecond => GetIconAsset("timer_1");

        public string IconTimerTwoSeconds => GetIconAsset("timer_2");

        public string IconTimerThreeSeconds => GetIconAsset("timer_3");

        public string IconTimerFourSeconds => GetIconAsset("timer_4");

        public string IconTimerFiveSeconds => GetIconAsset("timer_5");

        /// <summary>
        /// IconSlots and IconSlot1 return equal paths, because the "slots" key points at slot_1.svg
        /// in the table above.
        /// </summary>
        public string IconSlots => GetIconAsset("slots");

        public string IconSlot1 => GetIconAsset("slot_1");

        public string IconSlot2 => GetIconAsset("slot_2");

        public string IconSlot3 => GetIconAsset("slot_3");

        public string IconSlot4 => GetIconAsset("slot_4");

        public string IconSlot5 => GetIconAsset("slot_5");

        public string IconSlot6 => GetIconAsset("slot_6");

        public string IconSlot7 => GetIconAsset("slot_7");

        public string IconSlot8 => GetIconAsset("slot_8");

        public string IconSlot9 => GetIconAsset("slot_9");

        /// <summary>
        /// The lock state has three separate keys and files: unlocked, locked and active.
        /// </summary>
        public string IconLockUnlocked => GetIconAsset("lock_unlocked");

        public string IconLockLocked => GetIconAsset("lock_locked");

        public string IconLockActive => GetIconAsset("lock_active");

        public string IconZoom => GetIconAsset("zoom");

        public string IconZoomMinus => GetIconAsset("zoom_minus");

        public string IconScreenshot => GetIconAsset("screenshot");

        public string IconBackground => GetIconAsset("background");

        public string IconBackgroundSolid => GetIconAsset("background_solid");

        public string IconBackgroundPattern => GetIconAsset("background_pattern");

        public string IconBackgroundPatternBlack => GetIconAsset("background_pattern_black");

        public string IconBackgroundRemove => GetIconAsset("background_remove");

        public string IconVideoRecordingTool => GetIconAsset("video_recording_tool");

        public string IconPauseRecording => GetIconAsset("pause_recording");

        public string IconStopRecording => GetIconAsset("stop_recording");

        /// <summary>
        /// Screenshot sub-icons share the "screenshot_" key prefix, and each maps to a file of the
        /// same name.
        /// </summary>
        public string IconScreenshotPrintscreen => GetIconAsset("screenshot_printscreen");

        public string IconScreenshotVideo => GetIconAsset("screenshot_video");

        public string IconScreenshotGif => GetIconAsset("screenshot_gif");

        public string IconScreenshotClipboard => GetIconAsset("screenshot_clipboard");

        public string IconScreenshotFolder => GetIconAsset("screenshot_folder");

        public string IconScreenshotOcr => GetIconAsset("screenshot_ocr");

        /// <summary>
        /// Input-shortcut and mouse icons are among the entries whose files use hyphens, so their
        /// keys differ from their file names in the separator only.
        /// </summary>
        public string IconInputShortcutLabel => GetIconAsset("input_shortcut_label");

        public string IconInputShortcutLabelActive => GetIconAsset("input_shortcut_label_active");

        public string IconLeftMouseClick => GetIconAsset("left_mouse_click");

        public string IconRightMouseClick => GetIconAsset("right_mouse_click");

        public string IconMiddleMouseClick => GetIconAsset("middle_mouse_click");

        public string IconScrollUpMouse => GetIconAsset("scroll_up_mouse");

        public string IconScrollDownMouse => GetIconAsset("scroll_down_mouse");

        public string IconShapes => GetIconAsset("shapes");

        public string IconShapeCircle => GetIconAsset("shape_circle");

        public string IconShapeCircleFilled => GetIconAsset("shape_circle_filled");

        public string IconShapeRectangle => GetIconAsset("shape_rectangle");

        public string IconShapeRectangleFilled => GetIconAsset("shape_rectangle_filled");

        public string IconShapeMultiPoint => GetIconAsset("shape_multipoint");

        public string IconShapeMultiPointFilled => GetIconAsset("shape_multipoint_filled");

        public string IconShapeLine => GetIconAsset("shape_line");

        public string IconShapeArrow => GetIconAsset("shape_arrow");

        public string IconDashedBrush => GetIconAsset("dashed_brush");

        public string IconDashedBrushActive => GetIconAsset("dashed_brush_active");

        public string IconArrowPen => GetIconAsset("arrow_pen");

        /// <summary>
        /// Property names and keys diverge in places. IconPointerMode reads "cursor", and further
        /// down IconHideDrawings reads "hide", IconShowDrawings "show" and IconClearAll "clear". To
        /// find the property that uses a table entry, search for the key string, not the property
        /// name.
        /// </summary>
        public string IconPointerMode => GetIconAsset("cursor");

        public string IconMove => GetIconAsset("move");

        public string IconMouseHighlight => GetIconAsset("mouse_highlight");

        public string IconMouseHighlightActive => GetIconAsset("mouse_highlight_active");

        public string IconPointerSpotlight => GetIconAsset("pointer_spotlight");

        public string IconPointerSpotlightActive => GetIconAsset("pointer_spotlight_active");

        public string IconSound => GetIconAsset("sound");

        public string IconHideDrawings => GetIconAsset("hide");

        public string IconShowDrawings => GetIconAsset("show");

        public string IconClearAll => GetIconAsset("clear");

        /// <summary>
        /// The Sub* properties draw from the same icon table as the Icon* ones; the prefix has no
        /// effect on lookup.
        /// </summary>
        public string SubPenThin => GetIconAsset("pen_thin");

        public string SubPenMedium => GetIconAsset("pen_medium");

        public string SubPenThick => GetIconAsset("pen_thick");

        /// <summary>
        /// SubHighlighterYellow and SubHighlighterPink both read "highlighter_tip" and so return
        /// the same path, while SubHighlighterBlue reads "brush".
        /// </summary>
        public string SubHighlighterYellow => GetIconAsset("highlighter_tip");

        public string SubHighlighterBlue => GetIconAsset("brush");

        public string SubHighlighterPink => GetIconAsset("highlighter_tip");

        public string IconEyedropper => GetIconAsset("eyedropper");

        public string IconPin => GetIconAsset("pin");

        public string IconPinActive => GetIconAsset("pin_active");

        public string SubEraserStroke => GetIconAsset("eraser_stroke");

        public string SubEraserPrecise => GetIconAsset("eraser_precise");

        /// <summary>
        /// Returns the path for a base-shape key, matching case-insensitively. An unknown key
        /// throws KeyNotFoundException naming the key, and a null key makes the dictionary throw
        /// ArgumentNullException first. There is no fallback path, so a caller passing keys that
        /// may be absent has to catch the exception.
        /// </summary>
        public string GetBaseAsset(string key)
        {
            // TryGetValue does the single lookup; path holds a usable value only when it returns
            // true.
            if (!_baseAssets.TryGetValue(key, out var path))
            {
                // The message quotes the failing key, for example "Unknown radial base asset key
                // 'ring'.", which shows which name was missing from the table.
                throw new KeyNotFoundException($"Unknown radial base asset key '{key}'.");
            }

            return path;
        }

        /// <summary>
        /// Same contract as GetBaseAsset against the effect table: case-insensitive match, and
        /// KeyNotFoundException for an unknown key.
        /// </summary>
        public string GetEffectAsset(string key)
        {
            if (!_effectAssets.TryGetValue(key, out var path))
            {
                throw new KeyNotFoundException($"Unknown radial effect asset key '{key}'.");
            }

            return path;
        }

        /// <summary>
        /// Same contract against the icon table, which every Icon* and Sub* property goes through.
        /// For example, GetIconAsset("PEN") returns "assets/icons/pen.svg" because of the
        /// case-insensitive comparer.
        /// </summary>
        public string GetIconAsset(string key)
        {
            if (!_iconAssets.TryGetValue(key, out var path))
            {
                // The message names the icon table, so the exception text tells which of the three
                // tables was searched.
                throw new KeyNotFoundException($"Unknown radial icon asset key '{key}'.");
            }

            return path;
        }

        /// <summary>
        /// Returns the icon named after the state passed in: true gives the "show" path and false
        /// gives the "hide" path.
        /// </summary>
        public string ResolveHideShowIcon(bool drawingsVisible)
        {
            // Both branches use the throwing icon lookup, so this throws only if the "show" or
            // "hide" entry is missing from the table.
            return drawingsVisible ? IconShowDrawings : IconHideDrawings;
        }
    }
}
