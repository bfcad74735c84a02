/*
 * Recognises a double tap of Shift followed by holding it. A first press moves to WaitingSecondTap
 * and its release time is recorded. A second press within the threshold of that release gives
 * Armed, and a Tick that sees Shift still held then gives Active. Releasing Shift, letting Tick
 * time out, or pressing again while Armed or Active starts over.
 */
using System;

namespace QuickPen.App.Infrastructure;

internal sealed class ShiftDoubleTapDetector
{
    private readonly TimeSpan _threshold;
    private DateTime _firstShiftDownUtc;
    private DateTime _firstShiftUpUtc;

    public ShiftDoubleTapDetector(TimeSpan threshold)
    {
        _threshold = threshold;
    }

    public ShiftDoubleTapState State { get; private set; } = ShiftDoubleTapState.Idle;

    public bool IsArmed => State is ShiftDoubleTapState.Armed or ShiftDoubleTapState.Active;

    public bool IsActive => State == ShiftDoubleTapState.Active;

    public void OnShiftDown(DateTime nowUtc)
    {
        // Example with a 300 ms threshold: down at 0, up at 100, down at 350 is 250 ms after the
        // release, so the state becomes Armed.
        if (State == ShiftDoubleTapState.WaitingSecondTap &&
            _firstShiftUpUtc != default &&
            nowUtc - _firstShiftUpUtc <= _threshold)
        {
            State = ShiftDoubleTapState.Armed;
            return;
        }

        _firstShiftDownUtc = nowUtc;
        _firstShiftUpUtc = default;
        State = ShiftDoubleTapState.WaitingSecondTap;
    }

    public void OnShiftUp(DateTime nowUtc)
    {
        if (State == ShiftDoubleTapState.WaitingSecondTap)
        {
            _firstShiftUpUtc = nowUtc;
            return;
        }

        // A release in any state other than WaitingSecondTap ends the gesture, including Armed,
        // before Tick has promoted it to Active.
        Reset();
    }

    public void Tick(DateTime nowUtc, bool isShiftPressed)
    {
        // Times out only when the threshold has passed since the first press and also since its
        // release, if there was one.
        if (State == ShiftDoubleTapState.WaitingSecondTap &&
            _firstShiftDownUtc != default &&
            nowUtc - _firstShiftDownUtc > _threshold &&
            (_firstShiftUpUtc == default || nowUtc - _firstShiftUpUtc > _threshold))
        {
            Reset();
            return;
        }

        if (State == ShiftDoubleTapState.Armed && isShiftPressed)
        {
            State = ShiftDoubleTapState.Active;
            return;
        }

        if (State == ShiftDoubleTapState.Active && !isShiftPressed)
        {
            Reset();
        }
    }

    public void Reset()
    {
        State = ShiftDoubleTapState.Idle;
        _firstShiftDownUtc = default;
        _firstShiftUpUtc = default;
    }
}
