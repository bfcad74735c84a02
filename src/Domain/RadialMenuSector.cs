/*
 * Main radial menu sectors, which IOverlayHost takes when setting icons, order, highlighting and
 * hidden sectors.
 */
namespace QuickPen.App.Domain;

public enum RadialMenuSector
{
    Pen,
    Shapes,
    Eraser,
    Counter,
    Text,
    LabelText,
    Focus,
    Timer,
    ScreenFreeze,
    Zoom,
    Screenshot,
    PointerMode,
    HideShowDrawings,
    ClearAll,
    Slots,
    RecordingControls,
    Background,
    PostIt,
    Settings,
    Font
}
