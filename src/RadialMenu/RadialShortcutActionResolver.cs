/*
 * Maps a radial-menu selection to an action id string through two fixed lookup tables. TryResolve
 * takes a sector and an optional sub-option id. A non-blank sub-option is looked up by the pair of
 * sector and sub-option; otherwise the sector alone picks its main action. Both tables are static
 * and filled once at type initialization. The class holds no per-instance state, so no call order
 * is needed and any instance resolves the same way.
 */
using System.Collections.Generic;
using QuickPen.App.Domain;

namespace QuickPen.App.RadialMenu;

public sealed class RadialShortcutActionResolver
{
    /// <summary>
    /// Action used when a sector is chosen with no sub-option. Slots and RecordingControls have no
    /// entry here, so for them TryResolve returns false unless a sub-option is given. Some entries
    /// agree with the table below: Shapes and shape_circle both give ToolId.ShapeCircle, and
    /// Settings and settings_open both give Overlay.ShowMainWindow.
    /// </summary>
    private static readonly Dictionary<RadialMenuSector, string> MainActionBySector = new()
    {
        [RadialMenuSector.Pen] = "ToolId.Pen",
        [RadialMenuSector.Shapes] = "ToolId.ShapeCircle",
        [RadialMenuSector.Eraser] = "ToolId.Eraser",
        [RadialMenuSector.Counter] = "ToolId.Counter",
        [RadialMenuSector.PostIt] = "ToolId.PostIt",
        [RadialMenuSector.Settings] = "Overlay.ShowMainWindow",
        [RadialMenuSector.Text] = "ToolId.Text",
        [RadialMenuSector.LabelText] = "ToolId.LabelText",
        [RadialMenuSector.Focus] = "ToolId.FocusBlur",
        [RadialMenuSector.Timer] = "ToolId.TimerDisabled",
        [RadialMenuSector.Zoom] = "ToolId.Zoom",
        [RadialMenuSector.Screenshot] = "ToolId.ScreenshotPrintscreen",
        [RadialMenuSector.Background] = "ToolId.BackgroundSolid",
        [RadialMenuSector.PointerMode] = "ToolId.Pointer",
        [RadialMenuSector.Font] = "ToolId.Font"
    };

    /// <summary>
    /// Keyed by sector and sub-option id together, so an option string only resolves under the
    /// sector it is listed with. The tuple key compares strings with default equality, which is
    /// ordinal and case-sensitive: "arrow_pen" matches but "Arrow_Pen" does not.
    /// </summary>
    private static readonly Dictionary<(RadialMenuSector Sector, string Option), string> SubActionByOption = new()
    {
        [(RadialMenuSector.Pen, "pen")] = "ToolId.Pen",
        [(RadialMenuSector.Pen, "arrow_pen")] = "ToolId.ArrowPen",
        [(RadialMenuSector.Pen, "highlighter")] = "ToolId.Highlighter",
        [(RadialMenuSector.Pen, "highlighter_multipoint")] = "ToolId.HighlighterMultiPoint",
        [(RadialMenuSector.Shapes, "shape_circle")] = "ToolId.ShapeCircle",
        [(RadialMenuSector.Shapes, "shape_circle_filled")] = "ToolId.ShapeCircleFilled",
        [(RadialMenuSector.Shapes, "shape_rectangle")] = "ToolId.ShapeRectangle",
        [(RadialMenuSector.Shapes, "shape_rectangle_filled")] = "ToolId.ShapeRectangleFilled",
        [(RadialMenuSector.Shapes, "shape_multipoint")] = "ToolId.ShapeMultiPoint",
        [(RadialMenuSector.Shapes, "shape_multipoint_filled")] = "ToolId.ShapeMultiPointFilled",
        [(RadialMenuSector.Shapes, "shape_line")] = "ToolId.ShapeLine",
        [(RadialMenuSector.Shapes, "shape_arrow")] = "ToolId.ShapeArrow",
        [(RadialMenuSector.Text, "text_left")] = "ToolId.TextLeft",
        [(RadialMenuSector.Text, "text_center")] = "ToolId.TextCenter",
        [(RadialMenuSector.Text, "text_right")] = "ToolId.TextRight",
        [(RadialMenuSector.LabelText, "label_text_left")] = "ToolId.LabelTextLeft",
        [(RadialMenuSector.LabelText, "label_text_center")] = "ToolId.LabelTextCenter",
        [(RadialMenuSector.LabelText, "label_text_right")] = "ToolId.LabelTextRight",
        [(RadialMenuSector.PostIt, "post_it")] = "ToolId.PostIt",
        [(RadialMenuSector.PostIt, "post_it_visibility")] = "ToolId.PostItToggleVisibility",
        [(RadialMenuSector.PostIt, "post_it_remove_all")] = "ToolId.PostItRemoveAll",
        [(RadialMenuSector.Settings, "settings_open")] = "Overlay.ShowMainWindow",
        [(RadialMenuSector.Settings, "settings_icon")] = "ToolId.SettingsIcon",
        [(RadialMenuSector.Focus, "focus_blur")] = "ToolId.FocusBlur",
        [(RadialMenuSector.Focus, "focus_spotlight")] = "ToolId.FocusSpotlight",
        [(RadialMenuSector.Focus, "focus_mask")] = "ToolId.FocusMask",
        [(RadialMenuSector.Focus, "focus_snapshot")] = "ToolId.FocusSnapshot",
        [(RadialMenuSector.Timer, "timer_off")] = "ToolId.TimerDisabled",
        [(RadialMenuSector.Timer, "timer_1")] = "ToolId.TimerOneSecond",
        [(RadialMenuSector.Timer, "timer_2")] = "ToolId.TimerTwoSeconds",
        [(RadialMenuSector.Timer, "timer_3")] = "ToolId.TimerThreeSeconds",
        [(RadialMenuSector.Timer, "timer_4")] = "ToolId.TimerFourSeconds",
        [(RadialMenuSector.Timer, "timer_5")] = "ToolId.TimerFiveSeconds",
        [(RadialMenuSector.Slots, "slot_1")] = "ToolId.Slot1",
        [(RadialMenuSector.Slots, "slot_2")] = "ToolId.Slot2",
        [(RadialMenuSector.Slots, "slot_3")] = "ToolId.Slot3",
        [(RadialMenuSector.Slots, "slot_4")] = "ToolId.Slot4",
        [(RadialMenuSector.Slots, "slot_5")] = "ToolId.Slot5",
        [(RadialMenuSector.Slots, "slot_6")] = "ToolId.Slot6",
        [(RadialMenuSector.Slots, "slot_7")] = "ToolId.Slot7",
        [(RadialMenuSector.Slots, "slot_8")] = "ToolId.Slot8",
        [(RadialMenuSector.Slots, "slot_9")] = "ToolId.Slot9",
        [(RadialMenuSector.Screenshot, "screenshot_printscreen")] = "ToolId.ScreenshotPrintscreen",
        [(RadialMenuSector.Screenshot, "screenshot_video")] = "ToolId.ScreenshotVideo",
        [(RadialMenuSector.Screenshot, "screenshot_gif")] = "ToolId.ScreenshotGif",
        [(RadialMenuSector.Screenshot, "screenshot_ocr")] = "ToolId.ScreenshotOcr",
        [(RadialMenuSector.Screenshot, "screenshot_clipboard")] = "ToolId.ScreenshotCopyToClipboard",
        [(RadialMenuSector.Screenshot, "screenshot_folder")] = "ToolId.ScreenshotOpenFolder",
        [(RadialMenuSector.Screenshot, "screenshot_input_label")] = "ToolId.ScreenshotInputLabel",
        [(RadialMenuSector.Background, "bg_solid")] = "ToolId.BackgroundSolid",
        [(RadialMenuSector.Background, "bg_pattern")] = "ToolId.BackgroundPattern",
        [(RadialMenuSector.Background, "bg_black_canvas")] = "ToolId.BackgroundBlackCanvas",
        [(RadialMenuSector.Background, "bg_remove")] = "ToolId.BackgroundRemove",
        [(RadialMenuSector.RecordingControls, "recording_pause_resume")] = "ToolId.RecordingPause",
        [(RadialMenuSector.RecordingControls, "recording_stop")] = "ToolId.RecordingStop",
        [(RadialMenuSector.PointerMode, "pointer")] = "ToolId.Pointer",
        [(RadialMenuSector.PointerMode, "move")] = "ToolId.Move",
        [(RadialMenuSector.Font, "font_inter")] = "ToolId.FontInter",
        [(RadialMenuSector.Font, "font_patrick_hand")] = "ToolId.FontPatrickHand",
        [(RadialMenuSector.Font, "font_architects_daughter")] = "ToolId.FontArchitectsDaughter",
        [(RadialMenuSector.Font, "font_comic_neue")] = "ToolId.FontComicNeue",
        [(RadialMenuSector.Font, "font_cascadia_code")] = "ToolId.FontCascadiaCode",
        [(RadialMenuSector.Font, "font_style")] = "ToolId.FontStyle"
    };

    /// <summary>
    /// Returns true and sets actionId only when a table entry exists. For example, (Pen,
    /// "arrow_pen") gives ToolId.ArrowPen and (Pen, null) gives ToolId.Pen. (Shapes, "bg_solid")
    /// gives false, because that option is listed only under Background.
    /// </summary>
    public bool TryResolve(RadialMenuSector? sector, string? subOptionId, out string actionId)
    {
        // Gives the out parameter a value for the early null-sector return. The TryGetValue calls
        // below overwrite it and leave it null on a miss, so callers go by the returned bool
        // rather than by actionId.
        actionId = string.Empty;

        if (sector is null)
        {
            return false;
        }

        // A null, empty or whitespace-only sub-option falls back to the sector's main action. A
        // non-blank sub-option that is missing from the table returns false and does not fall
        // back.
        if (!string.IsNullOrWhiteSpace(subOptionId))
        {
            return SubActionByOption.TryGetValue((sector.Value, subOptionId), out actionId!);
        }

        return MainActionBySector.TryGetValue(sector.Value, out actionId!);
    }
}
