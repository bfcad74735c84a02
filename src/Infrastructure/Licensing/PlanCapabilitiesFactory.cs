using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Domain.Licensing;

namespace QuickPen.App.Infrastructure.Licensing;

public sealed class PlanCapabilitiesFactory : IPlanCapabilitiesFactory
{
    public IPlanCapabilities Create(PlanType planType) => planType switch
    {
        PlanType.Pro => new ProPlanCapabilities(),
        _ => new FreePlanCapabilities()
    };
}

/// <summary>
/// On the Pro plan every feature is enabled and saved selections are unlimited.
/// </summary>
public sealed class ProPlanCapabilities : IPlanCapabilities
{
    public PlanType PlanType => PlanType.Pro;

    public int MaxSavedSelections => int.MaxValue;

    public bool IsFeatureEnabled(Feature feature) => true;
}
