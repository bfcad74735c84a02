/*
 * Chooses one mouse icon to show from wheel and button input, in a fixed order of precedence: a
 * recent wheel scroll first, then the most recently pressed button still held, then a 140 ms flash
 * of the last press so that quick clicks still appear. Callers pass button states and wheel deltas
 * with UTC timestamps and call Tick periodically, and Tick reports whether CurrentIconKind changed
 * so the caller can redraw only when needed.
 */
using QuickPen.App.Domain;

namespace QuickPen.App.Overlay;

internal sealed class MouseIndicatorController
{
    private readonly TimeSpan _wheelVisibilityDuration;
    private readonly TimeSpan _buttonVisibilityDuration;
    /// <summary>
    /// Held buttons in press order; the last node is the newest press and takes precedence.
    /// </summary>
    private readonly LinkedList<InputLabelMouseIconKind> _buttonPriority = new();
    private readonly HashSet<InputLabelMouseIconKind> _pressedButtons = new();

    private InputLabelMouseIconKind _wheelIconKind = InputLabelMouseIconKind.None;
    private InputLabelMouseIconKind _buttonFlashIconKind = InputLabelMouseIconKind.None;
    private DateTime _wheelExpiresAtUtc = DateTime.MinValue;
    private DateTime _buttonFlashExpiresAtUtc = DateTime.MinValue;

    public MouseIndicatorController(TimeSpan wheelVisibilityDuration)
    {
        _wheelVisibilityDuration = wheelVisibilityDuration;
        _buttonVisibilityDuration = TimeSpan.FromMilliseconds(140d);
    }

    public InputLabelMouseIconKind CurrentIconKind { get; private set; }

    public void UpdateButtonState(bool leftPressed, bool rightPressed, bool middlePressed, DateTime nowUtc)
    {
        UpdateButton(InputLabelMouseIconKind.LeftClick, leftPressed, nowUtc);
        UpdateButton(InputLabelMouseIconKind.RightClick, rightPressed, nowUtc);
        UpdateButton(InputLabelMouseIconKind.MiddleClick, middlePressed, nowUtc);
        RefreshCurrentIcon(nowUtc);
    }

    public void RegisterWheelDelta(int delta, DateTime nowUtc)
    {
        if (delta == 0)
        {
            return;
        }

        _wheelIconKind = delta > 0
            ? InputLabelMouseIconKind.ScrollUp
            : InputLabelMouseIconKind.ScrollDown;
        // The scroll icon stays up to and including this instant, because RefreshCurrentIcon
        // compares with <=.
        _wheelExpiresAtUtc = nowUtc + _wheelVisibilityDuration;
        // Set immediately so the scroll icon shows without waiting for the next Tick.
        CurrentIconKind = _wheelIconKind;
    }

    public bool Tick(DateTime nowUtc)
    {
        var previous = CurrentIconKind;
        RefreshCurrentIcon(nowUtc);
        return previous != CurrentIconKind;
    }

    public void Reset()
    {
        _buttonPriority.Clear();
        _pressedButtons.Clear();
        _wheelExpiresAtUtc = DateTime.MinValue;
        _wheelIconKind = InputLabelMouseIconKind.None;
        CurrentIconKind = InputLabelMouseIconKind.None;
    }

    private void UpdateButton(InputLabelMouseIconKind kind, bool isPressed, DateTime nowUtc)
    {
        var wasPressed = _pressedButtons.Contains(kind);
        // Only press and release transitions change state; a button reported as held on every call
        // does not renew its flash.
        if (isPressed)
        {
            if (!wasPressed)
            {
                _pressedButtons.Add(kind);
                // Example: pressing left and then right gives [Left, Right] and shows RightClick;
                // releasing right falls back to LeftClick.
                _buttonPriority.Remove(kind);
                _buttonPriority.AddLast(kind);
                _buttonFlashIconKind = kind;
                _buttonFlashExpiresAtUtc = nowUtc + _buttonVisibilityDuration;
            }
        }
        else if (wasPressed)
        {
            _pressedButtons.Remove(kind);
            _buttonPriority.Remove(kind);
        }
    }

    private void RefreshCurrentIcon(DateTime nowUtc)
    {
        if (_wheelIconKind != InputLabelMouseIconKind.None && nowUtc <= _wheelExpiresAtUtc)
        {
            CurrentIconKind = _wheelIconKind;
            return;
        }

        _wheelIconKind = InputLabelMouseIconKind.None;
        _wheelExpiresAtUtc = DateTime.MinValue;

        var activeButtonIcon = _buttonPriority.Last?.Value ?? InputLabelMouseIconKind.None;
        if (activeButtonIcon != InputLabelMouseIconKind.None)
        {
            CurrentIconKind = activeButtonIcon;
            return;
        }

        if (_buttonFlashIconKind != InputLabelMouseIconKind.None && nowUtc <= _buttonFlashExpiresAtUtc)
        {
            CurrentIconKind = _buttonFlashIconKind;
            return;
        }

        _buttonFlashIconKind = InputLabelMouseIconKind.None;
        _buttonFlashExpiresAtUtc = DateTime.MinValue;
        CurrentIconKind = InputLabelMouseIconKind.None;
    }
}
