/*
 * Builds the capability set that matches a given plan type.
 */
using QuickPen.App.Domain.Licensing;

namespace QuickPen.App.Abstractions.Licensing;

public interface IPlanCapabilitiesFactory
{
    IPlanCapabilities Create(PlanType planType);
}
