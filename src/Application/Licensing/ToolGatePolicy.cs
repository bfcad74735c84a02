using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Domain;
using QuickPen.App.Domain.Licensing;

namespace QuickPen.App.Application.Licensing;

/// <summary>
/// Which tools the current plan allows. A tool with no required feature is always allowed; the
/// radial menu shows the rest locked.
/// </summary>
public sealed class ToolGatePolicy
{
    private static readonly IReadOnlyDictionary<ToolId, Feature> RequiredFeatureByTool = new Dictionary<ToolId, Feature>
    {
        [ToolId.Counter] = Feature.Counter,
        [ToolId.LabelText] = Feature.LabelText,
        [ToolId.LabelTextLeft] = Feature.LabelText,
        [ToolId.LabelTextCenter] = Feature.LabelText,
        [ToolId.LabelTextRight] = Feature.LabelText,
        [ToolId.PostIt] = Feature.PostIt,
        [ToolId.Focus] = Feature.FocusTools,
        [ToolId.FocusBlur] = Feature.FocusTools,
        [ToolId.FocusSpotlight] = Feature.FocusTools,
        [ToolId.FocusMask] = Feature.FocusTools,
        [ToolId.FocusSnapshot] = Feature.FocusTools,
        [ToolId.ShapeCircleFilled] = Feature.FilledShapes,
        [ToolId.ShapeRectangleFilled] = Feature.FilledShapes,
        [ToolId.ShapeMultiPointFilled] = Feature.FilledShapes,
        [ToolId.HighlighterMultiPoint] = Feature.HighlighterMultiPoint,
        [ToolId.ScreenshotVideo] = Feature.VideoRecording,
        [ToolId.ScreenshotGif] = Feature.GifRecording,
        [ToolId.ScreenshotOcr] = Feature.Ocr
    };

    /// <summary>
    /// The radial sub-option ids of the gated tools, with their feature.
    /// </summary>
    private static readonly IReadOnlyList<(string OptionId, Feature Feature)> GatedRadialOptions =
    [
        ("highlighter_multipoint", Feature.HighlighterMultiPoint),
        ("shape_circle_filled", Feature.FilledShapes),
        ("shape_rectangle_filled", Feature.FilledShapes),
        ("shape_multipoint_filled", Feature.FilledShapes),
        ("label_text_left", Feature.LabelText),
        ("label_text_center", Feature.LabelText),
        ("label_text_right", Feature.LabelText),
        ("post_it", Feature.PostIt),
        ("focus_blur", Feature.FocusTools),
        ("focus_spotlight", Feature.FocusTools),
        ("focus_mask", Feature.FocusTools),
        ("focus_snapshot", Feature.FocusTools),
        ("screenshot_video", Feature.VideoRecording),
        ("screenshot_gif", Feature.GifRecording),
        ("screenshot_ocr", Feature.Ocr)
    ];

    private static readonly IReadOnlyList<(RadialMenuSector Sector, Feature Feature)> GatedMainSectors =
    [
        (RadialMenuSector.Counter, Feature.Counter),
        (RadialMenuSector.LabelText, Feature.LabelText),
        (RadialMenuSector.PostIt, Feature.PostIt),
        (RadialMenuSector.Focus, Feature.FocusTools)
    ];

    private readonly ILicenseStateProvider _licenseStateProvider;

    public ToolGatePolicy(ILicenseStateProvider licenseStateProvider)
    {
        _licenseStateProvider = licenseStateProvider ?? throw new ArgumentNullException(nameof(licenseStateProvider));
    }

    public static Feature? GetRequiredFeature(ToolId toolId) =>
        RequiredFeatureByTool.TryGetValue(toolId, out var feature) ? feature : null;

    public bool IsAllowed(ToolId toolId) =>
        GetRequiredFeature(toolId) is not { } feature || _licenseStateProvider.Capabilities.IsFeatureEnabled(feature);

    public IReadOnlyList<string> GetLockedRadialOptionIds() =>
        GatedRadialOptions.Where(item => !_licenseStateProvider.Capabilities.IsFeatureEnabled(item.Feature)).Select(item => item.OptionId).ToList();

    public IReadOnlyList<RadialMenuSector> GetLockedMainSectors() =>
        GatedMainSectors.Where(item => !_licenseStateProvider.Capabilities.IsFeatureEnabled(item.Feature)).Select(item => item.Sector).ToList();
}
