/*
 * Immutable outcome of one recognizer: shape type, confidence and control points whose meaning
 * depends on the type, such as two bounding corners for an ellipse.
 */
using System.Collections.Generic;
using System.Windows;

namespace QuickPen.App.Overlay.Shapes.Recognition;

public sealed class ShapeRecognitionResult
{
    /// <summary>
    /// Shared empty result with zero confidence, so any positive candidate beats it.
    /// </summary>
    public static readonly ShapeRecognitionResult None = new(RecognizedShapeType.None, 0, System.Array.Empty<Point>(), 0);

    public ShapeRecognitionResult(
        RecognizedShapeType type,
        double confidence,
        IReadOnlyList<Point> controlPoints,
        double cornerRadius = 0)
    {
        Type = type;
        Confidence = confidence;
        ControlPoints = controlPoints;
        CornerRadius = cornerRadius;
    }

    public RecognizedShapeType Type { get; }
    public double Confidence { get; }
    public IReadOnlyList<Point> ControlPoints { get; }

    /// <summary>
    /// Rounded-rectangle corner radius in stroke units. Zero for all other shapes.
    /// </summary>
    public double CornerRadius { get; }
}
