/*
 * Shows a small label with a selection's pixel size and an optional process name, placed above the
 * selection inside a viewport or just inside the selection's top edge when there is no room above.
 * Update caches the last size, text and position so the text is remeasured and the canvas position
 * is written only when they change. Hide collapses the panel and resets every cache, so the next
 * Update rebuilds the badge from scratch. TryGetCurrentBounds reads those cached values, so it
 * reports bounds only after an Update has positioned and shown the panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace QuickPen.App.Overlay;

internal sealed class SelectionSizeBadge
{
    private const double TopGapDip = 6;
    private const double FallbackBelowGapDip = 4;
    private const double ViewportPaddingDip = 2;

    private readonly Border _panel;
    private readonly TextBlock _text;
    /// <summary>
    /// The -1 sentinels never equal a size that passes Update's positive-size check, so the first
    /// Update after construction or Hide always rebuilds the text.
    /// </summary>
    private int _lastWidthPx = -1;
    private int _lastHeightPx = -1;
    private string _lastProcessNameToken = string.Empty;
    /// <summary>
    /// NaN marks "no position applied yet"; NaN compares unequal to everything, so the checks use
    /// double.IsNaN instead of equality.
    /// </summary>
    private double _lastLeft = double.NaN;
    private double _lastTop = double.NaN;

    public SelectionSizeBadge(Border panel, TextBlock text)
    {
        _panel = panel;
        _text = text;
    }

    public void Update(int widthPx, int heightPx, Rect selectionLocal, Rect viewportLocal, string processName)
    {
        // A non-positive size or an empty rectangle hides the badge and clears the caches instead
        // of showing stale text.
        if (widthPx <= 0 || heightPx <= 0 || selectionLocal.IsEmpty || viewportLocal.IsEmpty)
        {
            Hide();
            return;
        }

        var safeProcessName = string.IsNullOrWhiteSpace(processName)
            ? string.Empty
            : processName.Trim();

        if (widthPx != _lastWidthPx ||
            heightPx != _lastHeightPx ||
            !string.Equals(_lastProcessNameToken, safeProcessName, StringComparison.Ordinal))
        {
            _text.Text = string.IsNullOrWhiteSpace(safeProcessName)
                ? $"{widthPx} × {heightPx} px"
                : $"{widthPx} × {heightPx} px ({safeProcessName})";
            // A collapsed element measures as zero size, so it is switched to Hidden, which keeps
            // it invisible but lets Measure compute the real size of the new text.
            if (_panel.Visibility == Visibility.Collapsed)
            {
                _panel.Visibility = Visibility.Hidden;
            }

            // An unbounded constraint yields the text's natural size; later calls with unchanged
            // text reuse this DesiredSize without remeasuring.
            _panel.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            _lastWidthPx = widthPx;
            _lastHeightPx = heightPx;
            _lastProcessNameToken = safeProcessName;
        }

        var panelSize = _panel.DesiredSize;

        var left = selectionLocal.Left;

        // Prefer above the selection.
        var aboveTop = selectionLocal.Top - panelSize.Height - TopGapDip;
        // Despite the name, this position lies inside the selection, 4 DIP below its top edge.
        var belowTop = selectionLocal.Top + FallbackBelowGapDip;

        double preferredTop;
        // Example: selection top 20, panel height 18, viewport top 0 gives aboveTop = 20 - 18 - 6
        // = -4, which is below the threshold of 2, so the badge goes to belowTop = 24.
        if (aboveTop >= viewportLocal.Top + ViewportPaddingDip)
        {
            preferredTop = aboveTop;
        }
        else
        {
            preferredTop = belowTop;
        }

        var minLeft = viewportLocal.Left + ViewportPaddingDip;
        var maxLeft = viewportLocal.Right - panelSize.Width - ViewportPaddingDip;
        var minTop = viewportLocal.Top + ViewportPaddingDip;
        var maxTop = viewportLocal.Bottom - panelSize.Height - ViewportPaddingDip;

        // When the viewport cannot fit the panel plus padding, the minimum would exceed the
        // maximum and Math.Clamp would throw, so the badge is hidden instead.
        if (maxLeft < minLeft || maxTop < minTop)
        {
            Hide();
            return;
        }

        var clampedLeft = Math.Clamp(left, minLeft, maxLeft);
        var clampedTop = Math.Clamp(preferredTop, minTop, maxTop);

        // Whole-DIP positions keep the text on pixel boundaries, for example 12.4 becomes 12.
        var roundedLeft = Math.Round(clampedLeft);
        var roundedTop = Math.Round(clampedTop);

        // Rounded positions differ by at least 1 when they change, so the 0.1 tolerance skips only
        // repeated writes of the same value.
        if (double.IsNaN(_lastLeft) || Math.Abs(roundedLeft - _lastLeft) > 0.1)
        {
            Canvas.SetLeft(_panel, roundedLeft);
            _lastLeft = roundedLeft;
        }

        if (double.IsNaN(_lastTop) || Math.Abs(roundedTop - _lastTop) > 0.1)
        {
            Canvas.SetTop(_panel, roundedTop);
            _lastTop = roundedTop;
        }

        // Made visible only after text and position are settled, so the panel never appears with a
        // stale layout.
        _panel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns false while the panel is not visible, has never been positioned or has a zero
    /// measured size; otherwise it combines the cached position with the last measured size.
    /// </summary>
    public bool TryGetCurrentBounds(out Rect bounds)
    {
        bounds = Rect.Empty;

        if (_panel.Visibility != Visibility.Visible ||
            double.IsNaN(_lastLeft) ||
            double.IsNaN(_lastTop))
        {
            return false;
        }

        var desiredSize = _panel.DesiredSize;
        if (desiredSize.Width <= 0 || desiredSize.Height <= 0)
        {
            return false;
        }

        bounds = new(
            _lastLeft,
            _lastTop,
            desiredSize.Width,
            desiredSize.Height);
        return true;
    }

    public void Hide()
    {
        // Clearing the caches together with collapsing forces the next Update to remeasure and
        // reposition.
        _panel.Visibility = Visibility.Collapsed;
        _lastWidthPx = -1;
        _lastHeightPx = -1;
        _lastProcessNameToken = string.Empty;
        _lastLeft = double.NaN;
        _lastTop = double.NaN;
    }
}
