/*
 * Identifiers for tools and radial menu options, where explicit values pin some members to numbers
 * that don't follow declaration order.
 */
namespace QuickPen.App.Domain;

public enum ToolId
{
    Pointer,
    Pen,
    ArrowPen,
    Highlighter,
    Eraser,
    Counter,
    Text,
    TextLeft,
    TextRight,
    TextCenter,
    LabelText,
    LabelTextLeft,
    LabelTextRight,
    LabelTextCenter,
    Shapes,
    ShapeCircle,
    ShapeRectangle,
    ShapeMultiPoint,
    ShapeLine,
    ShapeArrow,
    ShapeCircleFilled,
    ShapeRectangleFilled,
    ShapeMultiPointFilled,
    Timer,
    TimerDisabled,
    TimerOneSecond,
    TimerTwoSeconds,
    /// <summary>
    /// Three and four seconds take 73 and 74, then TimerFiveSeconds resets the count to 27, so
    /// Focus continues from 28.
    /// </summary>
    TimerThreeSeconds = 73,
    TimerFourSeconds = 74,
    TimerFiveSeconds = 27,
    Focus,
    FocusBlur,
    FocusSpotlight,
    FocusMask,
    FocusSnapshot,
    Move,
    ScreenFreeze,
    ScreenFreezeUnlocked,
    ScreenFreezeLocked,
    HighlighterMultiPoint,
    Zoom,
    Slots,
    /// <summary>
    /// Slot1 is 41 and Slot2 jumps to 54, so Slot3 to Slot9 take 55 to 61, and 40 stays unused.
    /// </summary>
    Slot1 = 41,
    Slot2 = 54,
    Slot3,
    Slot4,
    Slot5,
    Slot6,
    Slot7,
    Slot8,
    Slot9,
    /// <summary>
    /// Screenshot restarts at 42, so Screenshot through RecordingStop fill 42 to 53, between Slot1
    /// and Slot2.
    /// </summary>
    Screenshot = 42,
    ScreenshotPrintscreen,
    ScreenshotVideo,
    ScreenshotGif,
    ScreenshotCopyToClipboard,
    ScreenshotOpenFolder,
    ScreenshotOcr,
    ScreenshotInputLabel,
    ScreenshotLock,
    RecordingControls,
    RecordingPause,
    RecordingStop,
    /// <summary>
    /// Background at 62 follows Slot9's 61, and the implicit run then ends at SettingsIcon, 72.
    /// </summary>
    Background = 62,
    BackgroundSolid,
    BackgroundPattern,
    BackgroundRemove,
    BackgroundBlackCanvas,
    PostIt,
    PostItToggleVisibility,
    PostItRemoveAll,
    Settings,
    SettingsOpen,
    SettingsIcon,
    /// <summary>
    /// Font starts at 80, leaving 75 to 79 unused after the timer values 73 and 74.
    /// </summary>
    Font = 80,
    FontInter,
    FontPatrickHand,
    FontArchitectsDaughter,
    FontComicNeue,
    FontCascadiaCode,
    FontStyle,
    FontStyleBold,
    FontStyleItalic,
    FontStyleUnderline
}
