/*
 * Decides which radial-menu tools and submenu children are shown or hidden, and applies tool
 * choices only when the target child is visible. Hidden-item identifiers are read from the mode
 * store by RefreshLayoutVisibilityState and sorted into three in-memory fields: hidden main
 * sectors, hidden submenu option ids and a palette flag. IsChildLayoutVisible and the
 * tool-selection methods read those fields, and ApplyLayoutVisibility pushes them to the overlay.
 * Selecting a child checks visibility, then the license gate, then maps the child to a drawing
 * tool before switching tools. While layout edit mode is on, every child counts as visible.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows.Threading;
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;
using QuickPen.App.RadialMenu;
using QuickPen.App.Overlay;
using Point = System.Windows.Point;
using WpfMessageBox = System.Windows.MessageBox;

namespace QuickPen.App;

public partial class App : System.Windows.Application
{
    private static readonly TimeSpan SlotPersistenceDebounceInterval = TimeSpan.FromMilliseconds(700);
    private static readonly nint DpiAwarenessContextPerMonitorAwareV2 = new(-4);
    /// <summary>
    /// Fixed order in which sectors are scanned, both to find a parent's sector and to refresh
    /// icons. When two sectors map to the same parent tool, the earlier one wins.
    /// </summary>
    private static readonly IReadOnlyList<RadialMenuSector> MainSectorOrder =
    [
        RadialMenuSector.Pen,
        RadialMenuSector.Shapes,
        RadialMenuSector.Eraser,
        RadialMenuSector.Counter,
        RadialMenuSector.PostIt,
        RadialMenuSector.Settings,
        RadialMenuSector.Text,
        RadialMenuSector.LabelText,
        RadialMenuSector.Font,
        RadialMenuSector.Focus,
        RadialMenuSector.Timer,
        RadialMenuSector.Slots,
        RadialMenuSector.Zoom,
        RadialMenuSector.Screenshot,
        RadialMenuSector.Background,
        RadialMenuSector.RecordingControls,
        RadialMenuSector.PointerMode,
        RadialMenuSector.HideShowDrawings,
        RadialMenuSector.ClearAll
    ];

    private TextAlignmentMode ResolveCurrentTextAlignment()
    {
        // Only LabelText reads its alignment from the LabelText branch. Every other current tool,
        // including non-text tools, falls back to the Text branch.
        ToolId rootToolId = _appModeStore.State.CurrentTool == DrawingTool.LabelText
            ? ToolId.LabelText
            : ToolId.Text;

        // With no remembered child, alignment defaults to Left. Any child outside the four right
        // and center ids also maps to Left.
        if (!_toolSelectionState.TryGetActiveChild(rootToolId, out ToolId alignmentChildToolId))
            return TextAlignmentMode.Left;

        return alignmentChildToolId switch
        {
            ToolId.TextRight or ToolId.LabelTextRight => TextAlignmentMode.Right,
            ToolId.TextCenter or ToolId.LabelTextCenter => TextAlignmentMode.Center,
            _ => TextAlignmentMode.Left
        };
    }

    /// <summary>
    /// Returns a status label rather than a success flag. It yields the fallback label when the
    /// parent has no children, and "Item hidden" when no child can be shown.
    /// </summary>
    private string ApplyCurrentChildForParent(ToolId parentToolId, string fallbackLabel)
    {
        IReadOnlyList<ToolId> children = _toolHierarchy.GetChildren(parentToolId);
        if (children.Count == 0)
            return fallbackLabel;

        ToolId? resolvedChildToolId = null;
        // The remembered child is kept only if it is still visible. Otherwise the first visible
        // child in hierarchy order is used, so hiding the current child moves the selection to the
        // next one that can be shown.
        if (_toolSelectionState.TryGetActiveChild(parentToolId, out ToolId activeChildToolId) &&
            IsChildLayoutVisible(parentToolId, activeChildToolId))
        {
            resolvedChildToolId = activeChildToolId;
        }
        else
        {
            foreach (ToolId childToolId in children)
            {
                if (!IsChildLayoutVisible(parentToolId, childToolId))
                    continue;

                resolvedChildToolId = childToolId;
                break;
            }
        }

        if (resolvedChildToolId is null)
            return "Item hidden";

        ToolId childToApply = resolvedChildToolId.Value;
        return ApplyToolFromChildSelection(
            parentToolId,
            childToApply,
            _toolHierarchy.Get(childToApply).Id.ToString());
    }

    private string ApplyTextToolShortcutCycle(ToolId parentToolId, DrawingTool activeToolForParent, string fallbackLabel)
    {
        // A shortcut press first switches to the parent's tool using its current child. Only a
        // repeat press while that tool is already active moves on to the next alignment.
        if (_appModeStore.State.CurrentTool != activeToolForParent)
            return ApplyCurrentChildForParent(parentToolId, fallbackLabel);

        ToolId[] cycleOrder = parentToolId switch
        {
            ToolId.Text =>
            [
                ToolId.TextLeft,
                ToolId.TextCenter,
                ToolId.TextRight
            ],
            ToolId.LabelText =>
            [
                ToolId.LabelTextLeft,
                ToolId.LabelTextCenter,
                ToolId.LabelTextRight
            ],
            _ => Array.Empty<ToolId>()
        };

        // Parents without a defined alignment cycle fall back to plain child selection rather than
        // failing.
        if (cycleOrder.Length == 0)
            return ApplyCurrentChildForParent(parentToolId, fallbackLabel);

        if (!TryGetNextVisibleChildInOrder(parentToolId, cycleOrder, out ToolId nextChildToolId))
            return "Item hidden";

        return ApplyToolFromChildSelection(
            parentToolId,
            nextChildToolId,
            _toolHierarchy.Get(nextChildToolId).Id.ToString());
    }

    private bool TryGetNextVisibleChildInOrder(ToolId parentToolId, IReadOnlyList<ToolId> order, out ToolId nextChildToolId)
    {
        // The out value must be assigned before any return. It has no meaning when the method
        // returns false.
        nextChildToolId = ToolId.Pointer;
        if (order.Count == 0)
            return false;

        List<ToolId> visibleChildren = new(order.Count);
        foreach (ToolId childToolId in order)
        {
            if (IsChildLayoutVisible(parentToolId, childToolId))
                visibleChildren.Add(childToolId);
        }

        if (visibleChildren.Count == 0)
            return false;

        // With no remembered child, the cycle starts at the first visible entry.
        if (!_toolSelectionState.TryGetActiveChild(parentToolId, out ToolId activeChildToolId))
        {
            nextChildToolId = visibleChildren[0];
            return true;
        }

        int activeIndex = -1;
        for (int index = 0; index < visibleChildren.Count; index++)
        {
            if (visibleChildren[index] != activeChildToolId)
                continue;

            activeIndex = index;
            break;
        }

        // The active child may be hidden or absent from the order, for example TextCenter when
        // only TextLeft and TextRight are visible. In that case the cycle restarts at the first
        // visible entry instead of at a neighbour.
        if (activeIndex < 0)
        {
            nextChildToolId = visibleChildren[0];
            return true;
        }

        // The index wraps around the visible list. With visible [TextLeft, TextRight] and
        // TextRight active, (1 + 1) % 2 = 0 selects TextLeft.
        int nextIndex = (activeIndex + 1) % visibleChildren.Count;
        nextChildToolId = visibleChildren[nextIndex];
        return true;
    }

    private string ApplyToolFromChildSelection(ToolId parentToolId, ToolId childToolId, string messageLabel)
    {
        // Visibility is checked again here because callers may pass a child that was not filtered.
        // A hidden child is never applied.
        if (!IsChildLayoutVisible(parentToolId, childToolId))
            return "Item hidden";

        // A tool blocked by the license gate changes no state. The upgrade prompt appears only
        // when a required feature is known, and the "QuickPen Pro" label is returned either way.
        if (!_toolGatePolicy.IsAllowed(childToolId))
        {
            var required = Application.Licensing.ToolGatePolicy.GetRequiredFeature(childToolId);
            if (required is { } f)
                _upgradePromptService.Show(f);
            return "QuickPen Pro";
        }

        // Children that map to no drawing tool return their label without touching the tool or the
        // selection state.
        if (!_toolHierarchy.TryGetDrawingTool(childToolId, out DrawingTool tool))
        {
            return messageLabel;
        }

        bool isPostItTool = tool == DrawingTool.PostIt;
        // Choosing the PostIt tool while its layer is hidden first makes the layer visible. The
        // overlay and the main icons are updated so they match the store.
        if (isPostItTool && !_appModeStore.State.PostItLayerVisible)
        {
            _appModeStore.TogglePostItLayerVisibility();
            _overlayHost?.SetPostItLayerVisible(_appModeStore.State.PostItLayerVisible);
            ApplyMainIcons();
        }

        bool alignPointerWithSubmenuTool = tool == DrawingTool.Pointer;
        bool alignMoveWithSubmenuTool = tool == DrawingTool.Move;

        TransitionTool(
            tool,
            $"ToolSelection:{childToolId}",
            false,
            alignPointerWithSubmenuTool,
            alignMoveWithSubmenuTool);
        // The sub-tool is recorded in the mode store and the active child is remembered only after
        // the tool transition. A blocked or unmapped child therefore never becomes the remembered
        // selection.
        _appModeStore.SetSubToolSelection(tool, childToolId.ToString());

        _toolSelectionState.SetActiveChild(parentToolId, childToolId);
        return messageLabel;
    }

    private bool IsChildLayoutVisible(ToolId parentToolId, ToolId childToolId)
    {
        if (_isLayoutEditMode)
            return true;

        // Parents with no main sector, and children with no submenu option id, count as visible.
        // Only an explicit hidden entry can hide a child.
        if (!TryResolveMainSectorForParent(parentToolId, out RadialMenuSector sector))
            return true;

        // A hidden main sector hides all of its children, whatever their own submenu entries say.
        if (_hiddenMainSectors.Contains(sector))
            return false;

        if (!TryResolveSubmenuOptionId(sector, childToolId, out string optionId))
            return true;

        return !_hiddenSubmenuOptionIds.Contains(optionId);
    }

    private bool TryResolveMainSectorForParent(ToolId parentToolId, out RadialMenuSector sector)
    {
        foreach (RadialMenuSector candidate in MainSectorOrder)
        {
            if (_toolHierarchy.TryGetMainTool(candidate, out ToolId mappedParent) && mappedParent == parentToolId)
            {
                sector = candidate;
                return true;
            }
        }

        // The out value is a placeholder and is meaningful only when the method returns true.
        sector = RadialMenuSector.Pen;
        return false;
    }

    private void ApplyMainIcons()
    {
        if (_overlayHost is null)
            return;

        foreach (RadialMenuSector sector in MainSectorOrder)
        {
            string? iconPath = _toolHierarchy.ResolveMainIconPath(
                sector,
                _toolSelectionState,
                _appModeStore.State.DrawingsVisible);

            // The Zoom icon ignores the hierarchy's choice. It shows a minus icon when a zoom
            // level already exists at the last cursor point.
            if (sector == RadialMenuSector.Zoom)
            {
                iconPath = _overlayHost.HasZoomLevelAtPoint(_lastCursorPoint)
                    ? _radialAssets.IconZoomMinus
                    : _radialAssets.IconZoom;
            }

            // Blank icon paths are skipped, so the overlay keeps whatever icon it had before.
            if (!string.IsNullOrWhiteSpace(iconPath))
                _overlayHost.SetMainIcon(sector, iconPath);
        }
    }

    private void ApplyLayoutVisibility()
    {
        if (_overlayHost is null)
            return;

        // A copy is made so that hiding RecordingControls, when no session is recording or paused,
        // does not leak into the stored hidden set. Otherwise it would stay hidden after a session
        // starts.
        HashSet<RadialMenuSector> hiddenMainSectors = new(_hiddenMainSectors);
        if (!IsRecordingControlsToolVisible())
            hiddenMainSectors.Add(RadialMenuSector.RecordingControls);

        _overlayHost.SetLayoutVisibility(
            _isLayoutEditMode,
            hiddenMainSectors,
            _hiddenSubmenuOptionIds,
            _isColorPaletteHidden);
    }

    private bool IsRecordingControlsToolVisible()
    {
        bool recordingSessionAvailable = _activeRecordingSession is not null &&
            _activeRecordingSession.State is RecordingWorkflowState.Paused or RecordingWorkflowState.Recording;
        return recordingSessionAvailable;
    }

    private void RefreshLayoutVisibilityState()
    {
        // The in-memory state is rebuilt from scratch on every call, so identifiers removed from
        // the store stop hiding anything.
        _hiddenMainSectors.Clear();
        _hiddenSubmenuOptionIds.Clear();
        _isColorPaletteHidden = false;
        List<string> normalizedHiddenIds = new();

        foreach (string hiddenIdentifier in _appModeStore.GetHiddenLayoutItems())
        {
            if (string.IsNullOrWhiteSpace(hiddenIdentifier))
                continue;

            string trimmedIdentifier = hiddenIdentifier.Trim();

            // Drop unknown or non-hideable identifiers so the state file
            // doesn't accumulate dead rows.
            if (!LayoutVisibilityCatalog.IsKnownLayoutId(trimmedIdentifier) ||
                LayoutVisibilityCatalog.IsNonHideable(trimmedIdentifier))
            {
                normalizedHiddenIds.Add(trimmedIdentifier);
                continue;
            }

            // Checks run in a fixed order: palette, then main sector, then submenu option. An
            // identifier is counted under the first kind that matches, and one that matches none
            // is silently ignored.
            if (LayoutVisibilityCatalog.IsColorPaletteId(trimmedIdentifier))
            {
                _isColorPaletteHidden = true;
                continue;
            }

            if (LayoutVisibilityCatalog.TryGetMainSector(trimmedIdentifier, out RadialMenuSector mainSector))
            {
                _hiddenMainSectors.Add(mainSector);
                continue;
            }

            if (LayoutVisibilityCatalog.TryGetSubmenuIdentity(trimmedIdentifier, out _, out string optionId))
                _hiddenSubmenuOptionIds.Add(optionId);
        }

        // The store is updated only after the loop finishes reading its hidden items. Each
        // collected id is marked visible so it is not kept as hidden.
        foreach (string normalizedHiddenId in normalizedHiddenIds)
            _appModeStore.SetLayoutItemHidden(normalizedHiddenId, false);

        // The slots service is told about visibility separately, because it does not read the
        // overlay's layout state.
        _slotsService.SetToolVisibility(!_hiddenMainSectors.Contains(RadialMenuSector.Slots));
    }

    private void ApplyZoomMainIconForPoint(IOverlayHost overlayHost, Point point)
    {
        overlayHost.SetMainIcon(
            RadialMenuSector.Zoom,
            overlayHost.HasZoomLevelAtPoint(point) ? _radialAssets.IconZoomMinus : _radialAssets.IconZoom);
    }

    private bool IsMainSectorVisibleInToolLayout(RadialMenuSector sector)
    {
        // Tools are matched by id ignoring case. A sector with no catalog id, or with no entry in
        // the layout settings, counts as visible.
        if (!LayoutVisibilityCatalog.TryGetMainId(sector, out string mainId))
            return true;

        ToolLayoutItem? tool = _toolLayoutSettings.Tools.FirstOrDefault(
            item => string.Equals(item.Id, mainId, StringComparison.OrdinalIgnoreCase));
        if (tool is null)
            return true;

        if (!tool.IsVisible)
            return false;

        // A visible tool whose subtools are all hidden counts as hidden. A tool with no subtools
        // depends only on its own flag.
        if (tool.Subtools.Count == 0)
            return true;

        return tool.Subtools.Any(subtool => subtool.IsVisible);
    }

    private bool IsSubtoolVisibleInToolLayout(RadialMenuSector sector, string optionId)
    {
        if (!LayoutVisibilityCatalog.TryGetMainId(sector, out string mainId))
            return true;

        ToolLayoutItem? tool = _toolLayoutSettings.Tools.FirstOrDefault(
            item => string.Equals(item.Id, mainId, StringComparison.OrdinalIgnoreCase));
        if (tool is null)
            return true;

        SubtoolLayoutItem? subtool = tool.Subtools.FirstOrDefault(
            item => string.Equals(item.Id, optionId, StringComparison.OrdinalIgnoreCase));
        // Subtool ids also match ignoring case. A subtool missing from the settings counts as
        // visible.
        return subtool?.IsVisible ?? true;
    }
}
