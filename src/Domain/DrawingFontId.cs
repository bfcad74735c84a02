/*
 * Fonts for text drawing; Inter is the zero, default value.
 */
namespace QuickPen.App.Domain;

public enum DrawingFontId
{
    Inter,
    PatrickHand,
    ArchitectsDaughter,
    ComicNeue,
    CascadiaCode
}
