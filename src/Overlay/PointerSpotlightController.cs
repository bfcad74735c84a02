/*
 * Dims the canvas layer with translucent black, leaving a clear circle around the pointer. The
 * mask is one Path over a geometry group of a full-layer rectangle and an ellipse. Even-odd fill
 * leaves the ellipse unfilled. The mask shows only while both the enabled and hotkey flags are
 * set. Update does nothing while hidden, so call it after enabling to place the circle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QuickPen.App.Overlay;
internal sealed class PointerSpotlightController
{
    private const double MinRadiusDip = 64;
    private const double RadiusScaleByHeight = 0.105;

    private static readonly SolidColorBrush OverlayBrush = CreateOverlayBrush();

    private readonly Canvas _layer;
    private readonly Func<Point, Point> _globalPixelsToWindowDip;
    private readonly System.Windows.Shapes.Path _maskPath;
    private readonly RectangleGeometry _fullscreenGeometry = new();
    private readonly EllipseGeometry _spotlightGeometry = new();
    /// <summary>
    /// Even-odd fill treats the area covered by both the rectangle and the ellipse as outside,
    /// which cuts the hole.
    /// </summary>
    private readonly GeometryGroup _maskGeometry = new() { FillRule = FillRule.EvenOdd };
    private bool _isEnabled;
    private bool _isHotkeyActive;

    public PointerSpotlightController(Canvas layer, Func<Point, Point> globalPixelsToWindowDip)
    {
        _layer = layer;
        _globalPixelsToWindowDip = globalPixelsToWindowDip;

        _maskGeometry.Children.Add(_fullscreenGeometry);
        _maskGeometry.Children.Add(_spotlightGeometry);

        _maskPath = new System.Windows.Shapes.Path
        {
            Data = _maskGeometry,
            Fill = OverlayBrush,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };

        _layer.Children.Add(_maskPath);
        // Puts the mask above sibling children with a lower ZIndex.
        Panel.SetZIndex(_maskPath, 420);
    }

    public void SetEnabled(bool enabled)
    {
        if (_isEnabled == enabled)
        {
            return;
        }

        _isEnabled = enabled;
        UpdateVisibility();
    }

    public void SetHotkeyActive(bool active)
    {
        if (_isHotkeyActive == active)
        {
            return;
        }

        _isHotkeyActive = active;
        UpdateVisibility();
    }

    public void Update(Point cursorGlobalPixels)
    {
        if (!_isEnabled || !_isHotkeyActive)
        {
            return;
        }

        // Before layout, ActualWidth and ActualHeight are 0, so the rectangle is kept at least
        // 1x1.
        var width = Math.Max(1, _layer.ActualWidth);
        var height = Math.Max(1, _layer.ActualHeight);
        _fullscreenGeometry.Rect = new Rect(0, 0, width, height);

        var cursorDip = _globalPixelsToWindowDip(cursorGlobalPixels);
        // The radius is 10.5% of the layer height, with a floor of 64 DIP. A height of 1080 gives
        // 113.4, while a height of 500 gives 52.5, so 64 is used.
        var radiusDip = Math.Max(MinRadiusDip, height * RadiusScaleByHeight);

        _spotlightGeometry.Center = cursorDip;
        _spotlightGeometry.RadiusX = radiusDip;
        _spotlightGeometry.RadiusY = radiusDip;
    }

    private void UpdateVisibility()
    {
        _maskPath.Visibility = _isEnabled && _isHotkeyActive
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private static SolidColorBrush CreateOverlayBrush()
    {
        var brush = new SolidColorBrush(Color.FromArgb(178, 0, 0, 0));
        // Freezing makes the shared static brush immutable, so any thread can use it.
        brush.Freeze();
        return brush;
    }
}
