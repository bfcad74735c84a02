/*
 * Disabled is 0, and each other member's numeric value equals its seconds, 1 to 5.
 */
namespace QuickPen.App.Domain;

public enum DrawingLifetimeOption
{
    Disabled,
    OneSecond,
    TwoSeconds,
    ThreeSeconds,
    FourSeconds,
    FiveSeconds
}
