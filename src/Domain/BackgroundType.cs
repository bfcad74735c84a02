/*
 * Canvas background kinds; None is the zero default, followed by solid and pattern variants.
 */
namespace QuickPen.App.Domain;

public enum BackgroundType
{
    None,
    Solid,
    Pattern,
    PatternDark
}
