/*
 * An ink Stroke subclass that carries stylus points and drawing attributes like any stroke but
 * renders nothing.
 */
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;

namespace QuickPen.App.Overlay.Shapes;

/// <summary>Invisible stroke instance that draws nothing itself.</summary>
internal sealed class SolidFillProxyStroke : Stroke
{
    public SolidFillProxyStroke(StylusPointCollection stylusPoints, DrawingAttributes drawingAttributes)
        : base(stylusPoints, drawingAttributes)
    {
    }

    /// <summary>
    /// With an empty override and no base call, the stroke's own rendering is skipped entirely.
    /// </summary>
    protected override void DrawCore(DrawingContext drawingContext, DrawingAttributes drawingAttributes)
    {
        // Intentionally draws nothing.
    }
}
