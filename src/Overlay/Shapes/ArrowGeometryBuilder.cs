/*
 * Builds an arrowhead as two barb segments, each running from the tip back along the unit
 * direction by the set length and out sideways by half the width.
 */
using System.Collections.Generic;
using System.Windows;

namespace QuickPen.App.Overlay.Shapes;

public sealed class ArrowGeometryBuilder
{
    public IReadOnlyList<IReadOnlyList<Point>> BuildArrowHead(Point endPoint, Vector direction, ArrowHeadSettings settings)
    {
        // A zero-length direction can't be normalized, so no barbs are returned.
        if (direction.Length <= double.Epsilon)
        {
            return Array.Empty<IReadOnlyList<Point>>();
        }

        var unit = direction;
        unit.Normalize();
        var perpendicular = new Vector(-unit.Y, unit.X);
        var barbBase = endPoint - (unit * settings.Length);
        var left = barbBase + (perpendicular * (settings.Width / 2.0));
        var right = barbBase - (perpendicular * (settings.Width / 2.0));

        return new[]
        {
            new List<Point> { endPoint, left },
            new List<Point> { endPoint, right }
        };
    }
}
