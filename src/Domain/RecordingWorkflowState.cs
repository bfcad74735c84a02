/*
 * Recording states; StartSoonCountdown (8) and StopSoonCooldown (9) are declared last, so numeric
 * order isn't workflow order.
 */
namespace QuickPen.App.Domain;

public enum RecordingWorkflowState
{
    Idle,
    SelectingRegion,
    ReadyToRecord,
    Recording,
    Paused,
    Finalizing,
    Cancelled,
    Completed,
    StartSoonCountdown,
    StopSoonCooldown
}
