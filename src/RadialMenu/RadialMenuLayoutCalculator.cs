/*
 * Computes the angle ranges of main sectors and their submenus, in degrees. Each parent gets an
 * equal share of the total arc and each child half a parent's arc. A submenu's children sit side
 * by side, centered on the parent angle. Results are not wrapped into any interval.
 */
using System;

namespace QuickPen.App.RadialMenu;

public readonly record struct RadialAngleRange(double StartDeg, double EndDeg);

public sealed class RadialMenuLayoutCalculator
{
    /// <summary>
    /// Zero or negative counts return 0 instead of dividing; for example, 360 over 6 parents gives
    /// 60.
    /// </summary>
    public double GetParentArc(double totalArc, int parentCount) => parentCount <= 0 ? 0d : totalArc / parentCount;

    /// <summary>
    /// The start angle plus whole arcs: a -90 start with a 60 arc at index 2 gives 30.
    /// </summary>
    public double GetParentCenterAngle(double startAngleDeg, double parentArcDeg, int parentIndex)
        => startAngleDeg + (parentArcDeg * parentIndex);

    public double GetChildArc(double parentArcDeg) => parentArcDeg * 0.5d;

    public double GetSubmenuTotalArc(double parentArcDeg, int childCount)
        => childCount <= 0 ? 0d : GetChildArc(parentArcDeg) * childCount;

    public double GetSubmenuStartAngle(double parentCenterAngleDeg, double parentArcDeg, int childCount)
        => parentCenterAngleDeg - (GetSubmenuTotalArc(parentArcDeg, childCount) / 2d);

    public double GetSubmenuEndAngle(double parentCenterAngleDeg, double parentArcDeg, int childCount)
        => parentCenterAngleDeg + (GetSubmenuTotalArc(parentArcDeg, childCount) / 2d);

    public RadialAngleRange GetSubmenuItemAngleRange(
        double parentCenterAngleDeg,
        double parentArcDeg,
        int childCount,
        int childIndex)
    {
        if (childCount <= 0)
        {
            return new RadialAngleRange(parentCenterAngleDeg, parentCenterAngleDeg);
        }

        // Out-of-range indexes clamp to the first or last child. For example, center 0, parent arc
        // 60 and three children give a 90-degree submenu from -45, so index 1 spans -15 to 15.
        var bounded = Math.Clamp(childIndex, 0, childCount - 1);
        var span = GetChildArc(parentArcDeg);
        var startAngle = GetSubmenuStartAngle(parentCenterAngleDeg, parentArcDeg, childCount) + (span * bounded);
        return new RadialAngleRange(startAngle, startAngle + span);
    }

    public RadialAngleRange GetSubmenuItemVisualAngleRange(
        double parentCenterAngleDeg,
        double parentArcDeg,
        int childCount,
        int childIndex,
        double gapDeg)
    {
        var angleRange = GetSubmenuItemAngleRange(parentCenterAngleDeg, parentArcDeg, childCount, childIndex);
        var span = RadialGeometry.NormalizeAngle(angleRange.EndDeg - angleRange.StartDeg);
        if (span <= 0d)
        {
            return angleRange;
        }

        // The gap is capped at 60% of the span and split between both ends. A 1.8 gap on a
        // 30-degree item gives an inset of 0.9, so -15..15 becomes -14.1..14.1.
        var inset = Math.Clamp(gapDeg, 0d, span * 0.6d) / 2d;
        return new RadialAngleRange(
            angleRange.StartDeg + inset,
            angleRange.EndDeg - inset);
    }

    /// <summary>
    /// Covers the whole submenu span, for example -45 to 45 for three children of a 60-degree
    /// parent centered at 0.
    /// </summary>
    public RadialAngleRange GetSubmenuHighlightRange(double parentCenterAngleDeg, double parentArcDeg, int childCount)
        => new(
            GetSubmenuStartAngle(parentCenterAngleDeg, parentArcDeg, childCount),
            GetSubmenuEndAngle(parentCenterAngleDeg, parentArcDeg, childCount));
}
