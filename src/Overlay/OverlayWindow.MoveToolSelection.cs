/*
 * Captures the overlay's current drawing state as a MoveToolSnapshot. It records every ink stroke
 * on the canvas with copies of its points and drawing attributes, plus any shape metadata. It also
 * records the timed-stroke elements, keeping only strokes still on the canvas, the bulk states of
 * the text, post-it, focus and counter tools, and each timed text's expiry. Points and attributes
 * are cloned so later edits to live strokes do not change the snapshot. The Stroke reference
 * itself is kept so other code can match states back to canvas strokes.
 */
using System.Windows;
using System.Windows.Ink;
using QuickPen.App.Domain;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow
{
    private MoveToolSnapshot CaptureMoveToolSnapshot()
    {
        var strokes = new List<MoveToolStrokeState>(DrawingCanvas.Strokes.Count);
        foreach (Stroke stroke in DrawingCanvas.Strokes)
        {
            // Metadata a stroke lacks is stored as null: shape text colour, the base path (copied
            // into new Points), and the four corner radii.
            strokes.Add(new MoveToolStrokeState(
                stroke,
                stroke.StylusPoints.Clone(),
                stroke.DrawingAttributes.Clone(),
                DrawableStrokeMetadata.TryGetShapeTextColorArgb(stroke, out var shapeTextColorArgb) ? shapeTextColorArgb : null,
                DrawableStrokeMetadata.HasBasePath(stroke)
                    ? DrawableStrokeMetadata.ResolveBasePath(stroke).Select(p => new Point(p.X, p.Y)).ToList()
                    : null,
                DrawableStrokeMetadata.TryGetCornerRadii(stroke, out var topLeft, out var topRight, out var bottomRight, out var bottomLeft)
                    ? new DrawableCornerRadii(topLeft, topRight, bottomRight, bottomLeft)
                    : null));
        }

        var timedStrokes = new List<MoveToolTimedStrokeElementState>(_timedStrokeElements.Count);
        foreach (var element in _timedStrokeElements)
        {
            // Drops timed entries whose stroke is no longer on the canvas, so every timed stroke
            // in the snapshot also appears in the captured stroke list; an element may still end
            // up with an empty stroke list.
            var timedStrokes2 = element.Strokes
                .Where(item => DrawingCanvas.Strokes.Contains(item.Stroke))
                .Select(item => new MoveToolTimedStrokeState(item.Stroke, item.BaseAlpha))
                .ToList();
            timedStrokes.Add(new MoveToolTimedStrokeElementState(
                timedStrokes2,
                element.CommittedAtUtc,
                element.Lifetime,
                element.FadeDuration,
                element.IsExpiring,
                element.DirectionalWipe));
        }

        // The tool states are passed in the constructor's order: text, post-it, focus, counter.
        return new MoveToolSnapshot(
            strokes,
            _textTool.CaptureBulkState(),
            _postItTool.CaptureBulkState(),
            _focusTool.CaptureBulkState(),
            _counterTool.CaptureBulkState(),
            timedStrokes,
            _timedTextElements
                .Select(item => new MoveToolTimedTextState(item.ElementId, item.ExpiresAtUtc))
                .ToList());
    }
}
