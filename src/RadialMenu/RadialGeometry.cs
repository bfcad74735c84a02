/*
 * Converts between sector indices and angles for a circular menu, and places points and rectangles
 * on it, using the start angle, per-sector span and item count from a RadialLayoutConfig. Main
 * sector i is centered on StartAngleDeg + i × span, with its edges half a span either side, and
 * the angle-to-index methods invert that layout. Submenus split one parent wedge evenly. Angles
 * are in degrees; with WPF's downward y axis, 0° points right and angles grow clockwise on screen.
 */
using System;
using System.Windows;

namespace QuickPen.App.RadialMenu
{
    // Provides angle and point calculations for the circular radial layout.
    public sealed class RadialGeometry
    {
        private readonly RadialLayoutConfig _config;

        public RadialGeometry(RadialLayoutConfig config)
        {
            _config = config;
        }

        public double GetMainSectorCenterAngle(int index)
        {
            // Index 0 is centered on StartAngleDeg. Results are not normalized, so they can exceed
            // 360 or go negative.
            return _config.StartAngleDeg + (index * _config.MainSectorSpanDeg);
        }

        /// <summary>
        /// Uses the enum's underlying integer as the sector index.
        /// </summary>
        public double GetMainSectorCenterAngle(Domain.RadialMenuSector sector)
        {
            return GetMainSectorCenterAngle((int)sector);
        }

        public double GetMainSectorStartAngle(int index)
        {
            return GetMainSectorCenterAngle(index) - (_config.MainSectorSpanDeg / 2.0);
        }

        public double GetMainSectorStartAngle(Domain.RadialMenuSector sector)
        {
            return GetMainSectorCenterAngle(sector) - (_config.MainSectorSpanDeg / 2.0);
        }

        public double GetMainBoundaryAngle(int boundaryIndex)
        {
            // Boundary i is the leading edge of sector i, equal to GetMainSectorStartAngle(i).
            return _config.StartAngleDeg - (_config.MainSectorSpanDeg / 2.0) + (boundaryIndex * _config.MainSectorSpanDeg);
        }

        /// <summary>
        /// Example: a parent centered at 0 with span 90 and 3 children starts at -45 with child
        /// span 30, so child 1 is centered at -45 + 1.5 × 30 = 0.
        /// </summary>
        public double GetSubmenuChildCenterAngle(double parentCenterAngle, double parentSpan, int childIndex, int childCount)
        {
            var parentStartAngle = parentCenterAngle - (parentSpan / 2.0);
            var childSpan = parentSpan / childCount;
            return parentStartAngle + ((childIndex + 0.5) * childSpan);
        }

        public Point GetPointOnRadius(Point center, double angleDeg, double radius)
        {
            var radians = angleDeg * (Math.PI / 180.0);
            return new Point(
                center.X + (Math.Cos(radians) * radius),
                center.Y + (Math.Sin(radians) * radius));
        }

        public Rect GetCenteredRect(Point center, double width, double height)
        {
            return new Rect(
                center.X - (width / 2.0),
                center.Y - (height / 2.0),
                width,
                height);
        }

        public int ResolveMainSectorIndexFromAngle(double angleDeg)
        {
            var anchoredStart = _config.StartAngleDeg - (_config.MainSectorSpanDeg / 2.0);
            var normalizedAngle = NormalizeAngle(angleDeg - anchoredStart);
            // Example with StartAngleDeg -90, span 45 and 8 items: anchoredStart is -112.5; angle
            // 0 normalizes to 112.5, floor(2.5) gives 2, and sector 2 is centered at 0.
            return (int)Math.Floor(normalizedAngle / _config.MainSectorSpanDeg) % _config.MainItemCount;
        }

        public int ResolveSubmenuIndexFromAngle(double angleDeg, double parentCenterAngle, int childCount, double parentSpan)
        {
            var parentStartAngle = parentCenterAngle - (parentSpan / 2.0);
            var normalizedAngle = NormalizeAngle(angleDeg - parentStartAngle);
            // Clamping just below the span puts an angle at or past the far edge on the last
            // child, so any angle outside the parent wedge resolves to the last child. childCount
            // must be at least 1, or Math.Clamp throws because its upper bound becomes -1.
            var clampedAngle = Math.Min(normalizedAngle, parentSpan - 0.0001);
            var childSpan = parentSpan / childCount;
            return Math.Clamp((int)Math.Floor(clampedAngle / childSpan), 0, childCount - 1);
        }

        public static double NormalizeAngle(double angleDeg)
        {
            // C# % keeps the dividend's sign, so -30 gives -30, then 330, then 330. Adding 360
            // before the second modulo puts every finite input in [0, 360).
            return (angleDeg % 360.0 + 360.0) % 360.0;
        }

        public static double GetSectorSpan(int itemCount)
        {
            // Static counterparts derive the span from an item count rather than the config; a
            // count of 0 yields infinity.
            return 360.0 / itemCount;
        }

        public static double GetSectorCenterAngle(double startAngleDeg, int itemCount, int index)
        {
            var span = GetSectorSpan(itemCount);
            return startAngleDeg + (index * span);
        }

        public static double GetSectorBoundaryAngle(double startAngleDeg, int itemCount, int index)
        {
            var span = GetSectorSpan(itemCount);
            return startAngleDeg - (span / 2.0) + (index * span);
        }
    }
}
