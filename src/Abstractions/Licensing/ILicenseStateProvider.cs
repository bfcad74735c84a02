/*
 * Holds the current license state alongside the plan capabilities and plan source, which shows
 * whether a debug launch override is in effect; SetState replaces the state and LicenseChanged
 * reports changes.
 */
using System;
using QuickPen.App.Domain.Licensing;

namespace QuickPen.App.Abstractions.Licensing;

public interface ILicenseStateProvider
{
    LicenseState Current { get; }
    IPlanCapabilities Capabilities { get; }
    EffectivePlanSource PlanSource { get; }
    DebugLaunchOverrideMode DebugOverrideMode { get; }
    bool IsDebugLaunchOverrideSupportedByBuild { get; }
    string? DebugOverrideSourceArgument { get; }
    event Action<LicenseChangedEvent>? LicenseChanged;

    void SetState(LicenseState state);
}
