/*
 * Serializable bag of user preferences whose initializers are the values a freshly constructed
 * snapshot carries. AppModeStore writes and reads only part of it: sizes, toggles, stroke style,
 * color, hidden layout items, per-tool styles and sub-tool selections. The other fields, such as
 * shortcuts, language, font, text flags and recording quality, are untouched by that export and
 * import.
 */
namespace QuickPen.App.Domain;

public sealed class AppPreferencesSnapshot
{
    /// <summary>
    /// Defaults to 1, while AppModeStore exports 2.
    /// </summary>
    public int Version { get; set; } = 1;
    public double BrushSize { get; set; } = 3;
    public double HighlighterSize { get; set; } = 14;
    public double ShapeBrushSize { get; set; } = 3;
    public double PostItDefaultSize { get; set; } = 160;
    public bool PostItLayerVisible { get; set; } = true;
    public int FocusBlurPercent { get; set; } = 50;
    public DrawingLifetimeOption DrawingLifetime { get; set; }
    public ScreenFreezeMode ScreenFreezeMode { get; set; } = ScreenFreezeMode.Locked;
    public bool LayoutDefaultsSeeded { get; set; }
    public bool AutoUpdateOnStartup { get; set; } = true;
    public bool InstallAlphaReleases { get; set; }
    public bool InstallBetaReleases { get; set; }
    public VideoRecordingQuality VideoRecordingQuality { get; set; } = VideoRecordingQuality.High;
    public bool MouseHighlightEnabled { get; set; }
    public bool PointerSpotlightEnabled { get; set; }
    /// <summary>
    /// Unified line style: <see cref="StrokeStyle.Solid"/> or <see cref="StrokeStyle.Dashed"/>.
    /// Legacy per-tool flags still map when present.
    /// </summary>
    public StrokeStyle StrokeStyle { get; set; }

    /// <summary>Legacy v1 Pen flag; mapped into <see cref="StrokeStyle"/> on load.</summary>
    public bool PenDashedEnabled { get; set; }

    /// <summary>Legacy v1 Shape flag; mapped into <see cref="StrokeStyle"/> on load.</summary>
    public bool ShapeDashedEnabled { get; set; }

    public bool MinimalModeHidden { get; set; }

    public double MinimalModeCenterX { get; set; } = double.NaN;

    public double MinimalModeCenterY { get; set; } = double.NaN;

    public string MinimalModeDockMonitorId { get; set; } = string.Empty;

    public string MinimalModeDockSide { get; set; } = "right";

    public double MinimalModeDockYNormalized { get; set; } = 0.5;

    public int EyedropperSlotColorArgb { get; set; } = unchecked((int)0xFFE53935u);

    public List<string> HiddenLayoutItems { get; set; } = new();
    /// <summary>
    /// Keys are DrawingTool names, parsed case-insensitively on import; names that do not parse or
    /// whose tool lacks style support are skipped.
    /// </summary>
    public Dictionary<string, ToolStylePreferenceSnapshot> StyleByTool { get; set; } = new();
    public Dictionary<string, string> SubToolSelections { get; set; } = new();
    /// <summary>
    /// Null means no packed color was saved, so import falls back to the Pen style's R, G and B
    /// when they are nonzero.
    /// </summary>
    public int? CurrentColorArgb { get; set; }
    public bool TextBoldEnabled { get; set; }
    public bool TextItalicEnabled { get; set; }
    public bool TextUnderlineEnabled { get; set; }
    public Dictionary<string, ShortcutBindingSnapshot> Shortcuts { get; set; } = new();
    public CaptureSelectionBookmarksSnapshot CaptureSelectionBookmarks { get; set; } = new();
    public string Language { get; set; } = "en";
    public DrawingFontId ActiveFontId { get; set; } = DrawingFontId.ArchitectsDaughter;
}

/// <summary>
/// R, G and B are read only from the Pen group's entry, as a color fallback; AppModeStore's export
/// leaves them at 0.
/// </summary>
public sealed class ToolStylePreferenceSnapshot
{
    public byte R { get; set; }
    public byte G { get; set; }
    public byte B { get; set; }
    public double Opacity { get; set; } = 1.0;
    public double Brightness { get; set; } = 1.0;
}

public sealed class ShortcutBindingSnapshot
{
    public string? Local { get; set; }
    public string? Global { get; set; }
}
