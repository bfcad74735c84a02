/*
 * Screen freeze is either unlocked or locked; Unlocked is the zero default.
 */
namespace QuickPen.App.Domain;

public enum ScreenFreezeMode
{
    Unlocked,
    Locked
}
