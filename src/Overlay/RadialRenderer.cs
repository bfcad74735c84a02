/*
 * Draws and updates a WPF radial menu on canvases and images that the caller supplies. It has a
 * main ring of sector icons, an optional outer submenu ring, and an inner ring of palette swatches
 * with opacity and brightness half-rings, an eyedropper slot, a pin slot and a stroke-style ring.
 * Callers push state in through the public setters (active tool, style, hover, selection, hidden
 * or locked items, sector order). Each setter stores its state in fields, then rebuilds a layer's
 * children or re-applies visual state to elements already built. Initialize must run first, since
 * it sizes the canvases and builds the layers the setters later touch. A debug mode, chosen from
 * the config at construction, swaps the image-based ring for flat wedge paths with divider lines
 * but shares the same state fields, submenu selection and expanded-label logic.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using QuickPen.App.Application;
using QuickPen.App.Domain;
using QuickPen.App.Localization;
using QuickPen.App.RadialMenu;
using Path = System.Windows.Shapes.Path;

namespace QuickPen.App.Overlay;

public sealed class RadialRenderer
{
    /// <summary>
    /// Default placement of the 19 main sectors, in order of increasing angle from StartAngleDeg.
    /// It is used before any custom order is set and whenever SetMainSectorOrder receives an empty
    /// list.
    /// </summary>
    private static readonly IReadOnlyList<RadialMenuSector> DefaultMainSectorOrder =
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

    /// <summary>
    /// Sectors that open a submenu. Their expanded label is never shown on hover or selection, so
    /// only the five sectors left out here (Eraser, Counter, Zoom, HideShowDrawings, ClearAll) can
    /// show one.
    /// </summary>
    private static readonly HashSet<RadialMenuSector> MainSectorsWithChildren =
    [
        RadialMenuSector.Pen,
        RadialMenuSector.Shapes,
        RadialMenuSector.PostIt,
        RadialMenuSector.Settings,
        RadialMenuSector.Text,
        RadialMenuSector.LabelText,
        RadialMenuSector.Focus,
        RadialMenuSector.Timer,
        RadialMenuSector.Slots,
        RadialMenuSector.Screenshot,
        RadialMenuSector.Background,
        RadialMenuSector.RecordingControls,
        RadialMenuSector.PointerMode,
        RadialMenuSector.Font
    ];

    /// <summary>
    /// The eight fixed swatches of the inner color ring. An entry's index is the value used for
    /// swatch hover and selection, and SetRadialStyle marks a swatch only when its RGB matches
    /// exactly.
    /// </summary>
    private static readonly Color[] ColorPalette =
    [
        Color.FromRgb(0, 0, 0),
        Color.FromRgb(255, 255, 255),
        Color.FromRgb(229, 57, 53),
        Color.FromRgb(30, 136, 229),
        Color.FromRgb(67, 160, 71),
        Color.FromRgb(253, 216, 53),
        Color.FromRgb(142, 36, 170),
        Color.FromRgb(251, 140, 0)
    ];

    /// <summary>
    /// Frozen brushes shared by every lock badge: a dark fill with a red border.
    /// </summary>
    private static readonly System.Windows.Media.Brush LockBadgeFillBrush = Freeze(System.Windows.Media.Color.FromRgb(30, 30, 30));
    private static readonly System.Windows.Media.Brush LockBadgeBorderBrush = Freeze(System.Windows.Media.Color.FromRgb(229, 57, 53));

    /// <summary>
    /// Layers owned by the caller. This class replaces their children but never the canvases, and
    /// the main ring, inner style controls and submenu each live on their own canvas, so one can be
    /// rebuilt without touching the others.
    /// </summary>
    private readonly Canvas _radialRoot;
    private readonly Canvas _mainRingLayer;
    private readonly Canvas _innerStyleLayer;
    private readonly Canvas _outerRingLayer;
    /// <summary>
    /// Images owned by the caller that are sized and given sources here. In debug mode every one
    /// except the base ring gets a null source and zero opacity.
    /// </summary>
    private readonly Image _ringBaseImage;
    private readonly Image _centerFrameImage;
    private readonly Image _centerPulseImage;
    private readonly Image _glowImage;
    private readonly Image _hoverHaloImage;
    private readonly Image _selectedDotImage;
    /// <summary>
    /// Created lazily and kept for the renderer's lifetime. It sits on the root canvas, so clearing
    /// the ring layers never removes it.
    /// </summary>
    private TextBlock? _centerFontPreview;
    private readonly RadialAssetCatalog _assetCatalog;
    private readonly RadialMenuImageLoader _imageLoader;
    private readonly RadialLayoutConfig _config;
    private readonly RadialGeometry _geometry;
    private readonly RadialMenuLayoutCalculator _layoutCalculator;
    private readonly RadialAnimationService _animation;
    /// <summary>
    /// Green tint over the active tool's sector. It is recreated with each ring rebuild and moved
    /// by UpdateActiveToolVisual.
    /// </summary>
    private Path? _activeToolSectorPath;
    private bool _isLayoutEditMode;
    private bool _isColorPaletteHidden;
    private bool _isPinSlotVisible = true;
    private bool _isPinnedRadialActive;
    private DrawingTool _activeTool = DrawingTool.Pointer;
    private bool _drawingsVisible = true;

    /// <summary>
    /// Fixed at construction from the config; most public methods branch on it.
    /// </summary>
    private bool _debugMode;
    private Ellipse _debugCenterHub = new();
    private bool _debugDrawingsVisible = true;
    private Path? _debugSelectedSectorPath;
    private Image? _debugSelectedGlowImage;
    /// <summary>
    /// Debug-mode counterparts of the main-ring maps, keyed by sector and filled only by
    /// BuildDebugMinimal.
    /// </summary>
    private readonly Dictionary<RadialMenuSector, Path> _debugSectorPaths = new();
    private readonly Dictionary<RadialMenuSector, double> _debugSectorAngles = new();
    private readonly List<System.Windows.Shapes.Line> _debugDividerLines = new();
    /// <summary>
    /// Submenu visuals keyed by option id ignoring case, so hover and selection ids match whatever
    /// their casing.
    /// </summary>
    private readonly Dictionary<string, SubSegmentVisual> _debugSubmenuVisuals = new(StringComparer.OrdinalIgnoreCase);
    private RadialMenuSector? _debugSelectedSector;
    private string? _debugSelectedSubmenuOptionId;
    private double _debugMainSectorSpan;

    /// <summary>
    /// These two maps hold exactly the sectors currently laid out, which in edit mode includes
    /// hidden ones.
    /// </summary>
    private readonly Dictionary<RadialMenuSector, MainSegmentVisual> _mainSegmentVisuals = new();
    private readonly Dictionary<RadialMenuSector, double> _mainSectorAngles = new();
    private readonly Dictionary<string, SubSegmentVisual> _subSegmentVisuals = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ColorSegmentVisual> _colorSegmentVisuals = new();
    private EyedropperSlotVisual? _eyedropperSlotVisual;
    private PinSlotVisual? _pinSlotVisual;
    /// <summary>
    /// The four indicator ellipses are created once and re-added to the inner layer after each
    /// Clear when the controls are rebuilt.
    /// </summary>
    private readonly Ellipse _opacityIndicatorDot = new();
    private readonly Ellipse _opacityIndicatorShadow = new();
    private readonly Ellipse _brightnessIndicatorDot = new();
    private readonly Ellipse _brightnessIndicatorShadow = new();
    private Path? _opacityTopHemispherePath;
    private Path? _brightnessBottomHemispherePath;
    private Path? _strokeStyleRingPath;
    /// <summary>
    /// Index into ColorPalette, or null when the current color is none of the swatches.
    /// </summary>
    private int? _selectedColorIndex;
    private int? _hoveredColorIndex;
    private bool _isOpacityHovered;
    private bool _isBrightnessHovered;
    private bool _isEyedropperHovered;
    private bool _isPinHovered;
    private bool _isStrokeStyleHovered;
    private bool _isStrokeStyleDashed;
    private bool _isEyedropperPickingActive;
    /// <summary>
    /// Both default to the same red as palette index 2.
    /// </summary>
    private System.Windows.Media.Color _eyedropperPreviewColor = System.Windows.Media.Color.FromRgb(229, 57, 53);
    private System.Windows.Media.Color _currentColor = System.Windows.Media.Color.FromRgb(229, 57, 53);
    /// <summary>
    /// Kept in 0..1 by SetRadialStyle; these values drive the indicator positions and the
    /// stroke-ring color.
    /// </summary>
    private double _currentOpacity = 1.0;
    private double _currentBrightness = 1.0;
    /// <summary>
    /// Hidden sectors are skipped when laying out unless layout edit mode is on.
    /// </summary>
    private readonly HashSet<RadialMenuSector> _hiddenMainSectors = new();
    private readonly HashSet<string> _hiddenSubmenuOptionIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sector and option ids of the submenu last built. EnsureSubmenu compares against this to skip
    /// rebuilds, and the methods that invalidate the submenu reset it to empty.
    /// </summary>
    private string? _currentSubmenuSignature = string.Empty;
    private RadialMenuSector? _currentSubmenuSector;
    /// <summary>
    /// Asset paths that replace a sector's default icon, set through SetMainIcon.
    /// </summary>
    private readonly Dictionary<RadialMenuSector, string> _mainIconOverrides = new();
    private IReadOnlyList<RadialMenuSector> _mainSectorOrder = DefaultMainSectorOrder.ToList();
    private RadialMenuSector? _hoveredMainSector;
    private RadialMenuSector? _selectedMainSector;
    private string? _hoveredSubmenuOptionId;
    private string? _selectedSubmenuOptionId;
    /// <summary>
    /// Replaced with new sets rather than mutated. They are read only while visuals are built, so a
    /// change needs a rebuild before it shows.
    /// </summary>
    private HashSet<string> _lockedRadialOptionIds = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<RadialMenuSector> _lockedRadialSectors = new();
    /// <summary>
    /// Optional hook that rewrites each label. It receives the sector, the option id (null for main
    /// sectors) and the base text.
    /// </summary>
    private Func<RadialMenuSector?, string?, string, string>? _labelFormatter;
    /// <summary>
    /// Radial push applied to a hidden main sector's highlight in edit mode. The same 10 is also
    /// the eyedropper slot's downward shift and extra height in the expanded-label depth formula.
    /// </summary>
    private const double HiddenMainSelectionRadialOffset = 10;
    /// <summary>
    /// Minimum depth the expanded-label band adds beyond the ring, for main and for submenu items.
    /// </summary>
    private const double ExpandedMainDepth = 4.0;
    private const double ExpandedSubmenuDepth = 3.0;
    private const double ExpandedLabelHeight = 22.0;
    private const double ExpandedLabelMinWidthMain = 40.0;
    private const double ExpandedLabelMinWidthSubmenu = 36.0;
    private const double ExpandedLabelHorizontalPadding = 8.0;
    private const double ExpandedLabelVerticalPadding = 2.0;
    private const double ExpandedLabelArcSidePadding = 5.0;
    private const double ExpandedLabelTailMargin = 2.0;

    /// <summary>
    /// Only stores references and creates the layout calculator; nothing is drawn until Initialize.
    /// </summary>
    public RadialRenderer(
        Canvas radialRoot,
        Canvas mainRingLayer,
        Canvas innerStyleLayer,
        Canvas outerRingLayer,
        Image ringBaseImage,
        Image centerFrameImage,
        Image centerPulseImage,
        Image glowImage,
        Image hoverHaloImage,
        Image selectedDotImage,
        RadialAssetCatalog assetCatalog,
        RadialMenuImageLoader imageLoader,
        RadialLayoutConfig config,
        RadialGeometry geometry,
        RadialAnimationService animation)
    {
        _radialRoot = radialRoot;
        _mainRingLayer = mainRingLayer;
        _innerStyleLayer = innerStyleLayer;
        _outerRingLayer = outerRingLayer;
        _ringBaseImage = ringBaseImage;
        _centerFrameImage = centerFrameImage;
        _centerPulseImage = centerPulseImage;
        _glowImage = glowImage;
        _hoverHaloImage = hoverHaloImage;
        _selectedDotImage = selectedDotImage;
        _assetCatalog = assetCatalog;
        _imageLoader = imageLoader;
        _config = config;
        _geometry = geometry;
        _layoutCalculator = new RadialMenuLayoutCalculator();
        _animation = animation;
        _debugMode = config.DebugRadialMode;
    }

    /// <summary>
    /// Exposed so the caller can animate the center pulse itself.
    /// </summary>
    public Image CenterPulseImage => _centerPulseImage;
    public bool IsDebugMode => _debugMode;

    /// <summary>
    /// Labels are formatted when their visual is built, so a new formatter affects only visuals
    /// built afterwards.
    /// </summary>
    public void SetLabelFormatter(Func<RadialMenuSector?, string?, string, string>? labelFormatter)
    {
        _labelFormatter = labelFormatter;
    }

    /// <summary>
    /// Sizes every layer to the square CanvasSize and builds the UI. The order matters: ring
    /// visuals must exist before SetDrawingsVisible can set the hide/show icon.
    /// BuildInnerStyleControls also ends by setting the inner layer's visibility, which
    /// ApplyCurrentStyleVisuals checks before doing anything.
    /// </summary>
    public void Initialize(bool drawingsVisible)
    {
        _drawingsVisible = drawingsVisible;
        _radialRoot.Width = _config.CanvasSize;
        _radialRoot.Height = _config.CanvasSize;
        _mainRingLayer.Width = _config.CanvasSize;
        _mainRingLayer.Height = _config.CanvasSize;
        _innerStyleLayer.Width = _config.CanvasSize;
        _innerStyleLayer.Height = _config.CanvasSize;
        _outerRingLayer.Width = _config.CanvasSize;
        _outerRingLayer.Height = _config.CanvasSize;

        _animation.ConfigureTransforms(_radialRoot, _outerRingLayer);

        // Debug mode builds its own flat wedge ring and skips the image assets, but it shares the
        // inner style controls with normal mode.
        if (_debugMode)
        {
            _debugDrawingsVisible = drawingsVisible;
            BuildDebugMinimal();
            BuildInnerStyleControls();
            UpdateActiveToolVisual();
            ApplyCurrentStyleVisuals();
            return;
        }

        ApplyFixedAssetSizes();
        BuildBaseAndCenter();
        BuildMainRing();
        BuildInnerStyleControls();
        SetDrawingsVisible(drawingsVisible);
        ApplyMainSelection(null);
        UpdateActiveToolVisual();
        ApplyCurrentStyleVisuals();
        ApplyLayoutVisibilityVisuals();
    }

    /// <summary>
    /// Layout visuals are applied before style visuals on purpose. The inner layer shows when the
    /// palette is visible or the tool has a stroke ring, and ApplyCurrentStyleVisuals does nothing
    /// while that layer is collapsed. So switching to Pen with the palette hidden shows its ring
    /// only in this order.
    /// </summary>
    public void SetActiveTool(DrawingTool tool)
    {
        _activeTool = tool;
        UpdateActiveToolVisual();
        ApplyLayoutVisibilityVisuals();
        ApplyCurrentStyleVisuals();
    }

    /// <summary>
    /// In debug mode the hide/show icon is chosen inside BuildDebugMinimal, so the whole debug ring
    /// and the inner controls are rebuilt. In normal mode only that one icon's source changes.
    /// </summary>
    public void SetDrawingsVisible(bool drawingsVisible)
    {
        _drawingsVisible = drawingsVisible;

        if (_debugMode)
        {
            _debugDrawingsVisible = drawingsVisible;
            BuildDebugMinimal();
            BuildInnerStyleControls();
            ApplyCurrentStyleVisuals();
            return;
        }

        // Before the ring is built there is no visual to update; the stored flag is used later by
        // LoadMainIcon.
        if (!_mainSegmentVisuals.TryGetValue(RadialMenuSector.HideShowDrawings, out var hideShowVisual))
        {
            return;
        }

        hideShowVisual.IconImage.Source = GetHideShowIconSource(drawingsVisible);
    }

    /// <summary>
    /// Null or whitespace removes the override so the default asset returns. If the sector isn't
    /// laid out, only the stored override changes and it applies on the next build. The hide/show
    /// sector is refreshed here from its visibility-dependent icon.
    /// </summary>
    public void SetMainIcon(RadialMenuSector sector, string? iconAssetPath)
    {
        if (string.IsNullOrWhiteSpace(iconAssetPath))
        {
            _mainIconOverrides.Remove(sector);
        }
        else
        {
            _mainIconOverrides[sector] = iconAssetPath;
        }

        if (!_mainSegmentVisuals.TryGetValue(sector, out var visual))
        {
            return;
        }

        if (sector == RadialMenuSector.HideShowDrawings)
        {
            visual.IconImage.Source = GetHideShowIconSource(_drawingsVisible);
            return;
        }

        visual.IconImage.Source = LoadMainIcon(sector);
    }

    /// <summary>
    /// Replaces both hidden sets wholesale, drops blank option ids, and rebuilds the main ring,
    /// since hiding a sector outside edit mode removes it from the layout and respaces the rest.
    /// Existing submenu visuals only get their visibility updated.
    /// </summary>
    public void SetLayoutVisibility(
        bool isLayoutEditMode,
        IReadOnlyCollection<RadialMenuSector> hiddenMainSectors,
        IReadOnlyCollection<string> hiddenSubmenuOptionIds,
        bool isColorPaletteHidden)
    {
        _isLayoutEditMode = isLayoutEditMode;
        _hiddenMainSectors.Clear();
        foreach (var sector in hiddenMainSectors)
        {
            _hiddenMainSectors.Add(sector);
        }

        _hiddenSubmenuOptionIds.Clear();
        foreach (var optionId in hiddenSubmenuOptionIds)
        {
            if (!string.IsNullOrWhiteSpace(optionId))
            {
                _hiddenSubmenuOptionIds.Add(optionId);
            }
        }

        _isColorPaletteHidden = isColorPaletteHidden;

        if (_debugMode)
        {
            BuildDebugMinimal();
        }
        else
        {
            BuildMainRing();
        }

        ApplyLayoutVisibilityVisuals();
    }

    /// <summary>
    /// Duplicates are dropped, keeping each first occurrence, and sectors missing from a non-empty
    /// list are not shown at all. For example, [Pen, Eraser, Pen] gives a two-sector ring of Pen
    /// then Eraser. An empty list restores the default order.
    /// </summary>
    public void SetMainSectorOrder(IReadOnlyList<RadialMenuSector> orderedSectors)
    {
        _mainSectorOrder = orderedSectors.Count == 0
            ? DefaultMainSectorOrder.ToList()
            : orderedSectors.Distinct().ToList();

        if (_debugMode)
        {
            BuildDebugMinimal();
        }
        else
        {
            BuildMainRing();
        }

        ApplyLayoutVisibilityVisuals();
    }

    /// <summary>
    /// The alpha of color is dropped because opacity is its own channel, and opacity and brightness
    /// are clamped to 0..1. The hemisphere gradients are rebuilt because both derive from the
    /// color. Everything else follows through ApplyCurrentStyleVisuals, which does nothing while
    /// the inner layer is collapsed.
    /// </summary>
    public void SetRadialStyle(System.Windows.Media.Color color, double opacity, double brightness)
    {
        _currentColor = System.Windows.Media.Color.FromRgb(color.R, color.G, color.B);
        _currentOpacity = Math.Clamp(opacity, 0, 1);
        _currentBrightness = Math.Clamp(brightness, 0, 1);
        // Exact RGB match: (229, 57, 53) selects index 2, while (230, 57, 53) gives null and no
        // swatch is outlined.
        _selectedColorIndex = ResolveColorIndex(_currentColor);

        if (_opacityTopHemispherePath is not null)
        {
            _opacityTopHemispherePath.Fill = BuildOpacityRingBrush();
        }

        if (_brightnessBottomHemispherePath is not null)
        {
            _brightnessBottomHemispherePath.Fill = BuildBrightnessRingBrush();
        }

        ApplyCurrentStyleVisuals();
    }

    public void SetStrokeStyleDashed(bool isDashed)
    {
        _isStrokeStyleDashed = isDashed;
        ApplyCurrentStyleVisuals();
    }

    /// <summary>
    /// The shorter overloads reset the flags they don't take to false, so this one also clears
    /// eyedropper, pin and stroke-style hover.
    /// </summary>
    public void SetStyleHover(int? colorIndex, bool isOpacityHovered, bool isBrightnessHovered)
    {
        _hoveredColorIndex = colorIndex;
        _isOpacityHovered = isOpacityHovered;
        _isBrightnessHovered = isBrightnessHovered;
        _isEyedropperHovered = false;
        _isPinHovered = false;
        _isStrokeStyleHovered = false;
        ApplyCurrentStyleVisuals();
    }

    public void SetStyleHover(int? colorIndex, bool isOpacityHovered, bool isBrightnessHovered, bool isEyedropperHovered)
    {
        _hoveredColorIndex = colorIndex;
        _isOpacityHovered = isOpacityHovered;
        _isBrightnessHovered = isBrightnessHovered;
        _isEyedropperHovered = isEyedropperHovered;
        _isPinHovered = false;
        _isStrokeStyleHovered = false;
        ApplyCurrentStyleVisuals();
    }

    public void SetStyleHover(int? colorIndex, bool isOpacityHovered, bool isBrightnessHovered, bool isEyedropperHovered, bool isPinHovered, bool isStrokeStyleHovered = false)
    {
        _hoveredColorIndex = colorIndex;
        _isOpacityHovered = isOpacityHovered;
        _isBrightnessHovered = isBrightnessHovered;
        _isEyedropperHovered = isEyedropperHovered;
        _isPinHovered = isPinHovered;
        _isStrokeStyleHovered = isStrokeStyleHovered;
        ApplyCurrentStyleVisuals();
    }

    public void SetPinnedRadialActive(bool active)
    {
        _isPinnedRadialActive = active;
        ApplyCurrentStyleVisuals();
    }

    /// <summary>
    /// Hiding the slot also clears its hover flag, so the glow doesn't return when the slot is
    /// shown again.
    /// </summary>
    public void SetPinSlotVisible(bool visible)
    {
        _isPinSlotVisible = visible;
        if (!visible)
        {
            _isPinHovered = false;
        }

        ApplyCurrentStyleVisuals();
    }

    /// <summary>
    /// Alpha is dropped, so the slot circle always fills opaquely with this color.
    /// </summary>
    public void SetEyedropperPreviewColor(System.Windows.Media.Color color)
    {
        _eyedropperPreviewColor = System.Windows.Media.Color.FromRgb(color.R, color.G, color.B);
        ApplyCurrentStyleVisuals();
    }

    public void SetEyedropperPickingActive(bool active)
    {
        _isEyedropperPickingActive = active;
        ApplyCurrentStyleVisuals();
    }

    /// <summary>
    /// Hover drives the per-sector highlights and the glow, while selection only feeds the expanded
    /// label. Outside edit mode a hidden sector counts as neither hovered nor selected.
    /// </summary>
    public void ApplyMainSelection(RadialMenuSector? hoveredSector, RadialMenuSector? selectedSector = null)
    {
        if (hoveredSector.HasValue && !_isLayoutEditMode && _hiddenMainSectors.Contains(hoveredSector.Value))
        {
            hoveredSector = null;
        }

        if (selectedSector.HasValue && !_isLayoutEditMode && _hiddenMainSectors.Contains(selectedSector.Value))
        {
            selectedSector = null;
        }

        _hoveredMainSector = hoveredSector;
        _selectedMainSector = selectedSector;

        // Debug mode has one shared selection wedge and glow instead of per-segment images, so it
        // only records the hovered sector and moves those.
        if (_debugMode)
        {
            _debugSelectedSector = hoveredSector;
            UpdateDebugSelectedSector();
            UpdateExpandedLabelVisualState();
            return;
        }

        // Every segment is animated, not only the changed ones, so the previous hover fades out;
        // the hovered icon grows to 106%.
        foreach (var visual in _mainSegmentVisuals.Values)
        {
            var isSelected = hoveredSector.HasValue && visual.Sector == hoveredSector.Value;
            _animation.AnimateSelectionOpacity(visual.SelectedImage, isSelected ? 1.0 : 0.0);
            _animation.AnimateSelectionScale(visual.IconImage, isSelected ? 1.06 : 1.0);
        }

        // With no hover, or a hovered sector that isn't laid out, all three overlay images fade
        // out.
        if (!hoveredSector.HasValue || !_mainSegmentVisuals.TryGetValue(hoveredSector.Value, out var current))
        {
            _animation.AnimateSelectionOpacity(_glowImage, 0.0);
            _animation.AnimateSelectionOpacity(_hoverHaloImage, 0.0);
            _animation.AnimateSelectionOpacity(_selectedDotImage, 0.0);
            UpdateExpandedLabelVisualState();
            return;
        }

        // Prefers the angle from the current layout, which moves away from the geometry's fixed
        // angle once the order or hidden set changes.
        var direction = _mainSectorAngles.TryGetValue(hoveredSector.Value, out var angle)
            ? angle
            : _geometry.GetMainSectorCenterAngle(hoveredSector.Value);
        var targetPoint = _geometry.GetPointOnRadius(GetMenuCenter(), direction, _config.GlowRadius);

        PositionCentered(_glowImage, targetPoint.X, targetPoint.Y, _config.GlowSize, _config.GlowSize);
        PositionCentered(_hoverHaloImage, targetPoint.X, targetPoint.Y, _config.HoverHaloSize, _config.HoverHaloSize);
        PositionCentered(_selectedDotImage, current.IconCenterX, current.IconCenterY, _config.SelectedDotSize, _config.SelectedDotSize);

        _animation.AnimateSelectionOpacity(_glowImage, 0.58);
        _animation.AnimateSelectionOpacity(_hoverHaloImage, 0.24);
        _animation.AnimateSelectionOpacity(_selectedDotImage, 0.0);
        UpdateExpandedLabelVisualState();
    }

    /// <summary>
    /// Returns true only when the submenu was rebuilt. The comparison covers the sector and option
    /// ids only, so an option whose label or icon changed under the same id is redrawn only after
    /// HideSubmenu, SetLockedRadialItems or a debug rebuild resets the signature.
    /// </summary>
    public bool EnsureSubmenu(RadialMenuSector mainSector, IReadOnlyList<RadialSubOption> options)
    {
        var signature = BuildSubmenuSignature(mainSector, options);
        if (_currentSubmenuSector == mainSector &&
            string.Equals(signature, _currentSubmenuSignature, StringComparison.Ordinal))
        {
            return false;
        }

        if (_debugMode)
        {
            ComposeDebugSubmenu(mainSector, options);
        }
        else
        {
            ComposeSubmenu(mainSector, options);
        }

        _currentSubmenuSector = mainSector;
        _currentSubmenuSignature = signature;
        return true;
    }

    /// <summary>
    /// Drops every submenu visual and clears the hover and selection ids, then refreshes labels so
    /// no submenu label stays expanded. Resetting the signature makes the next EnsureSubmenu
    /// rebuild, even for the same sector.
    /// </summary>
    public void HideSubmenu()
    {
        _currentSubmenuSector = null;
        _currentSubmenuSignature = string.Empty;
        _debugSelectedSubmenuOptionId = null;
        _hoveredSubmenuOptionId = null;
        _selectedSubmenuOptionId = null;
        _debugSubmenuVisuals.Clear();
        _subSegmentVisuals.Clear();
        _outerRingLayer.Children.Clear();
        _outerRingLayer.Visibility = Visibility.Collapsed;
        _outerRingLayer.Opacity = 0.0;
        UpdateExpandedLabelVisualState();
    }

    /// <summary>
    /// optionId is the single selection, and enabledOptionIds lets several options show as selected
    /// together. The local helper counts an option as selected when it matches either.
    /// </summary>
    public void ApplySubmenuSelection(string? optionId, string? hoveredOptionId = null, IReadOnlyCollection<string>? enabledOptionIds = null)
    {
        bool IsPersistentlySelected(string id)
        {
            if (!string.IsNullOrWhiteSpace(optionId) && string.Equals(optionId, id, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return enabledOptionIds is not null && enabledOptionIds.Contains(id);
        }

        // Outside edit mode a hidden option can't be the selection or the hover, but
        // enabledOptionIds isn't filtered this way.
        if (!string.IsNullOrWhiteSpace(optionId) && !_isLayoutEditMode && _hiddenSubmenuOptionIds.Contains(optionId))
        {
            optionId = null;
        }

        if (!string.IsNullOrWhiteSpace(hoveredOptionId) && !_isLayoutEditMode && _hiddenSubmenuOptionIds.Contains(hoveredOptionId))
        {
            hoveredOptionId = null;
        }

        _selectedSubmenuOptionId = optionId;
        _hoveredSubmenuOptionId = hoveredOptionId;

        if (_debugMode)
        {
            _debugSelectedSubmenuOptionId = optionId;
            foreach (var visual in _debugSubmenuVisuals.Values)
            {
                var isSelected = IsPersistentlySelected(visual.OptionId);
                var isHovered = !string.IsNullOrWhiteSpace(hoveredOptionId) && string.Equals(hoveredOptionId, visual.OptionId, StringComparison.OrdinalIgnoreCase);
                _animation.AnimateSelectionOpacity(visual.HoverImage, isHovered ? 0.72 : 0.0);
                _animation.AnimateSelectionOpacity(visual.SelectedImage, isSelected ? 1.0 : 0.0);
                _animation.AnimateSelectionScale(visual.IconImage, isHovered ? 1.08 : (isSelected ? 1.04 : 1.0));
            }

            UpdateExpandedLabelVisualState();
            return;
        }

        // Hover outranks selection: a hovered item scales to 1.10 even when also selected (1.05),
        // and any glyph text scales with its icon.
        foreach (var visual in _subSegmentVisuals.Values)
        {
            var isSelected = IsPersistentlySelected(visual.OptionId);
            var isHovered = !string.IsNullOrWhiteSpace(hoveredOptionId) && string.Equals(hoveredOptionId, visual.OptionId, StringComparison.OrdinalIgnoreCase);
            var iconScale = isHovered ? 1.10 : (isSelected ? 1.05 : 1.0);
            _animation.AnimateSelectionOpacity(visual.HoverImage, isHovered ? 0.68 : 0.0);
            _animation.AnimateSelectionOpacity(visual.SelectedImage, isSelected ? 1.0 : 0.0);
            _animation.AnimateSelectionScale(visual.IconImage, iconScale);
            if (visual.GlyphVisual is not null)
            {
                _animation.AnimateSelectionScale(visual.GlyphVisual, iconScale);
            }
        }

        UpdateExpandedLabelVisualState();
    }

    /// <summary>
    /// The base ring grows by twice the radial offset so its edge moves outward by the offset all
    /// round: 300 with an offset of 6 gives 312.
    /// </summary>
    private void ApplyFixedAssetSizes()
    {
        var baseRingSize = ResolveRingSizeWithRadialOffset(_config.BaseRingSize, _config.MainBackgroundSegmentRadialOffset);
        _ringBaseImage.Width = baseRingSize;
        _ringBaseImage.Height = baseRingSize;

        _centerFrameImage.Width = _config.CenterFrameSize;
        _centerFrameImage.Height = _config.CenterFrameSize;

        _centerPulseImage.Width = _config.CenterPulseSize;
        _centerPulseImage.Height = _config.CenterPulseSize;

        _glowImage.Width = _config.GlowSize;
        _glowImage.Height = _config.GlowSize;

        _hoverHaloImage.Width = _config.HoverHaloSize;
        _hoverHaloImage.Height = _config.HoverHaloSize;

        _selectedDotImage.Width = _config.SelectedDotSize;
        _selectedDotImage.Height = _config.SelectedDotSize;
    }

    /// <summary>
    /// Loads every ring asset and centers each image on the menu. The glow, halo and dot are only
    /// centered here; ApplyMainSelection moves them to the hovered sector.
    /// </summary>
    private void BuildBaseAndCenter()
    {
        _ringBaseImage.Source = _imageLoader.Load(_assetCatalog.BaseRing);
        _centerFrameImage.Source = _imageLoader.Load(_assetCatalog.CenterFrame);
        _centerPulseImage.Source = _imageLoader.Load(_assetCatalog.CenterPulse);
        _glowImage.Source = _imageLoader.Load(_assetCatalog.Glow);
        _hoverHaloImage.Source = _imageLoader.Load(_assetCatalog.HoverHalo);
        _selectedDotImage.Source = _imageLoader.Load(_assetCatalog.SelectedMarker);

        CenterOnMenu(_ringBaseImage);
        CenterOnMenu(_centerFrameImage);
        CenterOnMenu(_centerPulseImage);
        CenterOnMenu(_glowImage);
        CenterOnMenu(_hoverHaloImage);
        CenterOnMenu(_selectedDotImage);

        EnsureCenterFontPreview();
    }

    private void EnsureCenterFontPreview()
    {
        if (_centerFontPreview is not null)
        {
            return;
        }

        var emSize = _config.CenterPreviewRadius * 0.92;
        _centerFontPreview = new TextBlock
        {
            Text = "Aa\n123",
            FontSize = emSize,
            LineHeight = emSize * 0.95,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(240, 245, 248, 252)),
            TextAlignment = TextAlignment.Center,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        CenterPreviewBlockOnMenu();
        // Z-index 50 keeps the sample above the root canvas's other children.
        Panel.SetZIndex(_centerFontPreview, 50);
        _radialRoot.Children.Add(_centerFontPreview);
    }

    /// <summary>
    /// A null font hides the sample. Explicit bold or italic override the weight and style the
    /// catalog resolved for the family; otherwise the resolved values are used. The sample is
    /// re-centered because its measured size changes with family and style.
    /// </summary>
    public void SetCenterFontPreview(DrawingFontId? fontId, bool bold = false, bool italic = false, bool underline = false)
    {
        EnsureCenterFontPreview();
        if (_centerFontPreview is null)
        {
            return;
        }

        if (fontId is null)
        {
            _centerFontPreview.Visibility = Visibility.Collapsed;
            return;
        }

        var family = QuickPen.App.Application.FontCatalog.Resolve(fontId.Value, bold, italic, out var resolvedWeight, out var resolvedStyle);
        _centerFontPreview.FontFamily = family;
        _centerFontPreview.FontWeight = bold ? FontWeights.Bold : resolvedWeight;
        _centerFontPreview.FontStyle = italic ? FontStyles.Italic : resolvedStyle;
        _centerFontPreview.TextDecorations = underline ? TextDecorations.Underline : null;
        _centerFontPreview.Visibility = Visibility.Visible;
        CenterPreviewBlockOnMenu();
    }

    private void CenterPreviewBlockOnMenu()
    {
        if (_centerFontPreview is null)
        {
            return;
        }

        // Measuring against unlimited space gives the text's natural size, which is then centered
        // on the menu center.
        _centerFontPreview.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        var desired = _centerFontPreview.DesiredSize;
        var center = GetMenuCenter();
        Canvas.SetLeft(_centerFontPreview, center.X - desired.Width / 2.0);
        Canvas.SetTop(_centerFontPreview, center.Y - desired.Height / 2.0);
    }

    /// <summary>
    /// Rebuilds the ring from GetMainSectorsForLayout, splitting 360° evenly. All angles are
    /// recorded before any visual is built, because BuildMainSegmentVisual derives the span from
    /// how many angles exist. With no sectors the layer stays empty and the active-tool path stays
    /// null.
    /// </summary>
    private void BuildMainRing()
    {
        _mainSegmentVisuals.Clear();
        _mainSectorAngles.Clear();
        _mainRingLayer.Children.Clear();
        _activeToolSectorPath = null;

        var sectors = GetMainSectorsForLayout();
        if (sectors.Count == 0)
        {
            return;
        }

        // Example: four sectors with StartAngleDeg -90 give a span of 90 and centers at -90, 0, 90
        // and 180.
        var sectorSpan = 360.0 / sectors.Count;
        for (var i = 0; i < sectors.Count; i++)
        {
            var sector = sectors[i];
            var angle = _config.StartAngleDeg + (i * sectorSpan);
            _mainSectorAngles[sector] = angle;
        }

        foreach (var sector in sectors)
        {
            _mainSegmentVisuals[sector] = BuildMainSegmentVisual(sector, _mainSectorAngles[sector]);
        }

        // Children draw in insertion order: segment backgrounds, the active-tool tint,
        // hidden-state paths, selection images, expanded labels, dividers, and icons on top.
        foreach (var visual in _mainSegmentVisuals.Values)
        {
            _mainRingLayer.Children.Add(visual.NormalImage);
        }

        // Built on the first sector as a placeholder; UpdateActiveToolVisual moves it onto the
        // active tool's sector and sets its opacity.
        _activeToolSectorPath = BuildMainSectorPath(
            _config.StartAngleDeg,
            sectorSpan,
            _config.MainRingInnerRadius,
            _config.MainRingOuterRadius,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(176, 52, 199, 89)));
        _activeToolSectorPath.Opacity = 0.0;
        _mainRingLayer.Children.Add(_activeToolSectorPath);

        foreach (var visual in _mainSegmentVisuals.Values)
        {
            _mainRingLayer.Children.Add(visual.HiddenSelectionPath);
        }

        foreach (var visual in _mainSegmentVisuals.Values)
        {
            _mainRingLayer.Children.Add(visual.SelectedImage);
        }

        foreach (var visual in _mainSegmentVisuals.Values)
        {
            _mainRingLayer.Children.Add(visual.ExpandedLabelVisual.Group);
        }

        // Dividers sit half a span before each center, on the sector boundaries; in the
        // four-sector example they land at -135, -45, 45 and 135.
        for (var i = 0; i < sectors.Count; i++)
        {
            var dividerAngle = _config.StartAngleDeg - (sectorSpan / 2.0) + (i * sectorSpan);
            _mainRingLayer.Children.Add(
                CreateCenteredImage(
                    _assetCatalog.RadialDivider,
                    dividerAngle,
                    _config.DividerSize,
                    _config.DividerSize));
        }

        foreach (var visual in _mainSegmentVisuals.Values)
        {
            _mainRingLayer.Children.Add(visual.IconImage);
        }

        UpdateActiveToolVisual();
        ApplyLayoutVisibilityVisuals();
    }

    /// <summary>
    /// Recreates every element of the inner layer except the four indicator ellipses, and the color
    /// ring adds the eyedropper and pin slots. The indicators are added last, so they draw over the
    /// hemispheres and the stroke ring.
    /// </summary>
    private void BuildInnerStyleControls()
    {
        _innerStyleLayer.Children.Clear();
        _colorSegmentVisuals.Clear();
        _eyedropperSlotVisual = null;
        _pinSlotVisual = null;
        _opacityTopHemispherePath = null;
        _brightnessBottomHemispherePath = null;
        _strokeStyleRingPath = null;

        BuildColorRing();
        BuildOpacityRing();
        BuildStrokeStyleRing();
        BuildOpacityIndicator();
        ApplyLayoutVisibilityVisuals();
    }

    private void BuildStrokeStyleRing()
    {
        var center = GetMenuCenter();
        // Donuts dashed/entero: anillo circular fino con relleno transparente.
        _strokeStyleRingPath = new Path
        {
            Data = new EllipseGeometry(
                center,
                _config.StrokeStyleRingRadius,
                _config.StrokeStyleRingRadius),
            Fill = null,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true
        };
        // No stroke is set at build time; UpdateStrokeStyleRingVisual supplies color, thickness
        // and dash, so the ring shows nothing until then.
        _innerStyleLayer.Children.Add(_strokeStyleRingPath);
    }

    /// <summary>
    /// Lays the swatches at fixed ColorSectorSpanDeg steps from StartAngleDeg, each trimmed by half
    /// the gap on both sides. With StartAngleDeg -90, a span of 45 and a gap of 4, index 2 centers
    /// at 0 and covers -20.5 to 20.5.
    /// </summary>
    private void BuildColorRing()
    {
        var center = GetMenuCenter();
        var sectorSpan = _config.ColorSectorSpanDeg;

        for (var i = 0; i < ColorPalette.Length; i++)
        {
            var angle = _config.StartAngleDeg + (i * sectorSpan);
            var segmentStartAngle = angle - (sectorSpan / 2.0) + (_config.ColorSegmentGapDegrees / 2.0);
            var segmentEndAngle = angle + (sectorSpan / 2.0) - (_config.ColorSegmentGapDegrees / 2.0);
            var palette = ColorPalette[i];
            // Swatches are slightly more transparent in debug mode (alpha 218 against 235).
            var fillBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(_debugMode ? (byte)218 : (byte)235, palette.R, palette.G, palette.B));
            var path = BuildSubmenuSlicePath(
                center,
                _config.ColorRingInnerRadius,
                _config.ColorRingOuterRadius,
                segmentStartAngle,
                segmentEndAngle,
                fillBrush);
            path.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(96, 255, 255, 255));
            path.StrokeThickness = 1.0;
            path.SnapsToDevicePixels = true;

            // A scale-then-translate pair is installed so UpdateColorRingVisuals can set hover in
            // place; it skips any path whose transform doesn't have this shape.
            path.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            path.RenderTransform = new TransformGroup
            {
                Children =
                {
                    new ScaleTransform(1.0, 1.0),
                    new TranslateTransform(0.0, 0.0)
                }
            };

            _innerStyleLayer.Children.Add(path);
            _colorSegmentVisuals.Add(new ColorSegmentVisual(i, palette, path, angle));
        }

        BuildEyedropperSlot();
        BuildPinSlot();
    }

    /// <summary>
    /// Placed on EyedropperCenterRadius at StartAngleDeg, then circle and icon are both moved 10
    /// down so they stay concentric. The circle's fill brush is later updated in place with the
    /// preview color.
    /// </summary>
    private void BuildEyedropperSlot()
    {
        var center = GetMenuCenter();
        var slotPoint = _geometry.GetPointOnRadius(
            center,
            _config.StartAngleDeg,
            _config.EyedropperCenterRadius);
        var slotSize = _config.EyedropperVisualRadius * 2.0;

        var circle = new Ellipse
        {
            Width = slotSize,
            Height = slotSize,
            Fill = new System.Windows.Media.SolidColorBrush(_eyedropperPreviewColor),
            Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(190, 255, 255, 255)),
            StrokeThickness = 1.0,
            IsHitTestVisible = false
        };
        PositionCentered(circle, slotPoint.X, slotPoint.Y + HiddenMainSelectionRadialOffset, slotSize, slotSize);
        _innerStyleLayer.Children.Add(circle);

        var iconSize = _config.EyedropperIconSize;
        var icon = CreateCenteredImage(_assetCatalog.IconEyedropper, _config.StartAngleDeg, iconSize, iconSize, _config.EyedropperCenterRadius);
        Canvas.SetTop(icon, Canvas.GetTop(icon) + HiddenMainSelectionRadialOffset);
        icon.IsHitTestVisible = false;
        _innerStyleLayer.Children.Add(icon);

        _eyedropperSlotVisual = new EyedropperSlotVisual(circle, icon);
    }

    /// <summary>
    /// Pin icon at 90° on PinCenterRadius, nudged 5 up. Its source switches between the normal and
    /// active assets in UpdateColorRingVisuals.
    /// </summary>
    private void BuildPinSlot()
    {
        var iconSize = _config.PinIconSize;

        var icon = CreateCenteredImage(_assetCatalog.IconPin, 90, iconSize, iconSize, _config.PinCenterRadius);
        Canvas.SetTop(icon, Canvas.GetTop(icon) + -5.0);
        icon.IsHitTestVisible = false;
        _innerStyleLayer.Children.Add(icon);

        _pinSlotVisual = new PinSlotVisual(icon);
    }

    private void BuildOpacityRing()
    {
        var center = GetMenuCenter();
        // Cara superior (180°..360°): opacidad 0..1; cara inferior (0°..180°): brillo negro..color.
        _opacityTopHemispherePath = BuildSubmenuSlicePath(
            center,
            _config.OpacityRingInnerRadius,
            _config.OpacityRingOuterRadius,
            180,
            360,
            BuildOpacityRingBrush());
        // Both halves share the same radii, so together they form one full ring; the faint white
        // stroke outlines each half.
        _opacityTopHemispherePath.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(84, 255, 255, 255));
        _opacityTopHemispherePath.StrokeThickness = 1.0;
        _opacityTopHemispherePath.Opacity = 0.95;
        _innerStyleLayer.Children.Add(_opacityTopHemispherePath);

        _brightnessBottomHemispherePath = BuildSubmenuSlicePath(
            center,
            _config.OpacityRingInnerRadius,
            _config.OpacityRingOuterRadius,
            0,
            180,
            BuildBrightnessRingBrush());
        _brightnessBottomHemispherePath.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(84, 255, 255, 255));
        _brightnessBottomHemispherePath.StrokeThickness = 1.0;
        _brightnessBottomHemispherePath.Opacity = 0.95;
        _innerStyleLayer.Children.Add(_brightnessBottomHemispherePath);
    }

    /// <summary>
    /// Shadows are 5 larger than their dots, leaving a 2.5 rim, and each shadow is added before its
    /// dot so the dot draws on top. Positions are set later by UpdateOpacityIndicatorVisual.
    /// </summary>
    private void BuildOpacityIndicator()
    {
        _opacityIndicatorShadow.Width = _config.OpacityIndicatorSize + 5.0;
        _opacityIndicatorShadow.Height = _config.OpacityIndicatorSize + 5.0;
        _opacityIndicatorShadow.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(135, 0, 0, 0));
        _opacityIndicatorShadow.IsHitTestVisible = false;

        _opacityIndicatorDot.Width = _config.OpacityIndicatorSize;
        _opacityIndicatorDot.Height = _config.OpacityIndicatorSize;
        _opacityIndicatorDot.Fill = System.Windows.Media.Brushes.White;
        _opacityIndicatorDot.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(210, 21, 26, 32));
        _opacityIndicatorDot.StrokeThickness = 1.0;
        _opacityIndicatorDot.IsHitTestVisible = false;

        _brightnessIndicatorShadow.Width = _config.OpacityIndicatorSize + 5.0;
        _brightnessIndicatorShadow.Height = _config.OpacityIndicatorSize + 5.0;
        _brightnessIndicatorShadow.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(135, 0, 0, 0));
        _brightnessIndicatorShadow.IsHitTestVisible = false;

        _brightnessIndicatorDot.Width = _config.OpacityIndicatorSize;
        _brightnessIndicatorDot.Height = _config.OpacityIndicatorSize;
        _brightnessIndicatorDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 210, 64));
        _brightnessIndicatorDot.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(210, 21, 26, 32));
        _brightnessIndicatorDot.StrokeThickness = 1.0;
        _brightnessIndicatorDot.IsHitTestVisible = false;

        _innerStyleLayer.Children.Add(_opacityIndicatorShadow);
        _innerStyleLayer.Children.Add(_opacityIndicatorDot);
        _innerStyleLayer.Children.Add(_brightnessIndicatorShadow);
        _innerStyleLayer.Children.Add(_brightnessIndicatorDot);
    }

    /// <summary>
    /// Null sequences count as empty. Lock state is read only while visuals are built, so the ring
    /// is rebuilt now. The submenu signature is also reset, so the next EnsureSubmenu redraws the
    /// submenu with lock badges even for the same options.
    /// </summary>
    public void SetLockedRadialItems(IEnumerable<string> optionIds, IEnumerable<RadialMenuSector> sectors)
    {
        _lockedRadialOptionIds = new HashSet<string>(optionIds ?? [], StringComparer.OrdinalIgnoreCase);
        _lockedRadialSectors = new HashSet<RadialMenuSector>(sectors ?? []);

        if (_debugMode)
        {
            BuildDebugMinimal();
        }
        else
        {
            BuildMainRing();
        }

        ApplyLayoutVisibilityVisuals();
        _currentSubmenuSector = null;
        _currentSubmenuSignature = string.Empty;
    }

    /// <summary>
    /// Runs after BuildMainRing has recorded every angle, so the span is 360 over the sector count;
    /// the config span is only a fallback when no angles exist. The hidden-state path sits 10
    /// further out and starts transparent until ApplyLayoutVisibilityVisuals shows it.
    /// </summary>
    private MainSegmentVisual BuildMainSegmentVisual(RadialMenuSector sector, double angle)
    {
        var sectorSpan = _mainSectorAngles.Count == 0 ? _config.MainSectorSpanDeg : 360.0 / _mainSectorAngles.Count;
        // The background image is shifted MainBackgroundSegmentRadialOffset along the sector angle
        // and rotated to face it.
        var normalImage = CreateCenteredImage(
            _assetCatalog.MainSegmentNormal,
            angle,
            _config.MainSegmentSize,
            _config.MainSegmentSize,
            _config.MainBackgroundSegmentRadialOffset);

        var hiddenSelectionPath = BuildMainSectorPath(
            angle,
            sectorSpan,
            _config.MainRingInnerRadius + HiddenMainSelectionRadialOffset,
            _config.MainRingOuterRadius + HiddenMainSelectionRadialOffset,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(190, 224, 224, 224)));
        hiddenSelectionPath.Opacity = 0.0;

        var selectedImage = CreateCenteredImage(
            _assetCatalog.MainSegmentSelected,
            angle,
            _config.MainSegmentSize,
            _config.MainSegmentSize);

        // The ClearAll selection image is tinted red when its asset is a vector drawing; any other
        // source stays as loaded.
        if (sector == RadialMenuSector.ClearAll)
        {
            selectedImage.Source = CreateRedTintedSource(selectedImage.Source) ?? selectedImage.Source;
        }

        selectedImage.Opacity = 0.0;

        var iconImage = new Image
        {
            Width = _config.MainIconSize,
            Height = _config.MainIconSize,
            Opacity = 0.92,
            Source = LoadMainIcon(sector),
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1.0, 1.0)
        };

        // Locked sectors are dimmed to 0.30. ApplyLayoutVisibilityVisuals keeps this dimming,
        // scaled by hiddenOpacity.
        if (_lockedRadialSectors.Contains(sector))
        {
            iconImage.Opacity = 0.30;
        }

        var iconPoint = _geometry.GetPointOnRadius(GetMenuCenter(), angle, _config.MainIconRadius);
        PositionCentered(iconImage, iconPoint.X, iconPoint.Y, _config.MainIconSize, _config.MainIconSize);

        // The expanded label band covers the sector's whole span, starting just outside the ring
        // radii.
        var mainSpan = sectorSpan;
        var mainSectorStartAngle = angle - mainSpan / 2.0;
        var mainSectorEndAngle = angle + mainSpan / 2.0;
        var displayName = FormatLabelText(sector, null, GetMainDisplayName(sector));
        var expandedVisual = BuildExpandedLabelVisual(
            displayName,
            angle,
            mainSectorStartAngle,
            mainSectorEndAngle,
            _config.MainRingInnerRadius,
            _config.MainRingOuterRadius,
            ExpandedMainDepth,
            ExpandedLabelMinWidthMain,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(178, 36, 50, 62)));

        return new MainSegmentVisual(
            sector,
            displayName,
            MainSectorsWithChildren.Contains(sector),
            normalImage,
            hiddenSelectionPath,
            selectedImage,
            iconImage,
            expandedVisual,
            iconPoint.X,
            iconPoint.Y);
    }

    /// <summary>
    /// Rebuilds the outer ring for one sector, fanning out from the main sector's current layout
    /// angle. If that sector isn't laid out, it falls back to the geometry's fixed angle. With no
    /// options the layer is left empty, and the layer's visibility isn't changed here.
    /// </summary>
    private void ComposeSubmenu(RadialMenuSector mainSector, IReadOnlyList<RadialSubOption> options)
    {
        _subSegmentVisuals.Clear();
        _outerRingLayer.Children.Clear();

        if (options.Count == 0)
        {
            return;
        }

        if (!_mainSectorAngles.TryGetValue(mainSector, out var mainSectorAngle))
        {
            mainSectorAngle = _geometry.GetMainSectorCenterAngle(mainSector);
        }

        var mainSectorSpan = _mainSectorAngles.Count == 0 ? _config.MainSectorSpanDeg : 360.0 / _mainSectorAngles.Count;
        // The highlight range shapes only the separator arc between the rings; each item's own
        // range comes from the calculator, with the configured gap.
        var highlightRange = _layoutCalculator.GetSubmenuHighlightRange(mainSectorAngle, mainSectorSpan, options.Count);

        for (var i = 0; i < options.Count; i++)
        {
            var option = options[i];
            var itemRange = _layoutCalculator.GetSubmenuItemVisualAngleRange(
                mainSectorAngle,
                mainSectorSpan,
                options.Count,
                i,
                _config.SubmenuItemVisualGapDegrees);
            // An item's icon and label sit at the midpoint of its range.
            var angle = (itemRange.StartDeg + itemRange.EndDeg) / 2.0;

            var startAngle = itemRange.StartDeg;
            var endAngle = itemRange.EndDeg;


            var visual = BuildSubSegmentVisual(mainSector, option, angle, startAngle, endAngle);
            _subSegmentVisuals[option.Id] = visual;
        }

        var separatorPath = BuildSubmenuSlicePath(
            GetMenuCenter(),
            _config.SeparatorInnerRadius,
            _config.SeparatorOuterRadius,
            highlightRange.StartDeg,
            highlightRange.EndDeg,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(153, 255, 255, 255)));
        _outerRingLayer.Children.Add(separatorPath);

        // Add order is separator, backgrounds, hover and selection tints, labels, then icons with
        // their glyphs, with lock badges on top.
        foreach (var visual in _subSegmentVisuals.Values)
        {
            _outerRingLayer.Children.Add(visual.NormalImage);
        }

        foreach (var visual in _subSegmentVisuals.Values)
        {
            _outerRingLayer.Children.Add(visual.HoverImage);
        }

        foreach (var visual in _subSegmentVisuals.Values)
        {
            _outerRingLayer.Children.Add(visual.SelectedImage);
        }

        foreach (var visual in _subSegmentVisuals.Values)
        {
            _outerRingLayer.Children.Add(visual.ExpandedLabelVisual.Group);
        }

        foreach (var visual in _subSegmentVisuals.Values)
        {
            _outerRingLayer.Children.Add(visual.IconImage);
            if (visual.GlyphVisual is not null)
            {
                _outerRingLayer.Children.Add(visual.GlyphVisual);
            }
        }

        foreach (var visual in _subSegmentVisuals.Values)
        {
            if (visual.LockImage is not null)
            {
                _outerRingLayer.Children.Add(visual.LockImage);
            }
        }

        // Visibility rules and expanded labels apply to the new visuals right away; hover and
        // selection tints wait for the next ApplySubmenuSelection.
        ApplyLayoutVisibilityVisuals();
        UpdateExpandedLabelVisualState();
    }

    /// <summary>
    /// Three slices of the same shape stack as the normal, hover and selected states. The last two
    /// start transparent and are faded by ApplySubmenuSelection.
    /// </summary>
    private SubSegmentVisual BuildSubSegmentVisual(
        RadialMenuSector mainSector,
        RadialSubOption option,
        double angle,
        double startAngle,
        double endAngle)
    {
        var normalPath = BuildSubmenuSlicePath(
            GetMenuCenter(),
            _config.SubmenuInnerRadius,
            _config.SubmenuOuterRadius,
            startAngle,
            endAngle,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 38, 49, 60)));

        var selectedPath = BuildSubmenuSlicePath(
            GetMenuCenter(),
            _config.SubmenuInnerRadius,
            _config.SubmenuOuterRadius,
            startAngle,
            endAngle,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(185, 84, 217, 234)));
        selectedPath.Opacity = 0.0;

        var hoverPath = BuildSubmenuSlicePath(
            GetMenuCenter(),
            _config.SubmenuInnerRadius,
            _config.SubmenuOuterRadius,
            startAngle,
            endAngle,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(150, 101, 227, 245)));
        hoverPath.Opacity = 0.0;

        var iconSourceForOption = ResolveSubmenuIconSource(option);

        var icon = new Image
        {
            Width = _config.SubmenuIconSize,
            Height = _config.SubmenuIconSize,
            Opacity = 0.9,
            Source = iconSourceForOption,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1.0, 1.0)
        };

        var iconPoint = _geometry.GetPointOnRadius(GetMenuCenter(), angle, _config.SubmenuIconRadius);
        PositionCentered(icon, iconPoint.X, iconPoint.Y, _config.SubmenuIconSize, _config.SubmenuIconSize);

        System.Windows.Media.FontFamily? optionFontFamily = null;
        TextBlock? glyphVisual = null;
        // An option with a glyph font and glyph text shows that text in its font, and the icon
        // image keeps a null source. Text over four characters gets a smaller font in a wider
        // frame: with an icon size of 24, "Ab" is 21.6 in a 24 frame and "Sample" is 10.08 in
        // 81.6.
        if (option.GlyphFontId.HasValue && !string.IsNullOrEmpty(option.GlyphText))
        {
            optionFontFamily = FontCatalog.GetVariants(option.GlyphFontId.Value).Regular;
            icon.Source = null;

            var glyphLength = option.GlyphText.Length;
            var glyphFontSize = glyphLength > 4
                ? _config.SubmenuIconSize * 0.42
                : _config.SubmenuIconSize * 0.90;
            var glyphFrameWidth = glyphLength > 4
                ? _config.SubmenuIconSize * 3.4
                : _config.SubmenuIconSize;

            glyphVisual = new TextBlock
            {
                Text = option.GlyphText,
                FontFamily = optionFontFamily,
                FontSize = glyphFontSize,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(235, 245, 248, 252)),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                Opacity = 0.95,
                IsHitTestVisible = false,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1.0, 1.0)
            };
            PositionCentered(glyphVisual, iconPoint.X, iconPoint.Y, glyphFrameWidth, _config.SubmenuIconSize);
        }

        // The label takes the glyph font when there is one, so the name appears in that font too.
        var displayName = FormatLabelText(mainSector, option.Id, ResolveDisplayName(option));
        var expandedVisual = BuildExpandedLabelVisual(
            displayName,
            angle,
            startAngle,
            endAngle,
            _config.SubmenuInnerRadius,
            _config.SubmenuOuterRadius,
            ExpandedSubmenuDepth,
            ExpandedLabelMinWidthSubmenu,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(182, 43, 58, 72)),
            optionFontFamily);

        var visual = new SubSegmentVisual(option.Id, displayName, option.HasChildren, normalPath, hoverPath, selectedPath, icon, expandedVisual);
        visual.GlyphVisual = glyphVisual;

        // A locked option gets a dimmed icon with a badge over it; the badge is null if its asset
        // fails to load.
        if (_lockedRadialOptionIds.Contains(option.Id))
        {
            icon.Opacity = 0.30;
            visual.LockImage = BuildLockBadge(iconPoint.X, iconPoint.Y, _config.SubmenuIconSize);
        }

        return visual;
    }

    /// <summary>
    /// Frozen brushes are immutable and can be shared by every badge.
    /// </summary>
    private static System.Windows.Media.Brush Freeze(System.Windows.Media.Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Returns null when the lock asset can't be loaded. The badge is at least 18 and otherwise 95%
    /// of the icon: an icon of 24 gives 22.8 with a border of about 1.94, and an icon of 16 gives
    /// 18 with a border of 1.53.
    /// </summary>
    private UIElement? BuildLockBadge(double iconCenterX, double iconCenterY, double iconSize)
    {
        var iconSource = _imageLoader.Load("assets/icons/lock_locked.svg");
        if (iconSource is null)
        {
            return null;
        }

        var badgeSize = Math.Max(18.0, iconSize * 0.95);
        var borderThickness = Math.Max(1.5, badgeSize * 0.085);

        var badgeCircle = new Ellipse
        {
            Width = badgeSize,
            Height = badgeSize,
            Fill = LockBadgeFillBrush,
            Stroke = LockBadgeBorderBrush,
            StrokeThickness = borderThickness,
            IsHitTestVisible = false,
            UseLayoutRounding = false,
            SnapsToDevicePixels = false
        };

        // The lock glyph is tinted white when it is a vector drawing.
        var tintedIconSource = CreateTintedSource(iconSource, Colors.White) ?? iconSource;
        var innerIcon = new Image
        {
            Width = badgeSize * 0.52,
            Height = badgeSize * 0.52,
            Source = tintedIconSource,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var container = new Grid
        {
            Width = badgeSize,
            Height = badgeSize,
            Opacity = 0.8,
            IsHitTestVisible = false,
            UseLayoutRounding = false,
            SnapsToDevicePixels = false
        };
        container.Children.Add(badgeCircle);
        container.Children.Add(innerIcon);

        PositionCentered(container, iconCenterX, iconCenterY, badgeSize, badgeSize);
        return container;
    }

    /// <summary>
    /// Applies edit-mode and hidden state to visuals already built. In edit mode a hidden item
    /// stays visible, dimmed to 32% and marked with a light hidden-state fill; outside edit mode it
    /// collapses.
    /// </summary>
    private void ApplyLayoutVisibilityVisuals()
    {
        if (_debugMode)
        {
            ApplyDebugLayoutVisibilityVisuals();
            return;
        }

        foreach (var visual in _mainSegmentVisuals.Values)
        {
            var isHidden = _hiddenMainSectors.Contains(visual.Sector);
            var isVisible = _isLayoutEditMode || !isHidden;
            var hiddenOpacity = _isLayoutEditMode && isHidden ? 0.32 : 1.0;
            // In edit mode a hidden sector swaps its selection image for the pushed-out hidden
            // path, so no selection image appears on it.
            var normalImageVisible = isVisible && !(_isLayoutEditMode && isHidden);
            var hiddenPathVisible = _isLayoutEditMode && isHidden && isVisible;

            visual.NormalImage.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            visual.HiddenSelectionPath.Visibility = hiddenPathVisible ? Visibility.Visible : Visibility.Collapsed;
            visual.SelectedImage.Visibility = normalImageVisible ? Visibility.Visible : Visibility.Collapsed;
            visual.IconImage.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            visual.ExpandedLabelVisual.Group.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            // Edit-mode dimming multiplies in: a hidden locked icon ends at 0.30 x 0.32 = 0.096,
            // and a hidden unlocked one at about 0.29.
            visual.NormalImage.Opacity = hiddenOpacity;
            // This opacity applies to every main icon and keeps the lock dimming for locked
            // sectors.
            visual.IconImage.Opacity = (_lockedRadialSectors.Contains(visual.Sector) ? 0.30 : 0.92) * hiddenOpacity;
            visual.HiddenSelectionPath.Opacity = hiddenPathVisible ? 1.0 : 0.0;
        }

        foreach (var visual in _subSegmentVisuals.Values)
        {
            var isHidden = _hiddenSubmenuOptionIds.Contains(visual.OptionId);
            var isVisible = _isLayoutEditMode || !isHidden;
            var hiddenOpacity = _isLayoutEditMode && isHidden ? 0.32 : 1.0;
            // For submenus the selected slice itself becomes the hidden marker, forced visible
            // with a light fill. The cyan selection fill is restored once the option is no longer
            // hidden.
            var hiddenStatePathVisible = _isLayoutEditMode && isHidden;

            visual.NormalImage.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            visual.HoverImage.Visibility = (isVisible && !hiddenStatePathVisible) ? Visibility.Visible : Visibility.Collapsed;
            visual.SelectedImage.Visibility = (isVisible && !hiddenStatePathVisible) ? Visibility.Visible : Visibility.Collapsed;
            visual.IconImage.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            visual.ExpandedLabelVisual.Group.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            visual.NormalImage.Opacity = 0.90 * hiddenOpacity;
            visual.IconImage.Opacity = 0.90 * hiddenOpacity;

            if (hiddenStatePathVisible)
            {
                visual.HoverImage.Visibility = Visibility.Collapsed;
                visual.SelectedImage.Visibility = Visibility.Visible;
                visual.SelectedImage.Opacity = 1.0;
                visual.SelectedImage.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(190, 224, 224, 224));
            }
            else
            {
                visual.SelectedImage.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(185, 84, 217, 234));
            }
        }

        // The inner layer shows when either the palette or the active tool's stroke ring needs it.
        // In edit mode a hidden palette is shown at 32%.
        var colorControlsVisible = IsColorStyleControlsVisible();
        var strokeRingVisible = IsStrokeStyleRingVisibleForTool(_activeTool);
        _innerStyleLayer.Visibility = (colorControlsVisible || strokeRingVisible) ? Visibility.Visible : Visibility.Collapsed;
        _innerStyleLayer.Opacity = _isLayoutEditMode && _isColorPaletteHidden ? 0.32 : 1.0;
        UpdateActiveToolVisual();
        UpdateExpandedLabelVisualState();
    }

    /// <summary>
    /// Debug counterpart. Brushes are recreated on each call. In edit mode a hidden sector gets the
    /// light fill, its wedge is rebuilt 10 further out, and its icon drops to 0.75.
    /// </summary>
    private void ApplyDebugLayoutVisibilityVisuals()
    {
        var defaultFill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(110, 43, 54, 66));
        var hiddenFill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(190, 224, 224, 224));

        foreach (var (sector, path) in _debugSectorPaths)
        {
            var isHidden = _hiddenMainSectors.Contains(sector);
            var isVisible = _isLayoutEditMode || !isHidden;
            path.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            var isHiddenSelectionState = _isLayoutEditMode && isHidden;
            path.Fill = isHiddenSelectionState ? hiddenFill : defaultFill;

            if (_debugSectorAngles.TryGetValue(sector, out var angle))
            {
                var radiusOffset = isHiddenSelectionState
                    ? _config.DebugMainBackgroundRadiusOffset + HiddenMainSelectionRadialOffset
                    : _config.DebugMainBackgroundRadiusOffset;
                path.Data = BuildDebugSectorPath(angle, _debugMainSectorSpan, path.Fill, radiusOffset).Data;
            }

            path.Opacity = isVisible ? 1.0 : 0.0;

            if (_mainSegmentVisuals.TryGetValue(sector, out var visual))
            {
                visual.IconImage.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                visual.IconImage.Opacity = isHiddenSelectionState ? 0.75 : 1.0;
                visual.ExpandedLabelVisual.Group.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        foreach (var visual in _debugSubmenuVisuals.Values)
        {
            var isHiddenState = _hiddenSubmenuOptionIds.Contains(visual.OptionId);
            var isVisible = _isLayoutEditMode || !isHiddenState;
            visual.NormalImage.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            visual.HoverImage.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            visual.IconImage.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            visual.ExpandedLabelVisual.Group.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            visual.IconImage.Opacity = (_isLayoutEditMode && isHiddenState) ? 0.75 : 0.95;
            if (_isLayoutEditMode && isHiddenState)
            {
                visual.HoverImage.Visibility = Visibility.Collapsed;
                visual.SelectedImage.Visibility = Visibility.Visible;
                visual.SelectedImage.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(190, 224, 224, 224));
                visual.SelectedImage.Opacity = 1.0;
            }
            else
            {
                visual.SelectedImage.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(185, 84, 217, 234));
            }
        }

        UpdateActiveToolVisual();
        UpdateExpandedLabelVisualState();
    }

    /// <summary>
    /// Edit mode keeps hidden sectors in the layout; otherwise they are removed, so the remaining
    /// sectors widen to fill the circle. The order follows _mainSectorOrder.
    /// </summary>
    private IReadOnlyList<RadialMenuSector> GetMainSectorsForLayout()
    {
        var sectors = new List<RadialMenuSector>();
        foreach (var sector in _mainSectorOrder)
        {
            if (_isLayoutEditMode || !_hiddenMainSectors.Contains(sector))
            {
                sectors.Add(sector);
            }
        }

        return sectors;
    }

    /// <summary>
    /// Does nothing while the inner layer is collapsed; state set in the meantime shows on the
    /// first call after the layer becomes visible.
    /// </summary>
    private void ApplyCurrentStyleVisuals()
    {
        if (_innerStyleLayer.Visibility != Visibility.Visible)
        {
            return;
        }

        UpdateColorRingVisuals();
        UpdateOpacityRingVisuals();
        UpdateOpacityIndicatorVisual();
        UpdateStrokeStyleRingVisual();
    }

    /// <summary>
    /// Hidden for tools without a stroke ring. The stroke is the current color scaled by
    /// brightness, with alpha from opacity: (229, 57, 53) at brightness 0.6 and opacity 0.8 gives
    /// (137, 34, 32) with alpha 204. Hover thickens it from 3 to 4 and adds a white glow, and
    /// dashed means 5 on, 4 off.
    /// </summary>
    private void UpdateStrokeStyleRingVisual()
    {
        if (_strokeStyleRingPath is null)
        {
            return;
        }

        var showForThisTool = IsStrokeStyleRingVisibleForTool(_activeTool);
        _strokeStyleRingPath.Visibility = showForThisTool ? Visibility.Visible : Visibility.Collapsed;
        if (!showForThisTool)
        {
            return;
        }

        var finalAlpha = (byte)Math.Clamp((int)Math.Round(_currentOpacity * 255.0), 0, 255);
        var r = (byte)Math.Clamp((int)Math.Round(_currentColor.R * _currentBrightness), 0, 255);
        var g = (byte)Math.Clamp((int)Math.Round(_currentColor.G * _currentBrightness), 0, 255);
        var b = (byte)Math.Clamp((int)Math.Round(_currentColor.B * _currentBrightness), 0, 255);
        _strokeStyleRingPath.Stroke = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(finalAlpha, r, g, b));
        _strokeStyleRingPath.StrokeThickness = _isStrokeStyleHovered ? 4.0 : 3.0;
        _strokeStyleRingPath.StrokeDashArray = _isStrokeStyleDashed
            ? new System.Windows.Media.DoubleCollection { 5.0, 4.0 }
            : null;
        _strokeStyleRingPath.Opacity = _isStrokeStyleHovered ? 1.0 : 0.92;
        _strokeStyleRingPath.Effect = _isStrokeStyleHovered
            ? new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.White,
                Opacity = 0.45,
                BlurRadius = 8.0,
                ShadowDepth = 0
            }
            : null;
    }

    /// <summary>
    /// Pen, arrow pen, counter and the eight shape tools; every other tool has no stroke ring.
    /// </summary>
    private static bool IsStrokeStyleRingVisibleForTool(DrawingTool tool)
    {
        return tool == DrawingTool.Pen
            || tool == DrawingTool.ArrowPen
            || tool == DrawingTool.Counter
            || tool == DrawingTool.ShapeCircle
            || tool == DrawingTool.ShapeRectangle
            || tool == DrawingTool.ShapeMultiPoint
            || tool == DrawingTool.ShapeLine
            || tool == DrawingTool.ShapeArrow
            || tool == DrawingTool.ShapeCircleFilled
            || tool == DrawingTool.ShapeRectangleFilled
            || tool == DrawingTool.ShapeMultiPointFilled;
    }

    /// <summary>
    /// Palette controls show unless layout hides them, and always in edit mode.
    /// </summary>
    private bool IsColorStyleControlsVisible()
    {
        return _isLayoutEditMode || !_isColorPaletteHidden;
    }

    /// <summary>
    /// Sets visibility, selection outline and hover offset for each swatch, then updates the
    /// eyedropper and pin slots. The selected swatch gets a white outline of
    /// ColorRingSelectionStrokeThickness and a glow.
    /// </summary>
    private void UpdateColorRingVisuals()
    {
        var visible = IsColorStyleControlsVisible();
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        foreach (var visual in _colorSegmentVisuals)
        {
            visual.Path.Visibility = visibility;
            var hovered = _hoveredColorIndex.HasValue && _hoveredColorIndex.Value == visual.Index;
            var selected = _selectedColorIndex.HasValue && _selectedColorIndex.Value == visual.Index;
            visual.Path.Stroke = selected
                ? System.Windows.Media.Brushes.White
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(90, 255, 255, 255));
            visual.Path.StrokeThickness = selected ? _config.ColorRingSelectionStrokeThickness : 1.0;
            visual.Path.Effect = selected
                ? new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.White,
                    Opacity = 0.55,
                    BlurRadius = 8.0,
                    ShadowDepth = 0
                }
                : null;

            if (visual.Path.RenderTransform is not TransformGroup transformGroup ||
                transformGroup.Children.Count < 2 ||
                transformGroup.Children[0] is not ScaleTransform scaleTransform ||
                transformGroup.Children[1] is not TranslateTransform translateTransform)
            {
                continue;
            }

            // Hover grows the swatch by 1.5% and moves it 1.8 outward along its center angle:
            // (1.8, 0) at 0° and (0, 1.8) at 90°.
            var targetScale = hovered ? 1.015 : 1.0;
            scaleTransform.ScaleX = targetScale;
            scaleTransform.ScaleY = targetScale;

            var outwardOffset = hovered ? 1.8 : 0.0;
            var angleRad = visual.CenterAngleDeg * (Math.PI / 180.0);
            translateTransform.X = Math.Cos(angleRad) * outwardOffset;
            translateTransform.Y = Math.Sin(angleRad) * outwardOffset;
        }

        // The eyedropper's fill brush is updated in place when it is a SolidColorBrush. Active
        // picking brightens and thickens the ring, and a glow shows while picking or hovered.
        if (_eyedropperSlotVisual is not null)
        {
            _eyedropperSlotVisual.Circle.Visibility = visibility;
            _eyedropperSlotVisual.Icon.Visibility = visibility;
            var selected = _isEyedropperPickingActive;
            var focusColor = System.Windows.Media.Color.FromArgb(190, 255, 255, 255);
            var activeColor = System.Windows.Media.Color.FromArgb(235, 255, 255, 255);
            var ringColor = selected ? activeColor : focusColor;
            var fillColor = _eyedropperPreviewColor;
            if (_eyedropperSlotVisual.Circle.Fill is System.Windows.Media.SolidColorBrush fillBrush)
            {
                fillBrush.Color = fillColor;
            }
            else
            {
                _eyedropperSlotVisual.Circle.Fill = new System.Windows.Media.SolidColorBrush(fillColor);
            }

            _eyedropperSlotVisual.Circle.Stroke = new System.Windows.Media.SolidColorBrush(ringColor);
            _eyedropperSlotVisual.Circle.StrokeThickness = selected ? 1.8 : 1.0;
            _eyedropperSlotVisual.Circle.Effect = (selected || _isEyedropperHovered)
                ? new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.White,
                    Opacity = 0.5,
                    BlurRadius = 7.0,
                    ShadowDepth = 0
                }
                : null;
            _eyedropperSlotVisual.Icon.Opacity = selected ? 1.0 : 0.92;
        }

        // The pin is last in the method, so its early return when not shown skips nothing else;
        // the icon keeps its previous effect and source.
        if (_pinSlotVisual is not null)
        {
            _pinSlotVisual.Icon.Visibility = _isPinSlotVisible && visibility == Visibility.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (!_isPinSlotVisible || visibility != Visibility.Visible)
            {
                return;
            }

            var selected = _isPinnedRadialActive;
            _pinSlotVisual.Icon.Effect = (selected || _isPinHovered)
                ? new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.White,
                    Opacity = 0.5,
                    BlurRadius = 7.0,
                    ShadowDepth = 0
                }
                : null;
            _pinSlotVisual.Icon.Source = _imageLoader.Load(selected ? _assetCatalog.IconPinActive : _assetCatalog.IconPin);
            _pinSlotVisual.Icon.Opacity = selected ? 1.0 : 0.92;
        }
    }

    /// <summary>
    /// Hover thickens a hemisphere's outline to 1.8 and makes it fully opaque.
    /// </summary>
    private void UpdateOpacityRingVisuals()
    {
        if (_opacityTopHemispherePath is null || _brightnessBottomHemispherePath is null)
        {
            return;
        }

        var visible = IsColorStyleControlsVisible() ? Visibility.Visible : Visibility.Collapsed;
        _opacityTopHemispherePath.Visibility = visible;
        _brightnessBottomHemispherePath.Visibility = visible;

        _opacityTopHemispherePath.StrokeThickness = _isOpacityHovered ? 1.8 : 1.0;
        _opacityTopHemispherePath.Opacity = _isOpacityHovered ? 1.0 : 0.95;

        _brightnessBottomHemispherePath.StrokeThickness = _isBrightnessHovered ? 1.8 : 1.0;
        _brightnessBottomHemispherePath.Opacity = _isBrightnessHovered ? 1.0 : 0.95;
    }

    /// <summary>
    /// Both dots sit on the midline between the inner and outer opacity radii and collapse with the
    /// palette.
    /// </summary>
    private void UpdateOpacityIndicatorVisual()
    {
        var visible = IsColorStyleControlsVisible();
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _opacityIndicatorShadow.Visibility = visibility;
        _opacityIndicatorDot.Visibility = visibility;
        _brightnessIndicatorShadow.Visibility = visibility;
        _brightnessIndicatorDot.Visibility = visibility;

        if (visibility != Visibility.Visible)
        {
            return;
        }

        var center = GetMenuCenter();
        var centerRadius = (_config.OpacityRingInnerRadius + _config.OpacityRingOuterRadius) / 2.0;

        // Opacity maps onto the top half: 0 at 180°, 0.5 at 270° and 1 at 360°, the same angles
        // the top slice is drawn with.
        var opacityAngle = ResolveAngleFromTopHemisphere(_currentOpacity);
        var opacityPoint = _geometry.GetPointOnRadius(center, opacityAngle, centerRadius);
        PositionCentered(_opacityIndicatorShadow, opacityPoint.X, opacityPoint.Y, _opacityIndicatorShadow.Width, _opacityIndicatorShadow.Height);
        PositionCentered(_opacityIndicatorDot, opacityPoint.X, opacityPoint.Y, _opacityIndicatorDot.Width, _opacityIndicatorDot.Height);

        // Brightness runs the other way on the bottom half: 1 at 0°, 0.5 at 90° and 0 at 180°.
        var brightnessAngle = ResolveAngleFromBottomHemisphere(_currentBrightness);
        var brightnessPoint = _geometry.GetPointOnRadius(center, brightnessAngle, centerRadius);
        PositionCentered(_brightnessIndicatorShadow, brightnessPoint.X, brightnessPoint.Y, _brightnessIndicatorShadow.Width, _brightnessIndicatorShadow.Height);
        PositionCentered(_brightnessIndicatorDot, brightnessPoint.X, brightnessPoint.Y, _brightnessIndicatorDot.Width, _brightnessIndicatorDot.Height);
    }

    /// <summary>
    /// Linear search for an exact RGB match, ignoring alpha; returns the first match or null.
    /// </summary>
    private static int? ResolveColorIndex(System.Windows.Media.Color color)
    {
        for (var i = 0; i < ColorPalette.Length; i++)
        {
            var palette = ColorPalette[i];
            if (palette.R == color.R && palette.G == color.G && palette.B == color.B)
            {
                return i;
            }
        }

        return null;
    }

    /// <summary>
    /// The input is clamped, so 1.5 lands at 360° like 1.
    /// </summary>
    private static double ResolveAngleFromTopHemisphere(double value)
    {
        var normalized = Math.Clamp(value, 0.0, 1.0);
        return 180.0 + (normalized * 180.0);
    }

    private static double ResolveAngleFromBottomHemisphere(double value)
    {
        var normalized = Math.Clamp(value, 0.0, 1.0);
        return (1.0 - normalized) * 180.0;
    }

    /// <summary>
    /// Horizontal gradient from almost transparent (alpha 10) at the left to opaque at the right.
    /// The top slice runs from 180° (left) to 360° (right), so the faint end sits where the opacity
    /// indicator reads 0.
    /// </summary>
    private LinearGradientBrush BuildOpacityRingBrush()
    {
        var startColor = System.Windows.Media.Color.FromArgb(10, _currentColor.R, _currentColor.G, _currentColor.B);
        var endColor = System.Windows.Media.Color.FromArgb(255, _currentColor.R, _currentColor.G, _currentColor.B);
        return new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0.5),
            EndPoint = new System.Windows.Point(1, 0.5),
            GradientStops =
            [
                new GradientStop(startColor, 0.0),
                new GradientStop(endColor, 1.0)
            ]
        };
    }

    /// <summary>
    /// Black at the left to the full color at the right. On the bottom slice 180° is the left side,
    /// matching brightness 0 there.
    /// </summary>
    private LinearGradientBrush BuildBrightnessRingBrush()
    {
        var startColor = System.Windows.Media.Color.FromRgb(0, 0, 0);
        var endColor = System.Windows.Media.Color.FromRgb(_currentColor.R, _currentColor.G, _currentColor.B);
        return new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0.5),
            EndPoint = new System.Windows.Point(1, 0.5),
            GradientStops =
            [
                new GradientStop(startColor, 0.0),
                new GradientStop(endColor, 1.0)
            ]
        };
    }

    /// <summary>
    /// Rotates the image by angle + 90 about its center, so an angle of -90 means no rotation. The
    /// image is centered on the menu center, or radialOffset along angle when that is nonzero;
    /// offsets under 0.001 in magnitude count as zero.
    /// </summary>
    private Image CreateCenteredImage(string? assetPath, double angle, double width, double height, double radialOffset = 0)
    {
        var image = new Image
        {
            Width = width,
            Height = height,
            Source = _imageLoader.Load(assetPath),
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new RotateTransform(angle + 90.0)
        };

        var center = GetMenuCenter();
        var point = Math.Abs(radialOffset) < 0.001 ? center : _geometry.GetPointOnRadius(center, angle, radialOffset);
        var rect = _geometry.GetCenteredRect(point, width, height);

        Canvas.SetLeft(image, rect.Left);
        Canvas.SetTop(image, rect.Top);
        return image;
    }

    /// <summary>
    /// An override path wins for every sector. Otherwise the hide/show sector follows the
    /// visibility state, and an unlisted sector gets no icon.
    /// </summary>
    private ImageSource? LoadMainIcon(RadialMenuSector sector)
    {
        if (_mainIconOverrides.TryGetValue(sector, out var path))
        {
            return _imageLoader.Load(path);
        }

        return sector switch
        {
            RadialMenuSector.Pen => _imageLoader.Load(_assetCatalog.IconPen),
            RadialMenuSector.Shapes => _imageLoader.Load(_assetCatalog.IconShapes),
            RadialMenuSector.Eraser => _imageLoader.Load(_assetCatalog.IconEraser),
            RadialMenuSector.Counter => _imageLoader.Load(_assetCatalog.IconCounter),
            RadialMenuSector.PostIt => _imageLoader.Load(_assetCatalog.IconPostIt),
            RadialMenuSector.Settings => _imageLoader.Load(_assetCatalog.IconSettings),
            RadialMenuSector.Text => _imageLoader.Load(_assetCatalog.IconText),
            RadialMenuSector.LabelText => _imageLoader.Load(_assetCatalog.IconLabelText),
            RadialMenuSector.Focus => _imageLoader.Load(_assetCatalog.IconFocus),
            RadialMenuSector.Timer => _imageLoader.Load(_assetCatalog.IconTimer),
            RadialMenuSector.Slots => _imageLoader.Load(_assetCatalog.IconSlots),
            RadialMenuSector.Zoom => _imageLoader.Load(_assetCatalog.IconZoom),
            RadialMenuSector.Screenshot => _imageLoader.Load(_assetCatalog.IconScreenshot),
            RadialMenuSector.Background => _imageLoader.Load(_assetCatalog.IconBackground),
            RadialMenuSector.RecordingControls => _imageLoader.Load(_assetCatalog.IconVideoRecordingTool),
            RadialMenuSector.PointerMode => _imageLoader.Load(_assetCatalog.IconPointerMode),
            RadialMenuSector.Font => _imageLoader.Load(_assetCatalog.IconFont),
            RadialMenuSector.HideShowDrawings => GetHideShowIconSource(_drawingsVisible),
            RadialMenuSector.ClearAll => _imageLoader.Load(_assetCatalog.IconClearAll),
            _ => null
        };
    }

    /// <summary>
    /// Recomputes which single item, if any, shows its expanded label. All flags are cleared first,
    /// one target sets its flag, then every label fades in or out; items with children never show
    /// one.
    /// </summary>
    private void UpdateExpandedLabelVisualState()
    {
        foreach (var visual in _mainSegmentVisuals.Values)
        {
            visual.IsHovered = _hoveredMainSector.HasValue && visual.Sector == _hoveredMainSector.Value;
            visual.IsSelected = _selectedMainSector.HasValue && visual.Sector == _selectedMainSector.Value;
            visual.ShouldShowExpandedLabel = false;
        }

        foreach (var visual in _subSegmentVisuals.Values)
        {
            visual.IsHovered = !string.IsNullOrWhiteSpace(_hoveredSubmenuOptionId) && string.Equals(_hoveredSubmenuOptionId, visual.OptionId, StringComparison.OrdinalIgnoreCase);
            visual.IsSelected = !string.IsNullOrWhiteSpace(_selectedSubmenuOptionId) && string.Equals(_selectedSubmenuOptionId, visual.OptionId, StringComparison.OrdinalIgnoreCase);
            visual.ShouldShowExpandedLabel = false;
        }

        foreach (var visual in _debugSubmenuVisuals.Values)
        {
            visual.IsHovered = !string.IsNullOrWhiteSpace(_hoveredSubmenuOptionId) && string.Equals(_hoveredSubmenuOptionId, visual.OptionId, StringComparison.OrdinalIgnoreCase);
            visual.IsSelected = !string.IsNullOrWhiteSpace(_selectedSubmenuOptionId) && string.Equals(_selectedSubmenuOptionId, visual.OptionId, StringComparison.OrdinalIgnoreCase);
            visual.ShouldShowExpandedLabel = false;
        }

        var target = ResolveExpandedTarget();
        target?.Apply();

        foreach (var visual in _mainSegmentVisuals.Values)
        {
            ApplyExpandedVisualState(visual.ExpandedLabelVisual, visual.ShouldShowExpandedLabel && !visual.HasChildren);
        }

        foreach (var visual in _subSegmentVisuals.Values)
        {
            ApplyExpandedVisualState(visual.ExpandedLabelVisual, visual.ShouldShowExpandedLabel && !visual.HasChildren);
        }

        foreach (var visual in _debugSubmenuVisuals.Values)
        {
            ApplyExpandedVisualState(visual.ExpandedLabelVisual, visual.ShouldShowExpandedLabel && !visual.HasChildren);
        }
    }

    /// <summary>
    /// Hover takes priority. If something is hovered but has children or isn't found, nothing is
    /// shown rather than falling back to the selection; the selection is used only when nothing is
    /// hovered.
    /// </summary>
    private ExpandedTarget? ResolveExpandedTarget()
    {
        var hasHoverTarget = _hoveredMainSector.HasValue || !string.IsNullOrWhiteSpace(_hoveredSubmenuOptionId);

        if (TryResolveHoveredExpandedTarget(out var hoveredTarget))
        {
            return hoveredTarget;
        }

        if (hasHoverTarget)
        {
            return null;
        }

        return TryResolveSelectedExpandedTarget(out var selectedTarget)
            ? selectedTarget
            : null;
    }

    /// <summary>
    /// Submenu hover outranks main hover. Both the normal and debug submenu maps are checked, since
    /// only the one for the current mode is filled.
    /// </summary>
    private bool TryResolveHoveredExpandedTarget(out ExpandedTarget? target)
    {
        if (!string.IsNullOrWhiteSpace(_hoveredSubmenuOptionId))
        {
            if (_subSegmentVisuals.TryGetValue(_hoveredSubmenuOptionId, out var submenuVisual) && !submenuVisual.HasChildren)
            {
                target = new ExpandedTarget(() => submenuVisual.ShouldShowExpandedLabel = true);
                return true;
            }

            if (_debugSubmenuVisuals.TryGetValue(_hoveredSubmenuOptionId, out var debugSubmenuVisual) && !debugSubmenuVisual.HasChildren)
            {
                target = new ExpandedTarget(() => debugSubmenuVisual.ShouldShowExpandedLabel = true);
                return true;
            }
        }

        if (_hoveredMainSector is RadialMenuSector hoveredSector &&
            _mainSegmentVisuals.TryGetValue(hoveredSector, out var mainVisual) &&
            !mainVisual.HasChildren)
        {
            target = new ExpandedTarget(() => mainVisual.ShouldShowExpandedLabel = true);
            return true;
        }

        target = null;
        return false;
    }

    private bool TryResolveSelectedExpandedTarget(out ExpandedTarget? target)
    {
        if (!string.IsNullOrWhiteSpace(_selectedSubmenuOptionId))
        {
            if (_subSegmentVisuals.TryGetValue(_selectedSubmenuOptionId, out var submenuVisual) && !submenuVisual.HasChildren)
            {
                target = new ExpandedTarget(() => submenuVisual.ShouldShowExpandedLabel = true);
                return true;
            }

            if (_debugSubmenuVisuals.TryGetValue(_selectedSubmenuOptionId, out var debugSubmenuVisual) && !debugSubmenuVisual.HasChildren)
            {
                target = new ExpandedTarget(() => debugSubmenuVisual.ShouldShowExpandedLabel = true);
                return true;
            }
        }

        if (_selectedMainSector is RadialMenuSector selectedSector &&
            _mainSegmentVisuals.TryGetValue(selectedSector, out var mainVisual) &&
            !mainVisual.HasChildren)
        {
            target = new ExpandedTarget(() => mainVisual.ShouldShowExpandedLabel = true);
            return true;
        }

        target = null;
        return false;
    }

    /// <summary>
    /// Collapsed groups are left untouched, so hidden items don't animate.
    /// </summary>
    private void ApplyExpandedVisualState(ExpandedLabelVisual expandedLabelVisual, bool show)
    {
        if (expandedLabelVisual.Group.Visibility != Visibility.Visible)
        {
            return;
        }

        _animation.AnimateExpandedLabelOpacity(expandedLabelVisual.Group, show ? 1.0 : 0.0);
    }

    /// <summary>
    /// Builds a band just outside the item's ring, deep enough for its label. The text is rotated
    /// to the item's angle, so its width lies along the radius. Depth is the largest of: the
    /// minimum depth, the label width plus 2, and twice the shortfall of the clearance radius below
    /// the radius where the span in radians times the radius reaches the label height plus 10.
    /// </summary>
    private ExpandedLabelVisual BuildExpandedLabelVisual(
        string displayName,
        double itemCenterAngle,
        double startAngle,
        double endAngle,
        double innerRadius,
        double originalOuterRadius,
        double minimumExtraDepth,
        double minLabelWidth,
        System.Windows.Media.Brush fill,
        System.Windows.Media.FontFamily? fontFamilyOverride = null)
    {
        var textValue = string.IsNullOrWhiteSpace(displayName) ? string.Empty : displayName;
        var measuredText = MeasureExpandedLabelText(textValue);
        var labelWidth = Math.Max(minLabelWidth, measuredText.Width + (ExpandedLabelHorizontalPadding * 2.0));
        var labelHeight = Math.Max(ExpandedLabelHeight, measuredText.Height + (ExpandedLabelVerticalPadding * 2.0));
        // Clearance starts at the outer radius, or just past the inner radius if that is larger.
        var clearanceRadius = Math.Max(Math.Max(1.0, innerRadius) + 1.0, originalOuterRadius);
        var totalSpan = Math.Abs(endAngle - startAngle);
        var arcLength = Math.Max(0.02, totalSpan * (Math.PI / 180.0));
        var requiredWidth = labelWidth + ExpandedLabelTailMargin;
        // Example: 19 main sectors span about 18.95°, or 0.331 rad, so a 22-high label needs (22 +
        // 10) / 0.331 ≈ 96.8. With an outer radius of 80 that term is 2 x 16.8 = 33.6. A 60-wide
        // label needs 62, so the depth is 62 and the band ends at 142.
        var requiredRadius = (labelHeight + HiddenMainSelectionRadialOffset) / arcLength;
        var requiredExtraDepth = Math.Max(0, 2.0 * (requiredRadius - clearanceRadius));
        var extraDepth = Math.Max(minimumExtraDepth, Math.Max(requiredWidth, requiredExtraDepth));
        var highlightOuterRadius = clearanceRadius + extraDepth;

        var highlightPath = BuildSubmenuSlicePath(
            GetMenuCenter(),
            clearanceRadius,
            highlightOuterRadius,
            startAngle,
            endAngle,
            fill);
        highlightPath.Opacity = 1.0;
        highlightPath.IsHitTestVisible = false;

        // Long names are cut with an ellipsis at the computed width.
        var text = new TextBlock
        {
            Width = labelWidth,
            Height = labelHeight,
            Text = textValue,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(245, 245, 248, 252)),
            FontSize = 12.0,
            FontFamily = fontFamilyOverride ?? new System.Windows.Media.FontFamily("Segoe UI"),
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };

        var labelGroup = new Grid
        {
            Width = labelWidth,
            Height = labelHeight,
            IsHitTestVisible = false,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new RotateTransform(ResolveReadableLabelRotation(itemCenterAngle))
        };
        labelGroup.Children.Add(text);

        // The label centers on the middle of the band.
        var labelRadius = clearanceRadius + (extraDepth * 0.5);
        var textPoint = _geometry.GetPointOnRadius(GetMenuCenter(), itemCenterAngle, labelRadius);
        PositionCentered(labelGroup, textPoint.X, textPoint.Y, labelWidth, labelHeight);

        // Each label has its own full-canvas group, so one opacity animation fades band and text
        // together; it starts at 0.
        var group = new Canvas
        {
            Width = _config.CanvasSize,
            Height = _config.CanvasSize,
            Opacity = 0.0,
            IsHitTestVisible = false,
            RenderTransform = null
        };
        group.Children.Add(highlightPath);
        group.Children.Add(labelGroup);
        return new ExpandedLabelVisual(group);
    }

    /// <summary>
    /// Measures with the label's default font, size and weight at the root's DPI, rounded up.
    /// Labels that use a glyph font are measured with this default font as well.
    /// </summary>
    private Size MeasureExpandedLabelText(string text)
    {
        var pixelsPerDip = VisualTreeHelper.GetDpi(_radialRoot).PixelsPerDip;
        var formattedText = new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            12.0,
            System.Windows.Media.Brushes.White,
            pixelsPerDip);

        return new Size(Math.Ceiling(formattedText.WidthIncludingTrailingWhitespace), Math.Ceiling(formattedText.Height));
    }

    /// <summary>
    /// Keeps text upright by folding the normalized angle into -90..90: 135 becomes -45 and -120
    /// becomes 60.
    /// </summary>
    private static double ResolveReadableLabelRotation(double itemAngleDeg)
    {
        var normalized = NormalizeAngle(itemAngleDeg);
        if (normalized > 90.0)
        {
            normalized -= 180.0;
        }
        else if (normalized < -90.0)
        {
            normalized += 180.0;
        }

        return normalized;
    }

    /// <summary>
    /// Maps any angle into (-180, 180]: 370 gives 10, -190 gives 170, and 540 gives 180.
    /// </summary>
    private static double NormalizeAngle(double angleDeg)
    {
        var normalized = angleDeg % 360.0;
        if (normalized <= -180.0)
        {
            normalized += 360.0;
        }
        else if (normalized > 180.0)
        {
            normalized -= 360.0;
        }

        return normalized;
    }

    /// <summary>
    /// Falls back to Label when DisplayName is blank.
    /// </summary>
    private static string ResolveDisplayName(RadialSubOption option)
    {
        return string.IsNullOrWhiteSpace(option.DisplayName) ? option.Label : option.DisplayName;
    }

    private string FormatLabelText(RadialMenuSector? sector, string? optionId, string baseText)
    {
        return _labelFormatter is null ? baseText : _labelFormatter(sector, optionId, baseText);
    }

    /// <summary>
    /// ClearAll maps to an empty string, so its label band has only its minimum width. Sectors not
    /// listed use the enum name.
    /// </summary>
    private static string GetMainDisplayName(RadialMenuSector sector)
    {
        var localization = AppLocalization.Current;
        return sector switch
        {
            RadialMenuSector.Pen => localization.Get("tool.pen"),
            RadialMenuSector.Shapes => localization.Get("tool.shapes"),
            RadialMenuSector.Eraser => localization.Get("tool.eraser"),
            RadialMenuSector.Counter => localization.Get("tool.counter"),
            RadialMenuSector.PostIt => localization.Get("tool.postIt"),
            RadialMenuSector.Settings => localization.Get("tool.settings"),
            RadialMenuSector.Text => localization.Get("tool.text"),
            RadialMenuSector.LabelText => localization.Get("tool.labelText"),
            RadialMenuSector.Focus => localization.Get("tool.focus"),
            RadialMenuSector.Timer => localization.Get("tool.timer"),
            RadialMenuSector.Slots => localization.Get("tool.slots"),
            RadialMenuSector.Zoom => localization.Get("tool.zoom"),
            RadialMenuSector.Screenshot => localization.Get("tool.screenshot"),
            RadialMenuSector.Background => localization.Get("tool.background"),
            RadialMenuSector.RecordingControls => localization.Get("tool.recordingControls"),
            RadialMenuSector.PointerMode => localization.Get("tool.pointer"),
            RadialMenuSector.Font => localization.Get("tool.font"),
            RadialMenuSector.HideShowDrawings => localization.Get("tool.canvasVisibility"),
            RadialMenuSector.ClearAll => string.Empty,
            _ => sector.ToString()
        };
    }

    /// <summary>
    /// Center of the square canvas; every geometry in this class is placed relative to it.
    /// </summary>
    private System.Windows.Point GetMenuCenter()
    {
        return new System.Windows.Point(_config.CanvasSize / 2.0, _config.CanvasSize / 2.0);
    }

    private void CenterOnMenu(FrameworkElement element)
    {
        var rect = _geometry.GetCenteredRect(GetMenuCenter(), element.Width, element.Height);
        Canvas.SetLeft(element, rect.Left);
        Canvas.SetTop(element, rect.Top);
    }

    /// <summary>
    /// Sets the Canvas position so the element's center lands on the point; width and height should
    /// match the element's own size.
    /// </summary>
    private static void PositionCentered(FrameworkElement element, double centerX, double centerY, double width, double height)
    {
        Canvas.SetLeft(element, centerX - (width / 2.0));
        Canvas.SetTop(element, centerY - (height / 2.0));
    }

    /// <summary>
    /// Annular slice: outer arc from start to end clockwise, a line inward, the inner arc back
    /// counterclockwise, and a closing line. The large-arc flag is set only above 180°; at exactly
    /// 180° either value draws a half circle. The geometry is frozen since it never changes.
    /// </summary>
    private static Path BuildSubmenuSlicePath(
        System.Windows.Point center,
        double innerRadius,
        double outerRadius,
        double startAngle,
        double endAngle,
        System.Windows.Media.Brush fillBrush)
    {
        var outerStart = PolarToCartesian(center, outerRadius, startAngle);
        var outerEnd = PolarToCartesian(center, outerRadius, endAngle);
        var innerEnd = PolarToCartesian(center, innerRadius, endAngle);
        var innerStart = PolarToCartesian(center, innerRadius, startAngle);
        var isLargeArc = Math.Abs(endAngle - startAngle) > 180.0;

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(outerStart, true, true);
            context.ArcTo(outerEnd, new System.Windows.Size(outerRadius, outerRadius), 0, isLargeArc, SweepDirection.Clockwise, true, true);
            context.LineTo(innerEnd, true, true);
            context.ArcTo(innerStart, new System.Windows.Size(innerRadius, innerRadius), 0, isLargeArc, SweepDirection.Counterclockwise, true, true);
            context.LineTo(outerStart, true, true);
        }

        geometry.Freeze();
        return new Path
        {
            Data = geometry,
            Fill = fillBrush,
            StrokeThickness = 0.0
        };
    }

    /// <summary>
    /// With y growing downward, 90° is below the center and 270° above it.
    /// </summary>
    private static System.Windows.Point PolarToCartesian(System.Windows.Point center, double radius, double angleDegrees)
    {
        var angleRad = angleDegrees * (Math.PI / 180.0);
        return new System.Windows.Point(
            center.X + (Math.Cos(angleRad) * radius),
            center.Y + (Math.Sin(angleRad) * radius));
    }

    /// <summary>
    /// Example: the Pen sector with options a and b gives "Pen:a|b".
    /// </summary>
    private static string BuildSubmenuSignature(RadialMenuSector mainSector, IReadOnlyList<RadialSubOption> options)
    {
        var items = string.Join('|', options.Select(o => o.Id));
        return $"{mainSector}:{items}";
    }

    /// <summary>
    /// Never below 1, so a large negative offset can't give a zero or negative size.
    /// </summary>
    private static double ResolveRingSizeWithRadialOffset(double baseSize, double radialOffset)
    {
        return Math.Max(1.0, baseSize + (radialOffset * 2.0));
    }

    /// <summary>
    /// Resets all main and submenu state and rebuilds the debug ring: flat wedges, divider lines, a
    /// center hub, and one shared selection wedge and glow. Every image asset except the base ring
    /// is emptied and made transparent.
    /// </summary>
    private void BuildDebugMinimal()
    {
        _debugSectorPaths.Clear();
        _debugSectorAngles.Clear();
        _debugDividerLines.Clear();
        _mainSegmentVisuals.Clear();
        _subSegmentVisuals.Clear();
        _debugSubmenuVisuals.Clear();
        _debugSelectedSubmenuOptionId = null;
        _currentSubmenuSector = null;
        _currentSubmenuSignature = string.Empty;
        _activeToolSectorPath = null;
        _mainRingLayer.Children.Clear();
        _outerRingLayer.Children.Clear();
        _outerRingLayer.Visibility = Visibility.Collapsed;
        _outerRingLayer.Opacity = 0.0;

        var debugRingSize = ResolveRingSizeWithRadialOffset(_config.DebugBaseRingSize, _config.DebugMainBackgroundRadiusOffset);
        _ringBaseImage.Width = debugRingSize;
        _ringBaseImage.Height = debugRingSize;
        _ringBaseImage.Source = _imageLoader.Load(_assetCatalog.BaseRing);
        CenterOnMenu(_ringBaseImage);

        _debugCenterHub.Width = _config.DebugCenterHubSize;
        _debugCenterHub.Height = _config.DebugCenterHubSize;
        _debugCenterHub.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 20, 28, 36));
        _debugCenterHub.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 70, 84));
        _debugCenterHub.StrokeThickness = 1.5;
        CenterOnMenu(_debugCenterHub);

        _centerFrameImage.Source = null;
        _centerPulseImage.Source = null;
        _glowImage.Source = null;
        _hoverHaloImage.Source = null;
        _selectedDotImage.Source = null;
        _centerFrameImage.Opacity = 0.0;
        _centerPulseImage.Opacity = 0.0;
        _glowImage.Opacity = 0.0;
        _hoverHaloImage.Opacity = 0.0;
        _selectedDotImage.Opacity = 0.0;

        var debugEntries = BuildDebugEntries();
        if (debugEntries.Count == 0)
        {
            return;
        }

        var center = GetMenuCenter();
        var sectorCount = debugEntries.Count;
        // Span, divider angles and center angles come from RadialGeometry's static helpers for
        // this sector count.
        _debugMainSectorSpan = RadialGeometry.GetSectorSpan(sectorCount);
        for (var i = 0; i < sectorCount; i++)
        {
            var boundaryAngle = RadialGeometry.GetSectorBoundaryAngle(_config.StartAngleDeg, sectorCount, i);

            var dividerLine = CreateDebugDividerLine(center, boundaryAngle, _config.DebugMainSectorInnerRadius, _config.DebugMainSectorOuterRadius);
            _debugDividerLines.Add(dividerLine);
            _mainRingLayer.Children.Add(dividerLine);
        }

        for (var i = 0; i < debugEntries.Count; i++)
        {
            var item = debugEntries[i];
            var angle = RadialGeometry.GetSectorCenterAngle(_config.StartAngleDeg, sectorCount, i);
            _debugSectorAngles[item.Sector] = angle;

            var path = BuildDebugSectorPath(angle, _debugMainSectorSpan, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(110, 43, 54, 66)), _config.DebugMainBackgroundRadiusOffset);
            _debugSectorPaths[item.Sector] = path;
            _mainRingLayer.Children.Add(path);

            // Overrides apply here as in LoadMainIcon, and the hide/show sector follows the debug
            // visibility flag.
            var icon = new Image
            {
                Width = _config.DebugMainIconSize,
                Height = _config.DebugMainIconSize,
                Opacity = 1.0,
                Source = item.Sector == RadialMenuSector.HideShowDrawings
                    ? GetHideShowIconSource(_debugDrawingsVisible)
                    : _imageLoader.Load(_mainIconOverrides.TryGetValue(item.Sector, out var debugPath) ? debugPath : item.IconAssetPath),
                RenderTransform = null
            };
            var iconPoint = _geometry.GetPointOnRadius(center, angle, _config.DebugMainIconRadius);
            PositionCentered(icon, iconPoint.X, iconPoint.Y, _config.DebugMainIconSize, _config.DebugMainIconSize);
            if (_lockedRadialSectors.Contains(item.Sector))
            {
                icon.Opacity = 0.30;
            }

            var mainSectorStartAngle = angle - (_debugMainSectorSpan / 2.0);
            var mainSectorEndAngle = angle + (_debugMainSectorSpan / 2.0);
            var debugDisplayName = FormatLabelText(item.Sector, null, GetMainDisplayName(item.Sector));
            var expandedVisual = BuildExpandedLabelVisual(
                debugDisplayName,
                angle,
                mainSectorStartAngle,
                mainSectorEndAngle,
                _config.DebugMainSectorInnerRadius,
                _config.DebugMainSectorOuterRadius,
                ExpandedMainDepth,
                ExpandedLabelMinWidthMain,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(178, 36, 50, 62)));
            // A debug segment reuses its icon for the normal, selected and icon members and its
            // wedge as the hidden-state path. Shared code that touches those members therefore
            // acts on these elements.
            _mainSegmentVisuals[item.Sector] = new MainSegmentVisual(
                item.Sector,
                debugDisplayName,
                MainSectorsWithChildren.Contains(item.Sector),
                icon,
                path,
                icon,
                icon,
                expandedVisual,
                iconPoint.X,
                iconPoint.Y);

            if (_lockedRadialSectors.Contains(item.Sector))
            {
                _mainSegmentVisuals[item.Sector].LockImage = BuildLockBadge(iconPoint.X, iconPoint.Y, _config.DebugMainIconSize);
            }
        }

        // Both highlight paths start on the first entry; UpdateActiveToolVisual and
        // UpdateDebugSelectedSector reshape and show them.
        _activeToolSectorPath = BuildMainSectorPath(
            _debugSectorAngles[debugEntries[0].Sector],
            _debugMainSectorSpan,
            _config.DebugMainSectorInnerRadius,
            _config.DebugMainSectorOuterRadius,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(176, 52, 199, 89)));
        _activeToolSectorPath.Opacity = 0.0;
        _mainRingLayer.Children.Add(_activeToolSectorPath);

        _debugSelectedSectorPath = BuildDebugSectorPath(
            _debugSectorAngles[debugEntries[0].Sector],
            _debugMainSectorSpan,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(170, 84, 217, 234)),
            0);
        _debugSelectedSectorPath.Opacity = 0.0;
        _mainRingLayer.Children.Add(_debugSelectedSectorPath);

        _debugSelectedGlowImage = new Image
        {
            Width = _config.DebugGlowSize,
            Height = _config.DebugGlowSize,
            Opacity = 0.0,
            Source = _imageLoader.Load(_assetCatalog.Glow),
            RenderTransform = null
        };
        _mainRingLayer.Children.Add(_debugSelectedGlowImage);
        _mainRingLayer.Children.Add(_debugCenterHub);

        // Labels, then icons, then lock badges, so the badges sit on top.
        foreach (var item in debugEntries)
        {
            _mainRingLayer.Children.Add(_mainSegmentVisuals[item.Sector].ExpandedLabelVisual.Group);
        }

        foreach (var item in debugEntries)
        {
            _mainRingLayer.Children.Add(_mainSegmentVisuals[item.Sector].IconImage);
        }

        foreach (var item in debugEntries)
        {
            var lockImage = _mainSegmentVisuals[item.Sector].LockImage;
            if (lockImage is not null)
            {
                _mainRingLayer.Children.Add(lockImage);
            }
        }

        _debugSelectedSector = null;
        UpdateDebugSelectedSector();
        UpdateActiveToolVisual();
        UpdateExpandedLabelVisualState();
    }

    /// <summary>
    /// A line along one sector boundary, between the two radii.
    /// </summary>
    private System.Windows.Shapes.Line CreateDebugDividerLine(System.Windows.Point center, double boundaryAngleDeg, double startRadius, double endRadius)
    {
        var start = _geometry.GetPointOnRadius(center, boundaryAngleDeg, startRadius);
        var end = _geometry.GetPointOnRadius(center, boundaryAngleDeg, endRadius);

        return new System.Windows.Shapes.Line
        {
            X1 = start.X,
            Y1 = start.Y,
            X2 = end.X,
            Y2 = end.Y,
            Stroke = System.Windows.Media.Brushes.White,
            StrokeThickness = _config.DebugDividerThickness,
            Opacity = _config.DebugDividerOpacity,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
    }

    /// <summary>
    /// Wedge of the given span around centerAngleDeg, with both radii widened by radiusOffset. The
    /// arc flag is fixed to off, and the figure closes itself without a final line.
    /// </summary>
    private Path BuildDebugSectorPath(double centerAngleDeg, double span, System.Windows.Media.Brush fillBrush, double radiusOffset = 0.0)
    {
        var center = GetMenuCenter();
        var startAngle = centerAngleDeg - (span / 2.0);
        var endAngle = centerAngleDeg + (span / 2.0);
        var innerRadius = _config.DebugMainSectorInnerRadius + radiusOffset;
        var outerRadius = _config.DebugMainSectorOuterRadius + radiusOffset;

        var outerStart = _geometry.GetPointOnRadius(center, startAngle, outerRadius);
        var outerEnd = _geometry.GetPointOnRadius(center, endAngle, outerRadius);
        var innerEnd = _geometry.GetPointOnRadius(center, endAngle, innerRadius);
        var innerStart = _geometry.GetPointOnRadius(center, startAngle, innerRadius);

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(outerStart, true, true);
            context.ArcTo(outerEnd, new System.Windows.Size(outerRadius, outerRadius), 0, false, SweepDirection.Clockwise, true, true);
            context.LineTo(innerEnd, true, true);
            context.ArcTo(innerStart, new System.Windows.Size(innerRadius, innerRadius), 0, false, SweepDirection.Counterclockwise, true, true);
        }

        geometry.Freeze();
        return new Path
        {
            Data = geometry,
            Fill = fillBrush,
            StrokeThickness = 0
        };
    }

    /// <summary>
    /// Hides the selection wedge and glow when the hovered sector isn't laid out, or when it is
    /// hidden in edit mode. Otherwise the wedge moves onto the sector, red for ClearAll and cyan
    /// for the rest, and the glow moves to the icon radius.
    /// </summary>
    private void UpdateDebugSelectedSector()
    {
        if (_debugSelectedSectorPath is null || _debugSelectedGlowImage is null)
        {
            return;
        }

        if (!_debugSelectedSector.HasValue || !_debugSectorAngles.TryGetValue(_debugSelectedSector.Value, out var angle))
        {
            _debugSelectedSectorPath.Opacity = 0.0;
            _animation.AnimateSelectionOpacity(_debugSelectedGlowImage!, 0.0);
            return;
        }

        if (_isLayoutEditMode && _hiddenMainSectors.Contains(_debugSelectedSector.Value))
        {
            _debugSelectedSectorPath.Opacity = 0.0;
            _animation.AnimateSelectionOpacity(_debugSelectedGlowImage!, 0.0);
            return;
        }

        _debugSelectedSectorPath.Fill = _debugSelectedSector.Value == RadialMenuSector.ClearAll
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(188, 220, 38, 38))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(170, 84, 217, 234));
        _debugSelectedSectorPath.Data = BuildDebugSectorPath(angle, _debugMainSectorSpan, _debugSelectedSectorPath.Fill, 0).Data;
        _debugSelectedSectorPath.Opacity = 1.0;

        var glowPoint = _geometry.GetPointOnRadius(GetMenuCenter(), angle, _config.DebugMainIconRadius);
        PositionCentered(_debugSelectedGlowImage, glowPoint.X, glowPoint.Y, _config.DebugGlowSize, _config.DebugGlowSize);
        _animation.AnimateSelectionOpacity(_debugSelectedGlowImage!, _config.DebugGlowOpacity);
    }

    /// <summary>
    /// Debug counterpart of ComposeSubmenu that also handles the layer's visibility. No options, or
    /// a sector not laid out, collapses the layer.
    /// </summary>
    private void ComposeDebugSubmenu(RadialMenuSector mainSector, IReadOnlyList<RadialSubOption> options)
    {
        _debugSubmenuVisuals.Clear();
        _outerRingLayer.Children.Clear();

        if (options.Count == 0 || !_debugSectorAngles.TryGetValue(mainSector, out var mainSectorAngle))
        {
            _outerRingLayer.Visibility = Visibility.Collapsed;
            _outerRingLayer.Opacity = 0.0;
            _debugSelectedSubmenuOptionId = null;
            return;
        }

        for (var i = 0; i < options.Count; i++)
        {
            var option = options[i];
            var itemRange = _layoutCalculator.GetSubmenuItemVisualAngleRange(
                mainSectorAngle,
                _debugMainSectorSpan,
                options.Count,
                i,
                _config.SubmenuItemVisualGapDegrees);
            var angle = (itemRange.StartDeg + itemRange.EndDeg) / 2.0;

            var startAngle = itemRange.StartDeg;
            var endAngle = itemRange.EndDeg;

            var visual = BuildDebugSubSegmentVisual(mainSector, option, angle, startAngle, endAngle);
            _debugSubmenuVisuals[option.Id] = visual;
        }

        var highlightRange = _layoutCalculator.GetSubmenuHighlightRange(mainSectorAngle, _debugMainSectorSpan, options.Count);
        var separatorPath = BuildSubmenuSlicePath(
            GetMenuCenter(),
            _config.DebugSeparatorInnerRadius,
            _config.DebugSeparatorOuterRadius,
            highlightRange.StartDeg,
            highlightRange.EndDeg,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(153, 255, 255, 255)));
        _outerRingLayer.Children.Add(separatorPath);

        foreach (var visual in _debugSubmenuVisuals.Values)
        {
            _outerRingLayer.Children.Add(visual.NormalImage);
        }

        foreach (var visual in _debugSubmenuVisuals.Values)
        {
            _outerRingLayer.Children.Add(visual.HoverImage);
        }

        foreach (var visual in _debugSubmenuVisuals.Values)
        {
            _outerRingLayer.Children.Add(visual.SelectedImage);
        }

        foreach (var visual in _debugSubmenuVisuals.Values)
        {
            _outerRingLayer.Children.Add(visual.ExpandedLabelVisual.Group);
        }

        foreach (var visual in _debugSubmenuVisuals.Values)
        {
            _outerRingLayer.Children.Add(visual.IconImage);
        }

        foreach (var visual in _debugSubmenuVisuals.Values)
        {
            if (visual.LockImage is not null)
            {
                _outerRingLayer.Children.Add(visual.LockImage);
            }
        }

        _outerRingLayer.Visibility = Visibility.Visible;
        _outerRingLayer.Opacity = 1.0;

        // If the remembered selection isn't among the new options, the first option is selected,
        // so a debug submenu always has one selection.
        if (string.IsNullOrWhiteSpace(_debugSelectedSubmenuOptionId) || !_debugSubmenuVisuals.ContainsKey(_debugSelectedSubmenuOptionId))
        {
            _debugSelectedSubmenuOptionId = options[0].Id;
        }

        ApplySubmenuSelection(_debugSelectedSubmenuOptionId);
    }

    /// <summary>
    /// Like BuildSubSegmentVisual, but with debug sizes and without glyph text.
    /// </summary>
    private SubSegmentVisual BuildDebugSubSegmentVisual(
        RadialMenuSector mainSector,
        RadialSubOption option,
        double angle,
        double startAngle,
        double endAngle)
    {
        var normalPath = BuildSubmenuSlicePath(
            GetMenuCenter(),
            _config.DebugSubmenuInnerRadius,
            _config.DebugSubmenuOuterRadius,
            startAngle,
            endAngle,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 38, 49, 60)));
        normalPath.Opacity = 0.9;

        var selectedPath = BuildSubmenuSlicePath(
            GetMenuCenter(),
            _config.DebugSubmenuInnerRadius,
            _config.DebugSubmenuOuterRadius,
            startAngle,
            endAngle,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(185, 84, 217, 234)));
        selectedPath.Opacity = 0.0;

        var hoverPath = BuildSubmenuSlicePath(
            GetMenuCenter(),
            _config.DebugSubmenuInnerRadius,
            _config.DebugSubmenuOuterRadius,
            startAngle,
            endAngle,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(150, 101, 227, 245)));
        hoverPath.Opacity = 0.0;

        var icon = new Image
        {
            Width = _config.DebugSubmenuIconSize,
            Height = _config.DebugSubmenuIconSize,
            Opacity = 0.95,
            Source = ResolveSubmenuIconSource(option),
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1.0, 1.0)
        };

        var iconPoint = _geometry.GetPointOnRadius(GetMenuCenter(), angle, _config.DebugSubmenuIconRadius);
        PositionCentered(icon, iconPoint.X, iconPoint.Y, _config.DebugSubmenuIconSize, _config.DebugSubmenuIconSize);

        var displayName = FormatLabelText(mainSector, option.Id, ResolveDisplayName(option));
        var expandedVisual = BuildExpandedLabelVisual(
            displayName,
            angle,
            startAngle,
            endAngle,
            _config.DebugSubmenuInnerRadius,
            _config.DebugSubmenuOuterRadius,
            ExpandedSubmenuDepth,
            ExpandedLabelMinWidthSubmenu,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(182, 43, 58, 72)));

        var visual = new SubSegmentVisual(option.Id, displayName, option.HasChildren, normalPath, hoverPath, selectedPath, icon, expandedVisual);
        if (_lockedRadialOptionIds.Contains(option.Id))
        {
            icon.Opacity = 0.30;
            visual.LockImage = BuildLockBadge(iconPoint.X, iconPoint.Y, _config.DebugSubmenuIconSize);
        }

        return visual;
    }

    /// <summary>
    /// Pairs each laid-out sector with its default asset; sectors without one are skipped and never
    /// appear in the debug ring.
    /// </summary>
    private IReadOnlyList<DebugMainItem> BuildDebugEntries()
    {
        var items = new List<DebugMainItem>();
        foreach (var sector in GetMainSectorsForLayout())
        {
            var iconPath = sector switch
            {
                RadialMenuSector.Pen => _assetCatalog.IconPen,
                RadialMenuSector.Shapes => _assetCatalog.IconShapes,
                RadialMenuSector.Eraser => _assetCatalog.IconEraser,
                RadialMenuSector.Counter => _assetCatalog.IconCounter,
                RadialMenuSector.PostIt => _assetCatalog.IconPostIt,
                RadialMenuSector.Settings => _assetCatalog.IconSettings,
                RadialMenuSector.Text => _assetCatalog.IconText,
                RadialMenuSector.LabelText => _assetCatalog.IconLabelText,
                RadialMenuSector.Focus => _assetCatalog.IconFocus,
                RadialMenuSector.Timer => _assetCatalog.IconTimer,
                RadialMenuSector.Slots => _assetCatalog.IconSlots,
                RadialMenuSector.Zoom => _assetCatalog.IconZoom,
                RadialMenuSector.Screenshot => _assetCatalog.IconScreenshot,
                RadialMenuSector.Background => _assetCatalog.IconBackground,
                RadialMenuSector.RecordingControls => _assetCatalog.IconVideoRecordingTool,
                RadialMenuSector.PointerMode => _assetCatalog.IconPointerMode,
                RadialMenuSector.Font => _assetCatalog.IconFont,
                RadialMenuSector.HideShowDrawings => _assetCatalog.ResolveHideShowIcon(_debugDrawingsVisible),
                RadialMenuSector.ClearAll => _assetCatalog.IconClearAll,
                _ => string.Empty
            };

            if (!string.IsNullOrWhiteSpace(iconPath))
            {
                items.Add(new DebugMainItem(sector, iconPath));
            }
        }

        return items;
    }

    /// <summary>
    /// When drawings are hidden, the icon is tinted red if it is a vector drawing.
    /// </summary>
    private ImageSource? GetHideShowIconSource(bool drawingsVisible)
    {
        var baseSource = _imageLoader.Load(_assetCatalog.ResolveHideShowIcon(drawingsVisible));
        if (drawingsVisible)
        {
            return baseSource;
        }

        return CreateRedTintedSource(baseSource) ?? baseSource;
    }

    private ImageSource? ResolveSubmenuIconSource(RadialSubOption option)
    {
        var baseSource = _imageLoader.Load(option.IconAssetPath);
        if (!IsFilledSlotOption(option))
        {
            return baseSource;
        }

        return CreateYellowTintedSource(baseSource) ?? baseSource;
    }

    /// <summary>
    /// A slot option counts as filled when its id starts with slot_ (any case) and its label ends
    /// with an asterisk; id slot_3 with label "Slot 3*" is tinted yellow.
    /// </summary>
    private static bool IsFilledSlotOption(RadialSubOption option)
    {
        return option.Id.StartsWith("slot_", StringComparison.OrdinalIgnoreCase)
               && option.Label.EndsWith("*", StringComparison.Ordinal);
    }

    private static ImageSource? CreateRedTintedSource(ImageSource? source)
    {
        return CreateTintedSource(source, System.Windows.Media.Color.FromArgb(255, 220, 38, 38));
    }

    private static ImageSource? CreateYellowTintedSource(ImageSource? source)
    {
        return CreateTintedSource(source, System.Windows.Media.Color.FromArgb(255, 253, 216, 53));
    }

    /// <summary>
    /// Only vector DrawingImages are tinted, and any other source comes back unchanged. The drawing
    /// is cloned first so the original isn't altered, and frozen when possible.
    /// </summary>
    private static ImageSource? CreateTintedSource(ImageSource? source, System.Windows.Media.Color tintColor)
    {
        if (source is not System.Windows.Media.DrawingImage drawingImage || drawingImage.Drawing is null)
        {
            return source;
        }

        var clone = drawingImage.Drawing.Clone();
        TintDrawing(clone, tintColor);
        if (clone.CanFreeze)
        {
            clone.Freeze();
        }

        return new System.Windows.Media.DrawingImage(clone);
    }

    /// <summary>
    /// Walks groups recursively and tints fills, pens and glyph brushes; other drawing kinds are
    /// left as they are.
    /// </summary>
    private static void TintDrawing(System.Windows.Media.Drawing drawing, System.Windows.Media.Color tintColor)
    {
        switch (drawing)
        {
            case System.Windows.Media.DrawingGroup group:
                foreach (var child in group.Children)
                {
                    TintDrawing(child, tintColor);
                }

                break;
            case System.Windows.Media.GeometryDrawing geometryDrawing:
                geometryDrawing.Brush = TintBrush(geometryDrawing.Brush, tintColor);
                if (geometryDrawing.Pen is not null)
                {
                    geometryDrawing.Pen = TintPen(geometryDrawing.Pen, tintColor);
                }

                break;
            case System.Windows.Media.GlyphRunDrawing glyphRunDrawing:
                glyphRunDrawing.ForegroundBrush = TintBrush(glyphRunDrawing.ForegroundBrush, tintColor);
                break;
        }
    }

    /// <summary>
    /// Keeps each color's alpha and replaces its RGB: a solid (128, 10, 20, 30) tinted red becomes
    /// (128, 220, 38, 38). Gradient stops get the same treatment on a clone, and other brush types
    /// come back as unchanged clones.
    /// </summary>
    private static System.Windows.Media.Brush? TintBrush(System.Windows.Media.Brush? brush, System.Windows.Media.Color tintColor)
    {
        if (brush is null)
        {
            return null;
        }

        if (brush is System.Windows.Media.SolidColorBrush solidColorBrush)
        {
            return new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(
                    solidColorBrush.Color.A,
                    tintColor.R,
                    tintColor.G,
                    tintColor.B));
        }

        if (brush is System.Windows.Media.GradientBrush gradientBrush)
        {
            var clone = gradientBrush.Clone();
            foreach (var stop in clone.GradientStops)
            {
                stop.Color = System.Windows.Media.Color.FromArgb(
                    stop.Color.A,
                    tintColor.R,
                    tintColor.G,
                    tintColor.B);
            }

            return clone;
        }

        return brush.Clone();
    }

    /// <summary>
    /// Works on a clone so the original pen keeps its brush.
    /// </summary>
    private static System.Windows.Media.Pen TintPen(System.Windows.Media.Pen pen, System.Windows.Media.Color tintColor)
    {
        var clone = pen.Clone();
        clone.Brush = TintBrush(clone.Brush, tintColor);
        return clone;
    }

    /// <summary>
    /// Hides the tint when there is no path, the tool maps to no sector, that sector isn't laid
    /// out, or it is hidden outside edit mode. Otherwise it rebuilds the path over that sector with
    /// the ring's span and keeps its fill. The debug angle lookup relies on debug visuals and
    /// angles sharing the same keys.
    /// </summary>
    private void UpdateActiveToolVisual()
    {
        if (_activeToolSectorPath is null ||
            !TryGetSectorForTool(_activeTool, out var sector) ||
            !_mainSegmentVisuals.TryGetValue(sector, out var current))
        {
            if (_activeToolSectorPath is not null)
            {
                _activeToolSectorPath.Opacity = 0.0;
            }

            return;
        }

        if (!_isLayoutEditMode && _hiddenMainSectors.Contains(sector))
        {
            _activeToolSectorPath.Opacity = 0.0;
            return;
        }

        var angle = _debugMode
            ? _debugSectorAngles[sector]
            : (_mainSectorAngles.TryGetValue(sector, out var visualAngle)
                ? visualAngle
                : _geometry.GetMainSectorCenterAngle(sector));

        var sectorSpan = _debugMode
            ? _debugMainSectorSpan
            : (_mainSectorAngles.Count == 0 ? _config.MainSectorSpanDeg : 360.0 / _mainSectorAngles.Count);

        _activeToolSectorPath.Data = BuildMainSectorPath(
            angle,
            sectorSpan,
            _debugMode ? _config.DebugMainSectorInnerRadius : _config.MainRingInnerRadius,
            _debugMode ? _config.DebugMainSectorOuterRadius : _config.MainRingOuterRadius,
            _activeToolSectorPath.Fill).Data;
        _activeToolSectorPath.Opacity = 1.0;
    }

    /// <summary>
    /// Maps each tool to the sector that selects it. Tools not listed return false, with Pen only
    /// as a placeholder value.
    /// </summary>
    private static bool TryGetSectorForTool(DrawingTool tool, out RadialMenuSector sector)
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
            case DrawingTool.Pointer:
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

    /// <summary>
    /// Ring wedge used for the active-tool tint and hidden-state paths. Like the debug wedge, it
    /// draws with the arc flag off and closes implicitly.
    /// </summary>
    private Path BuildMainSectorPath(
        double centerAngleDeg,
        double span,
        double innerRadius,
        double outerRadius,
        System.Windows.Media.Brush fillBrush)
    {
        var center = GetMenuCenter();
        var startAngle = centerAngleDeg - (span / 2.0);
        var endAngle = centerAngleDeg + (span / 2.0);
        var outerStart = _geometry.GetPointOnRadius(center, startAngle, outerRadius);
        var outerEnd = _geometry.GetPointOnRadius(center, endAngle, outerRadius);
        var innerEnd = _geometry.GetPointOnRadius(center, endAngle, innerRadius);
        var innerStart = _geometry.GetPointOnRadius(center, startAngle, innerRadius);

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(outerStart, true, true);
            context.ArcTo(outerEnd, new System.Windows.Size(outerRadius, outerRadius), 0, false, SweepDirection.Clockwise, true, true);
            context.LineTo(innerEnd, true, true);
            context.ArcTo(innerStart, new System.Windows.Size(innerRadius, innerRadius), 0, false, SweepDirection.Counterclockwise, true, true);
        }

        geometry.Freeze();
        return new Path
        {
            Data = geometry,
            Fill = fillBrush,
            StrokeThickness = 0
        };
    }

    /// <summary>
    /// Deferred setter for one visual's ShouldShowExpandedLabel, so choosing the target is separate
    /// from setting the flag.
    /// </summary>
    private readonly struct ExpandedTarget
    {
        private readonly Action _apply;

        public ExpandedTarget(Action apply)
        {
            _apply = apply;
        }

        public void Apply()
        {
            _apply();
        }
    }

    /// <summary>
    /// Wraps the band-and-text canvas whose opacity is animated.
    /// </summary>
    private sealed class ExpandedLabelVisual
    {
        public ExpandedLabelVisual(Canvas group)
        {
            Group = group;
        }

        public Canvas Group { get; }
    }

    /// <summary>
    /// Elements for one main sector; in debug mode several members point at the same element.
    /// IsHovered and IsSelected are recomputed on each label refresh, and LockImage is set only in
    /// debug mode.
    /// </summary>
    private sealed class MainSegmentVisual
    {
        public MainSegmentVisual(
            RadialMenuSector sector,
            string displayName,
            bool hasChildren,
            Image normalImage,
            Path hiddenSelectionPath,
            Image selectedImage,
            Image iconImage,
            ExpandedLabelVisual expandedLabelVisual,
            double iconCenterX,
            double iconCenterY)
        {
            Sector = sector;
            DisplayName = displayName;
            HasChildren = hasChildren;
            NormalImage = normalImage;
            HiddenSelectionPath = hiddenSelectionPath;
            SelectedImage = selectedImage;
            IconImage = iconImage;
            ExpandedLabelVisual = expandedLabelVisual;
            IconCenterX = iconCenterX;
            IconCenterY = iconCenterY;
        }

        public RadialMenuSector Sector { get; }
        public string DisplayName { get; }
        public bool HasChildren { get; }
        public bool IsTerminal => !HasChildren;
        public bool IsHovered { get; set; }
        public bool IsSelected { get; set; }
        public bool ShouldShowExpandedLabel { get; set; }
        public Image NormalImage { get; }
        public Path HiddenSelectionPath { get; }
        public Image SelectedImage { get; }
        public Image IconImage { get; }
        public UIElement? LockImage { get; set; }
        public ExpandedLabelVisual ExpandedLabelVisual { get; }
        public double IconCenterX { get; }
        public double IconCenterY { get; }
    }

    /// <summary>
    /// Elements for one submenu option. NormalImage, HoverImage and SelectedImage are slice paths,
    /// whose Fill ApplyLayoutVisibilityVisuals swaps.
    /// </summary>
    private sealed class SubSegmentVisual
    {
        public SubSegmentVisual(
            string optionId,
            string displayName,
            bool hasChildren,
            Path normalImage,
            Path hoverImage,
            Path selectedImage,
            Image iconImage,
            ExpandedLabelVisual expandedLabelVisual)
        {
            OptionId = optionId;
            DisplayName = displayName;
            HasChildren = hasChildren;
            NormalImage = normalImage;
            HoverImage = hoverImage;
            SelectedImage = selectedImage;
            IconImage = iconImage;
            ExpandedLabelVisual = expandedLabelVisual;
        }

        public string OptionId { get; }
        public string DisplayName { get; }
        public bool HasChildren { get; }
        public bool IsTerminal => !HasChildren;
        public bool IsHovered { get; set; }
        public bool IsSelected { get; set; }
        public bool ShouldShowExpandedLabel { get; set; }
        public Path NormalImage { get; }
        public Path HoverImage { get; }
        public Path SelectedImage { get; }
        public Image IconImage { get; }
        public TextBlock? GlyphVisual { get; set; }
        public UIElement? LockImage { get; set; }
        public ExpandedLabelVisual ExpandedLabelVisual { get; }
    }

    /// <summary>
    /// Swatch index, color, path and center angle; the angle sets the direction of the hover
    /// offset.
    /// </summary>
    private sealed record ColorSegmentVisual(int Index, System.Windows.Media.Color Color, Path Path, double CenterAngleDeg);

    private sealed record EyedropperSlotVisual(Ellipse Circle, Image Icon);

    private sealed record PinSlotVisual(Image Icon);

    /// <summary>
    /// A laid-out sector and its default icon path for the debug ring.
    /// </summary>
    private sealed record DebugMainItem(RadialMenuSector Sector, string IconAssetPath);
}
