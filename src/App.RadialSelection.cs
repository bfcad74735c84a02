/*
 * Decides which parts of the radial menu are shown, chosen and labelled once the user's tool
 * layout and hidden-item settings are applied. GetMainSectorsForCurrentLayout orders the main
 * ring, and ApplyLayoutVisibilitySelection filters a raw hit-test result against the same
 * visibility rules. ResolveSubmenuOptionsForInteraction picks the options a sector actually
 * offers, and ResolveSubmenuOptionsForDisplay runs it first, then swaps icons and labels to show
 * live state. The remaining helpers turn a selection into overlay state: selected and hovered ids,
 * tooltip text, the dead-zone test and the reset that hides everything. All of them read the
 * shared _isLayoutEditMode flag, which turns off hiding so that hidden items stay reachable while
 * the layout is being edited.
 */
using QuickPen.App.Abstractions;
using QuickPen.App.Application;
using QuickPen.App.Domain;
using QuickPen.App.Localization;
using QuickPen.App.RadialMenu;
using DrawingColor = System.Drawing.Color;
using MediaColor = System.Windows.Media.Color;

namespace QuickPen.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Builds the main ring in the layout's Order sequence. Tool ids with no main sector in
    /// LayoutVisibilityCatalog are dropped before the visibility checks run.
    /// </summary>
    private IReadOnlyList<RadialMenuSector> GetMainSectorsForCurrentLayout()
    {
        var orderedSectors = new List<RadialMenuSector>();
        var ordered = _toolLayoutSettings.Tools
            .OrderBy(static item => item.Order)
            .Select(static item => LayoutVisibilityCatalog.TryGetMainSector(item.Id, out var sector) ? sector : (RadialMenuSector?)null)
            .Where(static item => item.HasValue)
            .Select(static item => item!.Value)
            .ToList();

        // Three gates run in turn. Recording controls need their own visibility check, and the
        // layout visibility check applies in every mode. The user's hidden set is ignored in edit
        // mode, so hidden sectors can still be re-enabled.
        foreach (var sector in ordered)
        {
            if (sector == RadialMenuSector.RecordingControls && !IsRecordingControlsToolVisible())
            {
                continue;
            }

            if (!IsMainSectorVisibleInToolLayout(sector))
            {
                continue;
            }

            if (!_isLayoutEditMode && _hiddenMainSectors.Contains(sector))
            {
                continue;
            }

            orderedSectors.Add(sector);
        }

        return orderedSectors;
    }

    /// <summary>
    /// Post-filters a hit-test result so that a hidden sector or sub-option can never be selected
    /// outside edit mode. Dead-zone results and results without a main sector pass through
    /// untouched.
    /// </summary>
    private RadialSelectionResult ApplyLayoutVisibilitySelection(RadialSelectionResult rawSelection)
    {
        if (rawSelection.IsInDeadZone || !rawSelection.MainSector.HasValue)
        {
            return rawSelection;
        }

        var isEditMode = _isLayoutEditMode;
        // A hidden main sector is turned into a plain dead-zone result. The pointer then selects
        // nothing instead of a sector the user cannot see.
        if (!isEditMode &&
            (_hiddenMainSectors.Contains(rawSelection.MainSector.Value) ||
             !IsMainSectorVisibleInToolLayout(rawSelection.MainSector.Value)))
        {
            return new RadialSelectionResult
            {
                IsInDeadZone = true
            };
        }

        if (rawSelection.SubmenuOptions is null || rawSelection.SubmenuOptions.Count == 0)
        {
            return rawSelection;
        }

        // Edit mode keeps the raw options. Otherwise each option must be missing from the
        // hidden-id set and also visible in the tool layout for this sector.
        IReadOnlyList<RadialSubOption> filteredSubmenuOptions = isEditMode
            ? rawSelection.SubmenuOptions
            : rawSelection.SubmenuOptions
                .Where(option =>
                    !_hiddenSubmenuOptionIds.Contains(option.Id) &&
                    IsSubtoolVisibleInToolLayout(rawSelection.MainSector.Value, option.Id))
                .ToList();
        var filteredHasOptions = filteredSubmenuOptions.Count > 0;
        var filteredSubOption = rawSelection.SubOption;
        var filteredHasCursorSubmenuSelection = rawSelection.HasCursorSubmenuSelection;
        var filteredSelectedSubmenuItemId = rawSelection.SelectedSubmenuItemId;
        // If the sub-option under the cursor was filtered out, the cursor selection and the
        // selected submenu id are cleared together, so no stale id outlives its option.
        if (!isEditMode && filteredSubOption is not null &&
            (_hiddenSubmenuOptionIds.Contains(filteredSubOption.Id) ||
             !IsSubtoolVisibleInToolLayout(rawSelection.MainSector.Value, filteredSubOption.Id)))
        {
            filteredSubOption = null;
            filteredHasCursorSubmenuSelection = false;
            filteredSelectedSubmenuItemId = null;
        }

        // The submenu counts as active or visible only if at least one option survives filtering.
        // For example, a sector whose three options are all hidden reports IsSubmenuVisible false
        // even when the raw result had it true.
        return new RadialSelectionResult
        {
            MainSector = rawSelection.MainSector,
            SubOption = filteredSubOption,
            IsInDeadZone = rawSelection.IsInDeadZone,
            IsSubmenuActive = rawSelection.IsSubmenuActive && filteredHasOptions,
            IsSubmenuVisible = rawSelection.IsSubmenuVisible && filteredHasOptions,
            HasCursorSubmenuSelection = filteredHasCursorSubmenuSelection,
            SelectedMainItemId = rawSelection.SelectedMainItemId,
            SelectedSubmenuItemId = filteredSelectedSubmenuItemId,
            ActiveSubmenuParentId = rawSelection.ActiveSubmenuParentId,
            SubmenuOptions = filteredSubmenuOptions
        };
    }

    /// <summary>
    /// Starts from the interaction list, so ordering and filtering match what the pointer can
    /// select, then decorates it with live state. The list is copied only when something changes.
    /// Otherwise the same instance is returned, which lets HasSameOptionIds take its reference
    /// shortcut.
    /// </summary>
    private IReadOnlyList<RadialSubOption> ResolveSubmenuOptionsForDisplay(RadialMenuSector sector, IReadOnlyList<RadialSubOption> submenuOptions)
    {
        submenuOptions = ResolveSubmenuOptionsForInteraction(sector, submenuOptions);
        if (submenuOptions.Count == 0)
        {
            return submenuOptions;
        }

        List<RadialSubOption>? decorated = null;
        for (var index = 0; index < submenuOptions.Count; index++)
        {
            var option = submenuOptions[index];
            // Copy-on-first-change: when option N is the first to be dropped or altered, options
            // 0..N-1 are copied into decorated. Every later option must then be appended, which is
            // why unchanged options still call decorated?.Add.
            if (sector == RadialMenuSector.Background &&
                string.Equals(option.Id, "bg_remove", StringComparison.OrdinalIgnoreCase) &&
                !HasAnySlotBackground())
            {
                decorated ??= submenuOptions.Take(index).ToList();
                continue;
            }

            if (sector == RadialMenuSector.PostIt)
            {
                if (string.Equals(option.Id, "post_it_visibility", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(option.Id, "post_it_remove_all", StringComparison.OrdinalIgnoreCase))
                {
                    if (_overlayHost is null || !_overlayHost.HasPostItElements())
                    {
                        decorated ??= submenuOptions.Take(index).ToList();
                        continue;
                    }
                }
            }

            var iconAssetPath = option.IconAssetPath;
            var label = option.Label;
            if (sector == RadialMenuSector.PointerMode &&
                string.Equals(option.Id, "mouse_highlight", StringComparison.OrdinalIgnoreCase))
            {
                // The icon reflects whether the toggle is currently on. The option's own Id and
                // the other fields are kept.
                iconAssetPath = _appModeStore.State.MouseHighlightEnabled
                    ? _radialAssets.IconMouseHighlightActive
                    : _radialAssets.IconMouseHighlight;
            }
            else if (sector == RadialMenuSector.PointerMode &&
                     string.Equals(option.Id, "pointer_spotlight", StringComparison.OrdinalIgnoreCase))
            {
                iconAssetPath = _appModeStore.State.PointerSpotlightEnabled
                    ? _radialAssets.IconPointerSpotlightActive
                    : _radialAssets.IconPointerSpotlight;
            }
            else if (sector == RadialMenuSector.Screenshot &&
                     string.Equals(option.Id, "screenshot_input_label", StringComparison.OrdinalIgnoreCase))
            {
                iconAssetPath = _overlayHost is not null && _overlayHost.HasInputLabelElement()
                    ? _radialAssets.IconInputShortcutLabelActive
                    : _radialAssets.IconInputShortcutLabel;
            }
            else if (sector == RadialMenuSector.RecordingControls &&
                     string.Equals(option.Id, "recording_pause_resume", StringComparison.OrdinalIgnoreCase))
            {
                // The label flips to Resume only while the active session is Paused. With no
                // session, or any other state, it reads Pause.
                label = _activeRecordingSession?.State == RecordingWorkflowState.Paused ? "Resume Recording" : "Pause Recording";
                iconAssetPath = _radialAssets.IconPauseRecording;
            }
            else if (sector == RadialMenuSector.Slots &&
                     TryParseSlotOption(option.Id, out var candidateSlot) &&
                     _overlayHost is not null &&
                     _overlayHost.SlotHasContent(candidateSlot))
            {
                // Slots that already hold content get a trailing asterisk. For example, "Slot 3"
                // becomes "Slot 3 *" when slot 3 has content.
                label = $"{option.Label} *";
            }
            else if (sector == RadialMenuSector.PostIt &&
                     string.Equals(option.Id, "post_it_visibility", StringComparison.OrdinalIgnoreCase))
            {
                iconAssetPath = _appModeStore.State.PostItLayerVisible
                    ? _radialAssets.IconPostItVisibility
                    : _radialAssets.IconHideDrawings;
            }
            else if (sector == RadialMenuSector.Settings &&
                     string.Equals(option.Id, "settings_icon", StringComparison.OrdinalIgnoreCase))
            {
                iconAssetPath = _minimalModeHidden
                    ? _radialAssets.IconSettingsIconHidden
                    : _radialAssets.IconSettingsIcon;
            }

            // Ordinal comparison detects any change to the icon or label. An option that needs no
            // decoration is reused as-is rather than rebuilt.
            if (string.Equals(iconAssetPath, option.IconAssetPath, StringComparison.Ordinal) &&
                string.Equals(label, option.Label, StringComparison.Ordinal))
            {
                decorated?.Add(option);
                continue;
            }

            decorated ??= submenuOptions.Take(index).ToList();
            // Only Id, Label and IconAssetPath are carried into the rebuilt option. Any other
            // property on the original option is not copied here.
            decorated.Add(new RadialSubOption
            {
                Id = option.Id,
                Label = label,
                IconAssetPath = iconAssetPath
            });
        }

        return decorated ?? submenuOptions;
    }

    /// <summary>
    /// Produces the options the pointer can actually choose for a sector. The Font sector ignores
    /// the incoming list and builds font or style options from the shared text style. Every other
    /// sector is reordered by the tool layout first and then filtered.
    /// </summary>
    private IReadOnlyList<RadialSubOption> ResolveSubmenuOptionsForInteraction(RadialMenuSector sector, IReadOnlyList<RadialSubOption> submenuOptions)
    {
        if (sector == RadialMenuSector.Font)
        {
            var textStyle = TextStyleState.Shared;
            // _fontStyleSubmenuActive switches between the style toggles (bold, italic, underline)
            // and the font family list. Both are built from the current TextStyleState.Shared
            // values.
            return _fontStyleSubmenuActive
                ? FontRadialMenu.BuildStyleOptions(_radialAssets, AppLocalization.Current.Get, textStyle.Bold, textStyle.Italic, textStyle.Underline)
                : FontRadialMenu.BuildFontOptions(_radialAssets, AppLocalization.Current.Get, textStyle.FontId);
        }

        submenuOptions = ApplyToolLayoutSubtoolOrder(sector, submenuOptions);
        if (submenuOptions.Count == 0)
        {
            return submenuOptions;
        }

        // While screenshot auto-capture runs, the whole submenu is replaced by a single stop
        // option, whatever the layout says.
        if (sector == RadialMenuSector.Screenshot && _overlayHost is not null && _overlayHost.IsScreenshotAutoCaptureRunning())
        {
            return new[]
            {
                new RadialSubOption
                {
                    Id = "screenshot_auto_stop",
                    Label = "X",
                    IconAssetPath = _radialAssets.IconBackgroundRemove
                }
            };
        }

        List<RadialSubOption>? filtered = null;
        for (var index = 0; index < submenuOptions.Count; index++)
        {
            var option = submenuOptions[index];
            // Hidden and layout-invisible options are skipped only outside edit mode. The
            // content-dependent removals below apply in both modes.
            if (!_isLayoutEditMode)
            {
                if (_hiddenSubmenuOptionIds.Contains(option.Id) ||
                    !IsSubtoolVisibleInToolLayout(sector, option.Id))
                {
                    filtered ??= submenuOptions.Take(index).ToList();
                    continue;
                }
            }

            if (sector == RadialMenuSector.Background &&
                string.Equals(option.Id, "bg_remove", StringComparison.OrdinalIgnoreCase) &&
                !HasAnySlotBackground())
            {
                filtered ??= submenuOptions.Take(index).ToList();
                continue;
            }

            if (sector == RadialMenuSector.PostIt)
            {
                if (string.Equals(option.Id, "post_it_visibility", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(option.Id, "post_it_remove_all", StringComparison.OrdinalIgnoreCase))
                {
                    if (_overlayHost is null || !_overlayHost.HasPostItElements())
                    {
                        filtered ??= submenuOptions.Take(index).ToList();
                        continue;
                    }
                }
            }

            // Clear All keeps clear_all in every case. bg_remove stays only while the selected
            // slot has a background, and post_it_remove_all only while post-its exist. Every other
            // option id is dropped from this sector.
            if (sector == RadialMenuSector.ClearAll)
            {
                var hasSlotBackground = HasAnySlotBackground();
                var hasPostItElements = _overlayHost is not null && _overlayHost.HasPostItElements();
                var mustKeepClearAll = string.Equals(option.Id, "clear_all", StringComparison.OrdinalIgnoreCase);
                var mustKeepRemoveBackgrounds = string.Equals(option.Id, "bg_remove", StringComparison.OrdinalIgnoreCase) && hasSlotBackground;
                var mustKeepRemovePostIt = string.Equals(option.Id, "post_it_remove_all", StringComparison.OrdinalIgnoreCase) && hasPostItElements;

                if (!(mustKeepClearAll || mustKeepRemoveBackgrounds || mustKeepRemovePostIt))
                {
                    filtered ??= submenuOptions.Take(index).ToList();
                    continue;
                }
            }

            filtered?.Add(option);
        }

        return filtered ?? submenuOptions;
    }

    /// <summary>
    /// Reorders options by the subtool Order stored for this sector's main tool in the layout.
    /// Options with no stored order sort last via int.MaxValue, and ties are broken by label
    /// ignoring case. For example, orders {b:0, a:1} turn options [c, a, b] into [b, a, c]. Subtool
    /// ids must be unique ignoring case, since ToDictionary throws on a duplicate key.
    /// </summary>
    private IReadOnlyList<RadialSubOption> ApplyToolLayoutSubtoolOrder(RadialMenuSector sector, IReadOnlyList<RadialSubOption> submenuOptions)
    {
        if (!LayoutVisibilityCatalog.TryGetMainId(sector, out var mainId))
        {
            return submenuOptions;
        }

        var main = _toolLayoutSettings.Tools.FirstOrDefault(item =>
            string.Equals(item.Id, mainId, StringComparison.OrdinalIgnoreCase));
        if (main is null || main.Subtools.Count == 0)
        {
            return submenuOptions;
        }

        var orderById = main.Subtools.ToDictionary(item => item.Id, item => item.Order, StringComparer.OrdinalIgnoreCase);
        return submenuOptions
            .OrderBy(option => orderById.TryGetValue(option.Id, out var order) ? order : int.MaxValue)
            .ThenBy(option => option.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Checks only the currently selected slot for a background, not all slots. A missing overlay
    /// host counts as no background.
    /// </summary>
    private bool HasAnySlotBackground()
    {
        return _overlayHost is not null && _overlayHost.SlotHasBackground(_slotsService.SelectedSlot);
    }

    /// <summary>
    /// True when Clear All has more to offer than clearing itself, that is a slot background or
    /// post-it elements. The tooltip code uses it to decide whether the sector shows its own label.
    /// </summary>
    private bool HasClearAllSecondaryActions()
    {
        var hasSlotBackground = HasAnySlotBackground();
        var hasPostItElements = _overlayHost is not null && _overlayHost.HasPostItElements();
        return hasSlotBackground || hasPostItElements;
    }

    /// <summary>
    /// Order-sensitive, case-insensitive comparison of option ids. Two lists holding the same ids
    /// in a different order count as different.
    /// </summary>
    private static bool HasSameOptionIds(IReadOnlyList<RadialSubOption> left, IReadOnlyList<RadialSubOption> right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left.Count != right.Count)
        {
            return false;
        }

        for (var i = 0; i < left.Count; i++)
        {
            if (!string.Equals(left[i].Id, right[i].Id, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Accepts ids of the form "slot_&lt;n&gt;" and clamps n into 1..9. For example, "slot_3" gives
    /// 3, "slot_12" gives 9 and "slot_0" gives 1. "slot_x" fails, and slot is left at 0 by
    /// int.TryParse.
    /// </summary>
    private static bool TryParseSlotOption(string optionId, out int slot)
    {
        slot = 0;
        if (!optionId.StartsWith("slot_", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!int.TryParse(optionId.AsSpan(5), out slot))
        {
            return false;
        }

        slot = Math.Clamp(slot, 1, 9);
        return true;
    }

    /// <summary>
    /// Returns the sector whose submenu is currently shown, parsed from ActiveSubmenuParentId as an
    /// enum name. The parse is case-sensitive, and an unknown name yields null.
    /// </summary>
    private RadialMenuSector? ResolveLockedSubmenuParent()
    {
        if (!_currentSelection.IsSubmenuVisible || string.IsNullOrWhiteSpace(_currentSelection.ActiveSubmenuParentId))
        {
            return null;
        }

        return Enum.TryParse<RadialMenuSector>(_currentSelection.ActiveSubmenuParentId, out var parent)
            ? parent
            : null;
    }

    /// <summary>
    /// Euclidean distance from the radial origin compared with the ring's inner radius. Debug mode
    /// uses a separate inner radius. For example, dx=3 and dy=4 give a radius of 5, which is inside
    /// for any threshold above 5. A point exactly on the threshold counts as outside.
    /// </summary>
    private bool IsInsideMenuDeadZone(System.Windows.Point point)
    {
        var dx = point.X - _radialOrigin.X;
        var dy = point.Y - _radialOrigin.Y;
        var radius = Math.Sqrt((dx * dx) + (dy * dy));
        var innerThreshold = _radialLayout.DebugRadialMode
            ? _radialLayout.DebugMainSectorInnerRadius
            : _radialLayout.MainRingInnerRadius;

        return radius < innerThreshold;
    }

    /// <summary>
    /// Only RGB is carried across. FromArgb(r, g, b) gives an opaque color, so any source alpha is
    /// discarded.
    /// </summary>
    private static DrawingColor ToDrawingColor(MediaColor color)
    {
        return DrawingColor.FromArgb(color.R, color.G, color.B);
    }

    private static MediaColor ToMediaColor(DrawingColor color)
    {
        // Same RGB-only conversion in the other direction. FromRgb also produces full alpha.
        return MediaColor.FromRgb(color.R, color.G, color.B);
    }

    /// <summary>
    /// Mirrors the selection into the shared selection state. Last-used submenu entries from the
    /// selection service are added or overwritten, but entries are never removed here.
    /// </summary>
    private void UpdateSelectionState(RadialSelectionResult selection)
    {
        _selectionState.SelectedMainItemId = selection.SelectedMainItemId;
        _selectionState.ActiveSubmenuParentId = selection.ActiveSubmenuParentId;
        _selectionState.SelectedSubmenuItemId = selection.SelectedSubmenuItemId;
        _selectionState.IsSubmenuVisible = selection.IsSubmenuVisible;

        foreach (var kvp in _radialSelectionService.GetLastUsedSubmenuByParent())
        {
            _selectionState.LastUsedSubmenuByParent[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>
    /// Priority order: the sub-option under the cursor, then the submenu option matching the tool's
    /// active child, then the id carried in the selection. The result is null when no submenu is
    /// visible or no main sector is known.
    /// </summary>
    private string? ResolveSubmenuSelectedOptionId(RadialSelectionResult selection)
    {
        if (!selection.IsSubmenuVisible || selection.MainSector is null)
        {
            return null;
        }

        if (selection.HasCursorSubmenuSelection && selection.SubOption is not null)
        {
            return selection.SubOption.Id;
        }

        return TryResolveActiveSubmenuOptionId(selection.MainSector.Value, out var activeId)
            ? activeId
            : selection.SelectedSubmenuItemId;
    }

    /// <summary>
    /// When the pointer selects no sector, the sector is derived from the active tool. A subtool is
    /// lifted one level to its parent, then every sector is scanned for a matching main tool. If
    /// nothing matches, the sector is looked up from the app mode's current tool.
    /// </summary>
    private RadialMenuSector? ResolveSelectedMainSector(RadialSelectionResult selection)
    {
        if (selection.MainSector.HasValue)
        {
            return selection.MainSector.Value;
        }

        var activeTool = _toolSelectionState.ActiveTool;
        var toolDefinition = _toolHierarchy.Get(activeTool);
        if (toolDefinition.ParentId.HasValue)
        {
            activeTool = toolDefinition.ParentId.Value;
        }

        foreach (var sector in Enum.GetValues<RadialMenuSector>())
        {
            if (_toolHierarchy.TryGetMainTool(sector, out var mainTool) && mainTool == activeTool)
            {
                return sector;
            }
        }

        return TryResolveMainSectorForTool(_appModeStore.State.CurrentTool, out var recentSector)
            ? recentSector
            : null;
    }

    private static string? ResolveSubmenuHoveredOptionId(RadialSelectionResult selection)
    {
        return selection.HasCursorSubmenuSelection && selection.SubOption is not null
            ? selection.SubOption.Id
            : null;
    }

    /// <summary>
    /// Collects the ids of displayed options flagged IsSelected, using the decorated display list.
    /// When nothing is selected the result is null rather than an empty list.
    /// </summary>
    private IReadOnlyCollection<string>? ResolveSubmenuEnabledOptionIds(RadialSelectionResult selection)
    {
        if (!selection.IsSubmenuVisible ||
            selection.MainSector is null ||
            selection.SubmenuOptions is null ||
            selection.SubmenuOptions.Count == 0)
        {
            return null;
        }

        var displayed = ResolveSubmenuOptionsForDisplay(selection.MainSector.Value, selection.SubmenuOptions);
        List<string>? selectedIds = null;
        foreach (var option in displayed)
        {
            if (!option.IsSelected)
            {
                continue;
            }

            selectedIds ??= new List<string>();
            selectedIds.Add(option.Id);
        }

        return selectedIds;
    }

    /// <summary>
    /// Chains sector to main tool, main tool to active child, and active child to option id. It
    /// fails at the first missing link, or when the id is hidden outside edit mode or blank.
    /// </summary>
    private bool TryResolveActiveSubmenuOptionId(RadialMenuSector sector, out string optionId)
    {
        optionId = string.Empty;
        if (!_toolHierarchy.TryGetMainTool(sector, out var mainTool))
        {
            return false;
        }

        if (!_toolSelectionState.TryGetActiveChild(mainTool, out var activeChild))
        {
            return false;
        }

        if (!TryResolveSubmenuOptionId(sector, activeChild, out optionId))
        {
            return false;
        }

        if (!_isLayoutEditMode && _hiddenSubmenuOptionIds.Contains(optionId))
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(optionId);
    }

    /// <summary>
    /// Clears the gesture and font-style flags and resets the selection to a dead-zone result
    /// before syncing shared state. The overlay's tooltip, submenu, menu, anchor, highlights and
    /// font preview are then all cleared. immediateHide chooses HideRadialMenuImmediate over
    /// HideRadialMenu. The idle timeout restarts at the end.
    /// </summary>
    private void ResetRadialUiState(IOverlayHost overlayHost, bool immediateHide = false)
    {
        _isRadialGestureActive = false;
        _fontStyleSubmenuActive = false;
        _currentSelection = new RadialSelectionResult { IsInDeadZone = true };
        UpdateSelectionState(_currentSelection);
        overlayHost.UpdateRadialHoverTooltip(null, _lastCursorPoint);
        overlayHost.HideSubmenu();
        if (immediateHide)
        {
            overlayHost.HideRadialMenuImmediate();
        }
        else
        {
            overlayHost.HideRadialMenu();
        }

        overlayHost.HideAnchor();
        overlayHost.HighlightSelection(null, null);
        overlayHost.HighlightSubmenuSelection(null, null, null);
        overlayHost.SetCenterFontPreview(null, false, false, false);
        ResetIdleTimeout();
    }

    private string? GetHoverTooltipText(RadialSelectionResult selection)
    {
        if (selection.IsInDeadZone)
        {
            return null;
        }

        // A hovered sub-option takes precedence over the sector tooltip. Pause/resume gets a
        // state-dependent localized label and uses the "ToolId.RecordingPause" key for its
        // shortcut lookup.
        if (selection.HasCursorSubmenuSelection && selection.SubOption is not null)
        {
            if (selection.MainSector == RadialMenuSector.RecordingControls &&
                string.Equals(selection.SubOption.Id, "recording_pause_resume", StringComparison.OrdinalIgnoreCase))
            {
                var recordingActionLabel = _activeRecordingSession?.State == RecordingWorkflowState.Paused
                    ? _localizationService.Get("recording.resume")
                    : _localizationService.Get("recording.pause");
                return AppendLocalShortcutIfAny(recordingActionLabel, "ToolId.RecordingPause");
            }

            var optionLabel = LocalizeSubOptionLabel(selection.MainSector, selection.SubOption.Id, selection.SubOption.Label);
            return AppendLocalShortcutIfAny(optionLabel, selection.MainSector, selection.SubOption.Id);
        }

        if (!selection.MainSector.HasValue)
        {
            return null;
        }

        // Clear All has no sector tooltip while secondary actions exist. Sectors not listed here
        // also yield null.
        var sectorTooltip = selection.MainSector.Value switch
        {
            RadialMenuSector.Pen => _localizationService.Get("tool.pen"),
            RadialMenuSector.Shapes => _localizationService.Get("tool.shapes"),
            RadialMenuSector.Eraser => _localizationService.Get("tool.eraser"),
            RadialMenuSector.Counter => _localizationService.Get("tool.counter"),
            RadialMenuSector.PostIt => _localizationService.Get("tool.postIt"),
            RadialMenuSector.Settings => _localizationService.Get("tool.settings"),
            RadialMenuSector.Text => _localizationService.Get("tool.text"),
            RadialMenuSector.LabelText => _localizationService.Get("tool.labelText"),
            RadialMenuSector.Focus => _localizationService.Get("tool.focus"),
            RadialMenuSector.Timer => _localizationService.Get("tool.timer"),
            RadialMenuSector.Slots => $"{_localizationService.Get("tool.slots")} - {_localizationService.Get("label.current")}: {_slotsService.SelectedSlot}",
            RadialMenuSector.Zoom => _localizationService.Get("tool.zoom"),
            RadialMenuSector.Screenshot => _localizationService.Get("tool.screenshot"),
            RadialMenuSector.Background => _localizationService.Get("tool.background"),
            RadialMenuSector.RecordingControls => _localizationService.Get("tool.recordingControls"),
            RadialMenuSector.PointerMode => _localizationService.Get("tool.pointer"),
            RadialMenuSector.HideShowDrawings => _localizationService.Get("tool.canvasVisibility"),
            RadialMenuSector.ClearAll => HasClearAllSecondaryActions() ? null : _localizationService.Get("tool.clearAll"),
            _ => null
        };

        // Null or whitespace text is returned as-is, without a shortcut suffix.
        if (string.IsNullOrWhiteSpace(sectorTooltip))
        {
            return sectorTooltip;
        }

        return AppendLocalShortcutIfAny(sectorTooltip, selection.MainSector.Value, null);
    }
}
