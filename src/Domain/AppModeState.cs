using System.Drawing;

namespace QuickPen.App.Domain;

/// <summary>
/// The live drawing state that AppModeStore changes; its starting values match a fresh
/// AppPreferencesSnapshot, with no tool active.
/// </summary>
public sealed class AppModeState
{
    public DrawingTool CurrentTool { get; set; } = DrawingTool.Idle;
    public Color CurrentColor { get; set; } = Color.FromArgb(0xE5, 0x39, 0x35);
    public double CurrentOpacity { get; set; } = 1;
    public double CurrentBrightness { get; set; } = 1;
    public double BrushSize { get; set; } = 3;
    public double HighlighterSize { get; set; } = 14;
    public double ShapeBrushSize { get; set; } = 3;
    public double PostItDefaultSize { get; set; } = 160;
    public bool PostItLayerVisible { get; set; } = true;
    public int FocusBlurPercent { get; set; } = 50;
    public DrawingLifetimeOption DrawingLifetime { get; set; }
    public ScreenFreezeMode ScreenFreezeMode { get; set; } = ScreenFreezeMode.Locked;
    public StrokeStyle StrokeStyle { get; set; }
    public bool DrawingsVisible { get; set; } = true;
    public bool LayoutEditMode { get; set; }
    public bool LayoutDefaultsSeeded { get; set; }
    public HashSet<string> HiddenLayoutItems { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<DrawingTool, string> SubToolSelections { get; } = new();
    public bool MouseHighlightEnabled { get; set; }
    public bool PointerSpotlightEnabled { get; set; }
    public bool AutoUpdateOnStartup { get; set; } = true;
    public bool InstallAlphaReleases { get; set; }
    public bool InstallBetaReleases { get; set; }
}
