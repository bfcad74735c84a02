/*
 * Features passed to IPlanCapabilities.IsFeatureEnabled to check whether the current plan allows
 * them.
 */
namespace QuickPen.App.Domain.Licensing;

public enum Feature
{
    VideoRecording,
    GifRecording,
    AutoCapture,
    UnlimitedSavedSelections,
    Counter,
    LabelText,
    PostIt,
    FocusTools,
    FilledShapes,
    HighlighterMultiPoint,
    Ocr
}
