/*
 * Holds nine numbered slots, each a SlotDocument of strokes, texts, post-its, counters, focus
 * regions and a background, plus the selected slot index. Slots are keyed by the decimal strings
 * "1" to "9" in the Slots dictionary, and callers get an int-keyed view through ToIndexMap and
 * write back through UpdateFromIndexMap. Normalize repairs an instance whose properties were set
 * from outside: it forces the schema version, clamps the selection and rebuilds the dictionary so
 * every in-range key exists and stray keys are dropped. EnsureDocumentDefaults fills a null
 * document or background, so documents read back through these paths have a non-null Background.
 */
namespace QuickPen.App.Domain;

public sealed class SlotsState
{
    /// <summary>
    /// Normalize overwrites SchemaVersion with this value whatever it held before; no conversion
    /// between versions happens here.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public const int MinSlotIndex = 1;
    public const int MaxSlotIndex = 9;
    /// <summary>
    /// The range is inclusive: 9 - 1 + 1 = 9 slots.
    /// </summary>
    public const int SlotCount = MaxSlotIndex - MinSlotIndex + 1;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    /// <summary>
    /// The setter does not range-check; only Normalize and UpdateFromIndexMap clamp the value.
    /// </summary>
    public int SelectedSlot { get; set; } = 1;
    public bool SlotsToolVisible { get; set; }
    /// <summary>
    /// The setter accepts a dictionary with missing or extra keys, which stays that way until
    /// Normalize rebuilds it.
    /// </summary>
    public Dictionary<string, SlotDocument> Slots { get; set; } = CreateDefaultSlots();

    /// <summary>
    /// Restores the slot invariants: keys "1" to "9" all present, each with a non-null document and
    /// background.
    /// </summary>
    public void Normalize()
    {
        SchemaVersion = CurrentSchemaVersion;
        // Clamps rather than resets, so a selected slot of 0 becomes 1 and 12 becomes 9.
        SelectedSlot = ClampSlotIndex(SelectedSlot);

        // Starting from a full default set means slots absent from the input become empty
        // documents instead of missing keys.
        var normalized = CreateDefaultSlots();
        foreach (var entry in Slots)
        {
            // Keys that are not integers or fall outside 1..9, such as "0", "10" or "a", are
            // dropped; int.TryParse also accepts forms like "03" or " 3", which land on key "3".
            if (!int.TryParse(entry.Key, out var parsed) || parsed < MinSlotIndex || parsed > MaxSlotIndex)
            {
                continue;
            }

            // parsed.ToString() canonicalises the key; when two input keys parse to the same
            // index, the one enumerated last wins. Documents are reused, not copied, and may be
            // filled in place.
            normalized[parsed.ToString()] = EnsureDocumentDefaults(entry.Value);
        }

        Slots = normalized;
    }

    /// <summary>
    /// Returns exactly one entry for each index 1..9, whether or not Slots has that key.
    /// </summary>
    public IReadOnlyDictionary<int, SlotDocument> ToIndexMap()
    {
        var byIndex = new Dictionary<int, SlotDocument>(SlotCount);
        for (var i = MinSlotIndex; i <= MaxSlotIndex; i++)
        {
            var key = i.ToString();
            // A missing key or null entry yields a new document that is not written back into
            // Slots; an existing document is returned as the same instance, so edits to it change
            // this state.
            byIndex[i] = Slots.TryGetValue(key, out var document)
                ? EnsureDocumentDefaults(document)
                : new SlotDocument();
        }

        return byIndex;
    }

    /// <summary>
    /// Inverse of ToIndexMap: it replaces all slots, and any index absent from byIndex is reset to
    /// an empty document rather than keeping its old content.
    /// </summary>
    public void UpdateFromIndexMap(int selectedSlot, IReadOnlyDictionary<int, SlotDocument> byIndex)
    {
        SelectedSlot = ClampSlotIndex(selectedSlot);
        Slots = CreateDefaultSlots();
        foreach (var entry in byIndex)
        {
            // Out-of-range keys are skipped without error, e.g. entries for 0 or 10 have no
            // effect.
            if (entry.Key < MinSlotIndex || entry.Key > MaxSlotIndex)
            {
                continue;
            }

            // The caller's document instance is stored after its defaults are filled, not a copy.
            Slots[entry.Key.ToString()] = EnsureDocumentDefaults(entry.Value);
        }
    }

    private static int ClampSlotIndex(int slotIndex)
    {
        // Example: -3 gives 1, 5 stays 5, 42 gives 9.
        return Math.Clamp(slotIndex, MinSlotIndex, MaxSlotIndex);
    }

    private static Dictionary<string, SlotDocument> CreateDefaultSlots()
    {
        // Builds keys "1" through "9" with ordinal comparison, each mapped to its own new
        // document.
        return Enumerable.Range(MinSlotIndex, SlotCount)
            .ToDictionary(index => index.ToString(), _ => new SlotDocument(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Mutates and returns a non-null argument; for null it returns a fresh document, which the
    /// caller must store for it to persist.
    /// </summary>
    private static SlotDocument EnsureDocumentDefaults(SlotDocument document)
    {
        document ??= new SlotDocument();
        document.Background ??= new SlotBackgroundSnapshot();
        return document;
    }
}

/// <summary>
/// Content of one slot; lists start empty and selection ids start null.
/// </summary>
public sealed class SlotDocument
{
    public byte[] StrokeIsfBytes { get; set; } = Array.Empty<byte>();
    public List<SlotTimedStrokeElementSnapshot> TimedStrokes { get; set; } = new();
    public List<SlotTimedTextSnapshot> TimedTexts { get; set; } = new();
    public List<SlotTextSnapshot> TextItems { get; set; } = new();
    public Guid? SelectedTextId { get; set; }
    public List<SlotPostItSnapshot> PostItItems { get; set; } = new();
    public Guid? SelectedPostItId { get; set; }
    public List<SlotCounterSnapshot> CounterItems { get; set; } = new();
    public Guid? SelectedCounterId { get; set; }
    /// <summary>
    /// Counter defaults: the preview number starts at 1 and the next body radius at 18, the same as
    /// SlotCounterSnapshot.BodyRadius.
    /// </summary>
    public int CounterPreviewNumber { get; set; } = 1;
    public bool CounterPreviewNumberOverridden { get; set; }
    public double CounterNextBodyRadius { get; set; } = 18;
    public List<SlotFocusRegionSnapshot> FocusRegions { get; set; } = new();
    public Guid? SelectedFocusRegionId { get; set; }
    public int FocusNextZOrder { get; set; } = 1;
    public SlotBackgroundSnapshot Background { get; set; } = new();

    /// <summary>
    /// Selection ids, counter preview settings and FocusNextZOrder do not count as content; only
    /// stroke bytes, list entries or a non-None background do.
    /// </summary>
    public bool HasAnyContent()
    {
        // StrokeIsfBytes and Background are null-checked, e.g. null?.Length gives null and null >
        // 0 is false, but the lists are read directly and must be non-null.
        return (StrokeIsfBytes?.Length > 0) ||
               TimedStrokes.Count > 0 ||
               TimedTexts.Count > 0 ||
               TextItems.Count > 0 ||
               PostItItems.Count > 0 ||
               CounterItems.Count > 0 ||
               FocusRegions.Count > 0 ||
               (Background?.Type ?? BackgroundType.None) != BackgroundType.None;
    }
}

/// <summary>
/// Only Type is consulted by HasAnyContent, so the other fields alone never make a slot count as
/// non-empty.
/// </summary>
public sealed class SlotBackgroundSnapshot
{
    public BackgroundType Type { get; set; }
    public BackgroundWindowLayerMode LayerMode { get; set; } = BackgroundWindowLayerMode.OnTop;
    /// <summary>
    /// unchecked is required because the literal exceeds int.MaxValue; the cast keeps the bit
    /// pattern.
    /// </summary>
    public int SolidColorArgb { get; set; } = unchecked((int)0xFFFFFFFF);
    public double SolidAlpha { get; set; } = 1.0;
    public double SolidBrightness { get; set; } = 1.0;
    public double PatternAlpha { get; set; } = 1.0;
    public double BoundsX { get; set; }
    public double BoundsY { get; set; }
    public double BoundsWidth { get; set; }
    public double BoundsHeight { get; set; }
}

public sealed class SlotTimedStrokeElementSnapshot
{
    public List<SlotTimedStrokeSnapshot> Strokes { get; set; } = new();
    public DateTime CommittedAtUtc { get; set; }
    public TimeSpan Lifetime { get; set; }
    public TimeSpan FadeDuration { get; set; }
    public bool IsExpiring { get; set; }
    public bool DirectionalWipe { get; set; }
}

public sealed class SlotTimedStrokeSnapshot
{
    public int StrokeIndex { get; set; }
    public byte BaseAlpha { get; set; }
}

public sealed class SlotTimedTextSnapshot
{
    public Guid ElementId { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
}

/// <summary>
/// Mirrors TextElement field for field, except that color is a packed ARGB int instead of
/// System.Drawing.Color; its default color and FontId are set independently of TextElement's.
/// </summary>
public sealed class SlotTextSnapshot
{
    public Guid Id { get; set; }
    public string Text { get; set; } = string.Empty;
    public double AnchorX { get; set; }
    public double AnchorY { get; set; }
    public double RotationAngleDegrees { get; set; }
    public TextAlignmentMode Alignment { get; set; }
    public TextElementStyle Style { get; set; }
    public double FontSize { get; set; } = 24;
    public int ColorArgb { get; set; } = unchecked((int)0xFFFF0000);
    public DrawingFontId FontId { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public InputLabelMouseIconKind InputMouseIcon { get; set; }
    public double BackgroundOffsetX { get; set; }
    public double BackgroundOffsetY { get; set; }
    public double BackgroundWidth { get; set; }
    public double BackgroundHeight { get; set; }
    public bool HasCustomBackgroundBounds { get; set; }
    public bool IsSelected { get; set; }
}

public sealed class SlotCounterSnapshot
{
    public Guid Id { get; set; }
    public int Number { get; set; }
    public string UserText { get; set; } = string.Empty;
    public int ColorArgb { get; set; } = unchecked((int)0xFFFFFFFF);
    public double BodyRadius { get; set; } = 18;
    public double BodyX { get; set; }
    public double BodyY { get; set; }
    public double LabelOffsetX { get; set; } = 28;
    public double LabelOffsetY { get; set; }
    public bool HasCustomLabelOffset { get; set; }
    public DrawingFontId FontId { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    /// <summary>
    /// Each counter owns its own list of arrows.
    /// </summary>
    public List<SlotCounterArrowSnapshot> Arrows { get; set; } = new();
    public bool IsSelected { get; set; }
}

public sealed class SlotPostItSnapshot
{
    public Guid Id { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double RotationAngleDegrees { get; set; }
    public double TitleFontSize { get; set; }
    public double BodyFontSize { get; set; }
    public int ColorArgb { get; set; } = unchecked((int)0xFFFFEB3B);
    public float Alpha { get; set; } = 1f;
    public float Brightness { get; set; } = 1f;
    /// <summary>
    /// Stored as a plain int; its allowed values are not defined in this type.
    /// </summary>
    public int TextColorMode { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public bool IsVisible { get; set; } = true;
    public bool IsSelected { get; set; }
}

public sealed class SlotCounterArrowSnapshot
{
    public Guid Id { get; set; }
    public double TipX { get; set; }
    public double TipY { get; set; }
    /// <summary>
    /// ControlX and ControlY are nullable independently; nothing here requires both to be set or
    /// both null.
    /// </summary>
    public double? ControlX { get; set; }
    public double? ControlY { get; set; }
}

public sealed class SlotFocusRegionSnapshot
{
    /// <summary>
    /// Id and CreationTimeUtc get a new Guid and the current UTC time at construction, so every new
    /// instance differs until stored values are assigned over them.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string MonitorId { get; set; } = string.Empty;
    public FocusMode Mode { get; set; }
    public int BlurPercent { get; set; } = 50;
    public List<FocusPoint> PolygonPoints { get; set; } = new();
    public FocusMonitorBounds MonitorBounds { get; set; }
    public int? MaskColorArgb { get; set; }
    /// <summary>
    /// Unlike StrokeIsfBytes, this may be null, so a region can carry no image bytes.
    /// </summary>
    public byte[]? SnapshotPngBytes { get; set; }
    public double SnapshotX { get; set; }
    public double SnapshotY { get; set; }
    public double SnapshotWidth { get; set; }
    public double SnapshotHeight { get; set; }
    public double SnapshotOriginalWidth { get; set; }
    public double SnapshotOriginalHeight { get; set; }
    public bool SnapshotTransformEnabled { get; set; }
    public double SnapshotAlpha { get; set; } = 1;
    /// <summary>
    /// Defaults to 0, while SlotDocument.FocusNextZOrder starts at 1.
    /// </summary>
    public int ZOrder { get; set; }
    public DateTime CreationTimeUtc { get; set; } = DateTime.UtcNow;
}
