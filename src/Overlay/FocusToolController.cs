/*
 * Manages focus regions drawn over a screen overlay canvas: blurred, spotlighted, solid-masked or
 * captured-snapshot areas, each a polygon in window DIPs tied to one monitor. Pointer and key
 * handlers drive a polygon-creation state machine and a drag/resize state machine, and changes end
 * in RenderRegion, which keeps one set of WPF visuals per region and layers them by ZOrder. Edits
 * push deep-cloned states onto capped undo/redo stacks, which can also be exported and restored as
 * FocusBulkState lists. Blur and spotlight regions show a whole-monitor capture clipped to the
 * polygon, while snapshots store a PNG cut along it. Before each capture the overlay's own visuals
 * are hidden or suppressed and the dispatcher is flushed, so they stay out of the pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;
using Brushes = System.Windows.Media.Brushes;
using Path = System.Windows.Shapes.Path;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace QuickPen.App.Overlay;

internal sealed class FocusToolController
{
    /// <summary>
    /// How long the magnifier stays suppressed once a focus capture begins, so the loupe is kept
    /// out of the pixels read right after.
    /// </summary>
    private static readonly TimeSpan FocusCaptureMagnifierSuppressDuration = TimeSpan.FromSeconds(1);
    private static readonly SolidColorBrush HoverStrokeBrush = new(Color.FromArgb(0x88, 0xFF, 0xFF, 0xFF));
    /// <summary>
    /// Translucent black laid over the part of the monitor outside a spotlight polygon.
    /// </summary>
    private static readonly SolidColorBrush SpotlightDimBrush = new(Color.FromArgb(0x33, 0x00, 0x00, 0x00));
    /// <summary>
    /// Fallback stroke when there are no points to sample a contrast colour from.
    /// </summary>
    private static readonly SolidColorBrush FixedSelectionStrokeBrush = new(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));
    /// <summary>
    /// Shared fully transparent stroke; SetSelectionPathStroke assigns it whenever the requested
    /// colour has zero alpha.
    /// </summary>
    private static readonly SolidColorBrush TransparentSelectionStrokeBrush = new(Color.FromArgb(0x00, 0x00, 0x00, 0x00));
    /// <summary>
    /// The eight handles clockwise from top-left. Hit testing walks this order and returns the
    /// first match, so where handle boxes overlap on a small snapshot the earlier one wins: on a
    /// 16-wide rect at the origin, point (3,0) lies in both the TopLeft and Top 15-DIP boxes and
    /// resolves to TopLeft.
    /// </summary>
    private static readonly SnapshotResizeHandle[] SnapshotResizeHandles =
    [
        SnapshotResizeHandle.TopLeft,
        SnapshotResizeHandle.Top,
        SnapshotResizeHandle.TopRight,
        SnapshotResizeHandle.Right,
        SnapshotResizeHandle.BottomRight,
        SnapshotResizeHandle.Bottom,
        SnapshotResizeHandle.BottomLeft,
        SnapshotResizeHandle.Left
    ];

    /// <summary>
    /// Every region in insertion order; stacking is decided by each region's ZOrder, not by its
    /// position in this list.
    /// </summary>
    private readonly List<FocusRegion> _regions = [];
    /// <summary>
    /// Canvas visuals per region id, created lazily by RenderRegion and detached when the region is
    /// removed or the state is replaced.
    /// </summary>
    private readonly Dictionary<Guid, FocusVisual> _visualById = [];
    /// <summary>
    /// Timers for snapshots whose pixel capture is deferred, keyed by region id so rescheduling or
    /// removing a region stops the earlier timer.
    /// </summary>
    private readonly Dictionary<Guid, DispatcherTimer> _pendingCaptureByRegionId = [];
    /// <summary>
    /// Undo holds states from before each edit, newest on top, capped at MaxHistory; new edits
    /// clear redo, and only TryUndo fills it.
    /// </summary>
    private readonly Stack<FocusSnapshot> _undoStack = new();
    private readonly Stack<FocusSnapshot> _redoStack = new();
    /// <summary>
    /// When false, UpdateLiveBlurRefreshState stops the periodic timer and cancels a refresh in
    /// flight instead of scheduling one.
    /// </summary>
    private readonly bool _liveBlurAutoRefreshEnabled;
    private readonly Canvas _layer;
    private readonly CaptureMagnifierRenderer _magnifier;
    private readonly IScreenCaptureService _screenCaptureService;
    private readonly Action<bool>? _setCaptureSuppressed;
    private readonly FrameworkElement _blurIndicatorHost;
    private readonly Path _previewPath;
    private readonly Ellipse _firstVertexMarker;
    private readonly Rectangle _suggestedOuterBorder;
    private readonly Rectangle _suggestedInnerBorder;
    private readonly TextBlock _blurIndicatorText;
    /// <summary>
    /// Converts a window DIP point to global screen pixels; captures, monitor lookups and colour
    /// samples all go through it.
    /// </summary>
    private readonly Func<Point, Point> _windowDipToGlobalPixels;
    /// <summary>
    /// Converts a global pixel rect, such as a monitor's bounds, to window DIPs for placing visuals
    /// on the layer.
    /// </summary>
    private readonly Func<Rect, Rect> _globalPixelRectToWindowDip;
    private readonly DispatcherTimer _liveBlurRefreshTimer;
    /// <summary>
    /// About 16.7 ms, one frame at 60 Hz; pointer-driven redraws are throttled to this unless the
    /// pointer moved at least 1.5 DIPs.
    /// </summary>
    private static readonly TimeSpan SelectionFrameInterval = TimeSpan.FromMilliseconds(1000d / 60d);
    private FocusMode? _activeMode;
    private bool _isActive;
    /// <summary>
    /// Set after an image snapshot is inserted: pointer, delete and hit-test handling stay enabled
    /// with no focus tool active, but only for Snapshot regions. Activating a focus tool, ClearAll,
    /// RestoreBulkState and DisablePassiveSnapshotInteraction turn it off.
    /// </summary>
    private bool _allowPassiveSnapshotInteraction;
    private bool _isCreating;
    private Point _creationCursor;
    private Point _lastPointerGlobalPixels;
    private bool _hasPointerSample;
    /// <summary>
    /// True once the shape has at least three vertices and the pointer is within 14 DIPs of the
    /// first one; the next click then closes the shape instead of adding a vertex.
    /// </summary>
    private bool _creationReadyToClose;
    /// <summary>
    /// Monitor under the first vertex, fixed for the whole shape; the finished region captures and
    /// blurs this monitor even if later vertices lie on another.
    /// </summary>
    private FocusMonitorBounds _creationMonitorBounds;
    private Guid? _hoveredRegionId;
    private Guid? _selectedRegionId;
    /// <summary>
    /// A press on a region only arms a drag; it becomes a real drag after the pointer moves
    /// DragThreshold DIPs, so a plain click selects without moving anything or recording history.
    /// </summary>
    private bool _isDragPending;
    private bool _isDragging;
    private Point _dragStartPoint;
    /// <summary>
    /// Polygon of the pressed region at press time. Moves are computed from it rather than step by
    /// step, and EndDrag uses it to record the pre-drag state for undo.
    /// </summary>
    private Dictionary<Guid, List<Point>> _dragStartPolygonById = [];
    private SnapshotInteractionMode _snapshotInteractionMode = SnapshotInteractionMode.None;
    private SnapshotResizeHandle _snapshotResizeHandle = SnapshotResizeHandle.None;
    /// <summary>
    /// Snapshot rect at press time; moving and resizing both recompute from it and the total
    /// pointer delta.
    /// </summary>
    private Rect _snapshotInteractionStartRect = Rect.Empty;
    private Guid? _snapshotInteractionRegionId;
    /// <summary>
    /// Width-to-height ratio used when a resize keeps proportions, taken from the snapshot's
    /// original size at press time.
    /// </summary>
    private double _snapshotInteractionAspectRatio = 1;
    /// <summary>
    /// Region and time of the last wheel opacity step; steps on the same region within
    /// SnapshotAlphaWheelGroupMs of each other share one undo entry.
    /// </summary>
    private Guid? _snapshotAlphaSessionRegionId;
    private DateTime _snapshotAlphaSessionLastUtc = DateTime.MinValue;
    /// <summary>
    /// Compared squared in HandleMouseMove: a press turns into a drag only after the pointer has
    /// moved 6 DIPs, 36 when squared.
    /// </summary>
    private const double DragThreshold = 6.0;
    /// <summary>
    /// Delay in milliseconds before a timer from ScheduleDeferredCreationCapture captures a
    /// snapshot's pixels.
    /// </summary>
    private const int CreationCaptureDelayMs = 700;
    /// <summary>
    /// Undo depth; PushUndoSnapshot drops the oldest entry once the count goes past it.
    /// </summary>
    private const int MaxHistory = 30;
    /// <summary>
    /// Also used as the preview stroke thickness and as the inset of the inner suggested-target
    /// border.
    /// </summary>
    private const double SelectionVisualMinimumDelta = 1.5;
    /// <summary>
    /// Smallest snapshot width and height in DIPs; creation, resizing, insertion and normalisation
    /// all clamp to these.
    /// </summary>
    private const double SnapshotMinWidth = 16;
    private const double SnapshotMinHeight = 16;
    /// <summary>
    /// The drawn handle is smaller than its 15-DIP hit box, so a handle can be grabbed a few DIPs
    /// outside its visible square.
    /// </summary>
    private const double SnapshotHandleVisualSize = 9;
    private const double SnapshotHandleHitSize = 15;
    /// <summary>
    /// Wheel steps on the same snapshot closer together than this many milliseconds are grouped
    /// into one undo entry.
    /// </summary>
    private const int SnapshotAlphaWheelGroupMs = 420;
    /// <summary>
    /// 3,600,000 ms is one hour; ResolveLiveBlurRefreshIntervalMs picks between this idle value and
    /// the active value below, which holds the same number.
    /// </summary>
    private const int LiveBlurIdleRefreshIntervalMs = 3600000;
    private const int LiveBlurActiveRefreshIntervalMs = 3600000;
    /// <summary>
    /// This process's id, used to skip the application's own windows when looking for a window
    /// under the pointer.
    /// </summary>
    private readonly int _currentProcessId;
    /// <summary>
    /// Last render time and position for each throttled visual (creation preview, hover selection,
    /// drag), passed by ref to ShouldRefreshSelectionVisual; clearing a has-sample flag forces a
    /// render on the next event.
    /// </summary>
    private DateTime _lastCreationPreviewRenderUtc = DateTime.MinValue;
    private DateTime _lastSelectionRenderUtc = DateTime.MinValue;
    private DateTime _lastDragRenderUtc = DateTime.MinValue;
    private Point _lastCreationPreviewRenderPoint;
    private bool _hasCreationPreviewRenderSample;
    private Point _lastSelectionRenderPoint;
    private bool _hasSelectionRenderSample;
    private Point _lastDragRenderPoint;
    private bool _hasDragRenderSample;
    /// <summary>
    /// Guard and queued-request flag for RefreshLiveBlurFramesAsync: a request arriving during a
    /// refresh only sets the pending flag, and the running loop then makes one more pass.
    /// </summary>
    private bool _isLiveBlurRefreshInProgress;
    private bool _liveBlurRefreshPending;
    /// <summary>
    /// Time of the last logged live-blur failure, used to log at most once every two seconds.
    /// </summary>
    private DateTime _lastLiveBlurRefreshErrorUtc = DateTime.MinValue;
    private CancellationTokenSource? _liveBlurRefreshCts;
    private DrawingTool _activeTool = DrawingTool.Pointer;
    private bool _isLayerVisible = true;
    private int _activeBlurPercent = 50;
    /// <summary>
    /// Next stacking order to hand out; incremented for each created, inserted or duplicated region
    /// and restored together with undo states.
    /// </summary>
    private int _nextZOrder = 1;
    private readonly List<Point> _creationPoints = [];
    private string _creationMonitorId = string.Empty;
    /// <summary>
    /// Average colour sampled under the first vertex when the Mask tool starts a shape; becomes the
    /// finished region's fill.
    /// </summary>
    private System.Drawing.Color? _creationMaskColor;
    /// <summary>
    /// One clipboard service shared by every instance, used to copy new snapshots.
    /// </summary>
    private static readonly ScreenshotClipboardService ClipboardService = new();

    /// <summary>
    /// Raised after every push onto the undo stack, including pushes that trim the oldest entry.
    /// </summary>
    public event Action? HistoryEntryRecorded;

    /// <summary>
    /// Stores the coordinate converters and host callbacks, builds the magnifier renderer, adds the
    /// four shared preview and suggestion shapes to the layer, and creates the live-blur timer,
    /// which stays stopped until UpdateLiveBlurRefreshState starts it. Without a capture service a
    /// ScreenCaptureService is created.
    /// </summary>
    public FocusToolController(
        Canvas layer,
        Canvas magnifierLayer,
        Border magnifierHost,
        System.Windows.Controls.Image magnifierImage,
        Rectangle magnifierCenterPixel,
        FrameworkElement blurIndicatorHost,
        TextBlock blurIndicator,
        Func<Point, Point> windowDipToGlobalPixels,
        Func<Point, Point> globalPixelsToWindowDip,
        Func<Rect, Rect> globalPixelRectToWindowDip,
        IScreenCaptureService? screenCaptureService = null,
        Action<bool>? setCaptureSuppressed = null)
    {
        _layer = layer;
        _screenCaptureService = screenCaptureService ?? new ScreenCaptureService();
        _setCaptureSuppressed = setCaptureSuppressed;
        _magnifier = new CaptureMagnifierRenderer(
            magnifierLayer,
            magnifierHost,
            magnifierImage,
            magnifierCenterPixel,
            globalPixelsToWindowDip);
        _blurIndicatorHost = blurIndicatorHost;
        _blurIndicatorText = blurIndicator;
        _windowDipToGlobalPixels = windowDipToGlobalPixels;
        _globalPixelRectToWindowDip = globalPixelRectToWindowDip;
        _currentProcessId = Environment.ProcessId;

        _previewPath = new Path
        {
            Stroke = new SolidColorBrush(Color.FromArgb(0xDC, 0xFF, 0xFF, 0xFF)),
            StrokeThickness = SelectionVisualMinimumDelta,
            Fill = new SolidColorBrush(Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            StrokeDashArray = [4, 3]
        };

        _firstVertexMarker = new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = new SolidColorBrush(Color.FromArgb(0xF0, 0xFF, 0xFF, 0xFF)),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };

        _suggestedOuterBorder = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromArgb(0xDC, 0xFF, 0xFF, 0xFF)),
            StrokeThickness = 1.2,
            Fill = Brushes.Transparent,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };

        _suggestedInnerBorder = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromArgb(0xDC, 0x10, 0x14, 0x1A)),
            StrokeThickness = 1.0,
            Fill = Brushes.Transparent,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };

        _layer.Children.Add(_previewPath);
        _layer.Children.Add(_firstVertexMarker);
        _layer.Children.Add(_suggestedOuterBorder);
        _layer.Children.Add(_suggestedInnerBorder);
        // Fixed z-indices 400 to 403, against 300 + 5 × ZOrder plus an offset of 0 to 5 used for
        // region visuals.
        Canvas.SetZIndex(_previewPath, 400);
        Canvas.SetZIndex(_firstVertexMarker, 401);
        Canvas.SetZIndex(_suggestedOuterBorder, 402);
        Canvas.SetZIndex(_suggestedInnerBorder, 403);

        // Background priority runs timer ticks after input and rendering work on the layer's
        // dispatcher.
        _liveBlurRefreshTimer = new DispatcherTimer(DispatcherPriority.Background, _layer.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(LiveBlurIdleRefreshIntervalMs)
        };
        _liveBlurRefreshTimer.Tick += OnLiveBlurRefreshTimerTick;
    }

    /// <summary>
    /// Maps the drawing tool to a focus mode; any other tool leaves the controller inactive.
    /// Activating a focus tool ends passive snapshot mode, and deactivating cancels an unfinished
    /// shape and any armed drag. The blur percent is applied every time, and only Blur and
    /// Spotlight ask for an immediate live refresh.
    /// </summary>
    public void SetActiveTool(DrawingTool tool, int blurPercent)
    {
        _activeTool = tool;
        _activeMode = tool switch
        {
            DrawingTool.FocusBlur => FocusMode.Blur,
            DrawingTool.FocusSpotlight => FocusMode.Spotlight,
            DrawingTool.FocusMask => FocusMode.Mask,
            DrawingTool.FocusSnapshot => FocusMode.Snapshot,
            _ => null
        };

        _isActive = _activeMode is not null;
        if (_isActive)
        {
            _allowPassiveSnapshotInteraction = false;
        }
        SetBlurPercent(blurPercent);

        if (!_isActive)
        {
            CancelCreation();
            _hoveredRegionId = null;
            _isDragPending = false;
            _isDragging = false;
            ResetSnapshotInteractionState();
        }

        // Any tool switch starts a fresh wheel-opacity group, so the next wheel step records its
        // own undo entry.
        ResetSnapshotAlphaWheelSession();
        ApplyBlurIndicatorVisibility();
        UpdateSelectionVisuals();
        UpdateMagnifierVisual();
        UpdateLiveBlurRefreshState(immediate: _activeMode is FocusMode.Blur or FocusMode.Spotlight);
    }

    /// <summary>
    /// Hiding the layer stops live refresh, since no region counts as live while the layer is
    /// hidden; showing it asks for an immediate refresh.
    /// </summary>
    public void SetLayerVisible(bool visible)
    {
        _isLayerVisible = visible;
        _layer.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ApplyBlurIndicatorVisibility();
        UpdateMagnifierVisual();
        UpdateLiveBlurRefreshState(immediate: visible);
    }

    public void SetBlurPercent(int percent)
    {
        // Values outside 10..100 are clamped, so 5 becomes 10 and 140 becomes 100.
        _activeBlurPercent = Math.Clamp(percent, 10, 100);
        ApplyBlurIndicatorVisibility();
        UpdateLiveBlurRefreshState();
    }

    /// <summary>
    /// Tracks the pointer for the creation preview, hover highlight, blur indicator and magnifier.
    /// With orthogonal lock the stored cursor is snapped to the last vertex's row or column, while
    /// close detection and hit testing keep using the raw point.
    /// </summary>
    public void UpdatePointer(Point point, bool leftPressed, bool lockOrthogonal = false)
    {
        // With interaction off or the layer hidden, hover and suggestion visuals are cleared and
        // the magnifier is updated from the last recorded sample.
        if (!IsInteractionEnabled() || !_isLayerVisible)
        {
            _hoveredRegionId = null;
            HideSuggestedTarget();
            ApplyBlurIndicatorVisibility();
            UpdateMagnifierVisual();
            return;
        }

        var effectivePoint = GetConstrainedCreationPoint(point, lockOrthogonal);
        _creationCursor = effectivePoint;
        // The magnifier follows the raw pointer, not the constrained creation point.
        _lastPointerGlobalPixels = _windowDipToGlobalPixels(point);
        _hasPointerSample = true;
        if (_isCreating)
        {
            // Closing needs three placed vertices and the raw pointer within 14 DIPs of the first:
            // a first vertex at (100,100) and the pointer at (110,108) are about 12.8 DIPs apart,
            // which qualifies.
            _creationReadyToClose = _creationPoints.Count >= 3 && Distance(point, _creationPoints[0]) <= 14;
            if (ShouldRefreshSelectionVisual(
                    ref _lastCreationPreviewRenderUtc,
                    ref _lastCreationPreviewRenderPoint,
                    ref _hasCreationPreviewRenderSample,
                    point))
            {
                UpdateCreationPreview();
            }
        }

        // Hover is only recomputed while the button is up and no shape is being drawn; in passive
        // mode only snapshots can be hovered.
        if (!leftPressed && !_isCreating)
        {
            _hoveredRegionId = HitTestRegion(point, snapshotsOnly: _allowPassiveSnapshotInteraction)?.Id;
            if (ShouldRefreshSelectionVisual(
                    ref _lastSelectionRenderUtc,
                    ref _lastSelectionRenderPoint,
                    ref _hasSelectionRenderSample,
                    point))
            {
                UpdateSelectionVisuals();
            }
        }
        HideSuggestedTarget();
        ApplyBlurIndicatorVisibility();

        // The percent label follows the pointer at a fixed offset of 31 and 33 DIPs.
        if (_activeMode is FocusMode.Blur or FocusMode.Spotlight)
        {
            _blurIndicatorText.Text = $"{_activeBlurPercent}%";
            Canvas.SetLeft(_blurIndicatorHost, point.X + 31);
            Canvas.SetTop(_blurIndicatorHost, point.Y + 33);
        }

        UpdateMagnifierVisual();
    }

    /// <summary>
    /// Decides what a press means, in priority order: add or close a vertex of the shape in
    /// progress, grab a handle or the body of the selected snapshot, grab any region under the
    /// pointer, clear an existing selection, or start a new shape. Returns true when the press was
    /// consumed.
    /// </summary>
    public bool HandleMouseDown(Point point, int clickCount = 1, bool lockOrthogonal = false)
    {
        if (!IsInteractionEnabled() || !_isLayerVisible)
        {
            return false;
        }

        if (_isCreating)
        {
            var effectivePoint = GetConstrainedCreationPoint(point, lockOrthogonal);

            // A double-click with at least two vertices adds the click point as the last vertex
            // and finishes, so the shape has at least three points.
            if (clickCount >= 2 && _creationPoints.Count >= 2)
            {
                _creationPoints.Add(effectivePoint);
                _creationCursor = effectivePoint;
                _creationReadyToClose = true;
                return FinalizeCreation();
            }

            // A click while ready to close finishes without adding the click point, which lies
            // next to the first vertex.
            if (_creationReadyToClose)
            {
                return FinalizeCreation();
            }

            _creationPoints.Add(effectivePoint);
            _creationCursor = effectivePoint;
            _creationReadyToClose = _creationPoints.Count >= 3 && Distance(point, _creationPoints[0]) <= 14;
            UpdateCreationPreview();
            return true;
        }

        // The selected snapshot is tested before other regions, so its handles, which reach 7.5
        // DIPs beyond the rect, can be grabbed even where another region lies on top.
        if (_selectedRegionId is Guid selectedId && TryGetRegion(selectedId, out var selectedRegion) && IsSnapshotTransformEnabled(selectedRegion))
        {
            NormalizeSnapshotRegion(selectedRegion);
            var handle = HitTestSnapshotSelectionPart(point, selectedRegion);
            // A point on a handle resizes even when it is also inside the rect; only a body point
            // away from every handle box moves the snapshot.
            if (handle == SnapshotResizeHandle.None && SnapshotRectContains(selectedRegion, point))
            {
                StartDragInteraction(selectedRegion, point, SnapshotInteractionMode.Dragging, SnapshotResizeHandle.None);
                return true;
            }

            if (handle != SnapshotResizeHandle.None)
            {
                StartDragInteraction(selectedRegion, point, SnapshotInteractionMode.Resizing, handle);
                return true;
            }
        }

        // Topmost region by ZOrder under the pointer; the press selects it and arms a drag that
        // starts once the pointer passes DragThreshold.
        var hitRegion = HitTestRegion(point, snapshotsOnly: _allowPassiveSnapshotInteraction);
        if (hitRegion is not null)
        {
            StartDragInteraction(hitRegion, point, SnapshotInteractionMode.Dragging, SnapshotResizeHandle.None);
            UpdateSelectionVisuals();
            UpdateLiveBlurRefreshState(immediate: true);
            return true;
        }

        // A press on empty space while something is selected only clears the selection and is
        // consumed, so it does not also start a new shape.
        if (_selectedRegionId is Guid existingSelection &&
            TryGetRegion(existingSelection, out var existingRegion) &&
            existingRegion.Mode == FocusMode.Snapshot)
        {
            _selectedRegionId = null;
            _hoveredRegionId = null;
            ResetSnapshotInteractionState();
            UpdateSelectionVisuals();
            UpdateLiveBlurRefreshState();
            return true;
        }

        if (_selectedRegionId is not null)
        {
            _selectedRegionId = null;
            _hoveredRegionId = null;
            ResetSnapshotInteractionState();
            UpdateSelectionVisuals();
            UpdateLiveBlurRefreshState();
            return true;
        }

        // In passive mode empty space never starts a shape; the press returns false, leaving it to
        // the caller.
        if (_allowPassiveSnapshotInteraction)
        {
            _selectedRegionId = null;
            _hoveredRegionId = null;
            ResetSnapshotInteractionState();
            UpdateSelectionVisuals();
            UpdateLiveBlurRefreshState();
            return false;
        }

        StartCreation(point);
        UpdateLiveBlurRefreshState(immediate: true);
        return true;
    }

    /// <summary>
    /// Runs UpdatePointer first, then advances an armed or active drag. Releasing the button during
    /// a move ends the drag as a mouse-up would. Returns true while a drag or a shape is in
    /// progress.
    /// </summary>
    public bool HandleMouseMove(Point point, bool leftPressed, bool lockOrthogonal = false)
    {
        if (!IsInteractionEnabled() || !_isLayerVisible)
        {
            return false;
        }

        UpdatePointer(point, leftPressed, lockOrthogonal);

        if (!_isDragPending && !_isDragging)
        {
            return _isCreating;
        }

        if (!leftPressed)
        {
            return EndDrag();
        }

        // Deltas are measured from the press point, not from the previous move event.
        var dx = point.X - _dragStartPoint.X;
        var dy = point.Y - _dragStartPoint.Y;
        if (!_isDragging)
        {
            // Below the threshold the press stays armed: a move of (4,4) is 32 squared DIPs, under
            // 36, so nothing moves yet.
            if ((dx * dx) + (dy * dy) < (DragThreshold * DragThreshold))
            {
                return true;
            }

            _isDragging = true;
            _isDragPending = false;
            UpdateLiveBlurRefreshState(immediate: true);
        }

        if (_selectedRegionId is Guid selectedId &&
            _dragStartPolygonById.TryGetValue(selectedId, out var startPolygon) &&
            TryGetRegion(selectedId, out var selectedRegion))
        {
            // Transformable snapshots move or resize their rect; every other region shifts its
            // whole press-time polygon by the total delta.
            if (IsSnapshotTransformEnabled(selectedRegion) && _snapshotInteractionRegionId == selectedRegion.Id && _snapshotInteractionMode != SnapshotInteractionMode.None)
            {
                NormalizeSnapshotRegion(selectedRegion);
                if (_snapshotInteractionMode == SnapshotInteractionMode.Dragging)
                {
                    // Moving keeps the start size and offsets the start rect by the total delta.
                    var movedRect = new Rect(
                        _snapshotInteractionStartRect.Left + dx,
                        _snapshotInteractionStartRect.Top + dy,
                        _snapshotInteractionStartRect.Width,
                        _snapshotInteractionStartRect.Height);
                    ApplySnapshotRect(selectedRegion, movedRect);
                }
                else if (_snapshotInteractionMode == SnapshotInteractionMode.Resizing)
                {
                    // The orthogonal-lock flag doubles as the keep-aspect flag for resizing.
                    var resizedRect = ResizeSnapshotRect(
                        _snapshotInteractionStartRect,
                        _snapshotResizeHandle,
                        point,
                        _dragStartPoint,
                        _snapshotInteractionAspectRatio,
                        lockOrthogonal);
                    ApplySnapshotRect(selectedRegion, resizedRect);
                }
            }
            else
            {
                selectedRegion.PolygonPoints = startPolygon
                    .Select(p => new FocusPoint(p.X + dx, p.Y + dy))
                    .ToList();
            }
            // The model changes on every move, but visuals redraw at most once per frame interval
            // unless the pointer moved 1.5 DIPs; with refreshSnapshot false a blur source is
            // captured only when the region has none.
            if (ShouldRefreshSelectionVisual(ref _lastDragRenderUtc, ref _lastDragRenderPoint, ref _hasDragRenderSample, point))
            {
                RenderRegion(selectedRegion, refreshSnapshot: false, allowCapture: true);
                UpdateSelectionVisuals();
            }
        }

        UpdateLiveBlurRefreshState();
        return true;
    }

    /// <summary>
    /// Ends an armed or real drag; otherwise reports whether a shape is still being drawn, since
    /// vertex clicks are handled on press.
    /// </summary>
    public bool HandleMouseUp(Point point)
    {
        if (!IsInteractionEnabled() || !_isLayerVisible)
        {
            return false;
        }

        if (_isDragging || _isDragPending)
        {
            return EndDrag();
        }

        return _isCreating;
    }

    /// <summary>
    /// Enter finishes the shape in progress; with fewer than three vertices FinalizeCreation drops
    /// it instead.
    /// </summary>
    public bool HandleEnter()
    {
        if (!_isActive || !_isCreating)
        {
            return false;
        }

        return FinalizeCreation();
    }

    /// <summary>
    /// Escape only cancels a shape in progress; a selection or drag is left as it is.
    /// </summary>
    public bool HandleEscape()
    {
        if (!IsInteractionEnabled())
        {
            return false;
        }

        if (_isCreating)
        {
            CancelCreation();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Removes the newest vertex, and removing the last one cancels the shape. Close readiness is
    /// rechecked against the stored cursor, so after dropping the fourth of four vertices, closing
    /// depends on where the cursor last was.
    /// </summary>
    public bool HandleBackspace()
    {
        if (!_isActive || !_isCreating)
        {
            return false;
        }

        if (_creationPoints.Count == 0)
        {
            CancelCreation();
            return true;
        }

        _creationPoints.RemoveAt(_creationPoints.Count - 1);
        if (_creationPoints.Count == 0)
        {
            CancelCreation();
            return true;
        }

        _creationReadyToClose = _creationPoints.Count >= 3 && Distance(_creationCursor, _creationPoints[0]) <= 14;
        UpdateCreationPreview();
        return true;
    }

    /// <summary>
    /// Deletes the selected region as one undoable step. In passive mode only snapshots can be
    /// deleted, matching what can be selected there.
    /// </summary>
    public bool HandleDeleteSelected()
    {
        if (!IsInteractionEnabled() || _selectedRegionId is not Guid id)
        {
            return false;
        }

        if (!TryGetRegion(id, out var region))
        {
            return false;
        }

        if (_allowPassiveSnapshotInteraction && region.Mode != FocusMode.Snapshot)
        {
            return false;
        }

        PushUndoSnapshot(CaptureSnapshot());
        RemoveRegion(id);
        _selectedRegionId = null;
        _hoveredRegionId = null;
        _redoStack.Clear();
        return true;
    }

    /// <summary>
    /// The current state goes onto redo before the popped state is restored, so redo can return to
    /// it.
    /// </summary>
    public bool TryUndo()
    {
        if (_undoStack.Count == 0)
        {
            return false;
        }

        _redoStack.Push(CaptureSnapshot());
        RestoreSnapshot(_undoStack.Pop());
        return true;
    }

    /// <summary>
    /// Mirror of TryUndo: the current state goes onto undo before the redo entry is restored.
    /// </summary>
    public bool TryRedo()
    {
        if (_redoStack.Count == 0)
        {
            return false;
        }

        _undoStack.Push(CaptureSnapshot());
        RestoreSnapshot(_redoStack.Pop());
        return true;
    }

    public void ClearHistory()
    {
        _undoStack.Clear();
        _redoStack.Clear();
        ResetSnapshotAlphaWheelSession();
    }

    /// <summary>
    /// Exports both stacks as deep-cloned bulk states, each list ordered newest first, as the
    /// stacks enumerate.
    /// </summary>
    public FocusHistoryState CaptureHistoryState()
    {
        return new FocusHistoryState(
            _undoStack.Select(ConvertSnapshotToBulkState).ToList(),
            _redoStack.Select(ConvertSnapshotToBulkState).ToList());
    }

    /// <summary>
    /// The lists are pushed in reverse so the first item, the newest entry, ends up on top again;
    /// the current regions are not touched.
    /// </summary>
    public void RestoreHistoryState(FocusHistoryState state)
    {
        _undoStack.Clear();
        _redoStack.Clear();

        foreach (var entry in state.UndoStack.Reverse().Select(ConvertBulkStateToSnapshot))
        {
            _undoStack.Push(entry);
        }

        foreach (var entry in state.RedoStack.Reverse().Select(ConvertBulkStateToSnapshot))
        {
            _redoStack.Push(entry);
        }

        ResetSnapshotAlphaWheelSession();
    }

    /// <summary>
    /// Removes all regions and their visuals as one undoable step and leaves passive mode; with no
    /// regions it returns false and records nothing.
    /// </summary>
    public bool ClearAll()
    {
        if (_regions.Count == 0)
        {
            return false;
        }

        PushUndoSnapshot(CaptureSnapshot());
        _redoStack.Clear();
        CancelAllPendingCaptures();
        _regions.Clear();
        foreach (var visuals in _visualById.Values)
        {
            _layer.Children.Remove(visuals.BlurImage);
            _layer.Children.Remove(visuals.SnapshotImage);
            _layer.Children.Remove(visuals.MaskPath);
            _layer.Children.Remove(visuals.DimPath);
            _layer.Children.Remove(visuals.SelectionPath);
            foreach (var handle in visuals.SnapshotHandles.Values)
            {
                _layer.Children.Remove(handle);
            }
        }

        _visualById.Clear();
        _hoveredRegionId = null;
        _selectedRegionId = null;
        _allowPassiveSnapshotInteraction = false;
        ResetSnapshotInteractionState();
        ResetSnapshotAlphaWheelSession();
        UpdateLiveBlurRefreshState();
        return true;
    }

    public bool HasRegionAt(Point point)
    {
        return HitTestRegion(point, snapshotsOnly: _allowPassiveSnapshotInteraction) is not null;
    }

    /// <summary>
    /// True only when the stored id still matches a live region.
    /// </summary>
    public bool HasSelection => _selectedRegionId is Guid id && TryGetRegion(id, out _);

    public bool TryGetSelectedRegionId(out Guid regionId)
    {
        if (_selectedRegionId is Guid id && TryGetRegion(id, out var region))
        {
            regionId = id;
            return true;
        }

        regionId = Guid.Empty;
        return false;
    }

    /// <summary>
    /// Selects a region by id and also marks it hovered, so outlines that need hover show at once;
    /// unknown ids return false.
    /// </summary>
    public bool SelectRegion(Guid regionId)
    {
        if (!TryGetRegion(regionId, out _))
        {
            return false;
        }

        _selectedRegionId = regionId;
        _hoveredRegionId = regionId;
        ResetSnapshotInteractionState();
        ResetSnapshotAlphaWheelSession();
        UpdateSelectionVisuals();
        return true;
    }

    /// <summary>
    /// Adds an image as a transformable snapshot filling targetRect in window DIPs and selects it.
    /// The image is re-encoded to PNG so it is stored like captured snapshots, and its monitor is
    /// the one containing the rect's centre in global pixels. Passive snapshot interaction is
    /// turned on, so the snapshot can be moved without a focus tool.
    /// </summary>
    public bool TryInsertSnapshotFromImage(BitmapSource imageSource, Rect targetRect, out Guid createdRegionId)
    {
        createdRegionId = Guid.Empty;
        // A hidden layer, a null image or an empty target rect inserts nothing and records no
        // history.
        if (!_isLayerVisible || imageSource is null || targetRect.Width <= 0 || targetRect.Height <= 0)
        {
            return false;
        }

        var pngBytes = EncodeBitmapSourceToPng(imageSource);
        if (pngBytes is null || pngBytes.Length == 0)
        {
            return false;
        }

        // History is recorded only after encoding succeeded, so a failed insert leaves both stacks
        // untouched.
        PushUndoSnapshot(CaptureSnapshot());
        _redoStack.Clear();

        var topLeftGlobal = _windowDipToGlobalPixels(new Point(targetRect.Left, targetRect.Top));
        var bottomRightGlobal = _windowDipToGlobalPixels(new Point(targetRect.Right, targetRect.Bottom));
        var centerGlobal = new Point((topLeftGlobal.X + bottomRightGlobal.X) / 2.0, (topLeftGlobal.Y + bottomRightGlobal.Y) / 2.0);
        var monitor = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)Math.Round(centerGlobal.X), (int)Math.Round(centerGlobal.Y)));

        var created = new FocusRegion
        {
            Mode = FocusMode.Snapshot,
            PolygonPoints =
            [
                new FocusPoint(targetRect.Left, targetRect.Top),
                new FocusPoint(targetRect.Right, targetRect.Top),
                new FocusPoint(targetRect.Right, targetRect.Bottom),
                new FocusPoint(targetRect.Left, targetRect.Bottom)
            ],
            MonitorId = monitor.DeviceName,
            MonitorBounds = new FocusMonitorBounds(monitor.Bounds.Left, monitor.Bounds.Top, monitor.Bounds.Width, monitor.Bounds.Height),
            BlurPercent = _activeBlurPercent,
            MaskColor = null,
            SnapshotPngBytes = pngBytes,
            SnapshotX = targetRect.Left,
            SnapshotY = targetRect.Top,
            SnapshotWidth = Math.Max(SnapshotMinWidth, targetRect.Width),
            SnapshotHeight = Math.Max(SnapshotMinHeight, targetRect.Height),
            SnapshotAlpha = 1.0,
            SnapshotOriginalWidth = Math.Max(SnapshotMinWidth, targetRect.Width),
            SnapshotOriginalHeight = Math.Max(SnapshotMinHeight, targetRect.Height),
            SnapshotTransformEnabled = true,
            CreationTimeUtc = DateTime.UtcNow,
            ZOrder = _nextZOrder++
        };
        _regions.Add(created);
        _selectedRegionId = created.Id;
        _hoveredRegionId = created.Id;
        _allowPassiveSnapshotInteraction = true;
        ResetSnapshotInteractionState();
        ResetSnapshotAlphaWheelSession();
        createdRegionId = created.Id;

        // No capture is made: the pixels come from the given image.
        RenderRegion(created, refreshSnapshot: false, allowCapture: false);
        UpdateSelectionVisuals();
        return true;
    }

    /// <summary>
    /// Reports each region's bounds in window DIPs: the snapshot rect for transformable snapshots,
    /// otherwise the polygon's bounding box. Normalising here can rewrite a snapshot's stored
    /// fields.
    /// </summary>
    public IReadOnlyList<FocusRegionBounds> GetRegionBounds()
    {
        return _regions
            .Select(region =>
            {
                Rect bounds;
                if (IsSnapshotTransformEnabled(region))
                {
                    NormalizeSnapshotRegion(region);
                    bounds = GetSnapshotRect(region);
                }
                else
                {
                    bounds = ResolvePolygonBounds([.. region.PolygonPoints.Select(ToPoint)]);
                }

                return new FocusRegionBounds(region.Id, bounds);
            })
            .ToList();
    }

    /// <summary>
    /// Offsets the given regions without recording history. Ids not present are ignored, and a zero
    /// move returns early. Transformable snapshots move their rect and rebuild the polygon from it.
    /// </summary>
    public void MoveRegions(IReadOnlyCollection<Guid> ids, double dx, double dy)
    {
        if (ids.Count == 0 || (Math.Abs(dx) < double.Epsilon && Math.Abs(dy) < double.Epsilon))
        {
            return;
        }

        // A HashSet argument is used as it is; other collections are copied once for constant-time
        // lookups.
        var idSet = ids as HashSet<Guid> ?? ids.ToHashSet();
        foreach (var region in _regions)
        {
            if (!idSet.Contains(region.Id))
            {
                continue;
            }

            if (IsSnapshotTransformEnabled(region))
            {
                NormalizeSnapshotRegion(region);
                region.SnapshotX += dx;
                region.SnapshotY += dy;
                SyncSnapshotPolygon(region);
            }
            else
            {
                region.PolygonPoints = region.PolygonPoints
                    .Select(point => new FocusPoint(point.X + dx, point.Y + dy))
                    .ToList();
            }

            // Blur regions keep their current frame; a capture happens only if the region has none
            // yet.
            RenderRegion(region, refreshSnapshot: false, allowCapture: true);
        }

        UpdateSelectionVisuals();
        UpdateLiveBlurRefreshState();
    }

    /// <summary>
    /// Removes whichever ids exist, without recording history, and clears selection or hover that
    /// pointed at a removed region. Returns false when no id matched.
    /// </summary>
    public bool RemoveRegions(IReadOnlyCollection<Guid> ids)
    {
        if (ids.Count == 0)
        {
            return false;
        }

        var idSet = ids as HashSet<Guid> ?? ids.ToHashSet();
        var removedAny = false;
        foreach (var regionId in idSet.ToList())
        {
            if (_regions.All(region => region.Id != regionId))
            {
                continue;
            }

            RemoveRegion(regionId);
            removedAny = true;
        }

        if (!removedAny)
        {
            return false;
        }

        if (_selectedRegionId is Guid selectedId && idSet.Contains(selectedId))
        {
            _selectedRegionId = null;
        }

        if (_hoveredRegionId is Guid hoveredId && idSet.Contains(hoveredId))
        {
            _hoveredRegionId = null;
        }

        UpdateSelectionVisuals();
        UpdateLiveBlurRefreshState();
        return true;
    }

    /// <summary>
    /// Clones regions in ascending ZOrder, giving each copy a new id and the next ZOrder, so copies
    /// stack above all existing regions in the same relative order and sit exactly over their
    /// sources. One undo entry covers the whole batch when recordHistory is true.
    /// </summary>
    public bool DuplicateRegions(IReadOnlyCollection<Guid> ids, out List<Guid> duplicatedIds, bool recordHistory = true)
    {
        duplicatedIds = [];
        if (ids.Count == 0)
        {
            return false;
        }

        var idSet = ids as HashSet<Guid> ?? ids.ToHashSet();
        var sourceRegions = _regions
            .Where(region => idSet.Contains(region.Id))
            .OrderBy(region => region.ZOrder)
            .ToList();

        if (sourceRegions.Count == 0)
        {
            return false;
        }

        if (recordHistory)
        {
            PushUndoSnapshot(CaptureSnapshot());
            _redoStack.Clear();
        }

        foreach (var source in sourceRegions)
        {
            var duplicate = CloneRegion(source);
            if (duplicate.Mode == FocusMode.Snapshot)
            {
                NormalizeSnapshotRegion(duplicate);
            }
            duplicate.Id = Guid.NewGuid();
            duplicate.ZOrder = _nextZOrder++;
            _regions.Add(duplicate);

            // Blur and spotlight copies capture a fresh monitor frame; snapshot copies reuse the
            // cloned PNG, and only a snapshot without pixels gets a deferred capture.
            RenderRegion(duplicate, refreshSnapshot: duplicate.Mode is FocusMode.Blur or FocusMode.Spotlight, allowCapture: true);
            if (duplicate.Mode == FocusMode.Snapshot && duplicate.SnapshotPngBytes is null)
            {
                ScheduleDeferredCreationCapture(duplicate, copyToClipboard: false);
            }
            duplicatedIds.Add(duplicate.Id);
        }

        UpdateSelectionVisuals();
        UpdateLiveBlurRefreshState(immediate: duplicatedIds.Count > 0);
        return duplicatedIds.Count > 0;
    }

    /// <summary>
    /// Deep copies of every region plus selection and the ZOrder counter, independent of the live
    /// list.
    /// </summary>
    public FocusBulkState CaptureBulkState()
    {
        return new FocusBulkState(
            _regions.Select(CloneRegion).ToList(),
            _selectedRegionId,
            _nextZOrder);
    }

    /// <summary>
    /// Replaces all regions with the given state and drops both history stacks and passive mode;
    /// the regions are cloned so the caller's state is not shared.
    /// </summary>
    public void RestoreBulkState(FocusBulkState state)
    {
        _undoStack.Clear();
        _redoStack.Clear();
        _allowPassiveSnapshotInteraction = false;
        RestoreSnapshot(new FocusSnapshot(
            state.Regions.Select(CloneRegion).ToList(),
            state.SelectedRegionId,
            state.NextZOrder));
    }
    /// <summary>
    /// Abandons any drag or shape without recording history; a region moved during the unfinished
    /// drag keeps its current position.
    /// </summary>
    public void CancelExternalInteraction()
    {
        _isDragging = false;
        _isDragPending = false;
        _dragStartPolygonById.Clear();
        ResetSnapshotInteractionState();
        ResetSnapshotAlphaWheelSession();
        CancelCreation();
    }

    public void ClearSelection()
    {
        _selectedRegionId = null;
        _hoveredRegionId = null;
        ResetSnapshotInteractionState();
        ResetSnapshotAlphaWheelSession();
        UpdateSelectionVisuals();
    }

    public void DisablePassiveSnapshotInteraction()
    {
        _allowPassiveSnapshotInteraction = false;
        ResetSnapshotAlphaWheelSession();
    }

    /// <summary>
    /// Stops pending capture timers and the live-blur timer and cancels a refresh in flight; region
    /// visuals stay on the layer.
    /// </summary>
    public void Dispose()
    {
        CancelAllPendingCaptures();
        _liveBlurRefreshTimer.Stop();
        _liveBlurRefreshTimer.Tick -= OnLiveBlurRefreshTimerTick;
        _liveBlurRefreshCts?.Cancel();
        _liveBlurRefreshCts?.Dispose();
        _liveBlurRefreshCts = null;
        _isLiveBlurRefreshInProgress = false;
        _liveBlurRefreshPending = false;
    }

    /// <summary>
    /// Bounds of one region in window DIPs.
    /// </summary>
    public sealed record FocusRegionBounds(Guid Id, Rect Bounds);
    /// <summary>
    /// Exportable copy of all regions, the selection and the next ZOrder; used for bulk restore and
    /// for each exported history entry.
    /// </summary>
    public sealed record FocusBulkState(
        IReadOnlyList<FocusRegion> Regions,
        Guid? SelectedRegionId,
        int NextZOrder);
    public sealed record FocusHistoryState(
        IReadOnlyList<FocusBulkState> UndoStack,
        IReadOnlyList<FocusBulkState> RedoStack);

    /// <summary>
    /// Begins a shape with the press point as its first vertex. The monitor containing that point
    /// in global pixels is fixed for the shape, and for the Mask tool a 5×5 pixel average around it
    /// becomes the fill colour.
    /// </summary>
    private void StartCreation(Point point)
    {
        _isCreating = true;
        _creationPoints.Clear();
        _creationPoints.Add(point);
        _creationCursor = point;
        _lastPointerGlobalPixels = _windowDipToGlobalPixels(point);
        _hasPointerSample = true;
        _creationReadyToClose = false;

        var pointInGlobalPixels = _windowDipToGlobalPixels(point);
        var centerPoint = new System.Drawing.Point((int)Math.Round(pointInGlobalPixels.X), (int)Math.Round(pointInGlobalPixels.Y));
        var monitor = System.Windows.Forms.Screen.FromPoint(centerPoint);
        _creationMonitorId = monitor.DeviceName;
        _creationMonitorBounds = new FocusMonitorBounds(
            monitor.Bounds.Left,
            monitor.Bounds.Top,
            monitor.Bounds.Width,
            monitor.Bounds.Height);
        _creationMaskColor = _activeMode == FocusMode.Mask
            ? SampleAverageColor(centerPoint, sampleSize: 5)
            : null;
        // Clearing the sample flag makes this first preview update render at once.
        _hasCreationPreviewRenderSample = false;
        UpdateCreationPreview();
        UpdateMagnifierVisual();
        UpdateLiveBlurRefreshState(immediate: true);
    }

    /// <summary>
    /// Turns the vertex list into a region. Creation state is copied into locals first because
    /// CancelCreation clears it, and overlay visuals are hidden and flushed before any capture. The
    /// undo entry is taken before the region is added, so one undo removes it. A new spotlight
    /// replaces an existing spotlight on the same monitor. Snapshots are captured at once, copied
    /// to the clipboard and selected; other modes end unselected.
    /// </summary>
    private bool FinalizeCreation()
    {
        // Fewer than three vertices cannot enclose an area; the shape is dropped, but the call
        // still counts as handled.
        if (_creationPoints.Count < 3 || _activeMode is null)
        {
            CancelCreation();
            return true;
        }

        var mode = _activeMode.Value;
        var polygon = _creationPoints.ToList();
        var monitorId = _creationMonitorId;
        var monitorBounds = _creationMonitorBounds;
        var maskColor = _creationMaskColor;
        var blurPercent = _activeBlurPercent;
        CancelCreation(resetSelection: false);
        SuppressMagnifierForFocusCapture();
        FlushFocusCaptureVisuals();

        var created = new FocusRegion
        {
            Mode = mode,
            PolygonPoints = polygon.Select(p => new FocusPoint(p.X, p.Y)).ToList(),
            MonitorId = monitorId,
            MonitorBounds = monitorBounds,
            BlurPercent = blurPercent,
            MaskColor = maskColor,
            SnapshotPngBytes = null,
            CreationTimeUtc = DateTime.UtcNow,
            ZOrder = _nextZOrder++
        };
        PushUndoSnapshot(CaptureSnapshot());
        _redoStack.Clear();
        CancelPendingCapture(created.Id);

        // Monitor ids compare case-insensitively; the undo entry pushed above still holds the
        // replaced spotlight, so undo brings it back.
        if (created.Mode == FocusMode.Spotlight)
        {
            var existingSpotlight = _regions.FirstOrDefault(r =>
                r.Mode == FocusMode.Spotlight &&
                string.Equals(r.MonitorId, created.MonitorId, StringComparison.OrdinalIgnoreCase));
            if (existingSpotlight is not null)
            {
                RemoveRegion(existingSpotlight.Id);
            }
        }

        _regions.Add(created);
        // Blur and spotlight capture their monitor frame now; a snapshot is first rendered without
        // pixels and filled below.
        RenderRegion(created, refreshSnapshot: created.Mode is FocusMode.Blur or FocusMode.Spotlight, allowCapture: true);
        if (created.Mode == FocusMode.Snapshot)
        {
            _selectedRegionId = null;
            _hoveredRegionId = null;

            _previewPath.Visibility = Visibility.Collapsed;
            _firstVertexMarker.Visibility = Visibility.Collapsed;
            UpdateSelectionVisuals();
            // An empty Invoke at Render priority waits until dispatcher work queued at that
            // priority or higher has run, so the hidden preview and outlines are applied before
            // pixels are read.
            _layer.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

            if (created.SnapshotPngBytes is null)
            {
                // Pixels are cut from the screen along the polygon; on success the region becomes
                // a transformable rect at the polygon's bounding box, with the original size kept
                // for aspect-locked resizing. Vertices (10,10), (110,20) and (60,90) give a rect
                // at (10,10) of 100×80.
                var polygonDipPoints = created.PolygonPoints.Select(ToPoint).ToList();
                created.SnapshotPngBytes = BuildSnapshotPngBytes(created.MonitorBounds, polygonDipPoints);
                if (created.SnapshotPngBytes is not null)
                {
                    var snapshotBounds = ResolvePolygonBounds(polygonDipPoints);
                    if (snapshotBounds.Width > 0 && snapshotBounds.Height > 0)
                    {
                        created.SnapshotX = snapshotBounds.Left;
                        created.SnapshotY = snapshotBounds.Top;
                        created.SnapshotWidth = Math.Max(SnapshotMinWidth, snapshotBounds.Width);
                        created.SnapshotHeight = Math.Max(SnapshotMinHeight, snapshotBounds.Height);
                        created.SnapshotOriginalWidth = created.SnapshotWidth;
                        created.SnapshotOriginalHeight = created.SnapshotHeight;
                        created.SnapshotAlpha = Math.Clamp(created.SnapshotAlpha, 0, 1);
                        created.SnapshotTransformEnabled = true;
                        SyncSnapshotPolygon(created);
                    }
                }
            }

            // The clipboard copy is attempted even when capture failed; the helper ignores empty
            // input.
            TryCopySnapshotToClipboard(created.SnapshotPngBytes);
            RenderRegion(created, refreshSnapshot: false, allowCapture: false);
            _selectedRegionId = created.Id;
            _hoveredRegionId = created.Id;
        }
        else
        {
            _selectedRegionId = null;
            _hoveredRegionId = null;
        }
        UpdateSelectionVisuals();
        UpdateLiveBlurRefreshState(immediate: created.Mode is FocusMode.Blur or FocusMode.Spotlight);
        return true;
    }

    /// <summary>
    /// Clears the shape in progress and its preview. With resetSelection false, hover is left for
    /// FinalizeCreation to set itself.
    /// </summary>
    private void CancelCreation(bool resetSelection = true)
    {
        _isCreating = false;
        _creationPoints.Clear();
        _creationReadyToClose = false;
        _hasCreationPreviewRenderSample = false;
        _previewPath.Visibility = Visibility.Collapsed;
        _firstVertexMarker.Visibility = Visibility.Collapsed;
        if (resetSelection)
        {
            _hoveredRegionId = null;
        }
        HideSuggestedTarget();
        UpdateMagnifierVisual();
        UpdateLiveBlurRefreshState();
    }

    /// <summary>
    /// Finishes an armed or real drag. Only a real drag records history: CaptureSnapshot with
    /// beforeCurrentState swaps in the press-time polygon for the moved region, so the pushed entry
    /// is the state before the move. The moved region is then re-rendered, with a fresh capture for
    /// blur and spotlight.
    /// </summary>
    private bool EndDrag()
    {
        if (!_isDragging && !_isDragPending)
        {
            return false;
        }

        var wasDragging = _isDragging;
        _isDragging = false;
        _isDragPending = false;
        if (wasDragging)
        {
            PushUndoSnapshot(CaptureSnapshot(beforeCurrentState: true));
            _redoStack.Clear();
            if (_selectedRegionId is Guid movedId && TryGetRegion(movedId, out var movedRegion))
            {
                RenderRegion(movedRegion, refreshSnapshot: movedRegion.Mode is FocusMode.Blur or FocusMode.Spotlight, allowCapture: true);
            }
        }
        _dragStartPolygonById.Clear();
        ResetSnapshotInteractionState();
        _hasDragRenderSample = false;
        UpdateSelectionVisuals();
        UpdateMagnifierVisual();
        UpdateLiveBlurRefreshState(immediate: wasDragging);
        return true;
    }

    private FocusRegion? HitTestRegion(Point point)
    {
        return HitTestRegion(point, snapshotsOnly: false);
    }

    /// <summary>
    /// Returns the region with the highest ZOrder containing the point. Transformable snapshots
    /// test their rect and others the polygon fill; snapshots are normalised during the test.
    /// </summary>
    private FocusRegion? HitTestRegion(Point point, bool snapshotsOnly)
    {
        foreach (var region in _regions.OrderByDescending(r => r.ZOrder))
        {
            if (snapshotsOnly && region.Mode != FocusMode.Snapshot)
            {
                continue;
            }

            if (IsSnapshotTransformEnabled(region))
            {
                NormalizeSnapshotRegion(region);
                if (GetSnapshotRect(region).Contains(point))
                {
                    return region;
                }

                continue;
            }

            var geometry = BuildPolygonGeometry(region.PolygonPoints);
            if (geometry.FillContains(point))
            {
                return region;
            }
        }

        return null;
    }

    /// <summary>
    /// Creates the region's visuals on first use, then updates each from the region: a
    /// whole-monitor blur image clipped to the polygon, the snapshot image, the mask fill, the
    /// spotlight dim path, the selection outline and handles. Visuals unused by the mode are
    /// collapsed and their sources cleared. refreshSnapshot forces a new monitor capture, and
    /// allowCapture false forbids any capture.
    /// </summary>
    private void RenderRegion(FocusRegion region, bool refreshSnapshot, bool allowCapture = true)
    {
        if (IsSnapshotTransformEnabled(region))
        {
            NormalizeSnapshotRegion(region);
        }

        if (!_visualById.TryGetValue(region.Id, out var visual))
        {
            // Handle rectangles are created for every region whatever its mode, and stay collapsed
            // unless a transformable snapshot is selected.
            var snapshotHandles = CreateSnapshotHandleVisuals();
            var blurImage = new System.Windows.Controls.Image
            {
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            var snapshotImage = new System.Windows.Controls.Image
            {
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            visual = new FocusVisual(
                BlurImage: blurImage,
                SnapshotImage: snapshotImage,
                MaskPath: new Path { IsHitTestVisible = false, Visibility = Visibility.Collapsed },
                DimPath: new Path { IsHitTestVisible = false, Visibility = Visibility.Collapsed },
                SelectionPath: new Path
                {
                    IsHitTestVisible = false,
                    Visibility = Visibility.Collapsed,
                    Fill = Brushes.Transparent,
                    StrokeThickness = 1.4,
                    StrokeDashArray = [4, 3]
                },
                SnapshotHandles: snapshotHandles
            );
            _visualById[region.Id] = visual;
            _layer.Children.Add(visual.BlurImage);
            _layer.Children.Add(visual.SnapshotImage);
            _layer.Children.Add(visual.MaskPath);
            _layer.Children.Add(visual.DimPath);
            _layer.Children.Add(visual.SelectionPath);
            foreach (var handle in snapshotHandles.Values)
            {
                _layer.Children.Add(handle);
            }
        }

        // The polygon geometry is in window DIPs; MonitorBounds is in global pixels and is
        // converted to a DIP rect so the monitor image lines up with it.
        var geometry = BuildPolygonGeometry(region.PolygonPoints);
        var monitorRectDip = new Rect(
            region.MonitorBounds.Left,
            region.MonitorBounds.Top,
            region.MonitorBounds.Width,
            region.MonitorBounds.Height);
        var monitorDipRect = _globalPixelRectToWindowDip(monitorRectDip);
        var monitorRectGeometry = new RectangleGeometry(monitorDipRect);
        // Monitor area minus the polygon, used as the spotlight's dim shape.
        var inverseClip = new CombinedGeometry(GeometryCombineMode.Exclude, monitorRectGeometry, geometry);

        if (region.Mode is FocusMode.Blur or FocusMode.Spotlight)
        {
            // A capture happens when allowed and either forced or no frame exists yet; a failed
            // capture keeps the previous frame.
            if (allowCapture && (refreshSnapshot || visual.BlurImage.Source is null))
            {
                var monitorImage = CaptureMonitorSnapshot(region.MonitorBounds);
                if (monitorImage is not null)
                {
                    visual.BlurImage.Source = monitorImage;
                }
            }

            var blurSource = visual.BlurImage.Source;
            if (blurSource is null)
            {
                visual.BlurImage.Visibility = Visibility.Collapsed;
                visual.BlurImage.Clip = null;
                visual.BlurImage.Effect = null;
            }
            else
            {
                // The blur image is placed at the monitor rect, so its clip must be in image-local
                // coordinates: with the monitor at DIP (1920,0), a polygon vertex at (2000,50)
                // becomes (80,50).
                var monitorToPolygonMove = new TranslateTransform(-monitorDipRect.Left, -monitorDipRect.Top);
                var blurClipInMonitorSpace = geometry.Clone();
                blurClipInMonitorSpace.Transform = monitorToPolygonMove;
                var monitorClip = new RectangleGeometry(new Rect(0, 0, monitorDipRect.Width, monitorDipRect.Height));
                var blurClipLocal = new CombinedGeometry(GeometryCombineMode.Exclude, monitorClip, blurClipInMonitorSpace);
                // Spotlight blurs the whole monitor except the polygon; Blur blurs only inside it.
                var visibleClip = region.Mode == FocusMode.Spotlight
                    ? (Geometry)blurClipLocal
                    : blurClipInMonitorSpace;
                ConfigureBlurImageVisual(
                    visual.BlurImage,
                    monitorDipRect,
                    visibleClip,
                    FocusBlurMapper.ToRadius(region.BlurPercent));
            }
        }
        else
        {
            visual.BlurImage.Visibility = Visibility.Collapsed;
            visual.BlurImage.Clip = null;
            visual.BlurImage.Source = null;
            visual.BlurImage.Effect = null;
        }

        if (region.Mode == FocusMode.Snapshot)
        {
            // Non-transformable snapshots use the polygon's bounding box, and the PNG is stretched
            // to fill whichever rect applies.
            var snapshotBounds = IsSnapshotTransformEnabled(region) ? GetSnapshotRect(region) : ResolvePolygonBounds([.. region.PolygonPoints.Select(ToPoint)]);
            if (snapshotBounds.Width <= 0 || snapshotBounds.Height <= 0)
            {
                visual.SnapshotImage.Visibility = Visibility.Collapsed;
                visual.SnapshotImage.Source = null;
            }
            else
            {
                // The PNG is decoded again on each render; the decoded image is not cached on the
                // visual.
                visual.SnapshotImage.Source = CreateBitmapSourceFromPngBytes(region.SnapshotPngBytes);
                visual.SnapshotImage.Width = snapshotBounds.Width;
                visual.SnapshotImage.Height = snapshotBounds.Height;
                Canvas.SetLeft(visual.SnapshotImage, snapshotBounds.Left);
                Canvas.SetTop(visual.SnapshotImage, snapshotBounds.Top);
                visual.SnapshotImage.Stretch = System.Windows.Media.Stretch.Fill;
                visual.SnapshotImage.Effect = null;
                // Opacity applies only to transformable snapshots; others draw fully opaque.
                visual.SnapshotImage.Opacity = IsSnapshotTransformEnabled(region) ? region.SnapshotAlpha : 1.0;
                visual.SnapshotImage.Visibility = visual.SnapshotImage.Source is null
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }
        else
        {
            visual.SnapshotImage.Visibility = Visibility.Collapsed;
            visual.SnapshotImage.Source = null;
            visual.SnapshotImage.Effect = null;
            visual.SnapshotImage.Opacity = 1;
        }

        if (region.Mode == FocusMode.Spotlight)
        {
            visual.DimPath.Data = inverseClip;
            visual.DimPath.Fill = SpotlightDimBrush;
            visual.DimPath.Visibility = Visibility.Visible;
        }
        else
        {
            visual.DimPath.Visibility = Visibility.Collapsed;
            visual.DimPath.Data = null;
        }

        if (region.Mode == FocusMode.Mask)
        {
            // A mask without a sampled colour fills black; the fill is always opaque, whatever
            // alpha the colour holds.
            var maskColor = region.MaskColor ?? System.Drawing.Color.Black;
            visual.MaskPath.Data = geometry;
            visual.MaskPath.Fill = new SolidColorBrush(Color.FromArgb(0xFF, maskColor.R, maskColor.G, maskColor.B));
            visual.MaskPath.Visibility = Visibility.Visible;
        }
        else
        {
            visual.MaskPath.Visibility = Visibility.Collapsed;
            visual.MaskPath.Data = null;
        }

        visual.SelectionPath.Data = IsSnapshotTransformEnabled(region)
            ? new RectangleGeometry(GetSnapshotRect(region))
            : geometry;
        var isSelected = _selectedRegionId is Guid selectedId && selectedId == region.Id;
        var showSelectionOutline = ShouldShowSelectionOutline(region.Id, region.Mode, isSelected);
        visual.SelectionPath.Stroke = isSelected
            ? new SolidColorBrush(ResolveAdaptiveSelectionStrokeColor(region))
            : Brushes.Transparent;
        visual.SelectionPath.Visibility = showSelectionOutline
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateSnapshotHandleVisuals(region, visual, isSelected);
        // Each region gets a band of z-indices from 300 + 5 × ZOrder: ZOrder 2 gives blur 310,
        // snapshot 311, mask 312, dim 313, outline 314 and handles 315.
        Canvas.SetZIndex(visual.BlurImage, 300 + (region.ZOrder * 5));
        Canvas.SetZIndex(visual.SnapshotImage, 301 + (region.ZOrder * 5));
        Canvas.SetZIndex(visual.MaskPath, 302 + (region.ZOrder * 5));
        Canvas.SetZIndex(visual.DimPath, 303 + (region.ZOrder * 5));
        Canvas.SetZIndex(visual.SelectionPath, 304 + (region.ZOrder * 5));
        var handleZ = 305 + (region.ZOrder * 5);
        foreach (var handle in visual.SnapshotHandles.Values)
        {
            Canvas.SetZIndex(handle, handleZ);
        }
    }

    /// <summary>
    /// Stops any pending capture, then removes the region and detaches its visuals; an unknown id
    /// does nothing more. Selection is left for callers to clear.
    /// </summary>
    private void RemoveRegion(Guid id)
    {
        CancelPendingCapture(id);
        var index = _regions.FindIndex(r => r.Id == id);
        if (index < 0)
        {
            return;
        }

        _regions.RemoveAt(index);
        if (_visualById.TryGetValue(id, out var visual))
        {
            _layer.Children.Remove(visual.BlurImage);
            _layer.Children.Remove(visual.SnapshotImage);
            _layer.Children.Remove(visual.MaskPath);
            _layer.Children.Remove(visual.DimPath);
            _layer.Children.Remove(visual.SelectionPath);
            foreach (var handle in visual.SnapshotHandles.Values)
            {
                _layer.Children.Remove(handle);
            }
            _visualById.Remove(id);
        }
        UpdateLiveBlurRefreshState();
    }

    /// <summary>
    /// Linear search by id; region is null when false is returned.
    /// </summary>
    private bool TryGetRegion(Guid id, out FocusRegion region)
    {
        region = _regions.FirstOrDefault(r => r.Id == id)!;
        return region is not null;
    }

    /// <summary>
    /// Changes the selected snapshot's opacity by 5% per wheel notch, or 1% with fineStep, clamped
    /// to 0..1, and reports the result as a rounded percent. Needs the pointer or snapshot tool and
    /// a selected transformable snapshot. At alpha 0.50 a downward notch gives 0.45 and reports 45.
    /// </summary>
    public bool TryAdjustSelectedSnapshotOpacityFromWheel(int wheelDelta, bool fineStep, out int opacityPercent)
    {
        opacityPercent = 0;
        if (wheelDelta == 0 || _selectedRegionId is not Guid selectedId || !TryGetRegion(selectedId, out var region) || !IsSnapshotTransformEnabled(region))
        {
            return false;
        }

        if (_activeTool is not (DrawingTool.Pointer or DrawingTool.FocusSnapshot))
        {
            return false;
        }

        NormalizeSnapshotRegion(region);
        var now = DateTime.UtcNow;
        // Notches on the same region within 420 ms of the previous one continue the group; the
        // first notch of a group pushes a single undo entry for the whole group.
        var inGroup = _snapshotAlphaSessionRegionId == region.Id && (now - _snapshotAlphaSessionLastUtc).TotalMilliseconds <= SnapshotAlphaWheelGroupMs;
        if (!inGroup)
        {
            PushUndoSnapshot(CaptureSnapshot());
            _redoStack.Clear();
        }

        var step = fineStep ? 0.01 : 0.05;
        var direction = wheelDelta > 0 ? 1.0 : -1.0;
        var next = Math.Clamp(region.SnapshotAlpha + (direction * step), 0, 1);
        // At a limit the value cannot change, as with 1.0 plus 0.05 clamping to 1.0; the call
        // still succeeds and extends the group without re-rendering.
        if (Math.Abs(next - region.SnapshotAlpha) < 0.0001)
        {
            _snapshotAlphaSessionRegionId = region.Id;
            _snapshotAlphaSessionLastUtc = now;
            opacityPercent = (int)Math.Round(region.SnapshotAlpha * 100.0);
            return true;
        }

        region.SnapshotAlpha = next;
        // Re-applying the unchanged rect clamps its size and resyncs the polygon before rendering.
        ApplySnapshotRect(region, GetSnapshotRect(region));
        RenderRegion(region, refreshSnapshot: false, allowCapture: false);
        UpdateSelectionVisuals();
        _snapshotAlphaSessionRegionId = region.Id;
        _snapshotAlphaSessionLastUtc = now;
        opacityPercent = (int)Math.Round(region.SnapshotAlpha * 100.0);
        return true;
    }

    /// <summary>
    /// Selects the region and arms a drag from the press point, recording its polygon and, for
    /// transformable snapshots, the start rect, mode, handle and aspect ratio. A running
    /// wheel-opacity group ends, so the drag and later opacity changes get separate undo entries.
    /// </summary>
    private void StartDragInteraction(FocusRegion region, Point point, SnapshotInteractionMode mode, SnapshotResizeHandle resizeHandle)
    {
        _selectedRegionId = region.Id;
        _hoveredRegionId = region.Id;
        _isDragPending = true;
        _isDragging = false;
        _dragStartPoint = point;
        _dragStartPolygonById = new Dictionary<Guid, List<Point>>
        {
            [region.Id] = [.. region.PolygonPoints.Select(ToPoint)]
        };

        if (IsSnapshotTransformEnabled(region))
        {
            NormalizeSnapshotRegion(region);
            _snapshotInteractionMode = mode;
            _snapshotResizeHandle = resizeHandle;
            _snapshotInteractionStartRect = GetSnapshotRect(region);
            _snapshotInteractionRegionId = region.Id;
            _snapshotInteractionAspectRatio = ResolveSnapshotAspectRatio(region);
        }
        else
        {
            ResetSnapshotInteractionState();
        }

        ResetSnapshotAlphaWheelSession();
    }

    private void ResetSnapshotInteractionState()
    {
        _snapshotInteractionMode = SnapshotInteractionMode.None;
        _snapshotResizeHandle = SnapshotResizeHandle.None;
        _snapshotInteractionStartRect = Rect.Empty;
        _snapshotInteractionRegionId = null;
        _snapshotInteractionAspectRatio = 1;
    }

    private void ResetSnapshotAlphaWheelSession()
    {
        _snapshotAlphaSessionRegionId = null;
        _snapshotAlphaSessionLastUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Eight collapsed, non-hit-testable squares keyed by handle; hit testing is done geometrically
    /// in HitTestSnapshotSelectionPart rather than by WPF.
    /// </summary>
    private static IReadOnlyDictionary<SnapshotResizeHandle, Rectangle> CreateSnapshotHandleVisuals()
    {
        var handles = new Dictionary<SnapshotResizeHandle, Rectangle>();
        foreach (var handle in SnapshotResizeHandles)
        {
            handles[handle] = new Rectangle
            {
                Width = SnapshotHandleVisualSize,
                Height = SnapshotHandleVisualSize,
                RadiusX = 1.2,
                RadiusY = 1.2,
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(Color.FromArgb(0xFF, 0x12, 0x12, 0x12)),
                StrokeThickness = 1.0,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
        }

        return handles;
    }

    /// <summary>
    /// Hides every handle, then shows them centred on the rect's corners and edge midpoints only
    /// for a selected transformable snapshot of positive size.
    /// </summary>
    private void UpdateSnapshotHandleVisuals(FocusRegion region, FocusVisual visual, bool isSelected)
    {
        foreach (var handle in visual.SnapshotHandles.Values)
        {
            handle.Visibility = Visibility.Collapsed;
        }

        if (!IsSnapshotTransformEnabled(region) || !isSelected)
        {
            return;
        }

        var rect = GetSnapshotRect(region);
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        foreach (var handle in SnapshotResizeHandles)
        {
            if (!visual.SnapshotHandles.TryGetValue(handle, out var handleShape))
            {
                continue;
            }

            var center = ResolveSnapshotHandleCenter(rect, handle);
            Canvas.SetLeft(handleShape, center.X - (SnapshotHandleVisualSize / 2.0));
            Canvas.SetTop(handleShape, center.Y - (SnapshotHandleVisualSize / 2.0));
            handleShape.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Corners map to rect corners and edges to edge midpoints; None falls back to the top-left
    /// corner.
    /// </summary>
    private static Point ResolveSnapshotHandleCenter(Rect rect, SnapshotResizeHandle handle)
    {
        return handle switch
        {
            SnapshotResizeHandle.TopLeft => new Point(rect.Left, rect.Top),
            SnapshotResizeHandle.Top => new Point(rect.Left + (rect.Width / 2.0), rect.Top),
            SnapshotResizeHandle.TopRight => new Point(rect.Right, rect.Top),
            SnapshotResizeHandle.Right => new Point(rect.Right, rect.Top + (rect.Height / 2.0)),
            SnapshotResizeHandle.BottomRight => new Point(rect.Right, rect.Bottom),
            SnapshotResizeHandle.Bottom => new Point(rect.Left + (rect.Width / 2.0), rect.Bottom),
            SnapshotResizeHandle.BottomLeft => new Point(rect.Left, rect.Bottom),
            SnapshotResizeHandle.Left => new Point(rect.Left, rect.Top + (rect.Height / 2.0)),
            _ => new Point(rect.Left, rect.Top)
        };
    }

    /// <summary>
    /// Tests 15×15 boxes centred on each handle in SnapshotResizeHandles order; for a rect at (0,0)
    /// of 100×50 the BottomRight box spans 92.5..107.5 across and 42.5..57.5 down.
    /// </summary>
    private SnapshotResizeHandle HitTestSnapshotSelectionPart(Point point, FocusRegion region)
    {
        var rect = GetSnapshotRect(region);
        foreach (var handle in SnapshotResizeHandles)
        {
            var center = ResolveSnapshotHandleCenter(rect, handle);
            var hitRect = new Rect(
                center.X - (SnapshotHandleHitSize / 2.0),
                center.Y - (SnapshotHandleHitSize / 2.0),
                SnapshotHandleHitSize,
                SnapshotHandleHitSize);
            if (hitRect.Contains(point))
            {
                return handle;
            }
        }

        return SnapshotResizeHandle.None;
    }

    /// <summary>
    /// Same rect as GetSnapshotRect, used for the body test in HandleMouseDown.
    /// </summary>
    private static bool SnapshotRectContains(FocusRegion region, Point point)
    {
        var rect = new Rect(region.SnapshotX, region.SnapshotY, region.SnapshotWidth, region.SnapshotHeight);
        return rect.Contains(point);
    }

    /// <summary>
    /// A snapshot is transformable when flagged, or when it holds pixels and its polygon is an
    /// axis-aligned rectangle.
    /// </summary>
    private static bool IsSnapshotTransformEnabled(FocusRegion region)
    {
        return region.Mode == FocusMode.Snapshot && (region.SnapshotTransformEnabled || IsLegacyRectangularSnapshot(region));
    }

    /// <summary>
    /// Recognises four points forming an axis-aligned rectangle traced in order, allowing 0.5 DIP
    /// slack per edge: (0,0), (100,0.3), (100,50), (0,50) qualifies. A snapshot without PNG bytes
    /// never qualifies.
    /// </summary>
    private static bool IsLegacyRectangularSnapshot(FocusRegion region)
    {
        if (region.Mode != FocusMode.Snapshot || region.SnapshotPngBytes is null || region.PolygonPoints.Count != 4)
        {
            return false;
        }

        var p0 = region.PolygonPoints[0];
        var p1 = region.PolygonPoints[1];
        var p2 = region.PolygonPoints[2];
        var p3 = region.PolygonPoints[3];
        return
            Math.Abs(p0.Y - p1.Y) <= 0.5 &&
            Math.Abs(p1.X - p2.X) <= 0.5 &&
            Math.Abs(p2.Y - p3.Y) <= 0.5 &&
            Math.Abs(p3.X - p0.X) <= 0.5;
    }

    /// <summary>
    /// Uses the size at capture or insertion when known, so aspect-locked resizing keeps the
    /// image's own proportions after free resizes; falls back to the current size, then to 1.
    /// </summary>
    private static double ResolveSnapshotAspectRatio(FocusRegion region)
    {
        var width = region.SnapshotOriginalWidth > 0 ? region.SnapshotOriginalWidth : region.SnapshotWidth;
        var height = region.SnapshotOriginalHeight > 0 ? region.SnapshotOriginalHeight : region.SnapshotHeight;
        if (width <= 0 || height <= 0)
        {
            return 1;
        }

        return width / height;
    }

    /// <summary>
    /// Moves only the edges belonging to the handle by the total pointer delta, keeping each moved
    /// edge at least 16 DIPs from the opposite one. Start (100,100) 200×100 with the Right handle
    /// and delta +50 gives right 350 and width 250; a delta of -250 stops right at 116. With
    /// keepAspectRatio the result is refitted to the ratio.
    /// </summary>
    private static Rect ResizeSnapshotRect(
        Rect startRect,
        SnapshotResizeHandle handle,
        Point currentPoint,
        Point dragStartPoint,
        double aspectRatio,
        bool keepAspectRatio)
    {
        var deltaX = currentPoint.X - dragStartPoint.X;
        var deltaY = currentPoint.Y - dragStartPoint.Y;
        var left = startRect.Left;
        var top = startRect.Top;
        var right = startRect.Right;
        var bottom = startRect.Bottom;

        if (handle is SnapshotResizeHandle.Left or SnapshotResizeHandle.TopLeft or SnapshotResizeHandle.BottomLeft)
        {
            left = Math.Min(startRect.Right - SnapshotMinWidth, startRect.Left + deltaX);
        }

        if (handle is SnapshotResizeHandle.Right or SnapshotResizeHandle.TopRight or SnapshotResizeHandle.BottomRight)
        {
            right = Math.Max(startRect.Left + SnapshotMinWidth, startRect.Right + deltaX);
        }

        if (handle is SnapshotResizeHandle.Top or SnapshotResizeHandle.TopLeft or SnapshotResizeHandle.TopRight)
        {
            top = Math.Min(startRect.Bottom - SnapshotMinHeight, startRect.Top + deltaY);
        }

        if (handle is SnapshotResizeHandle.Bottom or SnapshotResizeHandle.BottomLeft or SnapshotResizeHandle.BottomRight)
        {
            bottom = Math.Max(startRect.Top + SnapshotMinHeight, startRect.Bottom + deltaY);
        }

        // Built from two corners, so the rect is normalised even if edges crossed.
        var candidate = new Rect(new Point(left, top), new Point(right, bottom));
        if (!keepAspectRatio || aspectRatio <= 0)
        {
            return candidate;
        }

        return ApplyAspectRatioToSnapshotRect(startRect, candidate, handle, aspectRatio);
    }

    /// <summary>
    /// Keeps the point opposite the handle fixed (for edge handles, the midpoint of the opposite
    /// edge) and resizes around it to the given aspect ratio.
    /// </summary>
    private static Rect ApplyAspectRatioToSnapshotRect(
        Rect startRect,
        Rect resizedRect,
        SnapshotResizeHandle handle,
        double aspectRatio)
    {
        if (aspectRatio <= 0)
        {
            return resizedRect;
        }

        var anchor = handle switch
        {
            SnapshotResizeHandle.TopLeft => new Point(startRect.Right, startRect.Bottom),
            SnapshotResizeHandle.Top => new Point(startRect.Left + (startRect.Width / 2.0), startRect.Bottom),
            SnapshotResizeHandle.TopRight => new Point(startRect.Left, startRect.Bottom),
            SnapshotResizeHandle.Right => new Point(startRect.Left, startRect.Top + (startRect.Height / 2.0)),
            SnapshotResizeHandle.BottomRight => new Point(startRect.Left, startRect.Top),
            SnapshotResizeHandle.Bottom => new Point(startRect.Left + (startRect.Width / 2.0), startRect.Top),
            SnapshotResizeHandle.BottomLeft => new Point(startRect.Right, startRect.Top),
            SnapshotResizeHandle.Left => new Point(startRect.Right, startRect.Top + (startRect.Height / 2.0)),
            _ => new Point(startRect.Left, startRect.Top)
        };

        var dragged = handle switch
        {
            SnapshotResizeHandle.TopLeft => new Point(resizedRect.Left, resizedRect.Top),
            SnapshotResizeHandle.Top => new Point(anchor.X, resizedRect.Top),
            SnapshotResizeHandle.TopRight => new Point(resizedRect.Right, resizedRect.Top),
            SnapshotResizeHandle.Right => new Point(resizedRect.Right, anchor.Y),
            SnapshotResizeHandle.BottomRight => new Point(resizedRect.Right, resizedRect.Bottom),
            SnapshotResizeHandle.Bottom => new Point(anchor.X, resizedRect.Bottom),
            SnapshotResizeHandle.BottomLeft => new Point(resizedRect.Left, resizedRect.Bottom),
            SnapshotResizeHandle.Left => new Point(resizedRect.Left, anchor.Y),
            _ => new Point(resizedRect.Left, resizedRect.Top)
        };

        // Edge handles drive one dimension: with ratio 2, dragging Right to width 250 sets height
        // 125, centred on the anchor's y.
        var width = Math.Max(SnapshotMinWidth, Math.Abs(dragged.X - anchor.X));
        var height = Math.Max(SnapshotMinHeight, Math.Abs(dragged.Y - anchor.Y));

        if (handle is SnapshotResizeHandle.Right or SnapshotResizeHandle.Left)
        {
            height = Math.Max(SnapshotMinHeight, width / aspectRatio);
        }
        else if (handle is SnapshotResizeHandle.Top or SnapshotResizeHandle.Bottom)
        {
            width = Math.Max(SnapshotMinWidth, height * aspectRatio);
        }
        else
        {
            // Corner handles keep whichever dimension needs the smaller correction: ratio 2 and a
            // 300×120 drag give widthFromHeight 240, off by 60, and heightFromWidth 150, off by
            // 30, so the result is 300×150.
            var widthFromHeight = Math.Max(SnapshotMinWidth, height * aspectRatio);
            var heightFromWidth = Math.Max(SnapshotMinHeight, width / aspectRatio);
            var deltaWidth = Math.Abs(widthFromHeight - width);
            var deltaHeight = Math.Abs(heightFromWidth - height);
            if (deltaWidth <= deltaHeight)
            {
                width = widthFromHeight;
            }
            else
            {
                height = heightFromWidth;
            }
        }

        // Position is rebuilt from the anchor: left and top handles extend toward smaller
        // coordinates, right and bottom handles toward larger ones, and the other axis of an edge
        // handle is centred on it.
        var left = handle switch
        {
            SnapshotResizeHandle.TopLeft => anchor.X - width,
            SnapshotResizeHandle.TopRight => anchor.X,
            SnapshotResizeHandle.BottomRight => anchor.X,
            SnapshotResizeHandle.BottomLeft => anchor.X - width,
            SnapshotResizeHandle.Left => anchor.X - width,
            SnapshotResizeHandle.Right => anchor.X,
            SnapshotResizeHandle.Top => anchor.X - (width / 2.0),
            SnapshotResizeHandle.Bottom => anchor.X - (width / 2.0),
            _ => startRect.Left
        };

        var top = handle switch
        {
            SnapshotResizeHandle.TopLeft => anchor.Y - height,
            SnapshotResizeHandle.TopRight => anchor.Y - height,
            SnapshotResizeHandle.BottomRight => anchor.Y,
            SnapshotResizeHandle.BottomLeft => anchor.Y,
            SnapshotResizeHandle.Left => anchor.Y - (height / 2.0),
            SnapshotResizeHandle.Right => anchor.Y - (height / 2.0),
            SnapshotResizeHandle.Top => anchor.Y - height,
            SnapshotResizeHandle.Bottom => anchor.Y,
            _ => startRect.Top
        };

        return new Rect(left, top, width, height);
    }

    private static Rect GetSnapshotRect(FocusRegion region)
    {
        return new Rect(
            region.SnapshotX,
            region.SnapshotY,
            region.SnapshotWidth,
            region.SnapshotHeight);
    }

    /// <summary>
    /// Stores a rect as the snapshot rect, raising width and height to 16 DIPs, and rebuilds the
    /// polygon so hit testing, outline and history all see the same shape.
    /// </summary>
    private static void ApplySnapshotRect(FocusRegion region, Rect rect)
    {
        var width = Math.Max(SnapshotMinWidth, rect.Width);
        var height = Math.Max(SnapshotMinHeight, rect.Height);
        region.SnapshotX = rect.Left;
        region.SnapshotY = rect.Top;
        region.SnapshotWidth = width;
        region.SnapshotHeight = height;
        SyncSnapshotPolygon(region);
    }

    /// <summary>
    /// The polygon becomes the rect's corners clockwise from top-left, the order
    /// IsLegacyRectangularSnapshot checks.
    /// </summary>
    private static void SyncSnapshotPolygon(FocusRegion region)
    {
        region.PolygonPoints =
        [
            new FocusPoint(region.SnapshotX, region.SnapshotY),
            new FocusPoint(region.SnapshotX + region.SnapshotWidth, region.SnapshotY),
            new FocusPoint(region.SnapshotX + region.SnapshotWidth, region.SnapshotY + region.SnapshotHeight),
            new FocusPoint(region.SnapshotX, region.SnapshotY + region.SnapshotHeight)
        ];
    }

    /// <summary>
    /// Repairs a Snapshot region in place: a legacy rectangle gains the transform flag, a missing
    /// size comes from the polygon bounds or else a 16×16 rect at the origin, sizes are raised to
    /// the minimum, a non-finite alpha becomes 1 and is clamped, and a missing original size copies
    /// the current one. The polygon is then replaced by the rect's corners, even without the flag.
    /// Other modes are untouched.
    /// </summary>
    private static void NormalizeSnapshotRegion(FocusRegion region)
    {
        if (region.Mode != FocusMode.Snapshot)
        {
            return;
        }

        if (IsLegacyRectangularSnapshot(region))
        {
            region.SnapshotTransformEnabled = true;
        }

        if (region.SnapshotWidth <= 0 || region.SnapshotHeight <= 0)
        {
            var bounds = ResolvePolygonBounds([.. region.PolygonPoints.Select(ToPoint)]);
            if (bounds.Width > 0 && bounds.Height > 0)
            {
                region.SnapshotX = bounds.Left;
                region.SnapshotY = bounds.Top;
                region.SnapshotWidth = bounds.Width;
                region.SnapshotHeight = bounds.Height;
            }
            else
            {
                region.SnapshotX = 0;
                region.SnapshotY = 0;
                region.SnapshotWidth = SnapshotMinWidth;
                region.SnapshotHeight = SnapshotMinHeight;
            }
        }

        region.SnapshotWidth = Math.Max(SnapshotMinWidth, region.SnapshotWidth);
        region.SnapshotHeight = Math.Max(SnapshotMinHeight, region.SnapshotHeight);
        if (!double.IsFinite(region.SnapshotAlpha))
        {
            region.SnapshotAlpha = 1;
        }

        region.SnapshotAlpha = Math.Clamp(region.SnapshotAlpha, 0, 1);
        if (region.SnapshotOriginalWidth <= 0)
        {
            region.SnapshotOriginalWidth = region.SnapshotWidth;
        }

        if (region.SnapshotOriginalHeight <= 0)
        {
            region.SnapshotOriginalHeight = region.SnapshotHeight;
        }

        SyncSnapshotPolygon(region);
    }

    /// <summary>
    /// Draws the vertices plus either the live cursor or, when ready to close, the first vertex
    /// again, so the preview shows the closing edge. The first-vertex marker appears from the
    /// second vertex on as a close target.
    /// </summary>
    private void UpdateCreationPreview()
    {
        if (!_isCreating || _creationPoints.Count == 0)
        {
            _previewPath.Visibility = Visibility.Collapsed;
            _firstVertexMarker.Visibility = Visibility.Collapsed;
            return;
        }

        var drawPoints = new List<Point>(_creationPoints);
        if (_creationReadyToClose && _creationPoints.Count >= 3)
        {
            drawPoints.Add(_creationPoints[0]);
        }
        else
        {
            drawPoints.Add(_creationCursor);
        }

        _previewPath.Data = BuildPolygonGeometry(drawPoints.Select(ToFocusPoint));
        ApplyAdaptivePreviewDashColor(drawPoints);
        _previewPath.Visibility = Visibility.Visible;

        var firstPoint = _creationPoints[0];
        Canvas.SetLeft(_firstVertexMarker, firstPoint.X - (_firstVertexMarker.Width / 2));
        Canvas.SetTop(_firstVertexMarker, firstPoint.Y - (_firstVertexMarker.Height / 2));
        _firstVertexMarker.Visibility = _creationPoints.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Asks the resolver for a dash colour at the centre of the preview's bounding box in global
    /// pixels; an empty box uses the first point.
    /// </summary>
    private void ApplyAdaptivePreviewDashColor(IReadOnlyList<Point> points)
    {
        if (points.Count == 0)
        {
            _previewPath.Stroke = FixedSelectionStrokeBrush;
            return;
        }

        var bounds = ResolvePolygonBounds(points);
        var center = bounds.IsEmpty
            ? points[0]
            : new Point(bounds.Left + (bounds.Width / 2), bounds.Top + (bounds.Height / 2));
        var color = AdaptiveDashColorResolver.ResolveDashColor(_windowDipToGlobalPixels(center));
        _previewPath.Stroke = new SolidColorBrush(color);
    }

    /// <summary>
    /// Light pass over existing visuals that sets outline visibility, stroke colour and handles
    /// from selection and hover, without rebuilding geometry or capturing. Regions that have no
    /// visuals yet are skipped.
    /// </summary>
    private void UpdateSelectionVisuals()
    {
        foreach (var region in _regions)
        {
            if (!_visualById.TryGetValue(region.Id, out var visual))
            {
                continue;
            }

            if (IsSnapshotTransformEnabled(region))
            {
                NormalizeSnapshotRegion(region);
            }

            var isSelected = _selectedRegionId is Guid selectedId && selectedId == region.Id;
            var showSelectionOutline = ShouldShowSelectionOutline(region.Id, region.Mode, isSelected);
            visual.SelectionPath.Visibility = showSelectionOutline ? Visibility.Visible : Visibility.Collapsed;
            var strokeColor = isSelected
                ? ResolveAdaptiveSelectionStrokeColor(region)
                : Color.FromArgb(0x00, 0x00, 0x00, 0x00);
            SetSelectionPathStroke(visual.SelectionPath, strokeColor);
            UpdateSnapshotHandleVisuals(region, visual, isSelected);
        }
    }

    /// <summary>
    /// Picks an outline colour contrasting with the screen at the centre of the region's bounding
    /// box, converted to global pixels.
    /// </summary>
    private Color ResolveAdaptiveSelectionStrokeColor(FocusRegion region)
    {
        var pointsInDip = region.PolygonPoints.Select(ToPoint).ToList();
        if (pointsInDip.Count == 0)
        {
            return FixedSelectionStrokeBrush.Color;
        }

        var bounds = ResolvePolygonBounds(pointsInDip);
        var anchorDip = bounds.IsEmpty
            ? (pointsInDip.Count > 0 ? pointsInDip[0] : new Point())
            : new Point(bounds.Left + (bounds.Width / 2.0), bounds.Top + (bounds.Height / 2.0));
        return AdaptiveDashColorResolver.ResolveContrastColor(_windowDipToGlobalPixels(anchorDip), 204, 204, 24);
    }

    /// <summary>
    /// Reuses an unfrozen solid brush by changing its colour instead of allocating one per call; a
    /// frozen or other brush is replaced.
    /// </summary>
    private static void SetSelectionPathStroke(Path path, Color color)
    {
        if (color.A == 0)
        {
            path.Stroke = TransparentSelectionStrokeBrush;
            return;
        }

        if (path.Stroke is SolidColorBrush { IsFrozen: false } mutableBrush)
        {
            if (mutableBrush.Color != color)
            {
                mutableBrush.Color = color;
            }
            return;
        }

        path.Stroke = new SolidColorBrush(color);
    }

    /// <summary>
    /// Throttle shared by the preview, hover and drag paths: the first sample renders, and later
    /// ones render when a frame interval has passed or the pointer moved 1.5 DIPs since the last
    /// render. A 1 DIP move 5 ms later is skipped; a 2 DIP move draws at once.
    /// </summary>
    private static bool ShouldRefreshSelectionVisual(
        ref DateTime lastRenderUtc,
        ref Point lastRenderPoint,
        ref bool hasSample,
        Point samplePoint)
    {
        var nowUtc = DateTime.UtcNow;
        if (!hasSample)
        {
            hasSample = true;
            lastRenderUtc = nowUtc;
            lastRenderPoint = samplePoint;
            return true;
        }

        var elapsed = nowUtc - lastRenderUtc;
        var deltaX = samplePoint.X - lastRenderPoint.X;
        var deltaY = samplePoint.Y - lastRenderPoint.Y;
        var movedEnough = (deltaX * deltaX) + (deltaY * deltaY) >= 2.25; // 1.5 DIPs

        if (elapsed >= SelectionFrameInterval || movedEnough)
        {
            lastRenderUtc = nowUtc;
            lastRenderPoint = samplePoint;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Snapshots show their outline whenever selected; other modes show it only while both selected
    /// and hovered.
    /// </summary>
    private bool ShouldShowSelectionOutline(Guid regionId, FocusMode mode, bool isSelected)
    {
        if (!isSelected)
        {
            return false;
        }

        if (mode == FocusMode.Snapshot)
        {
            return true;
        }

        return _hoveredRegionId is Guid hoveredId &&
               hoveredId == regionId &&
               mode is FocusMode.Blur or FocusMode.Spotlight or FocusMode.Mask;
    }

    /// <summary>
    /// The percent label is shown only for an active Blur or Spotlight tool on a visible layer; its
    /// text is refreshed on every call.
    /// </summary>
    private void ApplyBlurIndicatorVisibility()
    {
        var shouldShow = _isActive &&
                         _isLayerVisible &&
                         _activeMode is FocusMode.Blur or FocusMode.Spotlight;
        _blurIndicatorHost.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        _blurIndicatorText.Text = $"{_activeBlurPercent}%";
    }

    /// <summary>
    /// Nothing is shown until a pointer position has been recorded; the Shift state is read live
    /// from the keyboard.
    /// </summary>
    private void UpdateMagnifierVisual()
    {
        if (!_hasPointerSample)
        {
            _magnifier.Hide();
            return;
        }

        _magnifier.Update(
            ScreenshotMode.Printscreen,
            ResolveMagnifierPhase(),
            _lastPointerGlobalPixels,
            Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
    }

    private void SuppressMagnifierForFocusCapture()
    {
        _magnifier.SuppressFor(FocusCaptureMagnifierSuppressDuration);
    }

    /// <summary>
    /// Clears selection and hover and hides the preview and suggestion shapes, then forces layout
    /// and waits on the dispatcher at Render priority so these changes are applied before a capture
    /// reads the screen.
    /// </summary>
    private void FlushFocusCaptureVisuals()
    {
        _selectedRegionId = null;
        _hoveredRegionId = null;
        _previewPath.Visibility = Visibility.Collapsed;
        _firstVertexMarker.Visibility = Visibility.Collapsed;
        HideSuggestedTarget();
        UpdateSelectionVisuals();
        _layer.UpdateLayout();
        _layer.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
    }

    /// <summary>
    /// async void matches the timer event signature; exceptions other than cancellation are caught
    /// and logged inside the refresh.
    /// </summary>
    private async void OnLiveBlurRefreshTimerTick(object? sender, EventArgs e)
    {
        await RefreshLiveBlurFramesAsync(cancelInFlight: false);
    }

    /// <summary>
    /// Starts or stops the periodic live-blur timer. It runs only with auto refresh on, the layer
    /// visible and at least one Blur or Spotlight region; otherwise it stops, drops any pending
    /// request and cancels a refresh in flight. immediate also starts a refresh now, cancelling one
    /// already running.
    /// </summary>
    private void UpdateLiveBlurRefreshState(bool immediate = false)
    {
        if (!_liveBlurAutoRefreshEnabled)
        {
            _liveBlurRefreshTimer.Stop();
            _liveBlurRefreshPending = false;
            _liveBlurRefreshCts?.Cancel();
            return;
        }

        var hasLiveBlurRegions = _isLayerVisible &&
                                 _regions.Any(region => region.Mode is FocusMode.Blur or FocusMode.Spotlight);
        if (!hasLiveBlurRegions)
        {
            _liveBlurRefreshTimer.Stop();
            _liveBlurRefreshPending = false;
            _liveBlurRefreshCts?.Cancel();
            return;
        }

        var desiredInterval = TimeSpan.FromMilliseconds(ResolveLiveBlurRefreshIntervalMs());
        if (_liveBlurRefreshTimer.Interval != desiredInterval)
        {
            _liveBlurRefreshTimer.Interval = desiredInterval;
        }

        if (!_liveBlurRefreshTimer.IsEnabled)
        {
            _liveBlurRefreshTimer.Start();
        }

        if (immediate)
        {
            _ = RefreshLiveBlurFramesAsync(cancelInFlight: true);
        }
    }

    /// <summary>
    /// Chooses the active interval while a shape, an armed drag or a drag is in progress.
    /// </summary>
    private int ResolveLiveBlurRefreshIntervalMs()
    {
        var interacting = _isCreating || _isDragging || _isDragPending;
        return interacting ? LiveBlurActiveRefreshIntervalMs : LiveBlurIdleRefreshIntervalMs;
    }

    /// <summary>
    /// Captures fresh monitor frames for all Blur and Spotlight regions and applies them. Only one
    /// run is active at a time: a call during a run sets the pending flag, optionally cancelling
    /// the run, and the loop repeats while the flag is set and the layer visible. Each pass hides
    /// the overlay on the UI thread, captures on a worker thread, applies on the UI thread and
    /// restores visibility in finally.
    /// </summary>
    private async Task RefreshLiveBlurFramesAsync(bool cancelInFlight)
    {
        if (!_isLayerVisible)
        {
            return;
        }

        if (_isLiveBlurRefreshInProgress)
        {
            _liveBlurRefreshPending = true;
            if (cancelInFlight)
            {
                _liveBlurRefreshCts?.Cancel();
            }
            return;
        }

        var hasLiveBlurRegions = _regions.Any(region => region.Mode is FocusMode.Blur or FocusMode.Spotlight);
        if (!hasLiveBlurRegions)
        {
            return;
        }

        do
        {
            _liveBlurRefreshPending = false;
            using var refreshCts = new CancellationTokenSource();
            _liveBlurRefreshCts = refreshCts;
            _isLiveBlurRefreshInProgress = true;

            object? captureIsolationToken = null;

            try
            {
                // One capture per distinct monitor, however many regions share it.
                var monitorBounds = _regions
                    .Where(region => region.Mode is FocusMode.Blur or FocusMode.Spotlight)
                    .Select(region => region.MonitorBounds)
                    .Distinct()
                    .ToList();
                if (monitorBounds.Count == 0)
                {
                    return;
                }

                // Isolation changes WPF visibility, so it runs on the dispatcher; the token is
                // kept for the finally block.
                await _layer.Dispatcher.InvokeAsync(() =>
                {
                    captureIsolationToken = BeginLiveBlurCaptureIsolation();
                }, DispatcherPriority.Render);

                refreshCts.Token.ThrowIfCancellationRequested();

                // Capturing runs on the thread pool so the UI thread stays free; the token stops
                // it between monitors.
                var framesByMonitor = await Task.Run(
                    () => CaptureLiveBlurFrames(monitorBounds, refreshCts.Token),
                    refreshCts.Token);

                // A cancelled or empty pass skips applying; continue still runs finally and then
                // the loop condition.
                if (refreshCts.IsCancellationRequested || framesByMonitor.Count == 0)
                {
                    continue;
                }

                await _layer.Dispatcher.InvokeAsync(
                    () => ApplyLiveBlurFrames(framesByMonitor),
                    DispatcherPriority.Render);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Other failures are logged with throttling; the loop still runs again if a
                // request is pending.
                LogLiveBlurRefreshFailure(ex);
            }
            finally
            {
                if (captureIsolationToken is not null)
                {
                    await _layer.Dispatcher.InvokeAsync(
                        () => EndLiveBlurCaptureIsolation(captureIsolationToken),
                        DispatcherPriority.Render);
                }

                // Clears the shared source only if it still belongs to this pass; the using
                // declaration disposes it when the pass ends.
                if (ReferenceEquals(_liveBlurRefreshCts, refreshCts))
                {
                    _liveBlurRefreshCts = null;
                }

                _isLiveBlurRefreshInProgress = false;
            }
        }
        while (_liveBlurRefreshPending && _isLayerVisible);
    }

    /// <summary>
    /// Runs off the UI thread. Captures each monitor in turn, checking cancellation between
    /// monitors; a monitor that fails is logged and left out, so the result may be partial.
    /// </summary>
    private Dictionary<FocusMonitorBounds, LiveBlurFrameData> CaptureLiveBlurFrames(
        IReadOnlyCollection<FocusMonitorBounds> monitorBoundsByRegion,
        CancellationToken cancellationToken)
    {
        var frames = new Dictionary<FocusMonitorBounds, LiveBlurFrameData>();
        foreach (var bounds in monitorBoundsByRegion)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var frame = CaptureMonitorFrameData(bounds);
                if (frame is null)
                {
                    continue;
                }

                frames[bounds] = frame;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogLiveBlurRefreshFailure(ex);
            }
        }

        return frames;
    }

    /// <summary>
    /// Builds one frozen 96-DPI premultiplied BGRA bitmap per monitor from the raw pixels and sets
    /// it as the source of each Blur and Spotlight visual on that monitor; clips and blur effects
    /// set by RenderRegion are kept.
    /// </summary>
    private void ApplyLiveBlurFrames(IReadOnlyDictionary<FocusMonitorBounds, LiveBlurFrameData> framesByMonitor)
    {
        if (!_isLayerVisible || framesByMonitor.Count == 0)
        {
            return;
        }

        var monitorImages = new Dictionary<FocusMonitorBounds, BitmapSource>(framesByMonitor.Count);
        foreach (var frame in framesByMonitor)
        {
            var data = frame.Value;
            var bitmap = BitmapSource.Create(
                data.Width,
                data.Height,
                96,
                96,
                System.Windows.Media.PixelFormats.Pbgra32,
                null,
                data.Pixels,
                data.Stride);
            if (bitmap.CanFreeze)
            {
                bitmap.Freeze();
            }

            monitorImages[frame.Key] = bitmap;
        }

        foreach (var region in _regions)
        {
            if (region.Mode is not (FocusMode.Blur or FocusMode.Spotlight))
            {
                continue;
            }

            if (!_visualById.TryGetValue(region.Id, out var visual) ||
                !monitorImages.TryGetValue(region.MonitorBounds, out var monitorImage))
            {
                continue;
            }

            visual.BlurImage.Source = monitorImage;
            if (visual.BlurImage.Visibility != Visibility.Visible)
            {
                visual.BlurImage.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Sizes the image to the whole monitor rect in DIPs, stretches the frame into it, and applies
    /// a quality-biased blur and a copy of the clip geometry.
    /// </summary>
    private static void ConfigureBlurImageVisual(
        System.Windows.Controls.Image image,
        Rect monitorRectDip,
        Geometry clip,
        double blurRadius)
    {
        image.Width = monitorRectDip.Width;
        image.Height = monitorRectDip.Height;
        Canvas.SetLeft(image, monitorRectDip.Left);
        Canvas.SetTop(image, monitorRectDip.Top);
        image.Stretch = Stretch.Fill;
        image.Effect = new BlurEffect
        {
            Radius = blurRadius,
            RenderingBias = RenderingBias.Quality
        };
        image.Clip = clip.Clone();

        if (image.Visibility != Visibility.Visible)
        {
            image.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Logs at most once every two seconds; failures in between are dropped.
    /// </summary>
    private void LogLiveBlurRefreshFailure(Exception exception)
    {
        var now = DateTime.UtcNow;
        if (now - _lastLiveBlurRefreshErrorUtc < TimeSpan.FromSeconds(2))
        {
            return;
        }

        _lastLiveBlurRefreshErrorUtc = now;
        AppLogger.Error("Focus live blur refresh failed.", exception);
    }

    /// <summary>
    /// All canvas elements of one region; RenderRegion decides which are visible for its mode.
    /// </summary>
    private sealed record FocusVisual(
        System.Windows.Controls.Image BlurImage,
        System.Windows.Controls.Image SnapshotImage,
        Path MaskPath,
        Path DimPath,
        Path SelectionPath,
        IReadOnlyDictionary<SnapshotResizeHandle, Rectangle> SnapshotHandles);

    /// <summary>
    /// One undo or redo entry: deep-cloned regions, the selection and the ZOrder counter.
    /// </summary>
    private sealed record FocusSnapshot(
        IReadOnlyList<FocusRegion> Regions,
        Guid? SelectedRegionId,
        int NextZOrder);

    /// <summary>
    /// Raw captured pixels of one monitor, with Stride bytes per row.
    /// </summary>
    private sealed record LiveBlurFrameData(
        int Width,
        int Height,
        int Stride,
        byte[] Pixels);

    /// <summary>
    /// An element and its visibility from before capture isolation hid it.
    /// </summary>
    private sealed record LiveBlurCaptureIsolationEntry(
        UIElement Element,
        Visibility Visibility);

    /// <summary>
    /// Restore data passed around as an untyped token; CaptureSuppressed records whether
    /// suppression was requested, so the end step releases only what the start step took.
    /// </summary>
    private sealed record LiveBlurCaptureIsolationSnapshot(
        IReadOnlyList<LiveBlurCaptureIsolationEntry> Entries,
        bool CaptureSuppressed);

    /// <summary>
    /// Suppresses the magnifier, asks the host to suppress capture, collapses the whole layer and
    /// forces a render, then also collapses the dim paths and any visible preview or suggestion
    /// shapes, recording each prior visibility. Runs on the layer's dispatcher.
    /// </summary>
    private object? BeginLiveBlurCaptureIsolation()
    {
        SuppressMagnifierForFocusCapture();
        _setCaptureSuppressed?.Invoke(true);

        var entries = new List<LiveBlurCaptureIsolationEntry>
        {
            new(_layer, _layer.Visibility)
        };

        _layer.Visibility = Visibility.Collapsed;
        _layer.UpdateLayout();
        _layer.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

        foreach (var region in _regions)
        {
            if (region.Mode is not (FocusMode.Blur or FocusMode.Spotlight))
            {
                continue;
            }

            if (!_visualById.TryGetValue(region.Id, out var visual))
            {
                continue;
            }

            entries.Add(new LiveBlurCaptureIsolationEntry(visual.DimPath, visual.DimPath.Visibility));
            visual.DimPath.Visibility = Visibility.Collapsed;
        }

        if (_previewPath.Visibility == Visibility.Visible)
        {
            entries.Add(new LiveBlurCaptureIsolationEntry(_previewPath, _previewPath.Visibility));
            _previewPath.Visibility = Visibility.Collapsed;
        }

        if (_firstVertexMarker.Visibility == Visibility.Visible)
        {
            entries.Add(new LiveBlurCaptureIsolationEntry(_firstVertexMarker, _firstVertexMarker.Visibility));
            _firstVertexMarker.Visibility = Visibility.Collapsed;
        }

        if (_suggestedOuterBorder.Visibility == Visibility.Visible)
        {
            entries.Add(new LiveBlurCaptureIsolationEntry(_suggestedOuterBorder, _suggestedOuterBorder.Visibility));
            _suggestedOuterBorder.Visibility = Visibility.Collapsed;
        }

        if (_suggestedInnerBorder.Visibility == Visibility.Visible)
        {
            entries.Add(new LiveBlurCaptureIsolationEntry(_suggestedInnerBorder, _suggestedInnerBorder.Visibility));
            _suggestedInnerBorder.Visibility = Visibility.Collapsed;
        }

        return new LiveBlurCaptureIsolationSnapshot(entries, CaptureSuppressed: _setCaptureSuppressed is not null);
    }

    /// <summary>
    /// Restores the recorded visibilities in order, the layer first, and releases capture
    /// suppression only if it was requested; any other token is ignored.
    /// </summary>
    private void EndLiveBlurCaptureIsolation(object? token)
    {
        if (token is not LiveBlurCaptureIsolationSnapshot snapshot)
        {
            return;
        }

        foreach (var entry in snapshot.Entries)
        {
            entry.Element.Visibility = entry.Visibility;
        }

        if (snapshot.CaptureSuppressed)
        {
            _setCaptureSuppressed?.Invoke(false);
        }
    }

    /// <summary>
    /// Captures the monitor into a 32-bit premultiplied ARGB bitmap and copies its locked pixels
    /// into a managed array, whose byte order matches WPF's Pbgra32. A 1920×1080 monitor with a
    /// 7680-byte stride gives 8,294,400 bytes. Empty bounds or a failed capture return null.
    /// </summary>
    private LiveBlurFrameData? CaptureMonitorFrameData(FocusMonitorBounds bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return null;
        }

        using var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppPArgb);
        var region = new ScreenshotRegion(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        if (!_screenCaptureService.TryCaptureRegionBitmap(region, bitmap))
        {
            return null;
        }

        var lockRect = new System.Drawing.Rectangle(0, 0, bounds.Width, bounds.Height);
        var data = bitmap.LockBits(lockRect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            var stride = data.Stride;
            var byteCount = Math.Abs(stride) * bounds.Height;
            var pixels = new byte[byteCount];
            Marshal.Copy(data.Scan0, pixels, 0, byteCount);
            return new LiveBlurFrameData(bounds.Width, bounds.Height, stride, pixels);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// Maps controller state to the magnifier phase: drawing a shape, adjusting a region, waiting
    /// for a click, or inactive when interaction is off or the layer hidden.
    /// </summary>
    private CaptureMagnifierPhase ResolveMagnifierPhase()
    {
        if (!IsInteractionEnabled() || !_isLayerVisible)
        {
            return CaptureMagnifierPhase.Inactive;
        }

        if (_isCreating)
        {
            return CaptureMagnifierPhase.DraggingSelection;
        }

        if (_isDragging || _isDragPending)
        {
            return CaptureMagnifierPhase.AdjustingSelection;
        }

        return CaptureMagnifierPhase.AwaitingFirstClick;
    }

    /// <summary>
    /// Pushes an entry and trims to MaxHistory. The stack enumerates newest first, so Reverse gives
    /// oldest first, Skip(1) drops the oldest, and pushing in that order rebuilds the stack: 31
    /// entries become 30 with the same top.
    /// </summary>
    private void PushUndoSnapshot(FocusSnapshot snapshot)
    {
        _undoStack.Push(snapshot);
        while (_undoStack.Count > MaxHistory)
        {
            // Stack does not expose index removal. Rebuild to keep LIFO contract.
            var asList = _undoStack.Reverse().Skip(1).ToList();
            _undoStack.Clear();
            foreach (var item in asList)
            {
                _undoStack.Push(item);
            }
        }

        HistoryEntryRecorded?.Invoke();
    }

    /// <summary>
    /// Deep-clones all regions. With beforeCurrentState during a drag, the selected region's
    /// polygon is replaced by its press-time copy, making the entry the state before the move.
    /// </summary>
    private FocusSnapshot CaptureSnapshot(bool beforeCurrentState = false)
    {
        return new FocusSnapshot(
            (beforeCurrentState && _dragStartPolygonById.Count > 0 && _selectedRegionId is Guid selectedId)
                ? _regions.Select(region => CloneRegionWithPolygonOverride(region, selectedId, _dragStartPolygonById)).ToList()
                : _regions.Select(CloneRegion).ToList(),
            _selectedRegionId,
            _nextZOrder);
    }

    /// <summary>
    /// Deep copy, so exported history does not share regions with the stacks.
    /// </summary>
    private static FocusBulkState ConvertSnapshotToBulkState(FocusSnapshot snapshot)
    {
        return new FocusBulkState(
            snapshot.Regions.Select(CloneRegion).ToList(),
            snapshot.SelectedRegionId,
            snapshot.NextZOrder);
    }

    /// <summary>
    /// Deep copy, so imported history does not share regions with the caller's state.
    /// </summary>
    private static FocusSnapshot ConvertBulkStateToSnapshot(FocusBulkState state)
    {
        return new FocusSnapshot(
            state.Regions.Select(CloneRegion).ToList(),
            state.SelectedRegionId,
            state.NextZOrder);
    }

    /// <summary>
    /// Replaces the live state with a snapshot: stops pending captures, detaches every visual,
    /// re-adds cloned regions in ZOrder order and renders them, with new monitor captures for Blur
    /// and Spotlight and deferred captures for snapshots lacking pixels. Drag and creation state
    /// are reset; selection and the ZOrder counter come from the snapshot.
    /// </summary>
    private void RestoreSnapshot(FocusSnapshot snapshot)
    {
        CancelAllPendingCaptures();
        _regions.Clear();
        foreach (var visuals in _visualById.Values)
        {
            _layer.Children.Remove(visuals.BlurImage);
            _layer.Children.Remove(visuals.SnapshotImage);
            _layer.Children.Remove(visuals.MaskPath);
            _layer.Children.Remove(visuals.DimPath);
            _layer.Children.Remove(visuals.SelectionPath);
            foreach (var handle in visuals.SnapshotHandles.Values)
            {
                _layer.Children.Remove(handle);
            }
        }

        _visualById.Clear();

        foreach (var restored in snapshot.Regions.OrderBy(region => region.ZOrder))
        {
            var cloned = CloneRegion(restored);
            if (cloned.Mode == FocusMode.Snapshot)
            {
                NormalizeSnapshotRegion(cloned);
            }
            _regions.Add(cloned);
            RenderRegion(
                cloned,
                refreshSnapshot: cloned.Mode is FocusMode.Blur or FocusMode.Spotlight,
                allowCapture: true);
            if (cloned.Mode == FocusMode.Snapshot && cloned.SnapshotPngBytes is null)
            {
                ScheduleDeferredCreationCapture(cloned, copyToClipboard: false);
            }
        }

        _selectedRegionId = snapshot.SelectedRegionId;
        _hoveredRegionId = null;
        _nextZOrder = snapshot.NextZOrder;
        _isDragging = false;
        _isDragPending = false;
        _dragStartPolygonById.Clear();
        CancelCreation();
        UpdateSelectionVisuals();
        UpdateLiveBlurRefreshState(immediate: true);
    }

    /// <summary>
    /// Deep copy: points and PNG bytes are new instances, so history entries share no mutable data
    /// with live regions. The id is kept.
    /// </summary>
    private static FocusRegion CloneRegion(FocusRegion source)
    {
        return new FocusRegion
        {
            Id = source.Id,
            Mode = source.Mode,
            PolygonPoints = source.PolygonPoints.Select(point => new FocusPoint(point.X, point.Y)).ToList(),
            MonitorId = source.MonitorId,
            MonitorBounds = source.MonitorBounds,
            BlurPercent = source.BlurPercent,
            MaskColor = source.MaskColor,
            SnapshotPngBytes = source.SnapshotPngBytes?.ToArray(),
            SnapshotX = source.SnapshotX,
            SnapshotY = source.SnapshotY,
            SnapshotWidth = source.SnapshotWidth,
            SnapshotHeight = source.SnapshotHeight,
            SnapshotAlpha = source.SnapshotAlpha,
            SnapshotOriginalWidth = source.SnapshotOriginalWidth,
            SnapshotOriginalHeight = source.SnapshotOriginalHeight,
            SnapshotTransformEnabled = source.SnapshotTransformEnabled,
            CreationTimeUtc = source.CreationTimeUtc,
            ZOrder = source.ZOrder
        };
    }

    /// <summary>
    /// For the dragged region the clone takes the press-time points, and a transformable snapshot
    /// also has its rect rebuilt from their bounds, so rect and polygon agree in the undo entry.
    /// </summary>
    private static FocusRegion CloneRegionWithPolygonOverride(
        FocusRegion source,
        Guid selectedId,
        Dictionary<Guid, List<Point>> polygonOverride)
    {
        if (source.Id == selectedId && polygonOverride.TryGetValue(selectedId, out var points))
        {
            var clone = CloneRegion(source);
            clone.PolygonPoints = points.Select(ToFocusPoint).ToList();
            if (clone.Mode == FocusMode.Snapshot)
            {
                if (IsSnapshotTransformEnabled(clone) && points.Count > 0)
                {
                    ApplySnapshotRect(clone, ResolvePolygonBounds(points));
                }

                NormalizeSnapshotRegion(clone);
            }
            return clone;
        }

        return CloneRegion(source);
    }

    private static double Distance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// With orthogonal lock, keeps the axis of larger movement from the last vertex and copies the
    /// other coordinate: last (10,10) and candidate (50,20) give (50,10), and ties favour
    /// horizontal. Without a vertex the point is returned unchanged.
    /// </summary>
    private Point GetConstrainedCreationPoint(Point candidate, bool lockOrthogonal)
    {
        if (!lockOrthogonal || _creationPoints.Count == 0)
        {
            return candidate;
        }

        var reference = _creationPoints[^1];
        var deltaX = Math.Abs(candidate.X - reference.X);
        var deltaY = Math.Abs(candidate.Y - reference.Y);

        if (deltaX >= deltaY)
        {
            return new Point(candidate.X, reference.Y);
        }

        return new Point(reference.X, candidate.Y);
    }

    /// <summary>
    /// Closed, filled figure through the points in order, frozen before return; an empty list gives
    /// an empty geometry.
    /// </summary>
    private static StreamGeometry BuildPolygonGeometry(IEnumerable<FocusPoint> points)
    {
        var values = points.Select(ToPoint).ToList();
        var geometry = new StreamGeometry();
        if (values.Count == 0)
        {
            return geometry;
        }

        using (var context = geometry.Open())
        {
            context.BeginFigure(values[0], isFilled: true, isClosed: true);
            for (int i = 1; i < values.Count; i++)
            {
                context.LineTo(values[i], isStroked: true, isSmoothJoin: true);
            }
        }

        geometry.Freeze();
        return geometry;
    }

    private static Point ToPoint(FocusPoint point) => new(point.X, point.Y);
    private static FocusPoint ToFocusPoint(Point point) => new(point.X, point.Y);
    private static FocusPoint ToFocusPoint(FocusPoint point) => point;

    /// <summary>
    /// Captures a whole monitor in global pixels with the overlay suppressed and decodes it;
    /// returns null on empty bounds or a failed capture.
    /// </summary>
    private BitmapSource? CaptureMonitorSnapshot(FocusMonitorBounds bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return null;
        }

        var region = new ScreenshotRegion(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        if (!TryCaptureCleanRegionPng(region, out var pngBytes))
        {
            return null;
        }

        return CreateBitmapSourceFromPngBytes(pngBytes);
    }

    /// <summary>
    /// Suppression is released in finally, even if the capture throws. pngBytes is an empty array,
    /// not null, when the region is invalid.
    /// </summary>
    private bool TryCaptureCleanRegionPng(ScreenshotRegion region, out byte[] pngBytes)
    {
        pngBytes = [];
        if (!region.IsValid)
        {
            return false;
        }

        _setCaptureSuppressed?.Invoke(true);
        try
        {
            WaitForCleanFocusCaptureSettle();
            return _screenCaptureService.TryCaptureRegion(region, out pngBytes);
        }
        finally
        {
            _setCaptureSuppressed?.Invoke(false);
        }
    }

    /// <summary>
    /// Blocks the UI thread for about 40 ms between two dispatcher flushes, giving the suppressed
    /// overlay time to be redrawn before pixels are read.
    /// </summary>
    private void WaitForCleanFocusCaptureSettle()
    {
        _layer.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
        Thread.Sleep(40);
        _layer.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Copies the decoded image into a standalone Bitmap so it stays usable after the stream is
    /// disposed.
    /// </summary>
    private static Bitmap? TryLoadBitmapFromPng(byte[] pngBytes)
    {
        if (pngBytes.Length == 0)
        {
            return null;
        }

        using var ms = new MemoryStream(pngBytes);
        using var image = System.Drawing.Image.FromStream(ms);
        return new Bitmap(image);
    }

    /// <summary>
    /// Copies a sampleSize square around the point from the screen and returns its integer mean
    /// colour, fully opaque. With sampleSize 5 the square starts 2 pixels left of and above the
    /// point and averages 25 pixels.
    /// </summary>
    private static System.Drawing.Color SampleAverageColor(System.Drawing.Point center, int sampleSize)
    {
        var half = Math.Max(1, sampleSize / 2);
        var left = center.X - half;
        var top = center.Y - half;
        var width = Math.Max(1, sampleSize);
        var height = Math.Max(1, sampleSize);
        using var sample = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var gfx = Graphics.FromImage(sample))
        {
            gfx.CopyFromScreen(left, top, 0, 0, new System.Drawing.Size(width, height), CopyPixelOperation.SourceCopy);
        }

        long sumR = 0;
        long sumG = 0;
        long sumB = 0;
        long count = 0;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                var p = sample.GetPixel(x, y);
                sumR += p.R;
                sumG += p.G;
                sumB += p.B;
                count++;
            }
        }

        if (count == 0)
        {
            return System.Drawing.Color.Black;
        }

        return System.Drawing.Color.FromArgb(
            255,
            (int)Math.Clamp(sumR / count, 0, 255),
            (int)Math.Clamp(sumG / count, 0, 255),
            (int)Math.Clamp(sumB / count, 0, 255));
    }

    /// <summary>
    /// Cuts the polygon's pixels out of the screen: DIP vertices become monitor-relative pixels,
    /// their bounding box, floored and ceiled and clamped to the monitor, is captured, and the
    /// capture is redrawn through a polygon clip onto a transparent bitmap, so pixels outside the
    /// polygon stay transparent. Returns PNG bytes, or null on failure.
    /// </summary>
    private byte[]? BuildSnapshotPngBytes(FocusMonitorBounds monitorBounds, IReadOnlyList<Point> polygonDipPoints)
    {
        if (polygonDipPoints.Count < 3)
        {
            return null;
        }

        // With monitor left 1920, a vertex at global pixel (2000.4, 30.6) becomes (80.4, 30.6);
        // horizontal bounds 80.4..200.2 then give a crop from 80 to 201.
        var polygonPixels = polygonDipPoints
            .Select(_windowDipToGlobalPixels)
            .Select(point => new Point(point.X - monitorBounds.Left, point.Y - monitorBounds.Top))
            .ToList();
        var polygonBounds = ResolvePolygonBounds(polygonPixels);
        var cropLeft = (int)Math.Floor(polygonBounds.Left);
        var cropTop = (int)Math.Floor(polygonBounds.Top);
        var cropRight = (int)Math.Ceiling(polygonBounds.Right);
        var cropBottom = (int)Math.Ceiling(polygonBounds.Bottom);

        cropLeft = Math.Clamp(cropLeft, 0, monitorBounds.Width);
        cropTop = Math.Clamp(cropTop, 0, monitorBounds.Height);
        // The lower bounds keep the crop at least one pixel wide and high.
        cropRight = Math.Clamp(cropRight, cropLeft + 1, monitorBounds.Width);
        cropBottom = Math.Clamp(cropBottom, cropTop + 1, monitorBounds.Height);

        var cropWidth = cropRight - cropLeft;
        var cropHeight = cropBottom - cropTop;
        if (cropWidth <= 0 || cropHeight <= 0)
        {
            return null;
        }

        var snapshotRegion = new ScreenshotRegion(
            monitorBounds.Left + cropLeft,
            monitorBounds.Top + cropTop,
            cropWidth,
            cropHeight);
        if (!TryCaptureCleanRegionPng(snapshotRegion, out var sourcePngBytes))
        {
            return null;
        }

        using var sourceBitmap = TryLoadBitmapFromPng(sourcePngBytes);
        if (sourceBitmap is null)
        {
            return null;
        }

        using var cropped = new Bitmap(cropWidth, cropHeight, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(cropped))
        {
            graphics.Clear(System.Drawing.Color.Transparent);
            // SourceCopy with nearest-neighbour drawing copies pixels unchanged, and the clip
            // leaves the cleared transparent area outside the polygon.
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.SmoothingMode = SmoothingMode.None;
            graphics.PixelOffsetMode = PixelOffsetMode.None;
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;

            using var path = new GraphicsPath();
            // Vertices are rounded to whole pixels relative to the crop origin.
            var localPolygon = polygonPixels
                .Select(p => new PointF(
                    (float)Math.Round(p.X - cropLeft),
                    (float)Math.Round(p.Y - cropTop)))
                .ToArray();
            path.AddPolygon(localPolygon);
            graphics.SetClip(path, CombineMode.Replace);
            graphics.DrawImage(
                sourceBitmap,
                new System.Drawing.Rectangle(0, 0, cropWidth, cropHeight),
                new System.Drawing.Rectangle(0, 0, cropWidth, cropHeight),
                GraphicsUnit.Pixel);
        }

        using var output = new MemoryStream();
        cropped.Save(output, System.Drawing.Imaging.ImageFormat.Png);
        return output.ToArray();
    }

    /// <summary>
    /// OnLoad decodes the whole image before the stream is disposed, and freezing lets the frame be
    /// shared. Null or empty input returns null.
    /// </summary>
    private static BitmapSource? CreateBitmapSourceFromPngBytes(byte[]? pngBytes)
    {
        if (pngBytes is null || pngBytes.Length == 0)
        {
            return null;
        }

        using var ms = new MemoryStream(pngBytes);
        var decoder = new PngBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0)
        {
            return null;
        }

        var frame = decoder.Frames[0];
        if (frame.CanFreeze)
        {
            frame.Freeze();
        }

        return frame;
    }

    /// <summary>
    /// Axis-aligned box around the points, or Rect.Empty for none; a single point gives a zero-size
    /// rect.
    /// </summary>
    private static Rect ResolvePolygonBounds(IReadOnlyList<Point> points)
    {
        if (points.Count == 0)
        {
            return Rect.Empty;
        }

        var minX = points.Min(p => p.X);
        var minY = points.Min(p => p.Y);
        var maxX = points.Max(p => p.X);
        var maxY = points.Max(p => p.Y);
        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }

    /// <summary>
    /// Global-pixel rect of the window under the point, or of the monitor containing it when no
    /// window qualifies.
    /// </summary>
    private Rect ResolveSuggestedSelection(Point globalPoint)
    {
        if (TryGetWindowBounds(globalPoint, out var bounds))
        {
            return bounds;
        }

        var monitor = System.Windows.Forms.Screen.FromPoint(
            new System.Drawing.Point((int)Math.Round(globalPoint.X), (int)Math.Round(globalPoint.Y)));
        return new Rect(monitor.Bounds.Left, monitor.Bounds.Top, monitor.Bounds.Width, monitor.Bounds.Height);
    }

    /// <summary>
    /// Lists top-level windows, then returns the first in enumeration order that is visible,
    /// belongs to another process, is at least 24×24 pixels, contains the point and lies on a
    /// single monitor.
    /// </summary>
    private bool TryGetWindowBounds(Point globalPoint, out Rect windowRect)
    {
        windowRect = Rect.Empty;
        var windows = new List<IntPtr>();
        NativeMethods.EnumWindows((handle, _) =>
        {
            windows.Add(handle);
            return true;
        }, IntPtr.Zero);

        foreach (var hWnd in windows)
        {
            if (!NativeMethods.IsWindowVisible(hWnd))
            {
                continue;
            }

            _ = NativeMethods.GetWindowThreadProcessId(hWnd, out var processId);
            if (processId == _currentProcessId)
            {
                continue;
            }

            if (!NativeMethods.GetWindowRect(hWnd, out var rect))
            {
                continue;
            }

            var candidate = new Rect(rect.Left, rect.Top, Math.Max(0, rect.Right - rect.Left), Math.Max(0, rect.Bottom - rect.Top));
            if (candidate.Width < 24 || candidate.Height < 24)
            {
                continue;
            }

            if (!candidate.Contains(globalPoint))
            {
                continue;
            }

            if (!IsSingleMonitorWindow(candidate))
            {
                continue;
            }

            windowRect = candidate;
            return true;
        }

        return false;
    }

    /// <summary>
    /// True only when the rect overlaps exactly one monitor with positive area; monitors that
    /// merely touch an edge do not count.
    /// </summary>
    private static bool IsSingleMonitorWindow(Rect candidate)
    {
        var intersectionCount = 0;
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            var monitorRect = new Rect(screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height);
            var intersection = Rect.Intersect(candidate, monitorRect);
            if (intersection.IsEmpty || intersection.Width <= 0 || intersection.Height <= 0)
            {
                continue;
            }

            intersectionCount++;
            if (intersectionCount > 1)
            {
                return false;
            }
        }

        return intersectionCount == 1;
    }

    /// <summary>
    /// Draws a double border around a global-pixel rect converted to DIPs: the light outer one on
    /// the edge and the dark inner one 1.5 DIPs inside. A rect of 1 unit or less in either
    /// dimension hides it.
    /// </summary>
    private void ShowSuggestedTarget(Rect suggestedGlobalRect)
    {
        if (suggestedGlobalRect.Width <= 1 || suggestedGlobalRect.Height <= 1)
        {
            HideSuggestedTarget();
            return;
        }

        var windowRect = _globalPixelRectToWindowDip(suggestedGlobalRect);
        if (windowRect.Width <= 1 || windowRect.Height <= 1)
        {
            HideSuggestedTarget();
            return;
        }

        ApplyBorder(_suggestedOuterBorder, windowRect, inset: 0);
        ApplyBorder(_suggestedInnerBorder, windowRect, inset: SelectionVisualMinimumDelta);
        _suggestedOuterBorder.Visibility = Visibility.Visible;
        _suggestedInnerBorder.Visibility = Visibility.Visible;
    }

    private void HideSuggestedTarget()
    {
        _suggestedOuterBorder.Visibility = Visibility.Collapsed;
        _suggestedInnerBorder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Insets all four sides: a 100×50 rect with inset 1.5 becomes 97×47 placed at left + 1.5 and
    /// top + 1.5, and neither size drops below 1.
    /// </summary>
    private static void ApplyBorder(Rectangle rectangle, Rect rect, double inset)
    {
        rectangle.Width = Math.Max(1, rect.Width - (inset * 2));
        rectangle.Height = Math.Max(1, rect.Height - (inset * 2));
        Canvas.SetLeft(rectangle, rect.Left + inset);
        Canvas.SetTop(rectangle, rect.Top + inset);
    }

    /// <summary>
    /// Empty or null bytes are skipped before touching the clipboard.
    /// </summary>
    private static void TryCopySnapshotToClipboard(byte[]? pngBytes)
    {
        if (pngBytes is null || pngBytes.Length == 0)
        {
            return;
        }

        try
        {
            ClipboardService.TryCopyImageBytes(pngBytes, filePath: null);
        }
        catch
        {
            // Best-effort clipboard copy only.
        }
    }

    /// <summary>
    /// Replaces any pending capture for the region with a 700 ms one-shot timer. Polygon and
    /// monitor are copied now, so a later move does not change what is captured. On firing, the
    /// region must still exist; selection is cleared and overlay visuals flushed, a snapshot still
    /// lacking pixels is captured and made a transformable rect, and the region is re-rendered.
    /// </summary>
    private void ScheduleDeferredCreationCapture(FocusRegion region, bool copyToClipboard = false)
    {
        CancelPendingCapture(region.Id);

        var regionId = region.Id;
        var monitorBounds = region.MonitorBounds;
        var polygonAtCreation = region.PolygonPoints.Select(ToPoint).ToList();

        var timer = new DispatcherTimer(DispatcherPriority.Background, _layer.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(CreationCaptureDelayMs)
        };

        // Stored so CancelPendingCapture, RemoveRegion and RestoreSnapshot can stop it before it
        // fires.
        _pendingCaptureByRegionId[regionId] = timer;
        timer.Tick += (_, _) =>
        {
            // Stopped and unregistered first, so the timer fires once and a missing region leaves
            // no entry behind.
            timer.Stop();
            _pendingCaptureByRegionId.Remove(regionId);

            if (!TryGetRegion(regionId, out var updatedRegion))
            {
                return;
            }

            FlushFocusCaptureVisuals();

            if (updatedRegion.Mode == FocusMode.Snapshot && updatedRegion.SnapshotPngBytes is null)
            {
                updatedRegion.SnapshotPngBytes = BuildSnapshotPngBytes(monitorBounds, polygonAtCreation);
                if (updatedRegion.SnapshotPngBytes is not null)
                {
                    var snapshotBounds = ResolvePolygonBounds(polygonAtCreation);
                    if (snapshotBounds.Width > 0 && snapshotBounds.Height > 0)
                    {
                        updatedRegion.SnapshotX = snapshotBounds.Left;
                        updatedRegion.SnapshotY = snapshotBounds.Top;
                        updatedRegion.SnapshotWidth = Math.Max(SnapshotMinWidth, snapshotBounds.Width);
                        updatedRegion.SnapshotHeight = Math.Max(SnapshotMinHeight, snapshotBounds.Height);
                        updatedRegion.SnapshotOriginalWidth = updatedRegion.SnapshotWidth;
                        updatedRegion.SnapshotOriginalHeight = updatedRegion.SnapshotHeight;
                        updatedRegion.SnapshotAlpha = Math.Clamp(updatedRegion.SnapshotAlpha, 0, 1);
                        updatedRegion.SnapshotTransformEnabled = true;
                        SyncSnapshotPolygon(updatedRegion);
                    }
                }

                if (copyToClipboard)
                {
                    TryCopySnapshotToClipboard(updatedRegion.SnapshotPngBytes);
                }
            }

            RenderRegion(
                updatedRegion,
                refreshSnapshot: updatedRegion.Mode is FocusMode.Blur or FocusMode.Spotlight,
                allowCapture: true);
            UpdateSelectionVisuals();
        };
        timer.Start();
    }

    /// <summary>
    /// Stops and forgets the region's pending capture, if any.
    /// </summary>
    private void CancelPendingCapture(Guid regionId)
    {
        if (!_pendingCaptureByRegionId.TryGetValue(regionId, out var timer))
        {
            return;
        }

        timer.Stop();
        _pendingCaptureByRegionId.Remove(regionId);
    }

    private void CancelAllPendingCaptures()
    {
        foreach (var timer in _pendingCaptureByRegionId.Values)
        {
            timer.Stop();
        }

        _pendingCaptureByRegionId.Clear();
    }

    /// <summary>
    /// Interaction is on with an active focus tool or in passive snapshot mode.
    /// </summary>
    private bool IsInteractionEnabled()
    {
        return _isActive || _allowPassiveSnapshotInteraction;
    }

    /// <summary>
    /// Encodes the source as a single-frame PNG.
    /// </summary>
    private static byte[]? EncodeBitmapSourceToPng(BitmapSource source)
    {
        if (source is null)
        {
            return null;
        }

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private enum SnapshotInteractionMode
    {
        None = 0,
        Dragging = 1,
        Resizing = 2
    }

    private enum SnapshotResizeHandle
    {
        None = 0,
        TopLeft = 1,
        Top = 2,
        TopRight = 3,
        Right = 4,
        BottomRight = 5,
        Bottom = 6,
        BottomLeft = 7,
        Left = 8
    }

    /// <summary>
    /// Win32 calls used to find a visible top-level window under the pointer.
    /// </summary>
    private static class NativeMethods
    {
        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lparam);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out NativeRect lpRect);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);
    }

    /// <summary>
    /// Matches the Win32 RECT layout filled by GetWindowRect, in screen pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
