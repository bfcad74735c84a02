/*
 * A small launcher window that turns left-button presses either into a click, which raises
 * OpenRequested, or into a drag. A drag moves the window under the cursor and, on release, docks
 * it to the nearer side of the monitor under its centre. Placement is kept as a monitor device
 * name, a side and a 0–1 height within the work area. ApplyDockedPlacement turns that into window
 * coordinates through the device-to-DIP scale, and the end of a drag reports the result through
 * DockPlacementChanged and then PositionChanged. A hover timer raises HoverDelayElapsed 450 ms
 * after the pointer enters, unless passive mode, disabled hit testing, the pointer leaving or a
 * drag stops it first.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuickPen.App.Localization;
using QuickPen.App.RadialMenu;

namespace QuickPen.App.Overlay;

/// <summary>
/// The minimal-mode launcher: a small round button docked to the left or right edge of a monitor.
/// A click (or, for drawing tools, a hover) opens the radial menu; dragging moves it along the
/// edge and docks it to the nearer side; its context menu hides it or exits.
/// </summary>
public partial class MinimalModeWindow : Window
{
    private static readonly TimeSpan HoverDelay = TimeSpan.FromMilliseconds(450);
    /// <summary>
    /// Distance in screen pixels that the pointer must move from the press point before a press
    /// counts as a drag; shorter moves still end as a click.
    /// </summary>
    private const double DragThreshold = 4;

    private readonly DispatcherTimer _hoverTimer;
    private readonly RadialMenuImageLoader _imageLoader = new();
    private Point? _pressScreenPoint;
    private bool _dragging;
    private bool _passive;
    private bool _visibilityLocked;
    /// <summary>
    /// The last placement given to SetDockPlacement, already normalised; a finished drag reports
    /// these fields rather than its own local values.
    /// </summary>
    private string _dockMonitorId = string.Empty;
    private string _dockSide = "right";
    private double _dockYNormalized = 0.5;

    public MinimalModeWindow()
    {
        InitializeComponent();
        _hoverTimer = new DispatcherTimer { Interval = HoverDelay };
        _hoverTimer.Tick += (_, _) =>
        {
            _hoverTimer.Stop();
            HoverDelayElapsed?.Invoke();
        };
        MouseEnter += (_, _) =>
        {
            if (!_passive && IsHitTestVisible)
            {
                _hoverTimer.Start();
            }
        };
        MouseLeave += (_, _) => _hoverTimer.Stop();
        MouseLeftButtonDown += OnLauncherMouseLeftButtonDown;
        MouseMove += OnLauncherMouseMove;
        MouseLeftButtonUp += OnLauncherMouseLeftButtonUp;
        // Clearing the lock here stops the IsVisibleChanged handler from showing the window again
        // while it closes.
        Closing += (_, _) => _visibilityLocked = false;
        ContextMenuOpening += (_, _) =>
        {
            HideMenuItem.Header = AppLocalization.Current.Get("tray.hide");
            ExitMenuItem.Header = AppLocalization.Current.Get("tray.exit");
        };
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible && _visibilityLocked)
            {
                // Show is queued on the dispatcher rather than called inside the visibility change
                // that is still being raised.
                Dispatcher.BeginInvoke(Show);
            }
        };
    }

    public event Action? OpenRequested;
    public event Action? HoverDelayElapsed;
    public event Action? HideRequested;
    public event Action? CloseRequested;
    public event Action<MinimalDockPlacement>? DockPlacementChanged;
    public event Action<Point>? PositionChanged;

    /// <summary>
    /// Places the launcher on the named monitor's side at a height given as 0 (top) to 1 (bottom) of
    /// its work area; an unknown monitor falls back to the primary one.
    /// </summary>
    public void ApplyDockedPlacement(string monitorId, string side, double yNormalized)
    {
        // The stored monitor id is the one asked for, even when that monitor is missing and the
        // primary screen is used below.
        SetDockPlacement(monitorId, side, yNormalized);
        var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == monitorId)
            ?? System.Windows.Forms.Screen.PrimaryScreen!;
        var area = screen.WorkingArea;
        var toDip = ResolveFromDeviceScale();
        // Work-area values are in device pixels, so the window height is converted from DIPs by
        // dividing by the device-to-DIP factor. Example at 125%: toDip 0.8, Height 48 gives 60 px;
        // with a work area of top 0 and height 1040 and yNormalized 0.5, y = (1040 − 60) × 0.5 =
        // 490 px, so Top = 392 DIP.
        var y = area.Top + ((area.Height - (Height / toDip)) * Math.Clamp(yNormalized, 0, 1));
        // On the left the window's left edge meets the work-area edge; on the right its width in
        // pixels is subtracted so that its right edge meets the work-area edge.
        var x = string.Equals(side, "left", StringComparison.OrdinalIgnoreCase) ? area.Left : area.Right - (Width / toDip);
        Left = x * toDip;
        Top = y * toDip;
    }

    public void SetDockPlacement(string monitorId, string side, double yNormalized)
    {
        // A null id becomes empty, any side other than "left" in any casing becomes "right", and
        // NaN becomes the middle height.
        _dockMonitorId = monitorId ?? string.Empty;
        _dockSide = string.Equals(side, "left", StringComparison.OrdinalIgnoreCase) ? "left" : "right";
        _dockYNormalized = double.IsNaN(yNormalized) ? 0.5 : Math.Clamp(yNormalized, 0, 1);
    }

    public Point GetCenterInGlobalPixels()
    {
        var toDip = ResolveFromDeviceScale();
        // Left, Top, Width and Height are in DIPs; dividing by the device-to-DIP factor gives the
        // centre in device pixels, which Screen.FromPoint and the work area use.
        return new Point((Left + (Width / 2)) / toDip, (Top + (Height / 2)) / toDip);
    }

    public void SetLauncherInteractiveEnabled(bool enabled)
    {
        // With hit testing off the window gets no mouse events, and the MouseEnter handler also
        // checks this flag before starting the hover timer.
        IsHitTestVisible = enabled;
        if (!enabled)
        {
            _hoverTimer.Stop();
        }
    }

    /// <summary>
    /// While locked, the launcher shows itself again if something hides it.
    /// </summary>
    public void SetVisibilityLockEnabled(bool enabled) => _visibilityLocked = enabled;

    /// <summary>
    /// In passive mode the launcher dims and a hover no longer opens the menu.
    /// </summary>
    public void SetPassiveMode(bool passive)
    {
        _passive = passive;
        LauncherRoot.Opacity = passive ? 0.55 : 1;
        if (passive)
        {
            _hoverTimer.Stop();
        }
    }

    public void UpdateVisual(
        string? iconPath,
        Color color,
        bool dashed,
        double size,
        double brightness,
        string? backIconPath,
        string? timerText,
        bool idle)
    {
        ToolIcon.Source = string.IsNullOrWhiteSpace(iconPath) ? null : _imageLoader.Load(iconPath);
        BackIcon.Source = string.IsNullOrWhiteSpace(backIconPath) ? null : _imageLoader.Load(backIconPath);
        ColorRing.Stroke = new SolidColorBrush(color);
        ColorRing.StrokeDashArray = dashed ? new DoubleCollection { 2, 1.5 } : null;
        // Maps brightness 0..1 onto opacity 0.35..1; for example 0.5 gives 0.675, and values
        // outside the range are clamped to those ends.
        ColorRing.Opacity = Math.Clamp(0.35 + (0.65 * brightness), 0.35, 1);
        SizeDot.Width = size;
        SizeDot.Height = size;
        SizeDot.Fill = new SolidColorBrush(color);
        SizeDot.Visibility = idle ? Visibility.Collapsed : Visibility.Visible;
        TimerText.Text = timerText ?? string.Empty;
    }

    /// <summary>
    /// The window handle is made first, so the launcher has a PresentationSource and the real scale
    /// even before it is first shown.
    /// </summary>
    private double ResolveFromDeviceScale()
    {
        new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        // Falls back to a factor of 1, treating DIPs as pixels, when no presentation source or
        // composition target is available.
        return PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice.M11 ?? 1d;
    }

    private void OnLauncherMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The press is kept in screen coordinates because the window itself moves during a drag,
        // which would shift any window-relative position.
        _pressScreenPoint = PointToScreen(e.GetPosition(this));
        _dragging = false;
        // Capturing keeps moves and the release arriving even when the cursor leaves this small
        // window.
        CaptureMouse();
        e.Handled = true;
    }

    private void OnLauncherMouseMove(object sender, MouseEventArgs e)
    {
        // Only moves that belong to a press that started here, with the left button still down,
        // can start or continue a drag.
        if (_pressScreenPoint is not { } press || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var current = PointToScreen(e.GetPosition(this));
        // The threshold applies only until the drag starts. Example: from a press at (100,100), a
        // move to (102,103) is 3.6 px and stays a click, while (103,103) is 4.24 px and starts the
        // drag.
        if (!_dragging && (current - press).Length < DragThreshold)
        {
            return;
        }

        _dragging = true;
        _hoverTimer.Stop();
        var toDip = ResolveFromDeviceScale();
        // Centres the window on the cursor, converting the cursor from pixels to DIPs first.
        Left = (current.X * toDip) - (Width / 2);
        Top = (current.Y * toDip) - (Height / 2);
    }

    private void OnLauncherMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        // Press state is cleared before any event is raised, so a handler that reacts to the event
        // sees no drag in progress.
        var wasDragging = _dragging;
        _pressScreenPoint = null;
        _dragging = false;
        e.Handled = true;
        if (!wasDragging)
        {
            OpenRequested?.Invoke();
            return;
        }

        var center = GetCenterInGlobalPixels();
        var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)center.X, (int)center.Y));
        var area = screen.WorkingArea;
        // The side is the half of the work area that holds the centre; with a work area of left 0
        // and width 1920, a centre at x = 900 docks left.
        var side = center.X < area.Left + (area.Width / 2) ? "left" : "right";
        // Example: a centre at y = 520 on a work area of top 0 and height 1040 gives 0.5.
        // ApplyDockedPlacement applies this fraction to the height left over after the window, so
        // the window may shift a little vertically when it docks.
        var yNormalized = area.Height <= 0 ? 0.5 : Math.Clamp((center.Y - area.Top) / area.Height, 0, 1);
        ApplyDockedPlacement(screen.DeviceName, side, yNormalized);
        var docked = GetCenterInGlobalPixels();
        // The centre is read again after docking, so listeners get the snapped position and not
        // the position where the drag ended.
        DockPlacementChanged?.Invoke(new MinimalDockPlacement(_dockMonitorId, _dockSide, _dockYNormalized, docked));
        PositionChanged?.Invoke(docked);
    }

    private void HideMenuItem_OnClick(object sender, RoutedEventArgs e) => HideRequested?.Invoke();

    private void ExitMenuItem_OnClick(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();
}
