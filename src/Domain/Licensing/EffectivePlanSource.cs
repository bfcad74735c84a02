/*
 * Whether the active plan comes from the real license or a launch override.
 */
namespace QuickPen.App.Domain.Licensing;

public enum EffectivePlanSource
{
    RealLicense,
    DebugLaunchOverride
}
