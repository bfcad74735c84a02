/*
 * Drives the show, hide and highlight transitions of a radial menu in WPF by animating opacity and
 * two shared ScaleTransforms. ConfigureTransforms has to run first so the root and outer-ring
 * canvases scale through the transforms this class animates. Opening and closing share one pending
 * hide timer, so reopening during a close cancels the later collapse. Each fade or scale uses
 * ease-out animations that set only a target value. Each one therefore starts from wherever an
 * interrupted animation left off.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using QuickPen.App.RadialMenu;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace QuickPen.App.Overlay;

public sealed class RadialAnimationService
{
    /// <summary>
    /// One duration shared by the expanded-label fade and scale so both finish together.
    /// </summary>
    private static readonly System.TimeSpan ExpandedLabelAnimationDuration = System.TimeSpan.FromMilliseconds(150);

    private readonly RadialLayoutConfig _config;
    /// <summary>
    /// 0.92 is the collapsed size of the main menu. The close and immediate-hide paths restore this
    /// value, so each open grows from it.
    /// </summary>
    private readonly ScaleTransform _radialScale = new(0.92, 0.92);
    /// <summary>
    /// 0.97 is the collapsed size of the outer ring, restored whenever the ring is hidden.
    /// </summary>
    private readonly ScaleTransform _submenuScale = new(0.97, 0.97);
    /// <summary>
    /// Only the close that is still pending is kept here, so an open can stop it before it
    /// collapses the canvases.
    /// </summary>
    private DispatcherTimer? _menuHideTimer;

    public RadialAnimationService(RadialLayoutConfig config)
    {
        _config = config;
    }

    public ScaleTransform RadialScale => _radialScale;
    public ScaleTransform SubmenuScale => _submenuScale;

    public void ConfigureTransforms(Canvas radialRoot, Canvas outerRingLayer)
    {
        // The origin (0.5, 0.5) makes both canvases scale about their centres rather than their
        // top-left corners.
        radialRoot.RenderTransformOrigin = new Point(0.5, 0.5);
        radialRoot.RenderTransform = _radialScale;

        outerRingLayer.RenderTransformOrigin = new Point(0.5, 0.5);
        outerRingLayer.RenderTransform = _submenuScale;
    }

    public void AnimateMenuOpen(Canvas radialRoot)
    {
        _menuHideTimer?.Stop();
        _menuHideTimer = null;
        // Clearing the opacity animation first lets the local Opacity of 1.0 take effect.
        // Otherwise a held fade-out value would still override it.
        radialRoot.BeginAnimation(UIElement.OpacityProperty, null);
        radialRoot.Visibility = Visibility.Visible;
        radialRoot.Opacity = 1.0;

        AnimateOpacity(radialRoot, 1.0, _config.OpenAnimationDuration);
        AnimateScale(_radialScale, 1.0, _config.OpenAnimationDuration);
    }

    public void AnimateMenuClose(Canvas radialRoot, Canvas outerRingLayer)
    {
        AnimateOpacity(radialRoot, 0.0, _config.CloseAnimationDuration);
        AnimateScale(_radialScale, 0.92, _config.CloseAnimationDuration);

        _menuHideTimer?.Stop();
        var hideTimer = new DispatcherTimer
        {
            Interval = _config.CloseAnimationDuration + System.TimeSpan.FromMilliseconds(5.0)
        };
        _menuHideTimer = hideTimer;

        // If the menu reopens before this tick, the timer is stopped; a new close replaces any
        // pending timer.
        hideTimer.Tick += (_, _) =>
        {
            // Stopping inside the handler makes the timer fire once.
            hideTimer.Stop();
            radialRoot.Visibility = Visibility.Collapsed;
            outerRingLayer.Visibility = Visibility.Collapsed;
            outerRingLayer.Opacity = 0.0;
            _submenuScale.ScaleX = 0.97;
            _submenuScale.ScaleY = 0.97;
        };
        hideTimer.Start();
    }

    public void HideMenuImmediately(Canvas radialRoot, Canvas outerRingLayer)
    {
        // Held animation values override local values, so every animation is removed before the
        // resting state is written below.
        radialRoot.BeginAnimation(UIElement.OpacityProperty, null);
        outerRingLayer.BeginAnimation(UIElement.OpacityProperty, null);
        _radialScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _radialScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _submenuScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _submenuScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

        radialRoot.Visibility = Visibility.Collapsed;
        radialRoot.Opacity = 0.0;
        outerRingLayer.Visibility = Visibility.Collapsed;
        outerRingLayer.Opacity = 0.0;
        _radialScale.ScaleX = 0.92;
        _radialScale.ScaleY = 0.92;
        _submenuScale.ScaleX = 0.97;
        _submenuScale.ScaleY = 0.97;
    }

    public void AnimateSubmenuReveal(Canvas outerRingLayer)
    {
        outerRingLayer.Visibility = Visibility.Visible;
        AnimateOpacity(outerRingLayer, 1.0, System.TimeSpan.FromMilliseconds(120.0));
        AnimateScale(_submenuScale, 1.0, System.TimeSpan.FromMilliseconds(120.0));
    }

    /// <summary>
    /// This timer is not stored in _menuHideTimer, so opening the menu does not cancel it. onHidden
    /// runs only after the ring is collapsed.
    /// </summary>
    public void AnimateSubmenuHide(Canvas outerRingLayer, System.Action? onHidden = null)
    {
        AnimateOpacity(outerRingLayer, 0.0, System.TimeSpan.FromMilliseconds(90.0));
        AnimateScale(_submenuScale, 0.97, System.TimeSpan.FromMilliseconds(90.0));

        var hideTimer = new DispatcherTimer
        {
            Interval = System.TimeSpan.FromMilliseconds(95.0)
        };

        hideTimer.Tick += (_, _) =>
        {
            hideTimer.Stop();
            outerRingLayer.Visibility = Visibility.Collapsed;
            onHidden?.Invoke();
        };
        hideTimer.Start();
    }

    public void AnimateSelectionOpacity(UIElement element, double to)
    {
        AnimateOpacity(element, to, _config.SelectionAnimationDuration);
    }

    public void AnimateSelectionScale(FrameworkElement element, double to)
    {
        // Elements whose RenderTransform is not a ScaleTransform are skipped without error.
        if (element.RenderTransform is not ScaleTransform transform)
        {
            return;
        }

        AnimateScale(transform, to, _config.SelectionAnimationDuration);
    }

    public void AnimateExpandedLabelOpacity(UIElement element, double to)
    {
        AnimateOpacity(element, to, ExpandedLabelAnimationDuration);
    }

    public void AnimateExpandedLabelScale(FrameworkElement element, double to)
    {
        if (element.RenderTransform is not ScaleTransform transform)
        {
            return;
        }

        AnimateScale(transform, to, ExpandedLabelAnimationDuration);
    }

    public void AnimateCenterPulse(Image centerPulseImage)
    {
        // With no image there is nothing to pulse, so no timer is started.
        if (centerPulseImage.Source is null)
        {
            return;
        }

        // Opacity rises from 0 to 0.55 over 90 ms. At 100 ms it fades back to 0 over 110 ms, about
        // 210 ms in all.
        centerPulseImage.Opacity = 0.0;
        AnimateOpacity(centerPulseImage, 0.55, System.TimeSpan.FromMilliseconds(90.0));

        var fadeTimer = new DispatcherTimer
        {
            Interval = System.TimeSpan.FromMilliseconds(100.0)
        };

        fadeTimer.Tick += (_, _) =>
        {
            fadeTimer.Stop();
            AnimateOpacity(centerPulseImage, 0.0, System.TimeSpan.FromMilliseconds(110.0));
        };
        fadeTimer.Start();
    }

    private static void AnimateOpacity(UIElement element, double to, System.TimeSpan duration)
    {
        var animation = new DoubleAnimation
        {
            To = to,
            Duration = new Duration(duration),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        // SnapshotAndReplace starts the new animation from the current animated value. With no
        // From set, a reversed transition continues smoothly instead of jumping.
        element.BeginAnimation(UIElement.OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
    }

    private static void AnimateScale(ScaleTransform transform, double to, System.TimeSpan duration)
    {
        var animationX = new DoubleAnimation
        {
            To = to,
            Duration = new Duration(duration),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        // The clone gives ScaleY its own animation instance, separate from the one driving ScaleX.
        var animationY = animationX.Clone();

        transform.BeginAnimation(ScaleTransform.ScaleXProperty, animationX, HandoffBehavior.SnapshotAndReplace);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, animationY, HandoffBehavior.SnapshotAndReplace);
    }
}
