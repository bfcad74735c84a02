/*
 * Holds every size, radius, angle and timing used to draw and hit-test the radial menu, as
 * init-only values with defaults. Many properties are computed switches: when DebugRadialMode is
 * true they return the Debug* value, otherwise the Default* value, so callers read one name and
 * the mode picks the geometry. Ring radii are chained, so each band starts a fixed distance past
 * the one inside it. Changing a base radius therefore shifts every band derived from it. Angles
 * are in degrees.
 */
using System;

namespace QuickPen.App.RadialMenu;

public sealed class RadialLayoutConfig
{
    /// <summary>
    /// Defaults to true, so every mode-switched property below resolves to its Debug* value unless
    /// an instance sets this to false.
    /// </summary>
    public bool DebugRadialMode { get; init; } = true;
    public double CanvasSize { get; init; } = 520d;
    /// <summary>
    /// One main sector per value of RadialMenuSector, so adding an enum member adds a sector and
    /// narrows every sector.
    /// </summary>
    public int MainItemCount { get; init; } = Enum.GetValues<QuickPen.App.Domain.RadialMenuSector>().Length;
    public int ColorItemCount { get; init; } = 8;
    /// <summary>
    /// Both spans are 360 divided by the item count: 6 main sectors give 60 degrees, and the
    /// default 8 colors give 45. Because this is double division, a zero count yields infinity
    /// rather than an exception.
    /// </summary>
    public double MainSectorSpanDeg => 360d / MainItemCount;
    public double ColorSectorSpanDeg => 360d / ColorItemCount;
    public double StartAngleDeg { get; init; } = -90d;
    public double DeadZoneRadius { get; init; } = 34d;
    public double MaxSelectionRadius { get; init; } = 200d;
    public double MainRingInnerRadius { get; init; } = 58d;
    public double MainRingOuterRadius { get; init; } = 146d;
    /// <summary>
    /// This chain builds outward from the main ring. The separator starts 4 past the ring's outer
    /// edge and is 2 thick, and the submenu band starts 3 beyond that and is 44 deep. With the 146
    /// default, the separator spans 150–152, the submenu 155–199, and submenu icons sit at 177.
    /// </summary>
    public double SeparatorInnerRadius => MainRingOuterRadius + 4d;
    public double SeparatorOuterRadius => SeparatorInnerRadius + 2d;
    public double SubmenuInnerRadius => SeparatorOuterRadius + 3d;
    public double SubmenuOuterRadius => SubmenuInnerRadius + 44d;
    public double SubmenuIconRadius => (SubmenuInnerRadius + SubmenuOuterRadius) / 2d;
    public double SubmenuHitInnerPadding { get; init; } = 8d;
    /// <summary>
    /// Submenu hit testing starts this padding inside the active submenu band: 131 − 8 = 123 in
    /// debug mode, 155 − 8 = 147 otherwise. A pointer slightly short of the band therefore still
    /// lands on a submenu item.
    /// </summary>
    public double SubmenuHitInnerRadius => (DebugRadialMode ? DebugSubmenuInnerRadius : SubmenuInnerRadius) - SubmenuHitInnerPadding;
    public double SubmenuItemVisualGapDegrees { get; init; } = 1.8d;
    public double SubmenuItemDeadZoneDegrees { get; init; } = 1d;
    /// <summary>
    /// The main-sector zone ends 5 inside the active submenu band: 126 in debug mode, 150
    /// otherwise. Both values lie beyond the submenu hit start (123 / 147), so the two zones share
    /// a few units of radius.
    /// </summary>
    public double MainZoneOuterRadius => DebugRadialMode ? DebugMainZoneOuterRadius : DefaultMainZoneOuterRadius;
    public double DefaultMainZoneOuterRadius => SubmenuInnerRadius - 5d;
    public double DebugMainZoneOuterRadius => DebugSubmenuInnerRadius - 5d;
    public double BaseRingSize { get; init; } = 380d;
    /// <summary>
    /// The debug base ring reuses DebugMainRingSize (260) rather than BaseRingSize (380).
    /// </summary>
    public double DebugBaseRingSize => DebugMainRingSize;
    public double MainSegmentSize { get; init; } = 380d;
    public double OuterSegmentSize { get; init; } = 380d;
    public double DividerSize { get; init; } = 380d;
    public double CenterFrameSize { get; init; } = 148d;
    public double CenterPulseSize { get; init; } = 132d;
    public double GlowSize { get; init; } = 104d;
    public double HoverHaloSize { get; init; } = 92d;
    public double MainIconSize { get; init; } = 36d;
    public double SubmenuIconSize { get; init; } = 32d;
    public double SelectedDotSize { get; init; } = 72d;
    public double MainBackgroundSegmentRadialOffset { get; init; } = -8d;
    public double MainIconRadius { get; init; } = 102d;
    public double GlowRadius { get; init; } = 102d;
    public double DividerInnerRadius { get; init; } = 36d;
    public double DividerOuterRadius { get; init; } = 120d;
    public double DefaultColorRingInnerRadius { get; init; } = 43d;
    public double DefaultColorRingOuterRadius { get; init; } = 54d;
    /// <summary>
    /// The color, opacity and stroke-style rings each switch on DebugRadialMode. The debug values
    /// (color 64–82, opacity 50–60, stroke 43) are larger than the defaults (43–54, 33–39, 27).
    /// </summary>
    public double ColorRingInnerRadius => DebugRadialMode ? DebugColorRingInnerRadius : DefaultColorRingInnerRadius;
    public double ColorRingOuterRadius => DebugRadialMode ? DebugColorRingOuterRadius : DefaultColorRingOuterRadius;
    public double DefaultOpacityRingInnerRadius { get; init; } = 33d;
    public double DefaultOpacityRingOuterRadius { get; init; } = 39d;
    public double OpacityRingInnerRadius => DebugRadialMode ? DebugOpacityRingInnerRadius : DefaultOpacityRingInnerRadius;
    public double OpacityRingOuterRadius => DebugRadialMode ? DebugOpacityRingOuterRadius : DefaultOpacityRingOuterRadius;
    public double DefaultStrokeStyleRingRadius { get; init; } = 27d;
    public double StrokeStyleRingRadius => DebugRadialMode ? DebugStrokeStyleRingRadius : DefaultStrokeStyleRingRadius;
    public double DefaultStrokeStyleRingHitPadding { get; init; } = 6d;
    public double StrokeStyleRingHitPadding => DebugRadialMode ? DebugStrokeStyleRingHitPadding : DefaultStrokeStyleRingHitPadding;
    public double DefaultEyedropperHitRadius { get; init; } = 6.5d;
    public double DefaultEyedropperVisualRadius { get; init; } = 12d;
    public double DefaultEyedropperIconSize { get; init; } = 8d;
    public double DefaultEyedropperInsetFromColorRing { get; init; } = 8d;
    public double DefaultInnerStyleActionIconRadialShift { get; init; } = 15d;
    public double EyedropperCenterInsetFromColorRing => DebugRadialMode ? DebugEyedropperInsetFromColorRing : DefaultEyedropperInsetFromColorRing;
    public double InnerStyleActionIconRadialShift => DebugRadialMode ? DebugInnerStyleActionIconRadialShift : DefaultInnerStyleActionIconRadialShift;
    /// <summary>
    /// The eyedropper sits inside the color ring, pulled in by the inset and the icon shift: debug
    /// 64 − 10 − 15 = 39, default 43 − 8 − 15 = 20. Math.Max keeps the radius at least 1 if
    /// overrides would push it to zero or below.
    /// </summary>
    public double EyedropperCenterRadius => Math.Max(1d, ColorRingInnerRadius - EyedropperCenterInsetFromColorRing - InnerStyleActionIconRadialShift);
    /// <summary>
    /// Hit testing uses the visual radius (16 debug, 12 default), so the clickable circle matches
    /// the drawn one.
    /// </summary>
    public double EyedropperHitRadius => EyedropperVisualRadius;
    public double EyedropperVisualRadius => DebugRadialMode ? DebugEyedropperVisualRadius : DefaultEyedropperVisualRadius;
    public double EyedropperIconSize => DebugRadialMode ? DebugEyedropperIconSize : DefaultEyedropperIconSize;
    public double DefaultPinHitRadius { get; init; } = 6.5d;
    public double DefaultPinVisualRadius { get; init; } = 6d;
    public double DefaultPinIconSize { get; init; } = 16d;
    /// <summary>
    /// The pin shares the eyedropper's center radius, so changing the color ring radius, inset or
    /// shift moves both together.
    /// </summary>
    public double PinCenterRadius => EyedropperCenterRadius;
    public double PinHitRadius => DebugRadialMode ? DebugPinHitRadius : DefaultPinHitRadius;
    public double PinVisualRadius => DebugRadialMode ? DebugPinVisualRadius : DefaultPinVisualRadius;
    public double PinIconSize => DebugRadialMode ? DebugPinIconSize : DefaultPinIconSize;
    public double DefaultCenterPreviewRadius { get; init; } = 26d;
    public double DefaultRingGapThickness { get; init; } = 1.5d;
    public double DebugColorRingInnerRadius { get; init; } = 64d;
    public double DebugColorRingOuterRadius { get; init; } = 82d;
    public double DebugOpacityRingInnerRadius { get; init; } = 50d;
    public double DebugOpacityRingOuterRadius { get; init; } = 60d;
    public double DebugStrokeStyleRingRadius { get; init; } = 43d;
    public double DebugStrokeStyleRingHitPadding { get; init; } = 8d;
    public double DebugEyedropperHitRadius { get; init; } = 8.5d;
    public double DebugEyedropperVisualRadius { get; init; } = 16d;
    public double DebugEyedropperIconSize { get; init; } = 11d;
    public double DebugEyedropperInsetFromColorRing { get; init; } = 10d;
    public double DebugInnerStyleActionIconRadialShift { get; init; } = 15d;
    public double DebugPinHitRadius { get; init; } = 8.5d;
    public double DebugPinVisualRadius { get; init; } = 8d;
    public double DebugPinIconSize { get; init; } = 22d;
    public double DebugCenterPreviewRadius { get; init; } = 40d;
    /// <summary>
    /// The center preview is 40 in debug mode and 26 otherwise. The ring gap thickness is 1.5 in
    /// both modes by default.
    /// </summary>
    public double CenterPreviewRadius => DebugRadialMode ? DebugCenterPreviewRadius : DefaultCenterPreviewRadius;
    public double RingGapThickness => DebugRadialMode ? DebugRingGapThickness : DefaultRingGapThickness;
    public double DebugRingGapThickness { get; init; } = 1.5d;
    public double ColorSegmentGapDegrees { get; init; } = 1.4d;
    public double OpacityIndicatorSize { get; init; } = 8d;
    public double CenterPreviewOutlineThickness { get; init; } = 1.5d;
    public double ColorRingSelectionStrokeThickness { get; init; } = 2d;
    public double ColorRingShadowOpacity { get; init; } = 0.22d;
    public double DebugMainRingSize { get; init; } = 260d;
    public double DebugCenterHubSize { get; init; } = 132d;
    public double DebugMainSectorInnerRadius { get; init; } = 88d;
    public double DebugMainSectorOuterRadius { get; init; } = 122d;
    public double DebugMainBackgroundRadiusOffset { get; init; } = -8d;
    public double DebugMainIconSize { get; init; } = 28d;
    public double DebugMainIconRadius { get; init; } = 106d;
    public double DebugSubmenuSegmentSize { get; init; } = 348d;
    public double DebugSubmenuIconSize { get; init; } = 24d;
    public double DebugGlowSize { get; init; } = 56d;
    public double DebugGlowOpacity { get; init; } = 0.46d;
    public double DebugDividerThickness { get; init; } = 1.5d;
    public double DebugDividerOpacity { get; init; } = 0.42d;
    /// <summary>
    /// The debug chain mirrors the default one but starts from DebugMainSectorOuterRadius (122) and
    /// uses a 38-deep submenu. That gives a separator of 126–128, a submenu of 131–169, and icons
    /// at 150.
    /// </summary>
    public double DebugSeparatorInnerRadius => DebugMainSectorOuterRadius + 4d;
    public double DebugSeparatorOuterRadius => DebugSeparatorInnerRadius + 2d;
    public double DebugSubmenuInnerRadius => DebugSeparatorOuterRadius + 3d;
    public double DebugSubmenuOuterRadius => DebugSubmenuInnerRadius + 38d;
    public double DebugSubmenuIconRadius => (DebugSubmenuInnerRadius + DebugSubmenuOuterRadius) / 2d;
    /// <summary>
    /// The open, selection and close animations last 130, 110 and 100 ms by default.
    /// </summary>
    public TimeSpan OpenAnimationDuration { get; init; } = TimeSpan.FromMilliseconds(130);
    public TimeSpan SelectionAnimationDuration { get; init; } = TimeSpan.FromMilliseconds(110);
    public TimeSpan CloseAnimationDuration { get; init; } = TimeSpan.FromMilliseconds(100);
}
