/*
 * Multi-point shape states, from idle through building to finalized or cancelled.
 */
namespace QuickPen.App.Overlay.Shapes;

public enum MultiPointState
{
    Idle,
    PlacingFirstPoint,
    Building,
    ReadyToClose,
    Finalized,
    Cancelled
}
