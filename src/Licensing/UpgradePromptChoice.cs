/*
 * The user's answer to an upgrade prompt; ContinueFree is the zero default.
 */
namespace QuickPen.App.Licensing;

public enum UpgradePromptChoice
{
    ContinueFree,
    Upgrade,
    AlreadyHaveKey
}
