/*
 * Plans a license can grant; Free is zero, so it is the default.
 */
namespace QuickPen.App.Domain.Licensing;

public enum PlanType
{
    Free,
    Pro
}
