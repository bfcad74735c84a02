/*
 * Constants that set how the zoom camera smooths, how fast it may move and when it switches follow
 * modes, plus per-level safe-zone and danger-margin fractions.
 */
using QuickPen.App.Domain;

namespace QuickPen.App.Infrastructure.Recording;

/// <summary>
/// Main video recording zoom tuning. Normal motion stays gentle; Emergency reacts quickly near edges.
/// </summary>
public readonly record struct VideoZoomLevelTuning(
    double SafeZoneWidthFraction,
    double SafeZoneHeightFraction,
    double DangerMarginHorizontalFraction,
    double DangerMarginVerticalFraction);

public static class VideoZoomTuning
{
    /// <summary>
    /// Smoothing times in seconds; shorter values make SmoothDamp converge faster. The overlay fade
    /// times set how long opacity takes to go from 0 to 1 or back.
    /// </summary>
    public const double NormalSmoothingSeconds = 0.11d;
    public const double CatchUpSmoothingSeconds = 0.05d;
    public const double EmergencySmoothingSeconds = 0.035d;
    public const double ZoomTransitionSmoothingSeconds = 0.4d;
    public const double OverlayFadeInSeconds = 0.09d;
    public const double OverlayFadeOutSeconds = 0.13d;

    /// <summary>
    /// Speed caps in px/s for each follow mode; SmoothDamp limits each step to the cap multiplied
    /// by the smoothing time.
    /// </summary>
    public const double NormalMaxSpeedPixelsPerSecond = 7000d;
    public const double CatchUpMaxSpeedPixelsPerSecond = 18000d;
    public const double EmergencyMaxSpeedPixelsPerSecond = 28000d;

    /// <summary>
    /// Cursor-speed and lag thresholds. The controller compares smoothed cursor speed with the high
    /// threshold and viewport lag with the lag threshold to choose CatchUp.
    /// </summary>
    public const double LowVelocityThresholdPixelsPerSecond = 500d;
    public const double HighVelocityThresholdPixelsPerSecond = 1700d;
    public const double CatchUpLagThresholdPixels = 40d;
    public const double EmergencyEdgeThresholdFraction = 0.03d;
    public const double IdleVelocityThresholdPixelsPerSecond = 30d;
    public const double CursorVelocitySmoothingSeconds = 0.055d;
    public const double MinimumCorrectionEpsilonPixels = 0.2d;

    /// <summary>
    /// Zoom4x and Zoom3x get larger fractions; every other level, including 1x, uses the default
    /// set.
    /// </summary>
    public static VideoZoomLevelTuning ResolveLevel(VideoRecordingZoomLevel zoomLevel)
    {
        return zoomLevel switch
        {
            VideoRecordingZoomLevel.Zoom4x => new VideoZoomLevelTuning(0.62, 0.62, 0.16, 0.19),
            VideoRecordingZoomLevel.Zoom3x => new VideoZoomLevelTuning(0.58, 0.58, 0.14, 0.17),
            _ => new VideoZoomLevelTuning(0.55, 0.55, 0.12, 0.15),
        };
    }
}
