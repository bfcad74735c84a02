/*
 * Capture selection phases, declared from inactive through pending confirmation.
 */
namespace QuickPen.App.Domain;

public enum CaptureMagnifierPhase
{
    Inactive,
    AwaitingFirstClick,
    DraggingSelection,
    AdjustingSelection,
    PendingConfirmation
}
