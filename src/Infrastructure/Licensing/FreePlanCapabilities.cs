/*
 * Describes the free plan: at most two saved selections, and IsFeatureEnabled returns false for
 * every feature, whatever the argument.
 */
using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Domain.Licensing;

namespace QuickPen.App.Infrastructure.Licensing;

public sealed class FreePlanCapabilities : IPlanCapabilities
{
    public const int FreeSavedSelectionLimit = 2;

    public PlanType PlanType => PlanType.Free;

    public int MaxSavedSelections => FreeSavedSelectionLimit;

    public bool IsFeatureEnabled(Feature feature)
    {
        return false;
    }
}
