using System.Collections.Generic;
using System.Linq;
using QuickPen.App.Overlay.Shapes.Recognition.Recognizers;

namespace QuickPen.App.Overlay.Shapes.Recognition;

/// <summary>
/// Runs all shape recognizers against a raw stroke captured by the
/// transparent overlay's freehand-ink mode, and returns the single
/// highest-confidence result.
/// </summary>
public sealed class ShapeRecognitionService
{
    /// <summary>
    /// Minimum confidence required before the caller should replace the raw
    /// stroke with a recognized shape. Below this, the raw ink is left alone.
    /// </summary>
    public const double ConfidenceThreshold = 0.75;

    /// <summary>
    /// Order matters only for ties: a later recognizer must score strictly higher to replace an
    /// earlier one.
    /// </summary>
    private readonly IReadOnlyList<IShapeRecognizer> _recognizers;

    public ShapeRecognitionService()
        : this(DefaultRecognizers())
    {
    }

    public ShapeRecognitionService(IReadOnlyList<IShapeRecognizer> recognizers)
    {
        _recognizers = recognizers;
    }

    public static IReadOnlyList<IShapeRecognizer> DefaultRecognizers() =>
    [
        new LineRecognizer(),
        new CurvedArrowRecognizer(),
        new CurvedLineRecognizer(),
        new EllipseRecognizer(),
        new RectangleRecognizer(),
        new RoundedRectangleRecognizer(),
        new GenericClosedShapeRecognizer(),
    ];

    public ShapeRecognitionResult Recognize(IReadOnlyList<System.Windows.Point> rawStroke)
    {
        // Null, empty and single-point strokes yield None, which also keeps ProcessedStroke from
        // receiving null.
        if (rawStroke is null || rawStroke.Count < 2)
            return ShapeRecognitionResult.None;

        var processed = new ProcessedStroke(rawStroke);
        // Degenerate strokes stop here, although each recognizer also checks IsDegenerate when
        // called with a stroke from elsewhere.
        if (processed.IsDegenerate)
            return ShapeRecognitionResult.None;

        var best = ShapeRecognitionResult.None;
        foreach (var recognizer in _recognizers)
        {
            // Every recognizer runs; there is no early exit even on a high score.
            var candidate = recognizer.TryRecognize(processed);
            if (candidate.Type == RecognizedShapeType.None)
                continue;

            // Strict comparison keeps the first of equal scores, and a candidate with zero
            // confidence never wins.
            if (candidate.Confidence > best.Confidence)
                best = candidate;
        }

        return best;
    }

    /// <summary>
    /// Convenience wrapper that returns true when the top recognized shape is
    /// confident enough to replace the raw ink.
    /// </summary>
    public bool TryRecognize(IReadOnlyList<System.Windows.Point> rawStroke, out ShapeRecognitionResult result)
    {
        result = Recognize(rawStroke);
        // Confidence exactly at the threshold counts as accepted.
        return result.Type != RecognizedShapeType.None && result.Confidence >= ConfidenceThreshold;
    }
}
