/*
 * Shows a notification window with a title, subtitle and image preview that slides up and fades in
 * when loaded, then fades out before closing. The constructor does not start the auto-dismiss
 * countdown. StartDismissTimer or a mouse leave starts it, and hovering stops it. A left click
 * runs the optional callback and then closes the window.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace QuickPen.App.Infrastructure.Notifications;

public partial class ScreenshotPreviewNotificationWindow : Window
{
    private readonly DispatcherTimer _dismissTimer;
    private readonly Action? _onClick;

    public ScreenshotPreviewNotificationWindow(
        string title,
        string subtitle,
        NotificationImagePreview preview,
        Action? onClick,
        TimeSpan autoDismiss)
    {
        InitializeComponent();
        _onClick = onClick;
        TitleText.Text = title;
        FileText.Text = subtitle;
        PreviewControl.Preview = preview;

        _dismissTimer = new DispatcherTimer
        {
            Interval = autoDismiss
        };

        _dismissTimer.Tick += (_, _) =>
        {
            // The timer is stopped before the fade, so a later tick cannot start a second close.
            _dismissTimer.Stop();
            CloseAnimated();
        };

        Loaded += (_, _) => BeginShowAnimation();
        MouseEnter += (_, _) => _dismissTimer.Stop();
        MouseLeave += (_, _) => _dismissTimer.Start();
        MouseLeftButtonUp += OnMouseLeftButtonUp;
    }

    /// <summary>
    /// Stopping first makes repeated calls restart the countdown.
    /// </summary>
    public void StartDismissTimer()
    {
        _dismissTimer.Stop();
        _dismissTimer.Start();
    }

    private void BeginShowAnimation()
    {
        Opacity = 0;
        // Top is read at load time, so the caller must position the window before that. The window
        // starts 18 pixels lower and rises back over 170 ms.
        double finalTop = Top;
        double startTop = finalTop + 18;
        Top = startTop;

        DoubleAnimation opacityAnimation = new(1, TimeSpan.FromMilliseconds(170));
        BeginAnimation(OpacityProperty, opacityAnimation);

        DoubleAnimation topAnimation = new(finalTop, TimeSpan.FromMilliseconds(170))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        BeginAnimation(TopProperty, topAnimation);
    }

    private void CloseAnimated()
    {
        DoubleAnimation animation = new(0, TimeSpan.FromMilliseconds(130));
        animation.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, animation);
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            _onClick?.Invoke();
        }
        finally
        {
            // This sits in finally so the window still closes if the callback throws.
            CloseAnimated();
        }
    }
}
