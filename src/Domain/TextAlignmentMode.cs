/*
 * Text alignment values are Left 0, Right 1 and Center 2, so Center comes last.
 */
namespace QuickPen.App.Domain;

public enum TextAlignmentMode
{
    Left,
    Right,
    Center
}
