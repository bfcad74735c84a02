/*
 * Draws a coloured circle under the cursor for each held mouse button on a shared Canvas, plus a
 * small grey dot that follows the cursor while the feature is enabled and no highlight is showing.
 * WPF animations are not used: the caller drives everything by calling Update with the button
 * states, the cursor in global pixels and a UTC time, and each call recomputes scale and opacity
 * from how long the current phase has run. Per-button state lives in a dictionary that gains an
 * entry on a press and loses it once the fade-out has finished. SetEnabled only changes state, and
 * the visuals follow on the next Update.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QuickPen.App.Overlay;

internal sealed class MouseHighlightController
{
    /// <summary>
    /// Diameter of the filled circle; the ring is 6 DIP wider (36), and placement and scale centres
    /// are derived from these sizes.
    /// </summary>
    private const double HighlightSizeDip = 30d;
    private const double IdleDotSizeDip = 10d;
    /// <summary>
    /// Alpha fractions become bytes through Math.Round(x * 255), e.g. 0.38 gives 97 and 0.72 gives
    /// 184.
    /// </summary>
    private const double FillOpacity = 0.38d;
    private const double RingOpacity = 0.9d;
    private const double IdleDotOpacity = 0.72d;
    /// <summary>
    /// Durations are measured against the timestamps passed to Update, not against a timer.
    /// </summary>
    private static readonly TimeSpan FadeInDuration = TimeSpan.FromMilliseconds(100d);
    private static readonly TimeSpan FadeOutDuration = TimeSpan.FromMilliseconds(350d);

    private readonly Canvas _layer;
    /// <summary>
    /// Maps a cursor position in global screen pixels to this window's device-independent units;
    /// applied once per Update.
    /// </summary>
    private readonly Func<Point, Point> _globalPixelsToWindowDip;
    private readonly Ellipse _idleDot;
    /// <summary>
    /// At most one entry per button, kept from the press until its fade-out completes in Tick.
    /// </summary>
    private readonly Dictionary<MouseHighlightButton, HighlightState> _states = [];

    private bool _isEnabled;

    public MouseHighlightController(Canvas layer, Func<Point, Point> globalPixelsToWindowDip)
    {
        _layer = layer;
        _globalPixelsToWindowDip = globalPixelsToWindowDip;
        _idleDot = new Ellipse
        {
            Width = IdleDotSizeDip,
            Height = IdleDotSizeDip,
            Fill = new SolidColorBrush(Color.FromArgb((byte)Math.Round(IdleDotOpacity * 255d), 163, 163, 163)),
            StrokeThickness = 0d,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        _layer.Children.Add(_idleDot);
        // Z-index 419 keeps the dot beneath the rings (420) and fills (421) added later.
        Panel.SetZIndex(_idleDot, 419);
    }

    public void SetEnabled(bool enabled, DateTime nowUtc)
    {
        // Repeated calls with the same value do nothing, so running fade-outs are not restarted.
        if (_isEnabled == enabled)
        {
            return;
        }

        _isEnabled = enabled;
        // Disabling fades live highlights out rather than removing them, and Tick removes them
        // when done; enabling only flips the flag, and the dot reappears on the next Update.
        if (!enabled)
        {
            foreach (var state in _states.Values)
            {
                BeginFadeOut(state, nowUtc);
            }

            _idleDot.Visibility = Visibility.Collapsed;
        }
    }

    public void Update(bool leftPressed, bool rightPressed, bool middlePressed, Point cursorGlobalPixels, DateTime nowUtc)
    {
        var cursorDip = _globalPixelsToWindowDip(cursorGlobalPixels);
        UpdateIdleDotPlacement(cursorDip);
        // Buttons are processed before Tick so a highlight created in this call is placed and
        // drawn in the same call.
        ProcessButton(MouseHighlightButton.Left, leftPressed, cursorDip, nowUtc);
        ProcessButton(MouseHighlightButton.Right, rightPressed, cursorDip, nowUtc);
        ProcessButton(MouseHighlightButton.Middle, middlePressed, cursorDip, nowUtc);
        Tick(nowUtc);
        // Runs after Tick so states removed in this call no longer keep the dot hidden.
        UpdateIdleDotVisibility();
    }

    private void ProcessButton(MouseHighlightButton button, bool isPressed, Point cursorDip, DateTime nowUtc)
    {
        // Without an entry, only an enabled press creates one; releases and presses while disabled
        // are ignored.
        if (!_states.TryGetValue(button, out var state))
        {
            if (!_isEnabled || !isPressed)
            {
                return;
            }

            state = CreateState(button, cursorDip);
            _states[button] = state;
            BeginFadeIn(state, nowUtc);
            return;
        }

        // Refreshed on every call, so a fading circle keeps following the cursor.
        state.PositionDip = cursorDip;

        if (!_isEnabled)
        {
            BeginFadeOut(state, nowUtc);
            return;
        }

        if (isPressed)
        {
            // A press during fade-out restarts the fade-in from zero, so the circle jumps to 65%
            // scale and zero opacity; AnimatingIn and Held are left alone.
            if (state.Phase is HighlightPhase.Inactive or HighlightPhase.AnimatingOut)
            {
                BeginFadeIn(state, nowUtc);
            }

            return;
        }

        BeginFadeOut(state, nowUtc);
    }

    private void Tick(DateTime nowUtc)
    {
        if (_states.Count == 0)
        {
            return;
        }

        // Finished buttons are removed after the loop because the dictionary cannot be changed
        // while it is enumerated.
        var completedButtons = new List<MouseHighlightButton>();
        foreach (var pair in _states)
        {
            var state = pair.Value;
            UpdatePlacement(state);

            var phaseProgress = ResolveProgress(state.PhaseStartedAtUtc, nowUtc, state.PhaseDuration);
            switch (state.Phase)
            {
                case HighlightPhase.AnimatingIn:
                    // Example: 50 ms into the 100 ms fade-in, progress 0.5 gives scale 0.825 and
                    // opacity 0.5.
                    ApplyVisual(state, scale: 0.65d + (0.35d * phaseProgress), opacity: phaseProgress);
                    if (phaseProgress >= 1d)
                    {
                        state.Phase = HighlightPhase.Held;
                        state.PhaseStartedAtUtc = nowUtc;
                        state.PhaseDuration = TimeSpan.Zero;
                    }
                    break;
                case HighlightPhase.Held:
                    ApplyVisual(state, scale: 1d, opacity: 1d);
                    break;
                case HighlightPhase.AnimatingOut:
                    // Example: 175 ms into the 350 ms fade-out, progress 0.5 eases to 0.5, giving
                    // scale about 1.017 and opacity 0.5; at 350 ms scale is 0.82 and opacity 0
                    // just before removal.
                    var eased = EaseInOutSine(phaseProgress);
                    var scale = ResolveFadeOutScale(eased);
                    var opacity = 1d - eased;
                    ApplyVisual(state, scale, opacity);
                    if (phaseProgress >= 1d)
                    {
                        RemoveVisual(state);
                        completedButtons.Add(pair.Key);
                    }
                    break;
                // An entry left Inactive is removed at once without being drawn.
                case HighlightPhase.Inactive:
                    RemoveVisual(state);
                    completedButtons.Add(pair.Key);
                    break;
            }
        }

        foreach (var button in completedButtons)
        {
            _states.Remove(button);
        }
    }

    private static double ResolveProgress(DateTime startedAtUtc, DateTime nowUtc, TimeSpan duration)
    {
        // Zero or negative duration counts as complete, which also avoids dividing by zero; a time
        // before the start clamps to 0.
        if (duration <= TimeSpan.Zero)
        {
            return 1d;
        }

        return Math.Clamp((nowUtc - startedAtUtc).TotalMilliseconds / duration.TotalMilliseconds, 0d, 1d);
    }

    private static double EaseInOutSine(double value)
    {
        var clamped = Math.Clamp(value, 0d, 1d);
        // Sine ease that starts and ends slowly: 0 maps to 0, 0.5 to 0.5 and 1 to 1.
        return 0.5d - (Math.Cos(Math.PI * clamped) / 2d);
    }

    private static double ResolveFadeOutScale(double easedProgress)
    {
        // Two linear segments: up to eased progress 0.24 the circle swells from 1.0 to 1.12, then
        // it shrinks to 0.82 over the remaining 0.76; e.g. 0.12 gives 1.06.
        if (easedProgress <= 0.24d)
        {
            var fastProgress = easedProgress / 0.24d;
            return 1d + (0.12d * fastProgress);
        }

        var slowProgress = (easedProgress - 0.24d) / 0.76d;
        return 1.12d + ((0.82d - 1.12d) * slowProgress);
    }

    /// <summary>
    /// Any value other than the three buttons falls back to white.
    /// </summary>
    private static Color ResolveButtonColor(MouseHighlightButton button) =>
        button switch
        {
            MouseHighlightButton.Left => Color.FromRgb(255, 216, 53),
            MouseHighlightButton.Right => Color.FromRgb(69, 211, 107),
            MouseHighlightButton.Middle => Color.FromRgb(155, 89, 208),
            _ => Color.FromRgb(255, 255, 255),
        };

    private HighlightState CreateState(MouseHighlightButton button, Point cursorDip)
    {
        var color = ResolveButtonColor(button);
        var fill = new Ellipse
        {
            Width = HighlightSizeDip,
            Height = HighlightSizeDip,
            Fill = new SolidColorBrush(Color.FromArgb((byte)Math.Round(FillOpacity * 255d), color.R, color.G, color.B)),
            StrokeThickness = 0d,
            IsHitTestVisible = false,
        };
        var ring = new Ellipse
        {
            Width = HighlightSizeDip + 6d,
            Height = HighlightSizeDip + 6d,
            Stroke = new SolidColorBrush(Color.FromArgb((byte)Math.Round(RingOpacity * 255d), color.R, color.G, color.B)),
            StrokeThickness = 2d,
            Fill = Brushes.Transparent,
            IsHitTestVisible = false,
        };
        _layer.Children.Add(ring);
        _layer.Children.Add(fill);
        Panel.SetZIndex(ring, 420);
        Panel.SetZIndex(fill, 421);

        // Starts Inactive with zero duration; BeginFadeIn must follow at once, or the next Tick
        // removes the entry.
        return new HighlightState
        {
            Button = button,
            Fill = fill,
            Ring = ring,
            PositionDip = cursorDip,
            Phase = HighlightPhase.Inactive,
            PhaseStartedAtUtc = DateTime.UtcNow,
            PhaseDuration = TimeSpan.Zero,
        };
    }

    private static void ApplyVisual(HighlightState state, double scale, double opacity)
    {
        var clampedOpacity = Math.Clamp(opacity, 0d, 1d);
        // Scale centres 15 and 18 are the radii of the 30 and 36 DIP ellipses, so both scale about
        // the cursor and stay concentric.
        state.Fill.RenderTransform = new ScaleTransform(scale, scale, 15d, 15d);
        state.Ring.RenderTransform = new ScaleTransform(scale, scale, 18d, 18d);
        state.Fill.Opacity = clampedOpacity;
        state.Ring.Opacity = clampedOpacity;
        // Near-zero opacity collapses the shapes instead of drawing them invisibly.
        state.Fill.Visibility = clampedOpacity <= 0.001 ? Visibility.Collapsed : Visibility.Visible;
        state.Ring.Visibility = clampedOpacity <= 0.001 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void BeginFadeIn(HighlightState state, DateTime nowUtc)
    {
        state.Phase = HighlightPhase.AnimatingIn;
        state.PhaseStartedAtUtc = nowUtc;
        state.PhaseDuration = FadeInDuration;
    }

    private static void BeginFadeOut(HighlightState state, DateTime nowUtc)
    {
        // States that are already fading or inactive keep their start time, so repeated releases
        // or disables do not reset the fade.
        if (state.Phase is HighlightPhase.Inactive or HighlightPhase.AnimatingOut)
        {
            return;
        }

        state.Phase = HighlightPhase.AnimatingOut;
        state.PhaseStartedAtUtc = nowUtc;
        state.PhaseDuration = FadeOutDuration;
    }

    private static void UpdatePlacement(HighlightState state)
    {
        // Canvas positions are top-left corners, so half the diameter is subtracted to centre each
        // ellipse on the cursor.
        Canvas.SetLeft(state.Fill, state.PositionDip.X - (HighlightSizeDip / 2d));
        Canvas.SetTop(state.Fill, state.PositionDip.Y - (HighlightSizeDip / 2d));
        Canvas.SetLeft(state.Ring, state.PositionDip.X - ((HighlightSizeDip + 6d) / 2d));
        Canvas.SetTop(state.Ring, state.PositionDip.Y - ((HighlightSizeDip + 6d) / 2d));
    }

    private void RemoveVisual(HighlightState state)
    {
        _layer.Children.Remove(state.Fill);
        _layer.Children.Remove(state.Ring);
    }

    private void UpdateIdleDotPlacement(Point cursorDip)
    {
        Canvas.SetLeft(_idleDot, cursorDip.X - (IdleDotSizeDip / 2d));
        Canvas.SetTop(_idleDot, cursorDip.Y - (IdleDotSizeDip / 2d));
    }

    private void UpdateIdleDotVisibility()
    {
        if (!_isEnabled)
        {
            _idleDot.Visibility = Visibility.Collapsed;
            return;
        }

        var isAnyHighlightActive = false;
        foreach (var state in _states.Values)
        {
            // Every phase except Inactive counts, fade-out included, so the dot stays hidden until
            // the fading circle is removed.
            if (state.Phase is not HighlightPhase.Inactive)
            {
                isAnyHighlightActive = true;
                break;
            }
        }

        _idleDot.Visibility = isAnyHighlightActive ? Visibility.Collapsed : Visibility.Visible;
    }

    private enum MouseHighlightButton
    {
        Left,
        Right,
        Middle,
    }

    private enum HighlightPhase
    {
        Inactive,
        AnimatingIn,
        Held,
        AnimatingOut,
    }

    private sealed class HighlightState
    {
        public MouseHighlightButton Button { get; init; }

        public required Ellipse Fill { get; init; }

        public required Ellipse Ring { get; init; }

        public Point PositionDip { get; set; }

        public HighlightPhase Phase { get; set; }

        public DateTime PhaseStartedAtUtc { get; set; }

        public TimeSpan PhaseDuration { get; set; }
    }
}
