/*
 * Holds the app's live drawing and settings state in one AppModeState and routes changes through
 * setter methods, many of which skip writes that change nothing and raise PreferencesChanged after
 * a real change. Opacity and brightness are kept per style group. SetTool saves the outgoing
 * tool's values and restores the incoming group's values. Values set while a tool without style
 * support is active are queued for the next tool that has it. ExportPreferencesSnapshot and
 * ImportPreferencesSnapshot convert the state to and from AppPreferencesSnapshot, and import
 * clamps sizes and percentages into the limits declared here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace QuickPen.App.Domain;

public sealed class AppModeStore
{
    /// <summary>
    /// Written into every exported snapshot; ImportPreferencesSnapshot does not read the Version it
    /// receives.
    /// </summary>
    private const int CurrentPreferencesVersion = 2;
    /// <summary>
    /// Range for pen, shape and highlighter sizes, used by TrySetToolSize and on import; stepping
    /// by ToolSizeStep from 72 clamps back to 72.
    /// </summary>
    public const double MinToolSize = 1;
    public const double MaxToolSize = 72;
    public const double ToolSizeStep = 1;
    /// <summary>
    /// Separate, wider size range used only for PostIt.
    /// </summary>
    public const double MinPostItSize = 64;
    public const double MaxPostItSize = 480;
    /// <summary>
    /// Focus blur moves in steps of 10 within 10 to 100, so from 50 five decrements reach the
    /// floor.
    /// </summary>
    public const int MinFocusBlurPercent = 10;
    public const int MaxFocusBlurPercent = 100;
    public const int FocusBlurStepPercent = 10;

    /// <summary>
    /// Per-group opacity and brightness, both expected in 0 to 1.
    /// </summary>
    private readonly record struct ToolStyleSnapshot(double Opacity, double Brightness);

    /// <summary>
    /// Used when a style group is first selected and has no saved entry: full opacity and unscaled
    /// brightness.
    /// </summary>
    private static readonly ToolStyleSnapshot DefaultToolStyle = new(1, 1);
    /// <summary>
    /// Keyed only by the group owner from ResolveStyleOwner, never by the individual tool, so tools
    /// in one group share a single entry.
    /// </summary>
    private readonly Dictionary<DrawingTool, ToolStyleSnapshot> _styleByTool = new();
    /// <summary>
    /// Set by PersistCurrentStyleOrQueue when opacity or brightness changes while the current tool
    /// lacks style support; SetTool consumes and clears it. It is not exported.
    /// </summary>
    private ToolStyleSnapshot? _pendingStyleForNextDrawingTool;

    /// <summary>
    /// Raised synchronously on the caller's thread after each persisted change, so handlers see the
    /// already updated State.
    /// </summary>
    public event Action? PreferencesChanged;

    public AppModeState State { get; } = new();

    /// <summary>
    /// Saving before switching matters: without it, edits made on the outgoing tool would be lost
    /// when the incoming group's style is applied. Example: Pen at opacity 0.4 switching to
    /// ShapeCircle stores (0.4, brightness) under Pen, then applies ShapeLine's saved entry or (1,
    /// 1).
    /// </summary>
    public void SetTool(DrawingTool tool)
    {
        if (ToolSupportsStyle(State.CurrentTool))
        {
            _styleByTool[ResolveStyleOwner(State.CurrentTool)] = CaptureCurrentStyle();
        }

        State.CurrentTool = tool;

        // Tools outside ToolSupportsStyle keep the current opacity and brightness unchanged and
        // leave any queued style waiting.
        if (!ToolSupportsStyle(tool))
        {
            NotifyPreferencesChanged();
            return;
        }

        // Precedence is queued style, then the group's saved style, then DefaultToolStyle.
        var style = _pendingStyleForNextDrawingTool
            ?? (_styleByTool.TryGetValue(ResolveStyleOwner(tool), out var cached)
                ? cached
                : DefaultToolStyle);

        if (_pendingStyleForNextDrawingTool.HasValue)
        {
            // A queued style overwrites the group's saved entry, so a value chosen on a non-style
            // tool carries onto the next style tool.
            _styleByTool[ResolveStyleOwner(tool)] = style;
            _pendingStyleForNextDrawingTool = null;
        }
        else if (!_styleByTool.ContainsKey(ResolveStyleOwner(tool)))
        {
            // Records the default on first use so later exports include this group.
            _styleByTool[ResolveStyleOwner(tool)] = style;
        }

        ApplyStyle(style);
        NotifyPreferencesChanged();
    }

    /// <summary>
    /// Raises no PreferencesChanged, and DrawingsVisible is not among the fields
    /// ExportPreferencesSnapshot writes.
    /// </summary>
    public void ToggleDrawingsVisibility()
    {
        State.DrawingsVisible = !State.DrawingsVisible;
    }

    public void TogglePostItLayerVisibility()
    {
        State.PostItLayerVisible = !State.PostItLayerVisible;
        NotifyPreferencesChanged();
    }

    public void SetDrawingLifetime(DrawingLifetimeOption lifetime)
    {
        if (State.DrawingLifetime == lifetime)
        {
            return;
        }

        State.DrawingLifetime = lifetime;
        NotifyPreferencesChanged();
    }

    public void SetMouseHighlightEnabled(bool enabled)
    {
        if (State.MouseHighlightEnabled == enabled)
        {
            return;
        }

        State.MouseHighlightEnabled = enabled;
        NotifyPreferencesChanged();
    }

    public void SetPointerSpotlightEnabled(bool enabled)
    {
        if (State.PointerSpotlightEnabled == enabled)
        {
            return;
        }

        State.PointerSpotlightEnabled = enabled;
        NotifyPreferencesChanged();
    }

    public void SetStrokeStyle(StrokeStyle strokeStyle)
    {
        if (State.StrokeStyle == strokeStyle)
        {
            return;
        }

        State.StrokeStyle = strokeStyle;
        NotifyPreferencesChanged();
    }

    /// <summary>Prefer <see cref="SetStrokeStyle"/>. Kept for callers that still toggle dash explicitly.</summary>
    public void SetPenDashedEnabled(bool enabled)
        => SetStrokeStyle(enabled ? StrokeStyle.Dashed : StrokeStyle.Solid);

    /// <summary>Prefer <see cref="SetStrokeStyle"/>. Kept for callers that still toggle dash explicitly.</summary>
    public void SetShapeDashedEnabled(bool enabled)
        => SetStrokeStyle(enabled ? StrokeStyle.Dashed : StrokeStyle.Solid);

    public void SetScreenFreezeMode(ScreenFreezeMode mode)
    {
        if (State.ScreenFreezeMode == mode)
        {
            return;
        }

        State.ScreenFreezeMode = mode;
        NotifyPreferencesChanged();
    }

    public void SetAutoUpdateOnStartup(bool enabled)
    {
        if (State.AutoUpdateOnStartup == enabled)
        {
            return;
        }

        State.AutoUpdateOnStartup = enabled;
        NotifyPreferencesChanged();
    }

    public void SetInstallAlphaReleases(bool enabled)
    {
        if (State.InstallAlphaReleases == enabled)
        {
            return;
        }

        State.InstallAlphaReleases = enabled;
        NotifyPreferencesChanged();
    }

    public void SetInstallBetaReleases(bool enabled)
    {
        if (State.InstallBetaReleases == enabled)
        {
            return;
        }

        State.InstallBetaReleases = enabled;
        NotifyPreferencesChanged();
    }

    /// <summary>
    /// Changes only the live state; no event is raised and the flag is not exported.
    /// </summary>
    public void SetLayoutEditMode(bool enabled)
    {
        State.LayoutEditMode = enabled;
    }

    public IReadOnlyCollection<string> GetHiddenLayoutItems() => State.HiddenLayoutItems;

    /// <summary>
    /// Returns false only for null or blank ids; otherwise the trimmed id flips between hidden and
    /// shown and the result is always true.
    /// </summary>
    public bool ToggleLayoutItemHidden(string layoutItemId)
    {
        if (string.IsNullOrWhiteSpace(layoutItemId))
        {
            return false;
        }

        var normalized = layoutItemId.Trim();
        if (State.HiddenLayoutItems.Contains(normalized))
        {
            State.HiddenLayoutItems.Remove(normalized);
            NotifyPreferencesChanged();
            return true;
        }

        State.HiddenLayoutItems.Add(normalized);
        NotifyPreferencesChanged();
        return true;
    }

    /// <summary>
    /// The Add and Remove return values decide whether anything changed, so a repeated call with
    /// the same value returns false and raises no event.
    /// </summary>
    public bool SetLayoutItemHidden(string layoutItemId, bool hidden)
    {
        if (string.IsNullOrWhiteSpace(layoutItemId))
        {
            return false;
        }

        var normalized = layoutItemId.Trim();
        var changed = hidden
            ? State.HiddenLayoutItems.Add(normalized)
            : State.HiddenLayoutItems.Remove(normalized);
        if (changed)
        {
            NotifyPreferencesChanged();
        }

        return changed;
    }

    public void ClearHiddenLayoutItems()
    {
        if (State.HiddenLayoutItems.Count == 0)
        {
            return;
        }

        State.HiddenLayoutItems.Clear();
        NotifyPreferencesChanged();
    }

    public void SetLayoutDefaultsSeeded(bool seeded)
    {
        if (State.LayoutDefaultsSeeded == seeded)
        {
            return;
        }

        State.LayoutDefaultsSeeded = seeded;
        NotifyPreferencesChanged();
    }

    public TimeSpan? GetActiveDrawingLifetime()
        => State.DrawingLifetime.ToLifetime();

    /// <summary>
    /// Blank ids are ignored. The comparison is ordinal and case-sensitive, and the id is stored
    /// untrimmed here, although import trims it.
    /// </summary>
    public void SetSubToolSelection(DrawingTool tool, string optionId)
    {
        if (string.IsNullOrWhiteSpace(optionId))
        {
            return;
        }

        if (State.SubToolSelections.TryGetValue(tool, out var current) &&
            string.Equals(current, optionId, StringComparison.Ordinal))
        {
            return;
        }

        State.SubToolSelections[tool] = optionId;
        NotifyPreferencesChanged();
    }

    public void SetColor(Color color)
    {
        // Alpha stays fully opaque: GetFinalColor applies opacity separately.
        State.CurrentColor = Color.FromArgb(color.R, color.G, color.B);
        NotifyPreferencesChanged();
    }

    /// <summary>
    /// The value is clamped to 0 to 1, then saved for the current group or queued for the next
    /// style tool.
    /// </summary>
    public void SetOpacity(double opacity)
    {
        State.CurrentOpacity = Math.Clamp(opacity, 0, 1);
        PersistCurrentStyleOrQueue();
        NotifyPreferencesChanged();
    }

    public void SetBrightness(double brightness)
    {
        State.CurrentBrightness = Math.Clamp(brightness, 0, 1);
        PersistCurrentStyleOrQueue();
        NotifyPreferencesChanged();
    }

    /// <summary>
    /// Brightness scales each channel and opacity becomes alpha, using round-half-to-even. Example:
    /// color (200, 100, 50) at brightness 0.5 and opacity 0.5 gives alpha 128 and RGB (100, 50,
    /// 25).
    /// </summary>
    public Color GetFinalColor()
    {
        var alpha = (byte)Math.Clamp((int)Math.Round(State.CurrentOpacity * 255), 0, 255);
        var brightnessScale = State.CurrentBrightness;
        var red = (byte)Math.Clamp((int)Math.Round(State.CurrentColor.R * brightnessScale), 0, 255);
        var green = (byte)Math.Clamp((int)Math.Round(State.CurrentColor.G * brightnessScale), 0, 255);
        var blue = (byte)Math.Clamp((int)Math.Round(State.CurrentColor.B * brightnessScale), 0, 255);
        return Color.FromArgb(alpha, red, green, blue);
    }

    /// <summary>
    /// Decides which tools TryAdjustToolSize and TrySetToolSize act on; this list differs from
    /// ToolSupportsStyle's.
    /// </summary>
    public bool ToolSupportsSize(DrawingTool tool)
    {
        return tool is DrawingTool.Pen
            or DrawingTool.ShapeCircle or DrawingTool.ShapeRectangle or DrawingTool.ShapeMultiPoint
            or DrawingTool.ShapeLine or DrawingTool.ShapeArrow or DrawingTool.ShapeCircleFilled
            or DrawingTool.ShapeRectangleFilled or DrawingTool.ShapeMultiPointFilled
            or DrawingTool.ArrowPen or DrawingTool.PostIt;
    }

    public bool ToolSupportsStyle(DrawingTool tool)
    {
        return tool is DrawingTool.Pen or DrawingTool.Highlighter or DrawingTool.Counter
            or DrawingTool.Text or DrawingTool.LabelText or DrawingTool.ArrowPen or DrawingTool.ShapeCircle
            or DrawingTool.ShapeRectangle or DrawingTool.ShapeMultiPoint or DrawingTool.ShapeLine
            or DrawingTool.ShapeArrow or DrawingTool.ShapeCircleFilled or DrawingTool.ShapeRectangleFilled
            or DrawingTool.ShapeMultiPointFilled or DrawingTool.HighlighterMultiPoint
            or DrawingTool.InputLabel or DrawingTool.BackgroundSolid or DrawingTool.BackgroundPattern
            or DrawingTool.BackgroundBlackCanvas or DrawingTool.PostIt;
    }

    /// <summary>
    /// Pen and ArrowPen share BrushSize, all shape tools share ShapeBrushSize, and unlisted tools
    /// read as 0.
    /// </summary>
    public double GetToolSize(DrawingTool tool)
    {
        return tool switch
        {
            DrawingTool.Pen => State.BrushSize,
            DrawingTool.ArrowPen => State.BrushSize,
            DrawingTool.Highlighter => State.HighlighterSize,
            DrawingTool.HighlighterMultiPoint => State.HighlighterSize,
            DrawingTool.ShapeCircle => State.ShapeBrushSize,
            DrawingTool.ShapeRectangle => State.ShapeBrushSize,
            DrawingTool.ShapeLine => State.ShapeBrushSize,
            DrawingTool.ShapeArrow => State.ShapeBrushSize,
            DrawingTool.ShapeMultiPoint => State.ShapeBrushSize,
            DrawingTool.ShapeCircleFilled => State.ShapeBrushSize,
            DrawingTool.ShapeRectangleFilled => State.ShapeBrushSize,
            DrawingTool.ShapeMultiPointFilled => State.ShapeBrushSize,
            DrawingTool.PostIt => State.PostItDefaultSize,
            _ => 0
        };
    }

    /// <summary>
    /// appliedSize is preset to the current size, so callers get a meaningful value even when false
    /// is returned. Example: Pen at 72 with direction +1 requests 73, which clamps to 72, so the
    /// result is false.
    /// </summary>
    public bool TryAdjustToolSize(DrawingTool tool, int direction, out double appliedSize)
    {
        appliedSize = GetToolSize(tool);
        if (!ToolSupportsSize(tool) || direction == 0)
        {
            return false;
        }

        var sizeStep = direction > 0 ? ToolSizeStep : -ToolSizeStep;
        var requestedSize = GetToolSize(tool) + sizeStep;
        return TrySetToolSize(tool, requestedSize, out appliedSize);
    }

    /// <summary>
    /// Example: 100 with direction +1 clamps back to 100 and returns false, while 50 with -1 stores
    /// 40 and returns true.
    /// </summary>
    public bool TryAdjustFocusBlurPercent(int direction, out int appliedPercent)
    {
        appliedPercent = State.FocusBlurPercent;
        if (direction == 0)
        {
            return false;
        }

        var step = direction > 0 ? FocusBlurStepPercent : -FocusBlurStepPercent;
        var requested = Math.Clamp(State.FocusBlurPercent + step, MinFocusBlurPercent, MaxFocusBlurPercent);
        if (requested == State.FocusBlurPercent)
        {
            return false;
        }

        State.FocusBlurPercent = requested;
        appliedPercent = requested;
        NotifyPreferencesChanged();
        return true;
    }

    /// <summary>
    /// appliedSize is the clamped value even when false is returned; for PostIt, 500 becomes 480.
    /// </summary>
    public bool TrySetToolSize(DrawingTool tool, double size, out double appliedSize)
    {
        var minForTool = tool == DrawingTool.PostIt ? MinPostItSize : MinToolSize;
        var maxForTool = tool == DrawingTool.PostIt ? MaxPostItSize : MaxToolSize;
        appliedSize = Math.Clamp(size, minForTool, maxForTool);
        if (!ToolSupportsSize(tool))
        {
            return false;
        }

        switch (tool)
        {
            case DrawingTool.Pen:
            case DrawingTool.ArrowPen:
                // double.Epsilon is the smallest positive double, so this is effectively an exact
                // equality test that suppresses the event when nothing changes.
                if (Math.Abs(State.BrushSize - appliedSize) < double.Epsilon)
                {
                    return false;
                }

                State.BrushSize = appliedSize;
                NotifyPreferencesChanged();
                return true;
            case DrawingTool.ShapeCircle:
            case DrawingTool.ShapeRectangle:
            case DrawingTool.ShapeMultiPoint:
            case DrawingTool.ShapeLine:
            case DrawingTool.ShapeArrow:
            case DrawingTool.ShapeCircleFilled:
            case DrawingTool.ShapeRectangleFilled:
            case DrawingTool.ShapeMultiPointFilled:
                if (Math.Abs(State.ShapeBrushSize - appliedSize) < double.Epsilon)
                {
                    return false;
                }

                State.ShapeBrushSize = appliedSize;
                NotifyPreferencesChanged();
                return true;
            case DrawingTool.Highlighter:
            case DrawingTool.HighlighterMultiPoint:
                if (Math.Abs(State.HighlighterSize - appliedSize) < double.Epsilon)
                {
                    return false;
                }

                State.HighlighterSize = appliedSize;
                NotifyPreferencesChanged();
                return true;
            case DrawingTool.PostIt:
                if (Math.Abs(State.PostItDefaultSize - appliedSize) < double.Epsilon)
                {
                    return false;
                }

                State.PostItDefaultSize = appliedSize;
                NotifyPreferencesChanged();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The current tool's live style is saved first so the export reflects edits not yet stored by
    /// SetTool.
    /// </summary>
    public AppPreferencesSnapshot ExportPreferencesSnapshot()
    {
        if (ToolSupportsStyle(State.CurrentTool))
        {
            _styleByTool[ResolveStyleOwner(State.CurrentTool)] = CaptureCurrentStyle();
        }

        // Color is packed as 0xAARRGGBB with alpha forced to 0xFF. Pure red becomes 0xFFFF0000,
        // which is -65536 as an int.
        var snapshot = new AppPreferencesSnapshot
        {
            Version = CurrentPreferencesVersion,
            BrushSize = State.BrushSize,
            HighlighterSize = State.HighlighterSize,
            ShapeBrushSize = State.ShapeBrushSize,
            PostItDefaultSize = State.PostItDefaultSize,
            PostItLayerVisible = State.PostItLayerVisible,
            FocusBlurPercent = State.FocusBlurPercent,
            DrawingLifetime = State.DrawingLifetime,
            ScreenFreezeMode = State.ScreenFreezeMode,
            LayoutDefaultsSeeded = State.LayoutDefaultsSeeded,
            AutoUpdateOnStartup = State.AutoUpdateOnStartup,
            InstallAlphaReleases = State.InstallAlphaReleases,
            InstallBetaReleases = State.InstallBetaReleases,
            MouseHighlightEnabled = State.MouseHighlightEnabled,
            PointerSpotlightEnabled = State.PointerSpotlightEnabled,
            StrokeStyle = State.StrokeStyle,
            CurrentColorArgb = unchecked((int)(0xff000000u |
                                               ((uint)State.CurrentColor.R << 16) |
                                               ((uint)State.CurrentColor.G << 8) |
                                               State.CurrentColor.B)),
            HiddenLayoutItems = State.HiddenLayoutItems
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                .ToList()
        };

        // Entries are written under the owner tool's enum name, in dictionary order. R, G and B
        // are left at 0.
        foreach (var style in _styleByTool)
        {
            snapshot.StyleByTool[style.Key.ToString()] = new ToolStylePreferenceSnapshot
            {
                Opacity = style.Value.Opacity,
                Brightness = style.Value.Brightness,
            };
        }

        // Sorted case-insensitively by tool name, as the hidden items are, so the output order
        // does not depend on insertion order.
        foreach (var subToolSelection in State.SubToolSelections
                     .OrderBy(item => item.Key.ToString(), StringComparer.OrdinalIgnoreCase))
        {
            snapshot.SubToolSelections[subToolSelection.Key.ToString()] = subToolSelection.Value;
        }

        return snapshot;
    }

    /// <summary>
    /// A null snapshot leaves the state untouched. The method raises no PreferencesChanged and does
    /// not change CurrentTool or any queued style.
    /// </summary>
    public void ImportPreferencesSnapshot(AppPreferencesSnapshot snapshot)
    {
        if (snapshot is null)
        {
            return;
        }

        State.BrushSize = Math.Clamp(snapshot.BrushSize, MinToolSize, MaxToolSize);
        State.HighlighterSize = Math.Clamp(snapshot.HighlighterSize, MinToolSize, MaxToolSize);
        State.ShapeBrushSize = Math.Clamp(snapshot.ShapeBrushSize, MinToolSize, MaxToolSize);
        State.PostItDefaultSize = Math.Clamp(snapshot.PostItDefaultSize, MinPostItSize, MaxPostItSize);
        State.PostItLayerVisible = snapshot.PostItLayerVisible;
        State.FocusBlurPercent = Math.Clamp(snapshot.FocusBlurPercent, MinFocusBlurPercent, MaxFocusBlurPercent);
        State.DrawingLifetime = snapshot.DrawingLifetime;
        State.ScreenFreezeMode = snapshot.ScreenFreezeMode;
        State.LayoutDefaultsSeeded = snapshot.LayoutDefaultsSeeded;
        State.AutoUpdateOnStartup = snapshot.AutoUpdateOnStartup;
        State.InstallAlphaReleases = snapshot.InstallAlphaReleases;
        State.InstallBetaReleases = snapshot.InstallBetaReleases;
        State.MouseHighlightEnabled = snapshot.MouseHighlightEnabled;
        State.PointerSpotlightEnabled = snapshot.PointerSpotlightEnabled;
        // Dashed wins if the unified field or either legacy flag asks for it.
        State.StrokeStyle = snapshot.StrokeStyle == StrokeStyle.Dashed
                    || snapshot.PenDashedEnabled
                    || snapshot.ShapeDashedEnabled
            ? StrokeStyle.Dashed
            : StrokeStyle.Solid;
        // The list is replaced rather than merged; blank entries are dropped and the rest are
        // trimmed.
        State.HiddenLayoutItems.Clear();
        foreach (var hiddenLayoutItem in snapshot.HiddenLayoutItems)
        {
            if (string.IsNullOrWhiteSpace(hiddenLayoutItem))
            {
                continue;
            }

            State.HiddenLayoutItems.Add(hiddenLayoutItem.Trim());
        }

        State.SubToolSelections.Clear();
        foreach (var subToolSelection in snapshot.SubToolSelections)
        {
            // Names are matched ignoring case; unknown names are skipped rather than failing the
            // import.
            if (!Enum.TryParse<DrawingTool>(subToolSelection.Key, ignoreCase: true, out var parsedTool))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(subToolSelection.Value))
            {
                continue;
            }

            State.SubToolSelections[parsedTool] = subToolSelection.Value.Trim();
        }

        // Clearing first means groups absent from the snapshot fall back to DefaultToolStyle on
        // their next SetTool. If several keys map to one owner, the last one enumerated wins.
        _styleByTool.Clear();
        ToolStylePreferenceSnapshot? loadedPenStyle = null;
        foreach (var style in snapshot.StyleByTool)
        {
            if (!Enum.TryParse<DrawingTool>(style.Key, ignoreCase: true, out var parsedTool))
            {
                continue;
            }

            if (!ToolSupportsStyle(parsedTool))
            {
                continue;
            }

            var owner = ResolveStyleOwner(parsedTool);
            _styleByTool[owner] = new ToolStyleSnapshot(
                Math.Clamp(style.Value.Opacity, 0, 1),
                Math.Clamp(style.Value.Brightness, 0, 1));

            // A Pen entry with nonzero RGB is kept as a fallback for the current color.
            if (owner == DrawingTool.Pen
                && (style.Value.R | style.Value.G | style.Value.B) != 0)
            {
                loadedPenStyle = style.Value;
            }
        }

        // The stored alpha byte is ignored and 255 is used; the Pen fallback applies only when no
        // packed color was saved.
        if (snapshot.CurrentColorArgb.HasValue)
        {
            var colorArgb = unchecked((uint)snapshot.CurrentColorArgb.Value);
            State.CurrentColor = Color.FromArgb(
                255,
                (byte)((colorArgb >> 16) & 0xff),
                (byte)((colorArgb >> 8) & 0xff),
                (byte)(colorArgb & 0xff));
        }
        else if (loadedPenStyle is { } fallback)
        {
            State.CurrentColor = Color.FromArgb(fallback.R, fallback.G, fallback.B);
        }

        // Seed only Pen's opacity/brightness.
        if (_styleByTool.TryGetValue(ResolveStyleOwner(DrawingTool.Pen), out var defaultStyle))
        {
            // Runs only if a Pen-group entry was loaded; otherwise the current opacity and
            // brightness stay as they were.
            ApplyStyle(defaultStyle);
        }
    }

    private ToolStyleSnapshot CaptureCurrentStyle()
        => new(State.CurrentOpacity, State.CurrentBrightness);

    private void ApplyStyle(ToolStyleSnapshot style)
    {
        State.CurrentOpacity = Math.Clamp(style.Opacity, 0, 1);
        State.CurrentBrightness = Math.Clamp(style.Brightness, 0, 1);
    }

    /// <summary>
    /// Repeated changes on a non-style tool overwrite the queue, so only the last value reaches the
    /// next style tool.
    /// </summary>
    private void PersistCurrentStyleOrQueue()
    {
        var currentStyle = CaptureCurrentStyle();
        if (ToolSupportsStyle(State.CurrentTool))
        {
            _styleByTool[ResolveStyleOwner(State.CurrentTool)] = currentStyle;
            return;
        }

        _pendingStyleForNextDrawingTool = currentStyle;
    }

    private void NotifyPreferencesChanged()
    {
        PreferencesChanged?.Invoke();
    }

    /// <summary>
    /// Maps each tool to the one whose entry it shares. For example, an opacity set on ShapeCircle
    /// is stored under ShapeLine and so also applies to ShapeArrow. Tools not listed own their own
    /// entry.
    /// </summary>
    private static DrawingTool ResolveStyleOwner(DrawingTool tool)
    {
        return tool switch
        {
            DrawingTool.Pen or DrawingTool.ArrowPen => DrawingTool.Pen,
            DrawingTool.HighlighterMultiPoint => DrawingTool.Highlighter,
            DrawingTool.BackgroundPattern or DrawingTool.BackgroundBlackCanvas => DrawingTool.BackgroundSolid,
            DrawingTool.Text or DrawingTool.LabelText or DrawingTool.InputLabel => DrawingTool.Text,
            DrawingTool.ShapeCircle
                or DrawingTool.ShapeRectangle
                or DrawingTool.ShapeMultiPoint
                or DrawingTool.ShapeLine
                or DrawingTool.ShapeArrow
                or DrawingTool.ShapeCircleFilled
                or DrawingTool.ShapeRectangleFilled
                or DrawingTool.ShapeMultiPointFilled => DrawingTool.ShapeLine,
            _ => tool
        };
    }
}
