/*
 * Keeps the app's tool display, radial-menu state, eyedropper capture and layout editing in step
 * with the current tool held in _appModeStore. Lookup helpers turn a DrawingTool or
 * RadialMenuSector into a label, icon or owning sector. RefreshMinimalModeVisual uses these
 * lookups to build the compact overlay's look. Eyedropper capture switches to Idle, remembers the
 * previous tool in _eyedropperPreviousTool, and restores it when the capture is confirmed or
 * cancelled. Layout edit mode reroutes style and sector selections into hide or show toggles, and
 * on exit falls back to Pointer if the current tool was hidden.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Text.Json;
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;
using QuickPen.App.Overlay;
using QuickPen.App.RadialMenu;
using System.Drawing;
using WinForms = System.Windows.Forms;
using System.Windows.Interop;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace QuickPen.App;

public partial class App
{
    /// <summary>
    /// Gives the display name for a tool. Tools without an arm, such as Pointer or Shape variants,
    /// fall back to the enum member's own name.
    /// </summary>
    private static string GetToolLabel(DrawingTool tool)
    {
        return tool switch
        {
            DrawingTool.Pen => "Brush",
            DrawingTool.Highlighter => "Highlighter",
            DrawingTool.HighlighterMultiPoint => "Highlighter MultiPoint",
            DrawingTool.Counter => "Counter",
            DrawingTool.PostIt => "PostIt",
            DrawingTool.Text => "Text",
            DrawingTool.LabelText => "Label Text",
            DrawingTool.InputLabel => "Input Label",
            DrawingTool.FocusBlur => "Blur",
            DrawingTool.FocusSpotlight => "Spotlight",
            DrawingTool.FocusMask => "Mask",
            DrawingTool.FocusSnapshot => "Snapshot",
            DrawingTool.BackgroundSolid => "BG Solid",
            DrawingTool.BackgroundPattern => "BG Pattern",
            DrawingTool.BackgroundBlackCanvas => "Black Canvas",
            _ => tool.ToString()
        };
    }

    /// <summary>
    /// Rebuilds every value the compact overlay shows from the store, then pushes them in one
    /// UpdateVisual call. It does nothing while the compact window has not been created.
    /// </summary>
    private void RefreshMinimalModeVisual()
    {
        if (_minimalModeWindow is null)
        {
            return;
        }

        var currentTool = _appModeStore.State.CurrentTool;
        // Pointer and Idle both count as idle. The overlay then shows the pointer icon in a fixed
        // light grey, not the tool's final colour.
        var idle = currentTool is DrawingTool.Pointer or DrawingTool.Idle;
        var overlayIcon = idle
            ? _radialAssets.IconPointerMode
            : ResolveIconForTool(currentTool);
        var overlayColor = idle
            ? System.Windows.Media.Color.FromArgb(220, 210, 210, 210)
            : ToMediaColor(_appModeStore.GetFinalColor());
        // The `&&` sits outside the pattern, so the dash flag needs both things: a stroke or shape
        // tool, and a global stroke style of Dashed.
        var overlayDashed = currentTool is DrawingTool.Pen or DrawingTool.ArrowPen or DrawingTool.ShapeCircle or DrawingTool.ShapeRectangle or DrawingTool.ShapeMultiPoint or DrawingTool.ShapeLine or DrawingTool.ShapeArrow or DrawingTool.ShapeCircleFilled or DrawingTool.ShapeRectangleFilled or DrawingTool.ShapeMultiPointFilled &&
                               _appModeStore.State.StrokeStyle == StrokeStyle.Dashed;
        // Scales the tool size into a 4 to 12 dot range. Size 10 gives 7, size 30 gives 21 and is
        // clamped to 12, and size 4 gives 2.8 and is raised to 4. Tools without a size use 7.
        var overlaySize = _appModeStore.ToolSupportsSize(currentTool)
            ? Math.Clamp(_appModeStore.GetToolSize(currentTool) * 0.7d, 4d, 12d)
            : 7d;
        var overlayBrightness = _appModeStore.State.CurrentBrightness;
        // When idle, a second icon for the last non-idle tool is passed, if one was recorded.
        var overlayBackIcon = idle && _lastNonIdleTool.HasValue
            ? ResolveIconForTool(_lastNonIdleTool.Value)
            : null;
        var overlayTimerText = ResolveOverlayLifetimeTimerText();

        _minimalModeWindow.UpdateVisual(
            overlayIcon,
            overlayColor,
            overlayDashed,
            overlaySize,
            overlayBrightness,
            overlayBackIcon,
            overlayTimerText,
            idle);
    }

    /// <summary>
    /// Returns text such as "3s" for the drawing lifetime. It returns null when the compact window
    /// is missing or hidden, when the tool has no timed drawings, or when the lifetime setting has
    /// no value.
    /// </summary>
    private string? ResolveOverlayLifetimeTimerText()
    {
        if (_minimalModeWindow is null || !_minimalModeWindow.IsVisible)
        {
            return null;
        }

        if (!SupportsDrawingLifetimeTimer(_appModeStore.State.CurrentTool))
        {
            return null;
        }

        var lifetime = _appModeStore.State.DrawingLifetime.ToLifetime();
        if (!lifetime.HasValue)
        {
            return null;
        }

        // Rounds to whole seconds with a floor of 1, so a 0.4 s lifetime shows "1s" and not "0s".
        // Math.Round rounds halves to even, so 2.5 s shows "2s".
        var seconds = Math.Max(1, (int)Math.Round(lifetime.Value.TotalSeconds));
        return $"{seconds}s";
    }

    /// <summary>
    /// Lists the tools whose drawings can carry a lifetime: pens, highlighters, Text, LabelText and
    /// every shape variant. Counter, PostIt, focus, background and pointer tools are not included.
    /// </summary>
    private static bool SupportsDrawingLifetimeTimer(DrawingTool tool)
    {
        return tool is DrawingTool.Pen or
            DrawingTool.Highlighter or
            DrawingTool.Text or
            DrawingTool.LabelText or
            DrawingTool.ArrowPen or
            DrawingTool.ShapeCircle or
            DrawingTool.ShapeRectangle or
            DrawingTool.ShapeMultiPoint or
            DrawingTool.ShapeLine or
            DrawingTool.ShapeArrow or
            DrawingTool.ShapeCircleFilled or
            DrawingTool.ShapeRectangleFilled or
            DrawingTool.ShapeMultiPointFilled or
            DrawingTool.HighlighterMultiPoint;
    }

    /// <summary>
    /// Maps a tool to its radial-menu icon asset. Pointer, Idle and any unlisted tool all resolve
    /// to the pointer-mode icon, so the result is never empty for a new enum value.
    /// </summary>
    private string ResolveIconForTool(DrawingTool tool)
    {
        return tool switch
        {
            DrawingTool.Pointer => _radialAssets.IconPointerMode,
            DrawingTool.Idle => _radialAssets.IconPointerMode,
            DrawingTool.Move => _radialAssets.IconMove,
            DrawingTool.Pen => _radialAssets.IconPen,
            DrawingTool.ArrowPen => _radialAssets.IconArrowPen,
            DrawingTool.Highlighter => _radialAssets.IconHighlighter,
            DrawingTool.HighlighterMultiPoint => _radialAssets.IconHighlighterMultiPoint,
            DrawingTool.Eraser => _radialAssets.IconEraser,
            DrawingTool.Counter => _radialAssets.IconCounter,
            DrawingTool.PostIt => _radialAssets.IconPostIt,
            DrawingTool.Text => _radialAssets.IconText,
            DrawingTool.LabelText => _radialAssets.IconLabelText,
            DrawingTool.FocusBlur => _radialAssets.IconFocusBlur,
            DrawingTool.FocusSpotlight => _radialAssets.IconFocusSpotlight,
            DrawingTool.FocusMask => _radialAssets.IconFocusMask,
            DrawingTool.FocusSnapshot => _radialAssets.IconFocusSnapshot,
            DrawingTool.ShapeCircle => _radialAssets.IconShapeCircle,
            DrawingTool.ShapeCircleFilled => _radialAssets.IconShapeCircleFilled,
            DrawingTool.ShapeRectangle => _radialAssets.IconShapeRectangle,
            DrawingTool.ShapeRectangleFilled => _radialAssets.IconShapeRectangleFilled,
            DrawingTool.ShapeLine => _radialAssets.IconShapeLine,
            DrawingTool.ShapeArrow => _radialAssets.IconShapeArrow,
            DrawingTool.ShapeMultiPoint => _radialAssets.IconShapeMultiPoint,
            DrawingTool.ShapeMultiPointFilled => _radialAssets.IconShapeMultiPointFilled,
            DrawingTool.Zoom => _radialAssets.IconZoom,
            DrawingTool.InputLabel => _radialAssets.IconInputShortcutLabel,
            DrawingTool.BackgroundSolid => _radialAssets.IconBackgroundSolid,
            DrawingTool.BackgroundPattern => _radialAssets.IconBackgroundPattern,
            DrawingTool.BackgroundBlackCanvas => _radialAssets.IconBackgroundPatternBlack,
            _ => _radialAssets.IconPointerMode
        };
    }

    /// <summary>
    /// Gives the toast label for a main sector and returns true only for the sectors listed. Every
    /// other sector returns false with an empty label, so callers should show nothing.
    /// </summary>
    private static bool TryGetToolToast(RadialMenuSector sector, out string label)
    {
        switch (sector)
        {
            case RadialMenuSector.Pen:
                label = "Brush";
                return true;
            case RadialMenuSector.Shapes:
                label = "Shapes";
                return true;
            case RadialMenuSector.Text:
                label = "Text";
                return true;
            case RadialMenuSector.PostIt:
                label = "PostIt";
                return true;
            case RadialMenuSector.LabelText:
                label = "Label Text";
                return true;
            case RadialMenuSector.Focus:
                label = "Focus";
                return true;
            case RadialMenuSector.Zoom:
                label = "Zoom";
                return true;
            case RadialMenuSector.Screenshot:
                label = "Screenshot";
                return true;
            case RadialMenuSector.Background:
                label = "BG";
                return true;
            default:
                label = string.Empty;
                return false;
        }
    }

    /// <summary>
    /// Applies a style pick from the radial menu. In layout edit mode, any style pick instead
    /// toggles whether the colour palette section is hidden.
    /// </summary>
    private void OnRadialStyleSelectionRequested(RadialStyleSelectionRequest selection, IOverlayHost overlayHost)
    {
        if (_isLayoutEditMode)
        {
            ToggleLayoutItem("section.colorPalette", overlayHost);
            return;
        }

        switch (selection.Kind)
        {
            case RadialStyleSelectionKind.Color:
                // A Color, Opacity or Brightness request with no value is dropped silently, with
                // no feedback. Valid ones break out of the switch and reach ApplyToolMode and the
                // "Style updated" toast below.
                if (selection.Color is null)
                {
                    return;
                }

                _appModeStore.SetColor(ToDrawingColor(selection.Color.Value));
                break;
            case RadialStyleSelectionKind.Opacity:
                if (selection.Opacity is null)
                {
                    return;
                }

                _appModeStore.SetOpacity(selection.Opacity.Value);
                break;
            case RadialStyleSelectionKind.Brightness:
                if (selection.Brightness is null)
                {
                    return;
                }

                _appModeStore.SetBrightness(selection.Brightness.Value);
                break;
            case RadialStyleSelectionKind.Eyedropper:
                BeginEyedropperCapture(overlayHost);
                return;
            case RadialStyleSelectionKind.StrokeStyle:
                // The overlay first tries to toggle dashing on its current selection. Only when it
                // does not handle this does the global stroke style flip, with its own ON/OFF
                // toast instead of "Style updated".
                if (overlayHost.TryToggleDashedOnSelection())
                {
                    return;
                }

                ToggleGlobalDashedMode();
                overlayHost.ShowActionFeedbackNearCursor(
                    _appModeStore.State.StrokeStyle == StrokeStyle.Dashed ? "Dashed ON" : "Dashed OFF",
                    _lastCursorPoint);
                return;
            case RadialStyleSelectionKind.Pin:
                return;
            default:
                return;
        }

        // Reached only by the Color, Opacity and Brightness cases. Every other kind returns inside
        // the switch.
        ApplyToolMode();
        overlayHost.ShowActionFeedbackNearCursor("Style updated", _lastCursorPoint);
    }

    /// <summary>
    /// Starts the screen colour picker. It refuses during layout editing, screenshot mode or
    /// recording, and only shows a toast in those cases.
    /// </summary>
    private void BeginEyedropperCapture(IOverlayHost overlayHost)
    {
        if (_isLayoutEditMode || _isScreenshotModeActive || IsRecordingInProgress())
        {
            overlayHost.ShowActionFeedbackNearCursor("Eyedropper unavailable", _lastCursorPoint);
            return;
        }

        // A capture already running is ended first, without restoring the tool or giving feedback,
        // so a second start does not stack captures.
        if (_isEyedropperCaptureActive)
        {
            EndEyedropperCapture(overlayHost, restorePreviousTool: false, showFeedback: false, reason: "Restart");
        }

        _eyedropperPreviousTool = _appModeStore.State.CurrentTool;
        _isEyedropperCaptureActive = true;

        // Stores the live cursor position so later toasts appear where the user is pointing.
        var cursor = WinForms.Cursor.Position;
        _lastCursorPoint = new System.Windows.Point(cursor.X, cursor.Y);

        // The flag is raised only for this one TransitionTool call. It is cleared in finally, so
        // an exception cannot leave it set.
        _isApplyingEyedropperTransition = true;
        try
        {
            TransitionTool(DrawingTool.Idle, "EyedropperCaptureStart", false, false, false);
        }
        finally
        {
            _isApplyingEyedropperTransition = false;
        }

        // The preview is given the stored slot colour before capture starts. The overlay modes are
        // then applied for the new Idle state.
        overlayHost.SetEyedropperSlotPreviewColor(ToMediaColor(_eyedropperSlotColor));
        overlayHost.StartEyedropperCapture();
        ApplyOverlayMode();
        ApplyPointerMode();
        overlayHost.ShowActionFeedbackNearCursor("Eyedropper active", _lastCursorPoint);
    }

    /// <summary>
    /// Handles a picked colour: it stores it as the slot colour, ends the capture while restoring
    /// the previous tool, and then makes the picked colour the drawing colour. A confirmation that
    /// arrives when no capture is active is ignored.
    /// </summary>
    private void OnEyedropperColorCaptureConfirmed(System.Windows.Media.Color color, IOverlayHost overlayHost)
    {
        if (!_isEyedropperCaptureActive)
        {
            return;
        }

        _eyedropperSlotColor = ToDrawingColor(color);
        overlayHost.SetEyedropperSlotPreviewColor(color);

        // The capture is ended and the tool restored before SetColor. ApplyToolMode therefore runs
        // for the restored tool with the new colour, and the result is persisted.
        EndEyedropperCapture(overlayHost, restorePreviousTool: true, showFeedback: false, reason: "Confirm");
        _appModeStore.SetColor(_eyedropperSlotColor);
        ApplyToolMode();
        ApplyPointerMode();
        PersistPreferences();

        var cursor = WinForms.Cursor.Position;
        _lastCursorPoint = new System.Windows.Point(cursor.X, cursor.Y);
        overlayHost.ShowActionFeedbackNearCursor("Color picked", _lastCursorPoint);
    }

    private void OnEyedropperCaptureCancelled(IOverlayHost overlayHost)
    {
        EndEyedropperCapture(overlayHost, restorePreviousTool: true, showFeedback: true, reason: "Cancel");
    }

    /// <summary>
    /// Shared exit path for cancel, confirm and restart. The guard makes repeated calls harmless,
    /// and the active flag is cleared before StopEyedropperCapture.
    /// </summary>
    private void EndEyedropperCapture(
        IOverlayHost overlayHost,
        bool restorePreviousTool,
        bool showFeedback,
        string reason)
    {
        if (!_isEyedropperCaptureActive)
        {
            return;
        }

        var previousTool = _eyedropperPreviousTool;
        _isEyedropperCaptureActive = false;
        overlayHost.StopEyedropperCapture();

        // Switches back only when the current tool differs from the one saved at start. The two
        // trailing flags are true when the saved tool was Pointer or Move.
        if (restorePreviousTool && _appModeStore.State.CurrentTool != previousTool)
        {
            _isApplyingEyedropperTransition = true;
            try
            {
                TransitionTool(
                    previousTool,
                    $"EyedropperCaptureEnd:{reason}",
                    false,
                    previousTool == DrawingTool.Pointer,
                    previousTool == DrawingTool.Move);
            }
            finally
            {
                _isApplyingEyedropperTransition = false;
            }
        }

        // Overlay and pointer modes are reapplied whether or not a tool switch happened.
        ApplyOverlayMode();
        ApplyPointerMode();

        // Only the cancel path asks for the "Eyedropper cancelled" toast. Confirm shows its own
        // "Color picked" message.
        if (showFeedback)
        {
            var cursor = WinForms.Cursor.Position;
            _lastCursorPoint = new System.Windows.Point(cursor.X, cursor.Y);
            overlayHost.ShowActionFeedbackNearCursor("Eyedropper cancelled", _lastCursorPoint);
        }
    }

    /// <summary>
    /// Mirrors the edit-mode flag into the store, reapplies visibility and redraws the radial menu.
    /// On leaving edit mode, it checks that the current tool is still reachable and then persists
    /// the layout.
    /// </summary>
    private void OnLayoutEditModeChanged(bool isActive, IOverlayHost overlayHost)
    {
        _isLayoutEditMode = isActive;
        _appModeStore.SetLayoutEditMode(isActive);
        ApplyLayoutVisibility();
        RefreshRadialSelectionUi(overlayHost);

        if (!isActive)
        {
            EnsureCurrentToolVisibleAfterLayoutEdit();
            PersistPreferences();
        }
    }

    /// <summary>
    /// Clears every hidden item, but only while edit mode is active. The visibility state is
    /// refreshed before it is applied.
    /// </summary>
    private void OnLayoutResetRequested(IOverlayHost overlayHost)
    {
        if (!_isLayoutEditMode)
        {
            return;
        }

        _appModeStore.ClearHiddenLayoutItems();
        RefreshLayoutVisibilityState();
        ApplyLayoutVisibility();
        overlayHost.ShowActionFeedbackNearCursor("Layout restored", _lastCursorPoint);
    }

    /// <summary>
    /// Turns a radial selection made in edit mode into a hide or show toggle. A cursor submenu
    /// selection takes priority: if its option has no layout id, nothing is toggled, not even the
    /// main sector.
    /// </summary>
    private void HandleLayoutEditToggleFromSelection(RadialSelectionResult selection, IOverlayHost overlayHost)
    {
        if (selection.IsInDeadZone || selection.MainSector is null)
        {
            return;
        }

        if (selection.HasCursorSubmenuSelection &&
            selection.SubOption is not null)
        {
            if (LayoutVisibilityCatalog.TryGetSubmenuId(selection.MainSector.Value, selection.SubOption.Id, out var subLayoutId))
            {
                ToggleLayoutItem(subLayoutId, overlayHost);
            }

            return;
        }

        if (LayoutVisibilityCatalog.TryGetMainId(selection.MainSector.Value, out var layoutId))
        {
            ToggleLayoutItem(layoutId, overlayHost);
        }
    }

    /// <summary>
    /// Ignores ids the catalog does not know. Non-hideable ids only produce a toast instead of a
    /// toggle.
    /// </summary>
    private void ToggleLayoutItem(string layoutId, IOverlayHost overlayHost)
    {
        if (!LayoutVisibilityCatalog.IsKnownLayoutId(layoutId))
        {
            return;
        }

        if (LayoutVisibilityCatalog.IsNonHideable(layoutId))
        {
            overlayHost.ShowActionFeedbackNearCursor("Pointer is fixed", _lastCursorPoint);
            return;
        }

        // The store toggle, refresh, apply and UI redraw happen in this order, so the menu redraws
        // from the updated hidden sets.
        _appModeStore.ToggleLayoutItemHidden(layoutId);
        RefreshLayoutVisibilityState();
        ApplyLayoutVisibility();
        RefreshRadialSelectionUi(overlayHost);

        // The new state is read back from the store, case-insensitively, to choose the toast
        // wording rather than predicting it.
        var isHidden = _appModeStore.GetHiddenLayoutItems()
            .Contains(layoutId, StringComparer.OrdinalIgnoreCase);

        overlayHost.ShowActionFeedbackNearCursor(
            isHidden ? "Item hidden" : "Item visible",
            _lastCursorPoint);
    }

    /// <summary>
    /// Redraws the radial menu after a layout change. It reorders items for the current tool,
    /// recomputes the selection at the last cursor point, and updates highlights, the font preview
    /// and the submenu.
    /// </summary>
    private void RefreshRadialSelectionUi(IOverlayHost overlayHost)
    {
        ApplyCurrentToolLayoutOrder(overlayHost);

        _currentSelection = SelectForMenuAndSubmenu(_lastCursorPoint);
        UpdateSelectionState(_currentSelection);
        overlayHost.HighlightSelection(
            _currentSelection.MainSector,
            ResolveSelectedMainSector(_currentSelection));
        UpdateCenterFontPreview(overlayHost);

        if (_currentSelection.IsSubmenuVisible &&
            _currentSelection.MainSector is { } mainSector &&
            _currentSelection.SubmenuOptions is not null)
        {
            var submenuOptions = ResolveSubmenuOptionsForDisplay(mainSector, _currentSelection.SubmenuOptions);
            overlayHost.ShowSubmenu(mainSector, submenuOptions);
            overlayHost.HighlightSubmenuSelection(
                ResolveSubmenuSelectedOptionId(_currentSelection),
                ResolveSubmenuHoveredOptionId(_currentSelection),
                ResolveSubmenuEnabledOptionIds(_currentSelection));
        }
        else
        {
            // When no submenu applies, it is hidden and its highlight is cleared with nulls, so no
            // stale option stays marked.
            overlayHost.HideSubmenu();
            overlayHost.HighlightSubmenuSelection(null, null, null);
        }
    }

    /// <summary>
    /// Shows a font sample in the menu centre only while the Font sector is selected. A hovered
    /// font option replaces the shared font id, but bold, italic and underline always come from the
    /// shared text style.
    /// </summary>
    private void UpdateCenterFontPreview(IOverlayHost overlayHost)
    {
        if (_currentSelection.MainSector == RadialMenuSector.Font)
        {
            var style = QuickPen.App.Application.TextStyleState.Shared;
            var previewFontId = style.FontId;
            var hoveredSubmenuId = ResolveSubmenuHoveredOptionId(_currentSelection);
            if (hoveredSubmenuId is not null && FontRadialMenu.TryGetFontId(hoveredSubmenuId, out var hoveredFontId))
            {
                previewFontId = hoveredFontId;
            }

            overlayHost.SetCenterFontPreview(previewFontId, style.Bold, style.Italic, style.Underline);
            return;
        }

        overlayHost.SetCenterFontPreview(null, false, false, false);
    }

    /// <summary>
    /// Falls back to Pointer when the tool in use was hidden during layout editing.
    /// </summary>
    private void EnsureCurrentToolVisibleAfterLayoutEdit()
    {
        if (IsCurrentToolVisible())
        {
            return;
        }

        EnterPointer("LayoutToolHiddenFallback");
    }

    /// <summary>
    /// Returns false only when the tool's main sector is hidden, or when the sector's active
    /// sub-option maps to a hidden submenu id. Any step that cannot be resolved counts as visible,
    /// so unmapped tools are never forced back to Pointer.
    /// </summary>
    private bool IsCurrentToolVisible()
    {
        var currentTool = _appModeStore.State.CurrentTool;
        if (currentTool is DrawingTool.Pointer or DrawingTool.Idle)
        {
            return true;
        }

        if (!TryResolveMainSectorForTool(currentTool, out var mainSector))
        {
            return true;
        }

        if (_hiddenMainSectors.Contains(mainSector))
        {
            return false;
        }

        if (!_toolHierarchy.TryGetMainTool(mainSector, out var mainToolId))
        {
            return true;
        }

        if (!_toolSelectionState.TryGetActiveChild(mainToolId, out var activeSubOptionId))
        {
            return true;
        }

        if (!TryResolveSubmenuOptionId(mainSector, activeSubOptionId, out var subLayoutId))
        {
            return true;
        }

        return !_hiddenSubmenuOptionIds.Contains(subLayoutId);
    }

    /// <summary>
    /// Finds the radial sector that owns a tool. Move belongs to PointerMode and InputLabel to
    /// Screenshot. For unmapped tools, including Pointer and Idle, it returns false with sector set
    /// to Pen, so callers must check the result before using sector.
    /// </summary>
    private bool TryResolveMainSectorForTool(DrawingTool tool, out RadialMenuSector sector)
    {
        switch (tool)
        {
            case DrawingTool.Pen:
            case DrawingTool.Highlighter:
            case DrawingTool.ArrowPen:
            case DrawingTool.HighlighterMultiPoint:
                sector = RadialMenuSector.Pen;
                return true;
            case DrawingTool.ShapeCircle:
            case DrawingTool.ShapeRectangle:
            case DrawingTool.ShapeMultiPoint:
            case DrawingTool.ShapeLine:
            case DrawingTool.ShapeArrow:
            case DrawingTool.ShapeCircleFilled:
            case DrawingTool.ShapeRectangleFilled:
            case DrawingTool.ShapeMultiPointFilled:
                sector = RadialMenuSector.Shapes;
                return true;
            case DrawingTool.Eraser:
                sector = RadialMenuSector.Eraser;
                return true;
            case DrawingTool.Counter:
                sector = RadialMenuSector.Counter;
                return true;
            case DrawingTool.PostIt:
                sector = RadialMenuSector.PostIt;
                return true;
            case DrawingTool.Text:
                sector = RadialMenuSector.Text;
                return true;
            case DrawingTool.LabelText:
                sector = RadialMenuSector.LabelText;
                return true;
            case DrawingTool.FocusBlur:
            case DrawingTool.FocusSpotlight:
            case DrawingTool.FocusMask:
            case DrawingTool.FocusSnapshot:
                sector = RadialMenuSector.Focus;
                return true;
            case DrawingTool.Move:
                sector = RadialMenuSector.PointerMode;
                return true;
            case DrawingTool.Zoom:
                sector = RadialMenuSector.Zoom;
                return true;
            case DrawingTool.InputLabel:
                sector = RadialMenuSector.Screenshot;
                return true;
            case DrawingTool.BackgroundSolid:
            case DrawingTool.BackgroundPattern:
            case DrawingTool.BackgroundBlackCanvas:
                sector = RadialMenuSector.Background;
                return true;
            default:
                sector = RadialMenuSector.Pen;
                return false;
        }
    }
}
