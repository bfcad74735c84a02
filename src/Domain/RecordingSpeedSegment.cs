/*
 * Immutable span of real recording time played at one speed. Output duration is real duration
 * divided by the multiplier, so 10 s at 2x lasts 5 s, and a non-positive multiplier yields 0.
 */
namespace QuickPen.App.Domain;

public readonly struct RecordingSpeedSegment
{
    public readonly double RealStartTime;
    public readonly double RealEndTime;
    public readonly float SpeedMultiplier;

    public RecordingSpeedSegment(double realStartTime, double realEndTime, float speedMultiplier)
    {
        RealStartTime = realStartTime;
        RealEndTime = realEndTime;
        SpeedMultiplier = speedMultiplier;
    }

    public double RealDuration => RealEndTime - RealStartTime;

    public double OutputDuration => SpeedMultiplier <= 0 ? 0 : RealDuration / SpeedMultiplier;
}
