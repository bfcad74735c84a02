/*
 * Launch override for the plan: none, or force Free or Pro.
 */
namespace QuickPen.App.Domain.Licensing;

public enum DebugLaunchOverrideMode
{
    None,
    ForceFree,
    ForcePro
}
