/*
 * Cycles to the next submenu tool only when a right click repeats on the same sector and that
 * sector has a submenu.
 */
namespace QuickPen.App.Domain;

public static class RadialRightClickCyclePolicy
{
    public static bool ShouldCycleToNextSubmenuTool(
        bool isRightClick,
        bool isRepeatedSameSector,
        bool hasSubmenu)
    {
        return isRightClick && isRepeatedSameSector && hasSubmenu;
    }
}
