/*
 * Holds the private state of a WPF overlay window: numeric tuning constants, timers and helper
 * services created once per window, and the flags, points and collections that describe gestures
 * in progress. Related fields work as groups. A pending or in-progress flag sits beside the start
 * point, base geometry and timestamps it needs. Strokes and element ids are tracked through
 * parallel dictionaries keyed by `Stroke` or `Guid`, and undo and redo are kept as paired
 * `LinkedList` stacks. Preview and debug shapes are allocated up front, collapsed and not
 * hit-testable, so they can be shown or hidden without being rebuilt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Native;
using QuickPen.App.Overlay.Shapes;
using QuickPen.App.Overlay.Shapes.Recognition;
using QuickPen.App.Overlay.Tracking;
using QuickPen.App.RadialMenu;
using QuickPen.App.Snapping;
using Color = System.Windows.Media.Color;
using Cursor = System.Windows.Input.Cursor;
using Ellipse = System.Windows.Shapes.Ellipse;
using ImageSource = System.Windows.Media.ImageSource;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using TextBox = System.Windows.Controls.TextBox;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Used together with the dwell timer and anchor below. Movement within 6 units of
    /// `_freehandDwellAnchor` is a different case from movement beyond it.
    /// </summary>
    private const double FreehandDwellMoveThreshold = 6.0;
    private const double OpenStrokeCornerThresholdDegrees = 60.0;

    /// <summary>
    /// A single recognizer instance is created with the window and reused, rather than one per
    /// stroke.
    /// </summary>
    private readonly ShapeRecognitionService _shapeRecognitionService = new();
    /// <summary>
    /// Nullable and without an initializer, so this timer stays null until it is first assigned.
    /// </summary>
    private DispatcherTimer? _freehandDwellTimer;
    private Point _freehandDwellAnchor;
    /// <summary>
    /// Records that recognition has been requested but not yet run. It must be cleared together
    /// with the timer, or a stale request can outlive its stroke.
    /// </summary>
    private bool _freehandRecognitionPending;

    /// <summary>
    /// Because this is a `const`, changing it needs a rebuild; it cannot be switched at run time.
    /// </summary>
    private const bool DebugCanvasTintEnabled = true;
    private const double DefaultPenSize = 3.0;
    private const double FixedHighlighterSize = 7.0;
    private const double DefaultShapeSize = 3.0;
    private const double ActionFeedbackOffsetX = 16.0;
    private const double ActionFeedbackOffsetY = 40.0;
    private const double ScreenshotSlotIndicatorOffsetX = 4.0;
    private const double ScreenshotSlotIndicatorOffsetY = 34.0;
    private const double ToolCursorPreviewScaleFactor = 2.0;
    private const double EraserCursorSize = 28.0;
    private const double EyedropperCursorSize = 24.0;
    private const double EyedropperPreviewDotSize = 10.0;
    private const double EyedropperPreviewOffsetX = 14.0;
    private const double EyedropperPreviewOffsetY = 12.0;
    private const double ShapeTextPadding = 10.0;
    private const double ShapeTextMinFontSize = 9.0;
    private const double ShapeTextMaxFontSize = 20.0;
    private const double ShapeTextDynamicResampleDistance = 8.0;
    /// <summary>
    /// A fraction in the 0–1 range, not a 0–255 byte alpha.
    /// </summary>
    private const double FilledShapeAlpha = 0.20;
    private const double HighlighterPreviewOpacityMax = 0.45;
    private const double FilledShapeSpacing = 1.0;
    /// <summary>
    /// This is a share (one quarter), while the next two constants are absolute bounds in
    /// milliseconds, 120 to 800.
    /// </summary>
    private const double LifetimeFadeFraction = 0.25;
    private const double MinimumLifetimeFadeMilliseconds = 120.0;
    private const double MaximumLifetimeFadeMilliseconds = 800.0;
    /// <summary>
    /// A total of 400 ms and a band of 0.35 of the sweep. `DirectionalWipeMaxSegments` caps the
    /// segment count at 140, and the minimum length is 4.
    /// </summary>
    private const double DirectionalWipeTotalMs = 400.0;
    private const double DirectionalWipeBandFraction = 0.35;
    private const double DirectionalWipeMinSegmentLength = 4.0;
    private const int DirectionalWipeMaxSegments = 140;
    /// <summary>
    /// Both factors have minimum lengths beside them (6 and 4), so thin strokes still get a visible
    /// dash and gap.
    /// </summary>
    private const double DashedBrushDashLengthFactor = 2.4;
    private const double DashedBrushGapLengthFactor = 1.6;
    private const double DashedBrushMinDashLength = 6.0;
    private const double DashedBrushMinGapLength = 4.0;
    /// <summary>
    /// Wheel steps are 0.05 for alpha and brightness, both fractions, and 1.0 for stroke size. For
    /// example, five notches change alpha by 0.25.
    /// </summary>
    private const double DrawableAlphaWheelStep = 0.05;
    private const double DrawableBrightnessWheelStep = 0.05;
    private const double DrawableStrokeWheelStep = 1.0;
    private const double MinInkStrokeSize = 0.01;
    private const double MoveSelectionDragThreshold = 4.0;
    private const double DrawableEditHandleSize = 10.0;
    private const double DrawableCornerRadiusHandleSize = 9.0;
    private const double DrawableCornerRadiusHandleMinInset = 16.0;
    private const double DrawableEditVertexSize = 12.0;
    private const double DrawableCurveControlHandleSize = 17.0;
    private const double DrawableEditMinimumSize = 16.0;
    private const double DrawableRotationHandleOffset = 18.0;
    private const double DuplicateSelectionOffset = 20.0;
    private const double ShapeTextColorSwatchSize = 13.0;
    private const double ShapeTextColorSwatchActiveSize = 18.0;
    private const double ShapeTextColorSwatchSpacing = 7.0;
    private const double ShapeTextColorPaletteGap = 14.0;
    private const double ShapeTextPlaceholderMinFontSize = 16.0;
    private const double ShapeTextPlaceholderMaxFontSize = 40.0;
    /// <summary>
    /// Pairs with the `DateTime` fields `_lastClipboardImagePasteUtc`,
    /// `_lastInternalSelectionPasteUtc` and `_lastDuplicateSelectionUtc`. Until they are assigned,
    /// those fields hold `DateTime.MinValue`, so the first comparison always finds a gap far wider
    /// than 200 ms.
    /// </summary>
    private const int ClipboardPasteDebounceMilliseconds = 200;
    private const int InputLabelWheelIndicatorMilliseconds = 190;
    private const int InputLabelKeyboardReleaseGraceMilliseconds = 50;
    private const double BackgroundDragThreshold = 4.0;
    private const double ZoomSelectionMinimumSizePixels = 24.0;
    private const double SelectionVisualMinimumDelta = 1.5;
    private const int OverlayBoundsRestartThreshold = 2;
    /// <summary>
    /// 0x0084 is the Win32 `WM_NCHITTEST` message. Answering it with `HTTRANSPARENT` (-1) tells
    /// Windows that the point is not part of this window, and the message then goes to windows
    /// underneath in the same thread.
    /// </summary>
    private const int WmNcHitTest = 0x0084;
    private const int HtTransparent = -1;

    /// <summary>
    /// These timers are `readonly` with no initializer. Each must be assigned during construction,
    /// and the reference cannot be replaced afterwards.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;
    private readonly DispatcherTimer _hoverTooltipTimer;
    private readonly DispatcherTimer _lifetimeTickTimer;
    private readonly DispatcherTimer _inputLabelObservationTimer;
    private readonly DispatcherTimer _screenshotSlotToastTimer;
    private readonly DispatcherTimer _drawableWheelCommitTimer;
    private readonly RadialAssetCatalog _assetCatalog = new();
    private readonly RadialMenuImageLoader _imageLoader = new();
    private readonly RadialLayoutConfig _layoutConfig = new();
    /// <summary>
    /// Readonly services without initializers. Unlike the `new()` fields around them, they are set
    /// during construction, which allows them to receive arguments.
    /// </summary>
    private readonly RadialStyleSelectionService _styleSelectionService;
    private readonly RadialAnimationService _animation;
    private readonly RadialRenderer _renderer;
    private readonly ToolPreviewPresenter _toolPreview;
    private readonly TextToolController _textTool;
    private readonly PostItToolController _postItTool;
    private readonly MouseHighlightController _mouseHighlightController;
    private readonly PointerSpotlightController _pointerSpotlightController;
    private readonly NativeInput _nativeInput = new();
    private readonly IScreenCaptureService _screenCaptureService;
    /// <summary>
    /// The indicator is built with a window of `TimeSpan.FromMilliseconds(190)`, taken from
    /// `InputLabelWheelIndicatorMilliseconds`.
    /// </summary>
    private readonly MouseIndicatorController _inputLabelMouseIndicator = new(TimeSpan.FromMilliseconds(InputLabelWheelIndicatorMilliseconds));
    /// <summary>
    /// Both sets hold integer key codes. A `HashSet` ignores duplicate adds, so a key reported
    /// again while held appears once.
    /// </summary>
    private readonly HashSet<int> _inputLabelDisplayedKeyboardKeys = new();
    private readonly HashSet<int> _inputLabelLastPhysicalKeyboardKeys = new();
    private readonly CounterToolController _counterTool;
    private readonly FocusToolController _focusTool;
    private readonly ScreenshotToolController _screenshotTool;
    private readonly OverlayInteractionZoneService _interactionZones;
    private readonly StrokeHistoryController _history;
    private readonly CanvasVisibilityAnimator _canvasVisibilityAnimator;
    private readonly ShapeGeometryBuilder _shapeGeometryBuilder = new();
    private readonly FullscreenMagnificationService _fullscreenZoom = new();
    private readonly ScreenTrackerEngine _screenTracker;
    private readonly ITrackerCoordinateSpaceConverter _trackerCoordinateConverter;
    /// <summary>
    /// The tracker debug shapes start collapsed, taking no layout space, and have hit testing off,
    /// so even when shown they never take pointer input from the canvas beneath.
    /// </summary>
    private readonly Rectangle _trackerDebugSearchRect = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly Rectangle _trackerDebugDetectedRect = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly Rectangle _trackerDebugCurrentRect = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly TextBlock _trackerDebugLabel = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly ImageSource _zoomCursorSource;
    private readonly ImageSource _zoomMinusCursorSource;
    private readonly ArrowGeometryBuilder _arrowGeometryBuilder = new();
    private readonly FreehandPenSession _freehandPenSession = new();
    /// <summary>
    /// The number passed to the session's constructor is fixed here; it is the only configuration
    /// this session gets at creation.
    /// </summary>
    private readonly MultiPointSession _multiPointSession = new(14d);
    private readonly ArrowHeadSettings _arrowHeadSettings = ArrowHeadSettings.Default;
    /// <summary>
    /// Null whenever no drag-to-draw shape is being made.
    /// </summary>
    private DragShapeSession? _dragShapeSession;
    private readonly Path _shapePreviewPath = new();
    private readonly Path _shapePreviewArrowHeadPath = new();
    private readonly Ellipse _multiPointFirstPointMarker = new();
    /// <summary>
    /// Reused buffer of points. It must be cleared between captures, or points from an earlier
    /// stroke carry over.
    /// </summary>
    private readonly List<Point> _freehandSyntheticPath = new();
    private bool _isAddingSyntheticStrokes;
    private bool _isFreehandStrokeConstrainedToAngles;
    private bool _isFreehandStrokeInProgress;
    private bool _isFreehandSyntheticCaptureActive;
    private bool _isConstrainedFreehandSyntheticCapture;
    private readonly FreehandCaptureState _freehandCaptureState = new();
    /// <summary>
    /// A candidate tap. The stroke and the point where it started are kept until movement shows
    /// whether it is a tap. `DrawableTapMaxMovement` (5.0) is the movement allowance paired with
    /// them.
    /// </summary>
    private Stroke? _pendingDrawableTapStroke;
    private Point _pendingDrawableTapPoint;
    private const double DrawableTapMaxMovement = 5.0;
    /// <summary>
    /// Counter of repeated failures, as opposed to a single flag. Its starting value is 0.
    /// </summary>
    private int _consecutiveRadialOutOfBoundsFailures;
    /// <summary>
    /// An integer token. Comparing a saved copy with the current value shows whether a later
    /// request has come in since.
    /// </summary>
    private int _radialCloseCursorRefreshToken;
    private Point _freehandStrokeStartPoint;
    private Point _lastPointerPositionInOverlay;
    private HwndSource? _hwndSource;
    private DrawingTool _activeTool;
    private bool _drawingsVisible;
    private bool _isRadialVisible;
    private bool _isRadialPinned;
    private bool _forceRadialInputWhileVisible;
    private bool _isRadialPinInteractionEnabled;
    private bool _isPinnedRadialDragCandidate;
    private bool _isPinnedRadialDragging;
    /// <summary>
    /// Both points are captured at drag start in global coordinates. The new origin is the start
    /// origin plus the pointer's offset from `_pinnedRadialDragStartGlobal`.
    /// </summary>
    private Point _pinnedRadialDragStartGlobal;
    private Point _pinnedRadialOriginAtDragStartGlobal;
    private double _penSize;
    private double _shapeSize;
    private bool _isStrokeStyleDashed;
    private int _focusBlurPercent;
    private Color _currentColor;
    private double _currentOpacity;
    private double _currentBrightness;
    private Point _radialCenterInWindow;
    private double _radialPerMonitorScale;
    private Point _lastHoverTooltipCursor;
    private string? _pendingHoverTooltipText;
    private string? _activeHoverTooltipText;
    private bool _isPointerOverTextElement;
    /// <summary>
    /// A UTC deadline. Until it is assigned it is `DateTime.MinValue`, which is always in the past.
    /// </summary>
    private DateTime _inputLabelKeyboardReleaseBatchUntilUtc;
    private DrawingLifetimeOption _drawingLifetime;
    private bool _isTimedExpirationSuppressed;
    /// <summary>
    /// Null when expiration is not suppressed. The span from this start time is what
    /// `_timedExpirationPausedDuration` adds up as pause time.
    /// </summary>
    private DateTime? _timedExpirationSuppressedStartedUtc;
    private TimeSpan _timedExpirationPausedDuration;
    private bool _deferLifetimeUntilPointerUp;
    /// <summary>
    /// Strokes held back while `_deferLifetimeUntilPointerUp` is set, so their timing does not
    /// begin mid-gesture.
    /// </summary>
    private readonly List<Stroke> _deferredLifetimeStrokes = new();
    private ScreenFreezeCapture? _screenFreezeCapture;
    private readonly List<TimedStrokeElement> _timedStrokeElements = new();
    private readonly List<TimedTextElement> _timedTextElements = new();
    /// <summary>
    /// A set, so a stroke already fading cannot be queued twice.
    /// </summary>
    private readonly HashSet<Stroke> _expiringStrokes = new();
    private readonly List<Stroke> _selectedDrawableStrokes = new();
    /// <summary>
    /// Point snapshots per stroke, taken when a drag starts. Offsets are applied to these base
    /// points rather than to the live points, so rounding does not accumulate across mouse moves.
    /// </summary>
    private readonly Dictionary<Stroke, StylusPointCollection> _drawableDragBasePoints = new();
    /// <summary>
    /// Attributes captured on selection so that any temporary change to a selected stroke can be
    /// undone. The key set should match `_selectedDrawableStrokes`.
    /// </summary>
    private readonly Dictionary<Stroke, DrawingAttributes> _selectedDrawableOriginalAttributes = new();
    private readonly Dictionary<Guid, Border> _shapeTextVisualsByElementId = new();
    /// <summary>
    /// The editor host starts collapsed. The `TextBox` accepts Return, so Enter inserts a line
    /// break instead of ending the edit. Its transparent background and zero border let the shape
    /// show through behind centered text.
    /// </summary>
    private readonly Border _shapeTextEditorHost = new() { Visibility = Visibility.Collapsed };
    private readonly TextBox _shapeTextEditor = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), TextAlignment = TextAlignment.Center };
    /// <summary>
    /// Null when no shape text is being edited. The original text is kept so that a cancelled edit
    /// can be restored.
    /// </summary>
    private Guid? _shapeTextEditingElementId;
    private string? _shapeTextEditSessionOriginalText;
    private double _shapeTextEditingFontSize;
    private DrawingFontId _shapeTextEditingFontId;
    private Rect _shapeTextEditingBounds;
    /// <summary>
    /// Three dictionaries keyed by the same element id: the sampled color, where it was sampled,
    /// and when. An entry added to or removed from one should be handled in the other two.
    /// </summary>
    private readonly Dictionary<Guid, Color> _shapeTextDynamicColorByElementId = new();
    private readonly Dictionary<Guid, Point> _shapeTextDynamicSamplePointByElementId = new();
    private readonly Dictionary<Guid, DateTime> _shapeTextDynamicSampleUtcByElementId = new();
    /// <summary>
    /// The element, position and UTC time of the previous click. A new click is compared against
    /// these three values.
    /// </summary>
    private Guid _lastShapeTextEditClickElementId;
    private Point _lastShapeTextEditClickPoint;
    private DateTime _lastShapeTextEditClickUtc;
    private readonly Path _drawableSelectionOuterPath = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly Path _drawableSelectionInnerPath = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly Dictionary<DrawableResizeHandle, Rectangle> _drawableResizeHandles = new();
    private readonly Dictionary<DrawableCornerRadiusHandle, Ellipse> _drawableCornerRadiusHandles = new();
    private DrawableCornerRadiusHandle _activeCornerRadiusHandle;
    /// <summary>
    /// `DrawableCornerRadiusHandle` is a value with no null. This flag records whether
    /// `_activeCornerRadiusHandle` holds a real handle or just the default.
    /// </summary>
    private bool _hasActiveCornerRadiusHandle;
    private Rect _drawableCornerRadiusStartBounds;
    /// <summary>
    /// Four radii, ordered clockwise from top-left (TL, TR, BR, BL), captured at drag start along
    /// with `_drawableCornerRadiusStartBounds`.
    /// </summary>
    private (double TL, double TR, double BR, double BL) _drawableCornerRadiusStartRadii;
    private Point _lastCornerRadiusClickPoint;
    private DateTime _lastCornerRadiusClickUtc;
    private DrawableCornerRadiusHandle _lastCornerRadiusClickHandle;
    private readonly Ellipse _drawableRotationHandle = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly List<Ellipse> _drawableVertexHandles = new();
    private readonly List<Ellipse> _shapeTextColorSwatches = new();
    /// <summary>
    /// Hit-test regions for the swatches, in order. Each rectangle carries the color it picks.
    /// </summary>
    private readonly List<(Rect, Color)> _shapeTextColorSwatchHits = new();
    private readonly TextBlock _shapeTextPlaceholder = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private Guid _shapeTextEditAffordanceElementId;
    private Rect _shapeTextEditAffordanceHitRect;
    private Point _drawableDragStartPoint;
    private bool _isDrawableDragPending;
    private bool _isDrawableDragging;
    private DrawableEditMode _drawableEditMode;
    private DrawableResizeHandle _activeDrawableResizeHandle;
    /// <summary>
    /// Index into the points of `_activeDrawableVertexStroke`. It only has meaning while that
    /// stroke is non-null.
    /// </summary>
    private int _activeDrawableVertexIndex;
    private Stroke? _activeDrawableVertexStroke;
    private LinearCurveShape? _activeDrawableLinearShapeBase;
    private Rect _drawableStartBounds;
    private Point _drawableRotationCenter;
    /// <summary>
    /// Base snapshots for a transform, keyed by stroke. Each transform step is computed from these
    /// values, not from the last frame. The before-snapshot and the dirty flag decide whether an
    /// undo entry is needed when the transform ends.
    /// </summary>
    private readonly Dictionary<Stroke, StylusPointCollection> _drawableTransformBasePoints = new();
    private readonly Dictionary<Stroke, StylusPointCollection> _drawableTransformDashSegments = new();
    private readonly Dictionary<Stroke, Point> _drawableTransformBaseCurveControlPoints = new();
    private MoveToolSnapshot? _drawableTransformBeforeSnapshot;
    private bool _drawableTransformDirty;
    private readonly Path _moveSelectionLassoPath = new();
    private readonly Path _moveSelectionHighlightPath = new();
    private readonly Path _moveSelectionGroupBoundsPath = new();
    private readonly Line _snapGuideVerticalLine = new();
    private readonly Line _snapGuideHorizontalLine = new();
    private readonly SnapService _snapService = new();
    private readonly SnapSettings _snapSettings = new();
    private Rect _moveDragGroupBoundsAtStart;
    private bool _hasMoveDragGroupBoundsAtStart;
    /// <summary>
    /// ARGB brushes made once and shared. An alpha of 220/255 is about 86% opaque, while the fills
    /// at 24 and 28 are about 9–11%, so selected items stay visible under the highlight.
    /// </summary>
    private readonly SolidColorBrush _moveLassoStrokeBrush = new(Color.FromArgb(220, 255, 255, 255));
    private readonly SolidColorBrush _moveLassoFillBrush = new(Color.FromArgb(24, 255, 255, 255));
    private readonly SolidColorBrush _moveHighlightStrokeBrush = new(Color.FromArgb(200, 88, 166, 255));
    private readonly SolidColorBrush _moveHighlightFillBrush = new(Color.FromArgb(28, 88, 166, 255));
    private readonly SolidColorBrush _moveGroupStrokeBrush = new(Color.FromArgb(220, 88, 166, 255));
    private readonly List<Point> _moveSelectionLassoPoints = new();
    private readonly HashSet<Stroke> _moveSelectedStrokes = new();
    /// <summary>
    /// A two-way map between ids and strokes. One id can own several strokes, and each stroke
    /// points back to a single id. Both dictionaries, and the base-alpha map, must be updated
    /// together.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<Stroke>> _highlightStrokesById = new();
    private readonly Dictionary<Stroke, Guid> _highlightIdByStroke = new();
    /// <summary>
    /// The original alpha of each stroke as a byte from 0 to 255, kept so changed strokes can be
    /// reset.
    /// </summary>
    private readonly Dictionary<Stroke, byte> _highlightBaseAlphaByStroke = new();
    private readonly Dictionary<Guid, Path> _solidFillVisualByElementId = new();
    private readonly Dictionary<Guid, Rectangle> _trackerAmbiguityGhostByHighlightId = new();
    private readonly HashSet<Guid> _moveSelectedTextIds = new();
    private readonly HashSet<Guid> _moveSelectedPostItIds = new();
    private readonly HashSet<Guid> _moveSelectedFocusIds = new();
    private readonly HashSet<Guid> _moveSelectedCounterIds = new();
    private readonly List<Stroke> _clipboardStrokes = new();
    private readonly List<Guid> _clipboardTextIds = new();
    private readonly List<Guid> _clipboardFocusIds = new();
    private readonly List<Guid> _clipboardCounterIds = new();
    /// <summary>
    /// Set once the lists above hold a copy. An empty list and no copy at all are not the same
    /// case.
    /// </summary>
    private bool _hasInternalClipboard;
    private Point _moveDragStartPoint;
    private Point _moveDragLastPoint;
    private bool _isMoveSelectionInProgress;
    private bool _isMoveDragPending;
    private bool _isMoveDragging;
    /// <summary>
    /// The axis the drag is locked to. `_moveDragLastPoint` advances with each move, while
    /// `_moveDragStartPoint` stays fixed.
    /// </summary>
    private MoveDragAxis _moveDragLockedAxis;
    private MoveToolSnapshot? _moveDragBeforeSnapshot;
    private Rect _moveGroupBounds;
    /// <summary>
    /// Re-entrancy guards. While history or a selection promotion is being applied, the changes it
    /// makes must not record new history entries.
    /// </summary>
    private bool _isApplyingMoveHistory;
    private bool _isApplyingMoveSelectionPromotion;
    /// <summary>
    /// `LinkedList` gives constant-time adds and removals at both ends, so entries can be dropped
    /// from the old end without shifting the rest.
    /// </summary>
    private readonly LinkedList<MoveToolHistoryEntry> _moveUndoStack = new();
    private readonly LinkedList<MoveToolHistoryEntry> _moveRedoStack = new();
    private readonly Dictionary<Guid, MoveToolSnapshot> _screenshotSessionSnapshots = new();
    private DateTime _lastClipboardImagePasteUtc;
    private DateTime _lastInternalSelectionPasteUtc;
    private DateTime _lastDuplicateSelectionUtc;
    /// <summary>
    /// The state of temporary tool overrides. `_toolBeforeTemporaryOverride` holds the tool to
    /// restore. `_isApplyingTemporaryToolOverride` keeps the switch itself from being treated as a
    /// user choice.
    /// </summary>
    private bool _isMiddleMoveOverrideActive;
    private bool _isMiddleMoveRestorePendingSelectionClear;
    private bool _isAltEraserOverrideActive;
    private bool _isApplyingTemporaryToolOverride;
    private DrawingTool _toolBeforeTemporaryOverride;
    private bool _isLayoutEditMode;
    private bool _isColorPaletteHiddenByLayout;
    private bool _trackerDebugVisualsEnabled;
    private bool _trackerVerboseLogsEnabled;
    /// <summary>
    /// A depth counter, not a bool, so nested suppressions balance out. Visuals return only when
    /// the depth is back at 0.
    /// </summary>
    private int _trackerCaptureVisualSuppressionDepth;
    private bool _forceNativeMouseCursor;
    private bool _isMouseHighlightEnabled;
    private bool _isMouseHighlightEffectivelyEnabled;
    /// <summary>
    /// Wheel adjustments are batched. The snapshot before the first notch is kept, and
    /// `_drawableWheelCommitTimer` later turns the whole batch into a single change.
    /// </summary>
    private MoveToolSnapshot? _pendingDrawableWheelBeforeSnapshot;
    private bool _pendingDrawableWheelHasChanges;
    private DrawableWheelAdjustmentKind _pendingDrawableWheelKind;
    private bool _isPointerSpotlightEnabled;
    private bool _isPointerSpotlightHotkeyActive;
    private readonly SolidColorBrush _toolCursorFillBrush = new(Color.FromArgb(64, 255, 255, 255));
    private readonly SolidColorBrush _toolCursorLightStrokeBrush = new(Color.FromArgb(230, 255, 255, 255));
    private readonly SolidColorBrush _toolCursorDarkStrokeBrush = new(Color.FromArgb(220, 16, 20, 26));
    private readonly SolidColorBrush _textCursorDarkBorderBrush = new(Color.FromArgb(220, 16, 20, 26));
    private readonly SolidColorBrush _textCursorLightBorderBrush = new(Color.FromArgb(220, 255, 255, 255));
    private readonly SolidColorBrush _textCursorNeutralBackgroundBrush = new(Color.FromArgb(200, 16, 20, 26));
    private readonly SolidColorBrush _textCursorForegroundBrush = new(Color.FromArgb(255, 255, 255, 255));
    private readonly SolidColorBrush _textCursorLabelBackgroundBrush = new(Color.FromArgb(220, 88, 166, 255));
    private double _lastToolCursorDiameter;
    /// <summary>
    /// Last values applied. Comparing them with new ones skips reapplying a cursor or diameter that
    /// has not changed.
    /// </summary>
    private Cursor? _lastAppliedWindowCursor;
    private bool _lastComputedShowToolCursor;
    private string? _lastPinnedDialSuppressionSignature;
    private bool _isZoomDragInProgress;
    private bool _isZoomDragMoved;
    private bool _isZoomDragMoveMode;
    private Point _zoomDragStartViewport;
    private Point _zoomDragCurrentViewport;
    private Point _zoomDragMoveAnchorViewport;
    /// <summary>
    /// Viewport-space rectangles for the zoom drag. The move base rectangle plus the offset from
    /// `_zoomDragMoveAnchorViewport` gives the moved selection.
    /// </summary>
    private Rect _zoomDragSelectionViewportRect;
    private Rect _zoomDragMoveBaseViewportRect;
    private string? _zoomDragMonitorId;
    /// <summary>
    /// The same monitor bounds are kept twice, as a `ZoomRect` and as a `Rect` in pixels.
    /// </summary>
    private ZoomRect _zoomDragMonitorBounds;
    private Rect _zoomDragMonitorBoundsPixels;
    /// <summary>
    /// Time and point of the last selection redraw for each drag kind. These are compared with the
    /// redraw limits so a visual is not redrawn for every tiny move.
    /// </summary>
    private DateTime _lastMoveSelectionVisualUtc;
    private Point _lastMoveSelectionVisualPoint;
    private bool _hasMoveSelectionVisualSample;
    private DateTime _lastZoomSelectionVisualUtc;
    private Point _lastZoomSelectionVisualPoint;
    private bool _hasZoomSelectionVisualSample;
    private bool _hasZoomMainIconState;
    private int _activeSlotIndex;
    /// <summary>
    /// Both dictionaries are keyed by slot index. A slot has no entry until one is added.
    /// </summary>
    private readonly Dictionary<int, SlotRuntimeState> _slotRuntimeByIndex = new();
    private readonly Dictionary<int, SlotDocument> _slotDocumentsByIndex = new();
    private readonly LinkedList<BackgroundHistoryEntry> _backgroundUndoStack = new();
    private readonly LinkedList<BackgroundHistoryEntry> _backgroundRedoStack = new();
    /// <summary>
    /// Only the kind of each operation is stored here. The data to undo lives on the stack for that
    /// kind, so the two must be pushed and popped in step.
    /// </summary>
    private readonly LinkedList<GlobalUndoOperationKind> _globalUndoStack = new();
    private readonly LinkedList<GlobalUndoOperationKind> _globalRedoStack = new();
    private readonly BackgroundLayerWindow _backgroundLayerWindow = new();
    private readonly BackgroundLayerWindowManager _backgroundLayerWindowManager = new();
    /// <summary>
    /// Guards that keep an undo or redo being replayed from pushing new entries onto the stacks.
    /// </summary>
    private bool _isApplyingGlobalUndoRedo;
    private bool _isApplyingBackgroundHistory;
    private SlotBackgroundSnapshot? _activeBackground;
    private readonly Rectangle _backgroundVisual = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly Rectangle _backgroundPreviewVisual = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private bool _isBackgroundDragInProgress;
    private bool _isBackgroundDragMoved;
    private Point _backgroundDragStartPoint;
    private bool _isBackgroundLayerWindowShown;
    private bool _lastZoomMainIconHasZoom;
    private bool _isEyedropperCaptureActive;
    private Color _eyedropperPreviewColor;
    /// <summary>
    /// White outline 1.5 wide. WPF dash arrays are in multiples of the stroke thickness, so {4, 3}
    /// draws 6-unit dashes with 4.5-unit gaps.
    /// </summary>
    private readonly Rectangle _zoomSelectionVisual = new() { Stroke = new SolidColorBrush(System.Windows.Media.Colors.White), StrokeThickness = 1.5, StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 }, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly ShortcutManager _shortcutManager;
    private readonly RadialShortcutActionResolver _radialShortcutActionResolver = new();
    private int _savedSelectionLimit;
    private bool _autoCaptureAllowed;

    /// <summary>
    /// Two integers: a radius of 2 and a minimum of 6 points.
    /// </summary>
    private const int FreehandStabilizationRadius = 2;
    private const int FreehandStabilizationMinPoints = 6;
}
