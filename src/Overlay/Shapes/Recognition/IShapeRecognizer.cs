/*
 * Attempts to recognize a shape from a processed stroke and returns the recognition result.
 */
namespace QuickPen.App.Overlay.Shapes.Recognition;

public interface IShapeRecognizer
{
    ShapeRecognitionResult TryRecognize(ProcessedStroke stroke);
}
