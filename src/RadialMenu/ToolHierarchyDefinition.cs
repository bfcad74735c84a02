/*
 * Builds a fixed tree of radial-menu tools and answers lookups against it. CreateDefault fills a
 * dictionary of tool definitions and a map from main menu sectors to top-level tools. It then
 * links parents to children with AddChild, and the order of those calls sets the order of each
 * child list. Afterwards callers read the tree through GetChildren, TryGetMainTool,
 * TryGetDrawingTool, Get and ResolveMainIconPath. ResolveMainIconPath combines the tree with a
 * ToolSelectionState, so that a sector can show the icon of its currently active child.
 */
using System;
using System.Collections.Generic;
using QuickPen.App.Domain;

namespace QuickPen.App.RadialMenu
{
    /// <summary>
    /// Can only be built through CreateDefault, because the constructor is private. Once
    /// CreateDefault returns, nothing in this class adds or removes tools or links.
    /// </summary>
    public sealed class ToolHierarchyDefinition
    {
        /// <summary>
        /// Every known tool keyed by its id. Each definition's Children list is the only source of
        /// parent/child links that GetChildren and ResolveMainIconPath read.
        /// </summary>
        private readonly Dictionary<ToolId, ToolDefinition> _toolById;
        /// <summary>
        /// Maps a main radial sector to its top-level tool. A sector missing here, such as
        /// HideShowDrawings, has no tool behind it.
        /// </summary>
        private readonly Dictionary<RadialMenuSector, ToolId> _mainSectorToTool;
        /// <summary>
        /// Icon returned for the HideShowDrawings sector when drawings are visible. The whole tool
        /// tree is bypassed for that sector.
        /// </summary>
        private readonly string _showDrawingsIconPath;
        private readonly string _hideDrawingsIconPath;

        /// <summary>
        /// Keeps the passed dictionaries by reference rather than copying them. This lets
        /// CreateDefault keep filling Children through AddChild after construction.
        /// </summary>
        private ToolHierarchyDefinition(
            Dictionary<ToolId, ToolDefinition> toolById,
            Dictionary<RadialMenuSector, ToolId> mainSectorToTool,
            string showDrawingsIconPath,
            string hideDrawingsIconPath)
        {
            _toolById = toolById;
            _mainSectorToTool = mainSectorToTool;
            _showDrawingsIconPath = showDrawingsIconPath;
            _hideDrawingsIconPath = hideDrawingsIconPath;
        }

        /// <summary>
        /// Icon paths are taken from the asset catalog when this runs. A catalog with different
        /// paths gives a hierarchy with different icons, but the same structure.
        /// </summary>
        public static ToolHierarchyDefinition CreateDefault(RadialAssetCatalog assets)
        {
            // The second constructor argument is ParentId, but the lookups here never read it. A
            // tool only appears under a parent once AddChild links it, so giving a ParentId alone
            // does not make an entry show up as a child. A null DrawingTool makes
            // TryGetDrawingTool return false for that id. Several entries, such as the font
            // choices, share one icon path.
            var toolById = new Dictionary<ToolId, ToolDefinition>
            {
                [ToolId.Pointer] = new(ToolId.Pointer, null, assets.IconPointerMode, DrawingTool.Pointer),
                [ToolId.Move] = new(ToolId.Move, ToolId.Pointer, assets.IconMove, DrawingTool.Move),
                [ToolId.Pen] = new(ToolId.Pen, ToolId.Pen, assets.IconPen, DrawingTool.Pen),
                [ToolId.ArrowPen] = new(ToolId.ArrowPen, ToolId.Pen, assets.IconArrowPen, DrawingTool.ArrowPen),
                [ToolId.Highlighter] = new(ToolId.Highlighter, ToolId.Pen, assets.IconHighlighter, DrawingTool.Highlighter),
                [ToolId.HighlighterMultiPoint] = new(ToolId.HighlighterMultiPoint, ToolId.Pen, assets.IconHighlighterMultiPoint, DrawingTool.HighlighterMultiPoint),
                [ToolId.Eraser] = new(ToolId.Eraser, null, assets.IconEraser, DrawingTool.Eraser),
                [ToolId.Counter] = new(ToolId.Counter, null, assets.IconCounter, DrawingTool.Counter),
                [ToolId.PostIt] = new(ToolId.PostIt, null, assets.IconPostIt, DrawingTool.PostIt),
                [ToolId.Settings] = new(ToolId.Settings, null, assets.IconSettings, null),
                [ToolId.SettingsOpen] = new(ToolId.SettingsOpen, ToolId.Settings, assets.IconSettings, null),
                [ToolId.SettingsIcon] = new(ToolId.SettingsIcon, ToolId.Settings, assets.IconSettingsIcon, null),
                [ToolId.PostItToggleVisibility] = new(ToolId.PostItToggleVisibility, ToolId.PostIt, assets.IconPostItVisibility, null),
                [ToolId.PostItRemoveAll] = new(ToolId.PostItRemoveAll, ToolId.PostIt, assets.IconPostItRemoveAll, null),
                [ToolId.Text] = new(ToolId.Text, null, assets.IconText, null),
                [ToolId.Font] = new(ToolId.Font, null, assets.IconFont, null),
                [ToolId.FontInter] = new(ToolId.FontInter, ToolId.Font, assets.IconFont, null),
                [ToolId.FontPatrickHand] = new(ToolId.FontPatrickHand, ToolId.Font, assets.IconFont, null),
                [ToolId.FontArchitectsDaughter] = new(ToolId.FontArchitectsDaughter, ToolId.Font, assets.IconFont, null),
                [ToolId.FontComicNeue] = new(ToolId.FontComicNeue, ToolId.Font, assets.IconFont, null),
                [ToolId.FontCascadiaCode] = new(ToolId.FontCascadiaCode, ToolId.Font, assets.IconFont, null),
                [ToolId.FontStyle] = new(ToolId.FontStyle, ToolId.Font, assets.IconFontStyle, null),
                [ToolId.FontStyleBold] = new(ToolId.FontStyleBold, ToolId.FontStyle, assets.IconFontBold, null),
                [ToolId.FontStyleItalic] = new(ToolId.FontStyleItalic, ToolId.FontStyle, assets.IconFontItalic, null),
                [ToolId.FontStyleUnderline] = new(ToolId.FontStyleUnderline, ToolId.FontStyle, assets.IconFontUnderline, null),
                [ToolId.TextLeft] = new(ToolId.TextLeft, ToolId.Text, assets.IconTextLeft, DrawingTool.Text),
                [ToolId.TextRight] = new(ToolId.TextRight, ToolId.Text, assets.IconTextRight, DrawingTool.Text),
                [ToolId.TextCenter] = new(ToolId.TextCenter, ToolId.Text, assets.IconTextCenter, DrawingTool.Text),
                [ToolId.LabelText] = new(ToolId.LabelText, null, assets.IconLabelText, null),
                [ToolId.LabelTextLeft] = new(ToolId.LabelTextLeft, ToolId.LabelText, assets.IconTextLeft, DrawingTool.LabelText),
                [ToolId.LabelTextRight] = new(ToolId.LabelTextRight, ToolId.LabelText, assets.IconTextRight, DrawingTool.LabelText),
                [ToolId.LabelTextCenter] = new(ToolId.LabelTextCenter, ToolId.LabelText, assets.IconTextCenter, DrawingTool.LabelText),
                [ToolId.Focus] = new(ToolId.Focus, null, assets.IconFocus, null),
                [ToolId.FocusBlur] = new(ToolId.FocusBlur, ToolId.Focus, assets.IconFocusBlur, DrawingTool.FocusBlur),
                [ToolId.FocusSpotlight] = new(ToolId.FocusSpotlight, ToolId.Focus, assets.IconFocusSpotlight, DrawingTool.FocusSpotlight),
                [ToolId.FocusMask] = new(ToolId.FocusMask, ToolId.Focus, assets.IconFocusMask, DrawingTool.FocusMask),
                [ToolId.FocusSnapshot] = new(ToolId.FocusSnapshot, ToolId.Focus, assets.IconFocusSnapshot, DrawingTool.FocusSnapshot),
                [ToolId.Timer] = new(ToolId.Timer, null, assets.IconTimer, null),
                [ToolId.TimerDisabled] = new(ToolId.TimerDisabled, ToolId.Timer, assets.IconTimerOff, null),
                [ToolId.TimerOneSecond] = new(ToolId.TimerOneSecond, ToolId.Timer, assets.IconTimerOneSecond, null),
                [ToolId.TimerTwoSeconds] = new(ToolId.TimerTwoSeconds, ToolId.Timer, assets.IconTimerTwoSeconds, null),
                [ToolId.TimerThreeSeconds] = new(ToolId.TimerThreeSeconds, ToolId.Timer, assets.IconTimerThreeSeconds, null),
                [ToolId.TimerFourSeconds] = new(ToolId.TimerFourSeconds, ToolId.Timer, assets.IconTimerFourSeconds, null),
                [ToolId.TimerFiveSeconds] = new(ToolId.TimerFiveSeconds, ToolId.Timer, assets.IconTimerFiveSeconds, null),
                [ToolId.Slots] = new(ToolId.Slots, null, assets.IconSlots, null),
                [ToolId.Slot1] = new(ToolId.Slot1, ToolId.Slots, assets.IconSlot1, null),
                [ToolId.Slot2] = new(ToolId.Slot2, ToolId.Slots, assets.IconSlot2, null),
                [ToolId.Slot3] = new(ToolId.Slot3, ToolId.Slots, assets.IconSlot3, null),
                [ToolId.Slot4] = new(ToolId.Slot4, ToolId.Slots, assets.IconSlot4, null),
                [ToolId.Slot5] = new(ToolId.Slot5, ToolId.Slots, assets.IconSlot5, null),
                [ToolId.Slot6] = new(ToolId.Slot6, ToolId.Slots, assets.IconSlot6, null),
                [ToolId.Slot7] = new(ToolId.Slot7, ToolId.Slots, assets.IconSlot7, null),
                [ToolId.Slot8] = new(ToolId.Slot8, ToolId.Slots, assets.IconSlot8, null),
                [ToolId.Slot9] = new(ToolId.Slot9, ToolId.Slots, assets.IconSlot9, null),
                [ToolId.ScreenFreeze] = new(ToolId.ScreenFreeze, null, assets.IconLockUnlocked, null),
                [ToolId.ScreenFreezeUnlocked] = new(ToolId.ScreenFreezeUnlocked, ToolId.ScreenFreeze, assets.IconLockUnlocked, null),
                [ToolId.ScreenFreezeLocked] = new(ToolId.ScreenFreezeLocked, ToolId.ScreenFreeze, assets.IconLockLocked, null),
                [ToolId.Zoom] = new(ToolId.Zoom, null, assets.IconZoom, DrawingTool.Zoom),
                [ToolId.Screenshot] = new(ToolId.Screenshot, null, assets.IconScreenshot, null),
                [ToolId.Background] = new(ToolId.Background, null, assets.IconBackground, null),
                [ToolId.BackgroundSolid] = new(ToolId.BackgroundSolid, ToolId.Background, assets.IconBackgroundSolid, DrawingTool.BackgroundSolid),
                [ToolId.BackgroundPattern] = new(ToolId.BackgroundPattern, ToolId.Background, assets.IconBackgroundPattern, DrawingTool.BackgroundPattern),
                [ToolId.BackgroundBlackCanvas] = new(ToolId.BackgroundBlackCanvas, ToolId.Background, assets.IconBackgroundPatternBlack, DrawingTool.BackgroundBlackCanvas),
                [ToolId.BackgroundRemove] = new(ToolId.BackgroundRemove, ToolId.Background, assets.IconBackgroundRemove, null),
                [ToolId.RecordingControls] = new(ToolId.RecordingControls, null, assets.IconVideoRecordingTool, null),
                [ToolId.RecordingPause] = new(ToolId.RecordingPause, ToolId.RecordingControls, assets.IconPauseRecording, null),
                [ToolId.RecordingStop] = new(ToolId.RecordingStop, ToolId.RecordingControls, assets.IconStopRecording, null),
                [ToolId.ScreenshotPrintscreen] = new(ToolId.ScreenshotPrintscreen, ToolId.Screenshot, assets.IconScreenshotPrintscreen, null),
                [ToolId.ScreenshotVideo] = new(ToolId.ScreenshotVideo, ToolId.Screenshot, assets.IconScreenshotVideo, null),
                [ToolId.ScreenshotGif] = new(ToolId.ScreenshotGif, ToolId.Screenshot, assets.IconScreenshotGif, null),
                [ToolId.ScreenshotCopyToClipboard] = new(ToolId.ScreenshotCopyToClipboard, ToolId.Screenshot, assets.IconScreenshotClipboard, null),
                [ToolId.ScreenshotOpenFolder] = new(ToolId.ScreenshotOpenFolder, ToolId.Screenshot, assets.IconScreenshotFolder, null),
                [ToolId.ScreenshotOcr] = new(ToolId.ScreenshotOcr, ToolId.Screenshot, assets.IconScreenshotOcr, null),
                [ToolId.ScreenshotInputLabel] = new(ToolId.ScreenshotInputLabel, ToolId.Screenshot, assets.IconInputShortcutLabel, DrawingTool.InputLabel),
                [ToolId.ScreenshotLock] = new(ToolId.ScreenshotLock, ToolId.Screenshot, assets.IconLockUnlocked, null),
                [ToolId.Shapes] = new(ToolId.Shapes, null, assets.IconShapes, null),
                [ToolId.ShapeCircle] = new(ToolId.ShapeCircle, ToolId.Shapes, assets.IconShapeCircle, DrawingTool.ShapeCircle),
                [ToolId.ShapeCircleFilled] = new(ToolId.ShapeCircleFilled, ToolId.Shapes, assets.IconShapeCircleFilled, DrawingTool.ShapeCircleFilled),
                [ToolId.ShapeRectangle] = new(ToolId.ShapeRectangle, ToolId.Shapes, assets.IconShapeRectangle, DrawingTool.ShapeRectangle),
                [ToolId.ShapeRectangleFilled] = new(ToolId.ShapeRectangleFilled, ToolId.Shapes, assets.IconShapeRectangleFilled, DrawingTool.ShapeRectangleFilled),
                [ToolId.ShapeMultiPoint] = new(ToolId.ShapeMultiPoint, ToolId.Shapes, assets.IconShapeMultiPoint, DrawingTool.ShapeMultiPoint),
                [ToolId.ShapeMultiPointFilled] = new(ToolId.ShapeMultiPointFilled, ToolId.Shapes, assets.IconShapeMultiPointFilled, DrawingTool.ShapeMultiPointFilled),
                [ToolId.ShapeLine] = new(ToolId.ShapeLine, ToolId.Shapes, assets.IconShapeLine, DrawingTool.ShapeLine),
                [ToolId.ShapeArrow] = new(ToolId.ShapeArrow, ToolId.Shapes, assets.IconShapeArrow, DrawingTool.ShapeArrow)
            };

            // The sector-to-tool map decides which tool's icon and children a main sector uses.
            // ResolveMainIconPath returns an empty string for any sector not listed here, except
            // HideShowDrawings.
            var mainSectorToTool = new Dictionary<RadialMenuSector, ToolId>
            {
                [RadialMenuSector.Pen] = ToolId.Pen,
                [RadialMenuSector.Shapes] = ToolId.Shapes,
                [RadialMenuSector.Eraser] = ToolId.Eraser,
                [RadialMenuSector.Counter] = ToolId.Counter,
                [RadialMenuSector.PostIt] = ToolId.PostIt,
                [RadialMenuSector.Settings] = ToolId.Settings,
                [RadialMenuSector.Font] = ToolId.Font,
                [RadialMenuSector.Text] = ToolId.Text,
                [RadialMenuSector.LabelText] = ToolId.LabelText,
                [RadialMenuSector.Focus] = ToolId.Focus,
                [RadialMenuSector.Timer] = ToolId.Timer,
                [RadialMenuSector.Slots] = ToolId.Slots,
                [RadialMenuSector.Zoom] = ToolId.Zoom,
                [RadialMenuSector.Screenshot] = ToolId.Screenshot,
                [RadialMenuSector.Background] = ToolId.Background,
                [RadialMenuSector.RecordingControls] = ToolId.RecordingControls,
                [RadialMenuSector.PointerMode] = ToolId.Pointer
            };

            // The hierarchy must exist before the AddChild calls below, because AddChild writes
            // into the definitions held by this instance.
            var hierarchy = new ToolHierarchyDefinition(
                toolById,
                mainSectorToTool,
                assets.IconShowDrawings,
                assets.IconHideDrawings);

            // A parent may be listed as its own child; for example, Pen's children start with Pen
            // itself, then ArrowPen, Highlighter and HighlighterMultiPoint. Pointer and PostIt are
            // set up the same way, so their own id comes back from GetChildren. AddChild does not
            // check for duplicates, so linking the same pair twice would list that child twice.
            hierarchy.AddChild(ToolId.Pen, ToolId.Pen);
            hierarchy.AddChild(ToolId.Pointer, ToolId.Pointer);
            hierarchy.AddChild(ToolId.Pointer, ToolId.Move);
            hierarchy.AddChild(ToolId.Pen, ToolId.ArrowPen);
            hierarchy.AddChild(ToolId.Pen, ToolId.Highlighter);
            hierarchy.AddChild(ToolId.Pen, ToolId.HighlighterMultiPoint);
            hierarchy.AddChild(ToolId.PostIt, ToolId.PostIt);
            hierarchy.AddChild(ToolId.PostIt, ToolId.PostItToggleVisibility);
            hierarchy.AddChild(ToolId.PostIt, ToolId.PostItRemoveAll);
            hierarchy.AddChild(ToolId.Settings, ToolId.SettingsOpen);
            hierarchy.AddChild(ToolId.Settings, ToolId.SettingsIcon);
            hierarchy.AddChild(ToolId.Font, ToolId.FontInter);
            hierarchy.AddChild(ToolId.Font, ToolId.FontPatrickHand);
            hierarchy.AddChild(ToolId.Font, ToolId.FontArchitectsDaughter);
            hierarchy.AddChild(ToolId.Font, ToolId.FontComicNeue);
            hierarchy.AddChild(ToolId.Font, ToolId.FontCascadiaCode);
            hierarchy.AddChild(ToolId.Font, ToolId.FontStyle);
            hierarchy.AddChild(ToolId.FontStyle, ToolId.FontStyleBold);
            hierarchy.AddChild(ToolId.FontStyle, ToolId.FontStyleItalic);
            hierarchy.AddChild(ToolId.FontStyle, ToolId.FontStyleUnderline);
            // The child order follows these calls, not the dictionary above. Text's children come
            // back as TextRight, TextCenter, TextLeft, and LabelText follows the same order.
            hierarchy.AddChild(ToolId.Text, ToolId.TextRight);
            hierarchy.AddChild(ToolId.Text, ToolId.TextCenter);
            hierarchy.AddChild(ToolId.Text, ToolId.TextLeft);
            hierarchy.AddChild(ToolId.LabelText, ToolId.LabelTextRight);
            hierarchy.AddChild(ToolId.LabelText, ToolId.LabelTextCenter);
            hierarchy.AddChild(ToolId.LabelText, ToolId.LabelTextLeft);
            hierarchy.AddChild(ToolId.Focus, ToolId.FocusBlur);
            hierarchy.AddChild(ToolId.Focus, ToolId.FocusSpotlight);
            hierarchy.AddChild(ToolId.Focus, ToolId.FocusMask);
            hierarchy.AddChild(ToolId.Focus, ToolId.FocusSnapshot);
            hierarchy.AddChild(ToolId.Timer, ToolId.TimerDisabled);
            hierarchy.AddChild(ToolId.Timer, ToolId.TimerOneSecond);
            hierarchy.AddChild(ToolId.Timer, ToolId.TimerTwoSeconds);
            hierarchy.AddChild(ToolId.Timer, ToolId.TimerThreeSeconds);
            hierarchy.AddChild(ToolId.Timer, ToolId.TimerFourSeconds);
            hierarchy.AddChild(ToolId.Timer, ToolId.TimerFiveSeconds);
            hierarchy.AddChild(ToolId.Slots, ToolId.Slot1);
            hierarchy.AddChild(ToolId.Slots, ToolId.Slot2);
            hierarchy.AddChild(ToolId.Slots, ToolId.Slot3);
            hierarchy.AddChild(ToolId.Slots, ToolId.Slot4);
            hierarchy.AddChild(ToolId.Slots, ToolId.Slot5);
            hierarchy.AddChild(ToolId.Slots, ToolId.Slot6);
            hierarchy.AddChild(ToolId.Slots, ToolId.Slot7);
            hierarchy.AddChild(ToolId.Slots, ToolId.Slot8);
            hierarchy.AddChild(ToolId.Slots, ToolId.Slot9);
            hierarchy.AddChild(ToolId.ScreenFreeze, ToolId.ScreenFreezeUnlocked);
            hierarchy.AddChild(ToolId.ScreenFreeze, ToolId.ScreenFreezeLocked);
            hierarchy.AddChild(ToolId.Screenshot, ToolId.ScreenshotPrintscreen);
            hierarchy.AddChild(ToolId.Screenshot, ToolId.ScreenshotOcr);
            hierarchy.AddChild(ToolId.Screenshot, ToolId.ScreenshotVideo);
            hierarchy.AddChild(ToolId.Screenshot, ToolId.ScreenshotGif);
            hierarchy.AddChild(ToolId.Screenshot, ToolId.ScreenshotCopyToClipboard);
            hierarchy.AddChild(ToolId.Screenshot, ToolId.ScreenshotOpenFolder);
            hierarchy.AddChild(ToolId.Screenshot, ToolId.ScreenshotInputLabel);
            hierarchy.AddChild(ToolId.Background, ToolId.BackgroundSolid);
            hierarchy.AddChild(ToolId.Background, ToolId.BackgroundPattern);
            hierarchy.AddChild(ToolId.Background, ToolId.BackgroundBlackCanvas);
            hierarchy.AddChild(ToolId.Background, ToolId.BackgroundRemove);
            hierarchy.AddChild(ToolId.RecordingControls, ToolId.RecordingPause);
            hierarchy.AddChild(ToolId.RecordingControls, ToolId.RecordingStop);
            hierarchy.AddChild(ToolId.Shapes, ToolId.ShapeCircle);
            hierarchy.AddChild(ToolId.Shapes, ToolId.ShapeCircleFilled);
            hierarchy.AddChild(ToolId.Shapes, ToolId.ShapeRectangle);
            hierarchy.AddChild(ToolId.Shapes, ToolId.ShapeRectangleFilled);
            hierarchy.AddChild(ToolId.Shapes, ToolId.ShapeMultiPoint);
            hierarchy.AddChild(ToolId.Shapes, ToolId.ShapeMultiPointFilled);
            hierarchy.AddChild(ToolId.Shapes, ToolId.ShapeLine);
            hierarchy.AddChild(ToolId.Shapes, ToolId.ShapeArrow);

            return hierarchy;
        }

        /// <summary>
        /// Returns the definition's live Children list typed as read-only. An unknown parent gives
        /// an empty array instead of throwing. A known tool with no AddChild links, such as Eraser,
        /// gives an empty list.
        /// </summary>
        public IReadOnlyList<ToolId> GetChildren(ToolId parentToolId)
        {
            // Unknown ids take this path rather than throwing, so callers can ask about any
            // ToolId.
            if (!_toolById.TryGetValue(parentToolId, out var definition))
            {
                return Array.Empty<ToolId>();
            }

            // This is the same list AddChild appends to, so its order is the AddChild call order.
            return definition.Children;
        }

        /// <summary>
        /// Returns false and the default ToolId for sectors missing from the sector map, such as
        /// HideShowDrawings.
        /// </summary>
        public bool TryGetMainTool(RadialMenuSector sector, out ToolId toolId)
        {
            return _mainSectorToTool.TryGetValue(sector, out toolId);
        }

        /// <summary>
        /// Succeeds only when the id is known and its definition carries a DrawingTool. Pen gives
        /// DrawingTool.Pen, TextLeft gives DrawingTool.Text, and a tool created with a null
        /// DrawingTool, such as Timer or Slot1, gives false.
        /// </summary>
        public bool TryGetDrawingTool(ToolId toolId, out DrawingTool drawingTool)
        {
            if (_toolById.TryGetValue(toolId, out var definition) && definition.DrawingTool.HasValue)
            {
                drawingTool = definition.DrawingTool.Value;
                return true;
            }

            // Pointer is also a real result, returned for ToolId.Pointer itself. Callers must
            // therefore check the return value rather than compare the output.
            drawingTool = DrawingTool.Pointer;
            return false;
        }

        /// <summary>
        /// Picks the icon for a main sector in a fixed order of checks. HideShowDrawings is handled
        /// first, then unmapped sectors, then tools with no children, then the fixed-icon parents.
        /// Only after those does it try the active child, and it falls back to the tool's own icon.
        /// </summary>
        public string ResolveMainIconPath(RadialMenuSector sector, ToolSelectionState selectionState, bool drawingsVisible)
        {
            // This sector has no entry in the sector map. Its icon depends only on
            // drawingsVisible: true gives the show icon, false gives the hide icon.
            if (sector == RadialMenuSector.HideShowDrawings)
            {
                return drawingsVisible ? _showDrawingsIconPath : _hideDrawingsIconPath;
            }

            // A sector with no mapped tool, or a mapped id with no definition, yields an empty
            // string rather than throwing. Callers need to handle that empty result.
            if (!_mainSectorToTool.TryGetValue(sector, out var toolId) || !_toolById.TryGetValue(toolId, out var toolDefinition))
            {
                return string.Empty;
            }

            // Leaf tools such as Eraser, Counter and Zoom always show their own icon. This happens
            // whatever the selection state says.
            if (toolDefinition.Children.Count == 0)
            {
                return toolDefinition.IconPath;
            }

            // These parents always show their own icon, even when the selection state has an
            // active child for them. For example, the Font sector keeps IconFont after
            // FontComicNeue is chosen.
            if (toolId == ToolId.Text ||
                toolId == ToolId.LabelText ||
                toolId == ToolId.Screenshot ||
                toolId == ToolId.RecordingControls ||
                toolId == ToolId.Background ||
                toolId == ToolId.PostIt ||
                toolId == ToolId.Settings ||
                toolId == ToolId.Font)
            {
                return toolDefinition.IconPath;
            }

            // For the remaining parents, the active child's icon replaces the parent's. Shapes
            // with ShapeArrow active shows IconShapeArrow, and Pointer with Move active shows
            // IconMove. The child id must also exist in the dictionary; it does not have to appear
            // in this parent's Children list.
            if (selectionState.TryGetActiveChild(toolId, out var activeChild) && _toolById.TryGetValue(activeChild, out var childDefinition))
            {
                return childDefinition.IconPath;
            }

            // Reached when the selection state has no active child for this tool, or names an id
            // with no definition.
            return toolDefinition.IconPath;
        }

        /// <summary>
        /// Uses the dictionary indexer directly, so an unknown id throws KeyNotFoundException. Use
        /// GetChildren or TryGetDrawingTool for a lookup that does not throw.
        /// </summary>
        public ToolDefinition Get(ToolId toolId)
        {
            return _toolById[toolId];
        }

        /// <summary>
        /// Appends the child to the parent's Children list, so each call adds one entry at the end.
        /// It is private and called only while CreateDefault builds the tree.
        /// </summary>
        private void AddChild(ToolId parentId, ToolId childId)
        {
            // A parent id with no definition is ignored without any error. A link to an unknown
            // parent therefore just disappears. The child id itself is not checked at all.
            if (_toolById.TryGetValue(parentId, out var parentDefinition))
            {
                parentDefinition.Children.Add(childId);
            }
        }

        /// <summary>
        /// One node of the tool tree, holding its id, icon path, optional drawing tool and child
        /// list.
        /// </summary>
        public sealed class ToolDefinition
        {
            public ToolDefinition(
                ToolId id,
                ToolId? parentId,
                string iconPath,
                DrawingTool? drawingTool)
            {
                Id = id;
                ParentId = parentId;
                IconPath = iconPath;
                DrawingTool = drawingTool;
                // Children always starts as an empty list, never null. ResolveMainIconPath's Count
                // check and GetChildren both rely on that.
                Children = new List<ToolId>();
            }

            public ToolId Id { get; }

            /// <summary>
            /// Set only by the constructor, and null for top-level entries. No method in
            /// ToolHierarchyDefinition reads it.
            /// </summary>
            public ToolId? ParentId { get; }

            public string IconPath { get; }

            /// <summary>
            /// Null for tools that do not choose a drawing mode. TryGetDrawingTool maps null to a
            /// false result.
            /// </summary>
            public DrawingTool? DrawingTool { get; }

            /// <summary>
            /// A mutable list that AddChild fills after construction. GetChildren hands out this
            /// same list as IReadOnlyList, so any change to it shows up in later lookups.
            /// </summary>
            public List<ToolId> Children { get; }
        }
    }
}
