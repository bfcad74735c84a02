/*
 * Describes what a plan allows: its type, its saved-selection cap and per-feature switches.
 */
using QuickPen.App.Domain.Licensing;

namespace QuickPen.App.Abstractions.Licensing;

public interface IPlanCapabilities
{
    PlanType PlanType { get; }
    int MaxSavedSelections { get; }
    bool IsFeatureEnabled(Feature feature);
}
