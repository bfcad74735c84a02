/*
 * Immutable value pairing a monitor name and side with a normalized Y and a pixel center.
 */
using System.Windows;

namespace QuickPen.App.Overlay;

public readonly record struct MinimalDockPlacement(
    string MonitorDeviceName,
    string Side,
    double YNormalized,
    Point CenterPixels);
