/*
 * Shift double-tap states: idle, waiting for a second tap, armed, then active.
 */
namespace QuickPen.App.Infrastructure;

internal enum ShiftDoubleTapState
{
    Idle,
    WaitingSecondTap,
    Armed,
    Active
}
