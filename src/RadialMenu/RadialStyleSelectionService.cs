/*
 * Hit-tests a cursor position against a radial style picker laid out around an origin point, using
 * radii and angles from a layout config. HitTest measures the cursor's distance and angle from the
 * origin and its distance from two small circular targets. It then checks regions in a fixed
 * order, and the first match wins. A color hit indexes into a fixed eight-color palette that is
 * also exposed through Colors. A hit on the opacity ring yields a 0-to-1 value, treated as opacity
 * or brightness depending on which half is hit.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace QuickPen.App.RadialMenu;

public readonly record struct RadialStyleHitTestResult(
    RadialStyleSelectionKind Kind,
    int? ColorIndex,
    Color? Color,
    double? Opacity,
    double? Brightness);

public sealed class RadialStyleSelectionService
{
    private static readonly Color[] Palette =
    [
        Color.FromRgb(0, 0, 0),
        Color.FromRgb(255, 255, 255),
        Color.FromRgb(229, 57, 53),
        Color.FromRgb(30, 136, 229),
        Color.FromRgb(67, 160, 71),
        Color.FromRgb(253, 216, 53),
        Color.FromRgb(142, 36, 170),
        Color.FromRgb(251, 140, 0)
    ];

    private readonly RadialLayoutConfig _config;

    public RadialStyleSelectionService(RadialLayoutConfig config)
    {
        _config = config;
    }

    public IReadOnlyList<Color> Colors => Palette;

    /// <summary>
    /// Order matters where regions overlap. The eyedropper and pin circles are tested before any
    /// ring, and the stroke-style band before the color ring, so a point inside two regions gets
    /// the earlier kind. A point outside every region returns None with all values null.
    /// </summary>
    public RadialStyleHitTestResult HitTest(Point origin, Point cursor)
    {
        var deltaX = cursor.X - origin.X;
        var deltaY = cursor.Y - origin.Y;
        var distance = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
        // Atan2 gives degrees in -180..180, increasing clockwise on screen because WPF's y axis
        // points down. For example, a cursor straight above the origin gives -90.
        var angle = Math.Atan2(deltaY, deltaX) * (180d / Math.PI);

        var eyedropperCenter = ResolveEyedropperCenter(origin);
        var eyedropperDelta = cursor - eyedropperCenter;
        var eyedropperDistance = Math.Sqrt((eyedropperDelta.X * eyedropperDelta.X) + (eyedropperDelta.Y * eyedropperDelta.Y));

        var pinCenter = ResolvePinCenter(origin);
        var pinDelta = cursor - pinCenter;
        var pinDistance = Math.Sqrt((pinDelta.X * pinDelta.X) + (pinDelta.Y * pinDelta.Y));

        if (eyedropperDistance <= _config.EyedropperHitRadius)
        {
            return new RadialStyleHitTestResult(RadialStyleSelectionKind.Eyedropper, null, null, null, null);
        }

        if (pinDistance <= _config.PinHitRadius)
        {
            return new RadialStyleHitTestResult(RadialStyleSelectionKind.Pin, null, null, null, null);
        }

        // Accepts a band twice the padding wide around the stroke-style radius. For example,
        // radius 100 with padding 8 accepts distances 92 through 108.
        if (distance >= _config.StrokeStyleRingRadius - _config.StrokeStyleRingHitPadding
            && distance <= _config.StrokeStyleRingRadius + _config.StrokeStyleRingHitPadding)
        {
            return new RadialStyleHitTestResult(RadialStyleSelectionKind.StrokeStyle, null, null, null, null);
        }

        if (distance >= _config.ColorRingInnerRadius && distance <= _config.ColorRingOuterRadius)
        {
            var colorIndex = ResolveColorIndex(angle);
            return new RadialStyleHitTestResult(
                RadialStyleSelectionKind.Color,
                colorIndex,
                Palette[colorIndex],
                null,
                null);
        }

        if (distance >= _config.OpacityRingInnerRadius && distance <= _config.OpacityRingOuterRadius)
        {
            var horizontalFactor = ResolveHorizontalFactor(deltaX, distance);
            // Negative deltaY is above the origin on screen, so the upper half of the ring sets
            // Opacity and the lower half, including deltaY 0, sets Brightness. Exactly one of the
            // two values is filled.
            var isUpperArc = deltaY < 0;
            var kind = isUpperArc ? RadialStyleSelectionKind.Opacity : RadialStyleSelectionKind.Brightness;
            return new RadialStyleHitTestResult(
                kind,
                null,
                null,
                isUpperArc ? horizontalFactor : null,
                isUpperArc ? null : horizontalFactor);
        }

        return new RadialStyleHitTestResult(RadialStyleSelectionKind.None, null, null, null, null);
    }

    /// <summary>
    /// Places the point EyedropperCenterRadius out along StartAngleDeg, then shifts it 10 units
    /// down.
    /// </summary>
    private Point ResolveEyedropperCenter(Point origin)
    {
        var startAngle = _config.StartAngleDeg * (Math.PI / 180d);
        return new Point(
            origin.X + (Math.Cos(startAngle) * _config.EyedropperCenterRadius),
            origin.Y + (Math.Sin(startAngle) * _config.EyedropperCenterRadius) + 10d);
    }

    /// <summary>
    /// At 90 degrees cos is about zero and sin is one, so the pin sits straight below the origin at
    /// PinCenterRadius, raised 5 units.
    /// </summary>
    private Point ResolvePinCenter(Point origin)
    {
        const double angleRad = Math.PI / 2d;
        return new Point(
            origin.X + (Math.Cos(angleRad) * _config.PinCenterRadius),
            origin.Y + (Math.Sin(angleRad) * _config.PinCenterRadius) - 5d);
    }

    /// <summary>
    /// Each of the 8 colors owns a 45-degree wedge centered on StartAngleDeg plus index times 45.
    /// For example, with StartAngleDeg -90, a cursor straight above at -90 gives -90 - (-112.5) =
    /// 22.5, and floor(22.5 / 45) = 0, which is black.
    /// </summary>
    private int ResolveColorIndex(double angleDeg)
    {
        var step = 360d / Palette.Length;
        var startAngle = _config.StartAngleDeg - (step / 2d);
        var normalized = RadialGeometry.NormalizeAngle(angleDeg - startAngle);
        // The modulo maps a full 360 degrees, which floors to 8, back to index 0.
        var index = (int)Math.Floor(normalized / step) % Palette.Length;
        return index;
    }

    /// <summary>
    /// Maps the cosine deltaX / radius from -1..1 onto 0..1: far left gives 0, straight up or down
    /// gives 0.5, far right gives 1. For example, deltaX 30 at distance 60 gives 0.5, which becomes
    /// 0.75.
    /// </summary>
    private static double ResolveHorizontalFactor(double deltaX, double radius)
    {
        // A near-zero radius returns the midpoint instead of dividing by it.
        if (radius <= 0.001)
        {
            return 0.5;
        }

        var normalized = Math.Clamp(deltaX / radius, -1d, 1d);
        return (normalized + 1d) / 2d;
    }
}
