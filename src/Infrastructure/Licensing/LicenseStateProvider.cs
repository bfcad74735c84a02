using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Domain.Licensing;

namespace QuickPen.App.Infrastructure.Licensing;

/// <summary>
/// Holds the licence state, starting Free. The capabilities follow the state's plan; a debug launch
/// override replaces the plan only where the build supports it.
/// </summary>
public sealed class LicenseStateProvider : ILicenseStateProvider
{
    private readonly IPlanCapabilitiesFactory _capabilitiesFactory;
    private readonly IDebugLaunchOverrideProvider _debugOverride;

    public LicenseStateProvider(IPlanCapabilitiesFactory capabilitiesFactory, IDebugLaunchOverrideProvider debugOverride)
    {
        _capabilitiesFactory = capabilitiesFactory ?? throw new ArgumentNullException(nameof(capabilitiesFactory));
        _debugOverride = debugOverride ?? throw new ArgumentNullException(nameof(debugOverride));
        Current = LicenseState.Free(DateTimeOffset.UtcNow);
    }

    public event Action<LicenseChangedEvent>? LicenseChanged;

    public LicenseState Current { get; private set; }

    public IPlanCapabilities Capabilities => _capabilitiesFactory.Create(PlanSource == EffectivePlanSource.DebugLaunchOverride
        ? (DebugOverrideMode == DebugLaunchOverrideMode.ForcePro ? PlanType.Pro : PlanType.Free)
        : Current.PlanType);

    public EffectivePlanSource PlanSource => DebugOverrideMode == DebugLaunchOverrideMode.None
        ? EffectivePlanSource.RealLicense
        : EffectivePlanSource.DebugLaunchOverride;

    public DebugLaunchOverrideMode DebugOverrideMode =>
        _debugOverride.IsSupportedByCurrentBuild ? _debugOverride.Mode : DebugLaunchOverrideMode.None;

    public bool IsDebugLaunchOverrideSupportedByBuild => _debugOverride.IsSupportedByCurrentBuild;

    public string? DebugOverrideSourceArgument =>
        _debugOverride.IsSupportedByCurrentBuild ? _debugOverride.SourceArgument : null;

    public void SetState(LicenseState state)
    {
        Current = state ?? throw new ArgumentNullException(nameof(state));
        LicenseChanged?.Invoke(new LicenseChangedEvent(state));
    }
}
