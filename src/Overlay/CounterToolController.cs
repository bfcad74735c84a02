/*
 * Runs the numbered-counter annotation tool of a WPF overlay: each marker is a filled circle with
 * a number, an optional text label and any number of straight or bent arrows, all drawn on one
 * canvas. Pointer input is a small state machine: HandleMouseDown hit-tests and picks a drag mode,
 * HandleMouseMove applies offsets measured from the press point, and HandleMouseUp commits the
 * gesture, so the three must be called in that order for each press. The list of CounterAnnotation
 * models is the single source of truth; after a change, RefreshMarkerVisuals rebuilds brushes,
 * positions and z-order of the matching visuals from it. Undo and redo keep whole-list snapshots
 * taken before each change, and the bulk-state records let a host save and restore markers and
 * history. SetActive gates all input: while inactive, the pointer, wheel and delete handlers
 * return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using QuickPen.App;
using QuickPen.App.Application;
using QuickPen.App.Domain;
using QuickPen.App.Overlay.Shapes;

namespace QuickPen.App.Overlay;

/// <summary>
/// Owns the marker list, the per-marker visuals, the edit box session and the undo history; callers
/// reach the model only through the public methods, most of which end with RefreshMarkerVisuals.
/// </summary>
internal sealed class CounterToolController
{
    /// <summary>
    /// Reference radius for all scaling: ResolveCounterScale divides by it, so a radius of 18 gives
    /// scale 1 and a radius of 27 gives 1.5, a number font of 21 and a label font of 21.
    /// </summary>
    private const double DefaultCircleRadius = 18;
    /// <summary>
    /// Lower and upper bounds applied to the wheel resize, to ResolveMarkerRadius and to radii
    /// restored from snapshots or bulk state.
    /// </summary>
    private const double MinCircleRadius = 10;
    private const double MaxCircleRadius = 48;
    /// <summary>
    /// Each wheel notch with Shift changes the radius by this amount, whatever the size of the
    /// wheel delta.
    /// </summary>
    private const double CircleRadiusWheelStep = 1;
    /// <summary>
    /// Number font size at the reference radius; the drawn size is this times the counter scale.
    /// </summary>
    private const double DefaultCounterNumberFontSize = 14;
    /// <summary>
    /// Distance from the body center up to the top of the number text at the reference radius,
    /// scaled with the radius.
    /// </summary>
    private const double DefaultCounterNumberTopOffset = 10;
    /// <summary>
    /// Label and editor font size at the reference radius, scaled with the radius.
    /// </summary>
    private const double DefaultCounterLabelFontSize = 14;
    private const double LabelBodyEdgeGap = 10;
    /// <summary>
    /// Preview circle diameter and number size at the reference radius; both are scaled by
    /// ResolveCounterScale in UpdatePreviewVisual.
    /// </summary>
    private const double DefaultPreviewCircleDiameter = 44;
    private const double DefaultPreviewNumberFontSize = 18;
    /// <summary>
    /// Factor for the custom cursor circle and its number: at radius 18 the cursor is 36 × 1.4 =
    /// 50.4 wide and its number is 14 × 1.4 = 19.6.
    /// </summary>
    private const double CursorPreviewScaleFactor = 1.4;
    /// <summary>
    /// Radii for drawing the tip and body-arrow-start handles (tip) and the bend handle (control);
    /// HitTest accepts 4 more than each, so 12 and 13.
    /// </summary>
    private const double TipHandleRadius = 8;
    private const double ControlHandleRadius = 9;
    /// <summary>
    /// Distance the pointer must travel before a press counts as a drag; it is compared squared, so
    /// 64 against dx² + dy².
    /// </summary>
    private const double DragThreshold = 8;
    /// <summary>
    /// An arrow is only created or previewed when its tip lies at least this far beyond the body
    /// edge, that is, at least radius + 20 from the body center.
    /// </summary>
    private const double MinArrowVisibleLengthFromBodyEdge = 20;
    /// <summary>
    /// Drawn radius of the label drag handle; HitTest accepts up to 9.
    /// </summary>
    private const double LabelDragHandleRadius = 5;

    /// <summary>
    /// Receives every insert, reorder, remove and normalize of the marker list; this controller
    /// never writes marker numbers itself except when duplicating.
    /// </summary>
    private readonly CounterOrderingService _orderingService = new();
    /// <summary>
    /// Model list of all markers. Its order is not used for display; code that needs an order sorts
    /// by Number (HitTest highest first, snapshots and bulk state lowest first).
    /// </summary>
    private readonly List<CounterAnnotation> _markers = [];
    /// <summary>
    /// One visual group per marker id; SyncVisualCollection adds and removes entries so the keys
    /// always match the ids in _markers before RefreshMarkerVisuals reads them.
    /// </summary>
    private readonly Dictionary<Guid, CounterMarkerVisual> _visualById = [];
    /// <summary>
    /// Canvas that receives every marker visual and the four create-preview shapes.
    /// </summary>
    private readonly Canvas _counterLayer;
    private readonly Grid _previewRoot;
    private readonly Ellipse _previewCircle;
    private readonly TextBlock _previewNumberText;
    /// <summary>
    /// Host of the inline label editor; its Visibility is half of the IsTextEditingActive check.
    /// </summary>
    private readonly Border _editHost;
    private readonly TextBlock _editPrefixText;
    private readonly TextBox _editTextBox;
    /// <summary>
    /// Custom cursor element that follows the pointer and shows the number the next marker will
    /// get.
    /// </summary>
    private readonly FrameworkElement _cursorRoot;
    private readonly Ellipse _cursorCircle;
    private readonly TextBlock _cursorNumberText;
    /// <summary>
    /// Create-preview shapes owned by this class: a line and head for the arrow being dragged out,
    /// and a circle and number for the marker about to be placed.
    /// </summary>
    private readonly System.Windows.Shapes.Line _createPreviewLine;
    private readonly Polygon _createPreviewHead;
    private readonly Ellipse _createPreviewBodyCircle;
    private readonly TextBlock _createPreviewBodyNumber;
    /// <summary>
    /// History stacks of whole-list snapshots; a new entry clears the redo stack, and undo and redo
    /// move the current state to the other stack.
    /// </summary>
    private readonly Stack<CounterSnapshot> _undoStack = [];
    private readonly Stack<CounterSnapshot> _redoStack = [];
    /// <summary>
    /// Color given to new markers and to the previews until SetCurrentColor replaces it.
    /// </summary>
    private System.Drawing.Color _currentColor = System.Drawing.Color.FromArgb(255, 229, 57, 53);

    /// <summary>
    /// Marker currently selected, or null; its IsSelected flag is kept true while it is referenced
    /// here.
    /// </summary>
    private CounterAnnotation? _selectedMarker;
    /// <summary>
    /// Arrow of the selected marker that was last grabbed by its tip or bend handle; Delete removes
    /// this arrow instead of the marker.
    /// </summary>
    private Guid? _selectedArrowId;
    /// <summary>
    /// Arrow being dragged in MoveTip or MoveControl mode; cleared on mouse up.
    /// </summary>
    private Guid? _dragArrowId;
    /// <summary>
    /// Tip and bend positions of the pressed marker's arrows at press time; drags add the total
    /// pointer offset to these, so repeated moves never accumulate rounding drift.
    /// </summary>
    private readonly Dictionary<Guid, Point> _tipStartByArrowId = [];
    private readonly Dictionary<Guid, Point> _controlStartByArrowId = [];
    /// <summary>
    /// Current gesture; None means no press is in progress and HandleMouseMove and HandleMouseUp
    /// return false.
    /// </summary>
    private CounterDragMode _dragMode;
    /// <summary>
    /// Origin of the gesture offsets. For a create press it is the pointer location and becomes the
    /// new body center; for a body-handle press it is moved to the body center.
    /// </summary>
    private Point _pointerDown;
    private Point _bodyStart;
    /// <summary>
    /// Effective label offset at press time, base for MoveLabel.
    /// </summary>
    private Point _labelOffsetStart;
    /// <summary>
    /// Bounds of the pressed marker at press time, handed to MoveDragFilter; Rect.Empty turns the
    /// filter off.
    /// </summary>
    private Rect _dragStartMarkerBounds = Rect.Empty;
    /// <summary>
    /// True when the press hit the marker that was already selected; a click without movement on it
    /// then opens the editor in HandleMouseUp.
    /// </summary>
    private bool _pointerDownOnSelectedMarker;
    /// <summary>
    /// Set once the pointer passes DragThreshold and kept until the next press; move modes ignore
    /// the pointer before that.
    /// </summary>
    private bool _dragMoved;
    private bool _isActive;
    /// <summary>
    /// Set while BeginEditing loads text into the box so OnEditTextChanged does not write it back
    /// into the model.
    /// </summary>
    private bool _updatingEditorText;
    /// <summary>
    /// True after the wheel picked the next number by hand; while set, sequence changes only clamp
    /// _previewNumber instead of resetting it to count + 1.
    /// </summary>
    private bool _previewNumberOverridden;
    /// <summary>
    /// Number the next marker will receive and that the cursor shows.
    /// </summary>
    private int _previewNumber = 1;
    /// <summary>
    /// Label text when editing began; EndEditing compares against it and Escape restores it.
    /// </summary>
    private string _editSessionOriginalText = string.Empty;
    /// <summary>
    /// State before the current press, pushed to undo on mouse up only if the gesture changed
    /// something.
    /// </summary>
    private CounterSnapshot? _pendingDragSnapshot;
    /// <summary>
    /// Radius for the next new marker and for the cursor; the Shift+wheel resize also updates it
    /// when a marker is selected.
    /// </summary>
    private double _nextMarkerRadius = DefaultCircleRadius;
    /// <summary>
    /// Set by the host through SetSuppressCustomCursor to keep the custom cursor hidden.
    /// </summary>
    private bool _suppressCustomCursor;
    /// <summary>
    /// Set after a marker is placed; the custom cursor stays hidden until UpdatePointerPosition
    /// sees the next pointer move.
    /// </summary>
    private bool _hideCursorUntilNextPointerMove;
    /// <summary>
    /// State captured when editing began, pushed to undo when the edit ends with changed text or
    /// when the marker is removed from inside the editor.
    /// </summary>
    private CounterSnapshot? _editSessionSnapshot;
    /// <summary>
    /// True when the marker being edited was just created by a click; Escape then removes the
    /// marker rather than restoring text.
    /// </summary>
    private bool _editSessionIsNewMarker;
    /// <summary>
    /// Marker whose body handle started the current arrow-creation drag.
    /// </summary>
    private CounterAnnotation? _arrowCreateSourceMarker;

    /// <summary>
    /// Optional callback invoked during counter body drag.
    /// Parameters: (markerId, originalBounds, rawDx, rawDy) =&gt; filtered (dx, dy).
    /// </summary>
    public Func<Guid, Rect, double, double, (double, double)>? MoveDragFilter { get; set; }

    /// <summary>
    /// Called when a counter body-drag gesture ends, allowing a live filter to reset state.
    /// </summary>
    public Action? MoveDragEnded { get; set; }

    /// <summary>
    /// When set, CreateMarker copies its font id and bold, italic and underline flags onto each new
    /// marker; existing markers keep their own style.
    /// </summary>
    public TextStyleState? TextStyle { get; set; }

    /// <summary>
    /// Raised from PushUndoSnapshot each time an entry is added to the undo stack; undo, redo and
    /// history restores do not raise it.
    /// </summary>
    public event Action? HistoryEntryRecorded;

    /// <summary>
    /// Stores the host elements, sizes the cursor for the starting radius, adds the four
    /// create-preview shapes to the counter layer once and wires the edit box events.
    /// </summary>
    public CounterToolController(
        Canvas counterLayer,
        Grid previewRoot,
        Ellipse previewCircle,
        TextBlock previewNumberText,
        Border editHost,
        TextBlock editPrefixText,
        TextBox editTextBox,
        FrameworkElement cursorRoot,
        Ellipse cursorCircle,
        TextBlock cursorNumberText)
    {
        _counterLayer = counterLayer;
        _previewRoot = previewRoot;
        _previewCircle = previewCircle;
        _previewNumberText = previewNumberText;
        _editHost = editHost;
        _editPrefixText = editPrefixText;
        _editTextBox = editTextBox;
        _cursorRoot = cursorRoot;
        _cursorCircle = cursorCircle;
        _cursorNumberText = cursorNumberText;
        // Runs before the first UpdatePreviewVisual so the cursor already has its scaled size: 18
        // × 2 × 1.4 = 50.4 at the default radius.
        ApplyCursorPreviewScale();

        // Preview shapes have hit testing off so they never catch the pointer they follow.
        _createPreviewLine = new System.Windows.Shapes.Line
        {
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            StrokeThickness = 1.8
        };
        _createPreviewHead = new Polygon
        {
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        // The 36 size only holds until ShowCreateBodyPreview sets the diameter from
        // _nextMarkerRadius.
        _createPreviewBodyCircle = new Ellipse
        {
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Width = 36,
            Height = 36
        };
        _createPreviewBodyNumber = new TextBlock
        {
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            FontSize = 14,
            FontWeight = FontWeights.Bold
        };

        // These four stay on the layer for the controller's lifetime; SyncVisualCollection never
        // touches them and HideCreatePreview only collapses them.
        _counterLayer.Children.Add(_createPreviewLine);
        _counterLayer.Children.Add(_createPreviewHead);
        _counterLayer.Children.Add(_createPreviewBodyCircle);
        _counterLayer.Children.Add(_createPreviewBodyNumber);

        // Edits flow into the model live; leaving the box commits the edit through EndEditing, and
        // keys get special handling before the box sees them.
        _editTextBox.TextChanged += OnEditTextChanged;
        _editTextBox.LostKeyboardFocus += (_, _) => EndEditing();
        _editTextBox.PreviewKeyDown += OnEditTextBoxPreviewKeyDown;

        UpdatePreviewVisual();
    }

    public bool IsActive => _isActive;
    /// <summary>
    /// Requires both the model flag and a shown editor, since the flag and the host visibility are
    /// set in separate steps.
    /// </summary>
    public bool IsTextEditingActive => _selectedMarker?.IsEditing == true && _editHost.Visibility == Visibility.Visible;
    public bool HasSelection => _selectedMarker != null || _selectedArrowId != null;

    /// <summary>
    /// Does nothing when the state is unchanged. Turning off ends any edit (which may add an undo
    /// entry), drops the selection and hides previews; turning on clears both cursor-hiding flags.
    /// </summary>
    public void SetActive(bool active)
    {
        if (_isActive == active)
        {
            return;
        }

        _isActive = active;
        if (!_isActive)
        {
            EndEditing();
            ClearSelection();
            HideCreatePreview();
        }
        else
        {
            _suppressCustomCursor = false;
            _hideCursorUntilNextPointerMove = false;
        }

        // Visibility here is followed by UpdatePreviewVisual, which sets both elements again from
        // the current flags.
        _previewRoot.Visibility = _isActive ? Visibility.Visible : Visibility.Collapsed;
        _cursorRoot.Visibility = _isActive ? Visibility.Visible : Visibility.Collapsed;
        RefreshMarkerVisuals();
        UpdatePreviewVisual();
    }

    /// <summary>
    /// Recolors the selected marker at once, with no undo entry, and sets the color for new
    /// markers; ToArgb comparison skips the redraw when the color is the same.
    /// </summary>
    public void SetCurrentColor(Color color)
    {
        _currentColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);

        if (_selectedMarker != null)
        {
            if (_selectedMarker.Color.ToArgb() != _currentColor.ToArgb())
            {
                _selectedMarker.Color = _currentColor;
                RefreshMarkerVisuals();
            }
        }

        UpdatePreviewVisual();
    }

    /// <summary>
    /// True for a hit on any part of any marker, including tips and handles.
    /// </summary>
    public bool IsPointerOverExistingMarker(Point point)
    {
        if (!_isActive)
        {
            return false;
        }

        var hit = HitTest(point);
        return hit.Marker != null;
    }

    /// <summary>
    /// SizeAll over the label drag handle, Hand over any other marker part, and None elsewhere and
    /// while inactive.
    /// </summary>
    public Cursor ResolveHoverCursor(Point point)
    {
        if (!_isActive)
        {
            return Cursors.None;
        }

        var hit = HitTest(point);
        if (hit.Part == CounterHitPart.LabelDragHandle)
        {
            return Cursors.SizeAll;
        }

        return hit.Marker != null ? Cursors.Hand : Cursors.None;
    }

    /// <summary>
    /// Ignores repeated values so the preview is only redrawn on a real change.
    /// </summary>
    public void SetSuppressCustomCursor(bool suppress)
    {
        if (_suppressCustomCursor == suppress)
        {
            return;
        }

        _suppressCustomCursor = suppress;
        UpdatePreviewVisual();
    }

    public bool IsCustomCursorVisible => _cursorRoot.Visibility == Visibility.Visible;

    /// <summary>
    /// Centers the custom cursor on the pointer; the first call after a placement also brings the
    /// hidden cursor back.
    /// </summary>
    public void UpdatePointerPosition(Point point)
    {
        if (!_isActive)
        {
            return;
        }

        if (_hideCursorUntilNextPointerMove)
        {
            _hideCursorUntilNextPointerMove = false;
            UpdatePreviewVisual();
        }

        // At the default size of 50.4, a pointer at x = 100 puts the cursor's left edge at 74.8.
        Canvas.SetLeft(_cursorRoot, point.X - (_cursorRoot.Width / 2));
        Canvas.SetTop(_cursorRoot, point.Y - (_cursorRoot.Height / 2));
    }

    /// <summary>
    /// Returns true for every press while active. A press on a marker selects it and picks a drag
    /// mode from the part hit; a press on empty space first ends editing or clears an existing
    /// selection, and only a press with nothing selected and nothing being edited starts a new
    /// marker.
    /// </summary>
    public bool HandleMouseDown(Point point)
    {
        if (!_isActive)
        {
            return false;
        }

        _pointerDownOnSelectedMarker = false;
        var hit = HitTest(point);
        if (hit.Marker != null)
        {
            // Remembers whether this marker was already selected before SelectMarker runs, so
            // HandleMouseUp can tell a first click (select) from a second click (edit).
            var wasAlreadySelected = _selectedMarker?.Id == hit.Marker.Id;
            _pointerDownOnSelectedMarker = wasAlreadySelected;
            // Switching to another marker commits the open edit first, so its text change is
            // recorded under the right marker.
            if (!wasAlreadySelected && _selectedMarker is { IsEditing: true })
            {
                EndEditing();
            }

            SelectMarker(hit.Marker);
            _pointerDown = point;
            _bodyStart = new Point(hit.Marker.BodyX, hit.Marker.BodyY);
            _dragMoved = false;
            _dragArrowId = null;
            _arrowCreateSourceMarker = null;
            // Start positions are taken for all arrows of the pressed marker because a body move
            // carries every arrow along; bend positions exist only for arrows with both control
            // coordinates.
            _tipStartByArrowId.Clear();
            _controlStartByArrowId.Clear();
            _pendingDragSnapshot = null;

            foreach (var arrow in hit.Marker.Arrows)
            {
                _tipStartByArrowId[arrow.Id] = new Point(arrow.TipX, arrow.TipY);
                if (arrow.ControlX is { } cx && arrow.ControlY is { } cy)
                {
                    _controlStartByArrowId[arrow.Id] = new Point(cx, cy);
                }
            }

            switch (hit.Part)
            {
                case CounterHitPart.ArrowTip:
                    _selectedArrowId = hit.ArrowId;
                    _dragArrowId = hit.ArrowId;
                    _dragMode = CounterDragMode.MoveTip;
                    // Each move mode captures the state before the change; it only reaches the
                    // undo stack in HandleMouseUp.
                    _pendingDragSnapshot = CaptureSnapshot();
                    break;
                case CounterHitPart.ArrowControl:
                    _selectedArrowId = hit.ArrowId;
                    _dragArrowId = hit.ArrowId;
                    _dragMode = CounterDragMode.MoveControl;
                    // A straight arrow has no bend point yet, so the drag starts from the shape's
                    // handle point and the arrow begins to bend from where the handle is drawn.
                    if (!_controlStartByArrowId.ContainsKey(hit.ArrowId!.Value))
                    {
                        var arrow = hit.Marker.Arrows.First(entry => entry.Id == hit.ArrowId!.Value);
                        _controlStartByArrowId[hit.ArrowId.Value] = ResolveArrowShape(hit.Marker, arrow).HandlePoint;
                    }
                    _pendingDragSnapshot = CaptureSnapshot();
                    break;
                case CounterHitPart.BodyArrowStart:
                    _selectedArrowId = null;
                    _dragMode = CounterDragMode.CreateFromBodyHandle;
                    _arrowCreateSourceMarker = hit.Marker;
                    // Offsets for this mode are measured from the body center, so the arrow tip
                    // follows the pointer even though the press was on the handle at the top of
                    // the circle.
                    _pointerDown = new Point(hit.Marker.BodyX, hit.Marker.BodyY);
                    _pendingDragSnapshot = CaptureSnapshot();
                    break;
                case CounterHitPart.LabelDragHandle:
                    _selectedArrowId = null;
                    _dragMode = CounterDragMode.MoveLabel;
                    // Starts from the effective offset so a label still in its default place
                    // (radius + 10, 0) is dragged from where it is drawn.
                    _labelOffsetStart = new Point(
                        ResolveEffectiveLabelOffsetX(hit.Marker),
                        ResolveEffectiveLabelOffsetY(hit.Marker));
                    _pendingDragSnapshot = CaptureSnapshot();
                    break;
                default:
                    _selectedArrowId = null;
                    _dragMode = CounterDragMode.MoveBody;
                    // Capture the starting bounds for live filter wrapping.
                    _dragStartMarkerBounds = GetMarkerBounds()
                        .FirstOrDefault(item => item.Id == hit.Marker.Id)?.Bounds ?? Rect.Empty;
                    _pendingDragSnapshot = CaptureSnapshot();
                    break;
            }

            HideCreatePreview();
            RefreshMarkerVisuals();
            return true;
        }

        // A press beside an open editor only closes it and drops the selection; no new marker is
        // started by the same press.
        if (_selectedMarker is { IsEditing: true })
        {
            EndEditing();
            ClearSelection();
            _dragMode = CounterDragMode.None;
            _dragMoved = false;
            _dragArrowId = null;
            _arrowCreateSourceMarker = null;
            HideCreatePreview();
            RefreshMarkerVisuals();
            return true;
        }

        // A press on empty space with a marker or arrow selected only deselects.
        if (_selectedMarker != null || _selectedArrowId != null)
        {
            EndEditing();
            ClearSelection();
            _dragMode = CounterDragMode.None;
            _dragMoved = false;
            _dragArrowId = null;
            _arrowCreateSourceMarker = null;
            _tipStartByArrowId.Clear();
            _controlStartByArrowId.Clear();
            _pendingDragSnapshot = null;
            HideCreatePreview();
            RefreshMarkerVisuals();
            return true;
        }

        // Nothing selected: the press starts a new marker at this point and shows the body preview
        // at once.
        EndEditing();
        ClearSelection();
        _pointerDown = point;
        _dragMode = CounterDragMode.CreateMarker;
        _dragMoved = false;
        _selectedArrowId = null;
        _dragArrowId = null;
        _arrowCreateSourceMarker = null;
        _tipStartByArrowId.Clear();
        _controlStartByArrowId.Clear();
        _pendingDragSnapshot = null;
        ShowCreateBodyPreview();
        RefreshMarkerVisuals();
        return true;
    }

    /// <summary>
    /// Public reset of selection, editing and any gesture in progress; ending the edit may still
    /// add an undo entry.
    /// </summary>
    public void ClearSelectionState()
    {
        EndEditing();
        ClearSelection();
        _dragMode = CounterDragMode.None;
        _dragMoved = false;
        _dragArrowId = null;
        _arrowCreateSourceMarker = null;
        _tipStartByArrowId.Clear();
        _controlStartByArrowId.Clear();
        _pendingDragSnapshot = null;
        HideCreatePreview();
        RefreshMarkerVisuals();
    }

    /// <summary>
    /// Returns false when inactive, when no gesture was started or when the left button is up, so
    /// stray moves after a lost release change nothing.
    /// </summary>
    public bool HandleMouseMove(Point point, bool leftButtonPressed)
    {
        if (!_isActive || _dragMode == CounterDragMode.None || !leftButtonPressed)
        {
            return false;
        }

        // Total offset from the press point, not from the last move.
        var dx = point.X - _pointerDown.X;
        var dy = point.Y - _pointerDown.Y;
        // Example: a move to (6, 6) from the press gives 72, which reaches 64, so the drag counts
        // from then on.
        if (!_dragMoved && ((dx * dx) + (dy * dy)) >= (DragThreshold * DragThreshold))
        {
            _dragMoved = true;
        }

        // Create previews follow the pointer from the first move, without waiting for the
        // threshold.
        if (_dragMode == CounterDragMode.CreateMarker)
        {
            ShowCreatePreview(point, showBodyPreview: true);
            return true;
        }

        if (_dragMode == CounterDragMode.CreateFromBodyHandle)
        {
            ShowCreatePreview(point, showBodyPreview: false);
            return true;
        }

        if (_selectedMarker == null)
        {
            return true;
        }

        switch (_dragMode)
        {
            case CounterDragMode.MoveBody:
                // Below the threshold nothing moves; once passed, the full offset is applied, so
                // the marker moves at least 8 pixels on that first step.
                if (_dragMoved)
                {
                    var moveDx = dx;
                    var moveDy = dy;
                    // The filter receives the marker id, its press-time bounds and the raw offset
                    // and returns the offset to apply; the same adjusted offset moves the body and
                    // its arrows.
                    if (MoveDragFilter != null && !_dragStartMarkerBounds.IsEmpty)
                    {
                        (moveDx, moveDy) = MoveDragFilter(_selectedMarker.Id, _dragStartMarkerBounds, dx, dy);
                    }

                    _selectedMarker.BodyX = _bodyStart.X + moveDx;
                    _selectedMarker.BodyY = _bodyStart.Y + moveDy;

                    // Arrows move rigidly with the body: tips and stored bends are set to their
                    // press-time positions plus the offset.
                    foreach (var arrow in _selectedMarker.Arrows)
                    {
                        if (_tipStartByArrowId.TryGetValue(arrow.Id, out var tipStart))
                        {
                            arrow.TipX = tipStart.X + moveDx;
                            arrow.TipY = tipStart.Y + moveDy;
                        }

                        if (_controlStartByArrowId.TryGetValue(arrow.Id, out var controlStart))
                        {
                            arrow.ControlX = controlStart.X + moveDx;
                            arrow.ControlY = controlStart.Y + moveDy;
                        }
                    }
                    RefreshMarkerVisuals();
                }
                break;
            // Only the grabbed tip moves; the body and the other arrows stay.
            case CounterDragMode.MoveTip:
                if (_dragMoved && _dragArrowId != null)
                {
                    var arrow = _selectedMarker.Arrows.FirstOrDefault(entry => entry.Id == _dragArrowId.Value);
                    if (arrow != null)
                    {
                        if (_tipStartByArrowId.TryGetValue(arrow.Id, out var tipStart))
                        {
                            arrow.TipX = tipStart.X + dx;
                            arrow.TipY = tipStart.Y + dy;
                        }

                        RefreshMarkerVisuals();
                    }
                }
                break;
            case CounterDragMode.MoveControl:
                if (_dragMoved && _dragArrowId != null)
                {
                    var arrow = _selectedMarker.Arrows.FirstOrDefault(entry => entry.Id == _dragArrowId.Value);
                    if (arrow != null)
                    {
                        var shape = ResolveArrowShape(_selectedMarker, arrow);
                        // Falls back to the current handle point when no start was recorded.
                        var controlStart = _controlStartByArrowId.TryGetValue(arrow.Id, out var start)
                            ? start
                            : shape.HandlePoint;
                        arrow.ControlX = controlStart.X + dx;
                        arrow.ControlY = controlStart.Y + dy;
                        RefreshMarkerVisuals();
                    }
                }
                break;
            // Moving the label switches the marker to a custom offset, so from now on its stored
            // offsets are used instead of the default radius + 10.
            case CounterDragMode.MoveLabel:
                if (_dragMoved)
                {
                    _selectedMarker.LabelOffsetX = _labelOffsetStart.X + dx;
                    _selectedMarker.LabelOffsetY = _labelOffsetStart.Y + dy;
                    _selectedMarker.HasCustomLabelOffset = true;
                    RefreshMarkerVisuals();
                }
                break;
        }

        return true;
    }

    /// <summary>
    /// Ends the gesture that HandleMouseDown began. A create press places the marker, with an arrow
    /// to the release point when dragged far enough, and opens its label editor; a drag from the
    /// body handle adds an arrow; a move becomes one undo entry; a plain click on the marker that
    /// was already selected opens its editor.
    /// </summary>
    public bool HandleMouseUp(Point point)
    {
        // Returns false when no gesture started, so a release after an ignored press is not
        // consumed.
        if (!_isActive || _dragMode == CounterDragMode.None)
        {
            return false;
        }

        // The mode is cleared before anything else so the final UpdatePreviewVisual can show the
        // custom cursor again.
        var dragMode = _dragMode;
        _dragMode = CounterDragMode.None;
        HideCreatePreview();
        if (dragMode == CounterDragMode.CreateMarker)
        {
            // The body goes at the press point and an arrow to the release point only if the drag
            // was long enough. Example at radius 18: a release 40 away gives 40 − 18 = 22 ≥ 20, an
            // arrow; 35 away gives 17, none.
            BeginEditing(CreateMarker(point, IsArrowCreation(_pointerDown, point, _nextMarkerRadius)), isNewMarker: true);
            // The cursor stays hidden over the new marker and its editor until the pointer moves.
            _hideCursorUntilNextPointerMove = true;
        }
        else if (dragMode == CounterDragMode.CreateFromBodyHandle)
        {
            // The length is measured from the body center with the source marker's own radius; the
            // snapshot is only pushed when an arrow is really added.
            if (_arrowCreateSourceMarker is { } source && IsArrowCreation(_pointerDown, point, ResolveMarkerRadius(source)))
            {
                PushUndoSnapshot(_pendingDragSnapshot);
                source.Arrows.Add(new CounterArrowAnnotation { TipX = point.X, TipY = point.Y });
            }
        }
        else if (_dragMoved)
        {
            PushUndoSnapshot(_pendingDragSnapshot);
        }
        else if (dragMode == CounterDragMode.MoveBody && _pointerDownOnSelectedMarker && _selectedMarker is { } selected)
        {
            BeginEditing(selected);
        }

        // Called at the end of every body gesture, moved or not, so the filter can reset.
        if (dragMode == CounterDragMode.MoveBody)
        {
            MoveDragEnded?.Invoke();
        }

        _pendingDragSnapshot = null;
        _arrowCreateSourceMarker = null;
        _dragArrowId = null;
        RefreshMarkerVisuals();
        UpdatePreviewVisual();
        return true;
    }

    /// <summary>
    /// Shift with the wheel changes size; otherwise each event moves a number by one step in the
    /// sign's direction, with delta 0 counting as down.
    /// </summary>
    public bool HandleMouseWheel(int delta)
    {
        if (!_isActive)
        {
            return false;
        }

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            return TryAdjustSizeFromWheel(delta);
        }

        var directionDelta = delta > 0 ? 1 : -1;

        // With no selection the wheel picks the next marker's number within 1 to count + 1; with 3
        // markers it stops at 4. The override flag keeps the choice through later renumbering.
        if (_selectedMarker == null)
        {
            _previewNumberOverridden = true;
            _previewNumber = Math.Clamp(_previewNumber + directionDelta, 1, _markers.Count + 1);
            UpdatePreviewVisual();
            return true;
        }

        var currentNumber = _selectedMarker.Number;
        // With a selection the target stays within 1 to count; at either end nothing happens and
        // no undo entry is made.
        var targetNumber = Math.Clamp(currentNumber + directionDelta, 1, _markers.Count);
        if (targetNumber == currentNumber)
        {
            return true;
        }

        // Snapshot before the reorder so one undo returns the marker to its old number.
        PushUndoSnapshot(CaptureSnapshot());
        _orderingService.MoveToNumber(_markers, _selectedMarker.Id, targetNumber);
        UpdatePreviewAfterSequenceChange(forceDefault: false);
        RefreshMarkerVisuals();
        return true;
    }

    /// <summary>
    /// Ignored while editing so Delete and Backspace reach the edit box. A selected arrow is
    /// removed before the marker is considered.
    /// </summary>
    public bool HandleDeleteKey()
    {
        if (!_isActive || _selectedMarker == null || _selectedMarker.IsEditing)
        {
            return false;
        }

        if (_selectedArrowId != null)
        {
            // Checked before the snapshot so a stale arrow id does not leave an empty undo entry.
            var hasArrow = _selectedMarker.Arrows.Any(entry => entry.Id == _selectedArrowId.Value);
            if (!hasArrow)
            {
                return false;
            }

            PushUndoSnapshot(CaptureSnapshot());
            var removedCount = _selectedMarker.Arrows.RemoveAll(entry => entry.Id == _selectedArrowId.Value);
            if (removedCount <= 0)
            {
                return false;
            }

            _selectedArrowId = null;
            RefreshMarkerVisuals();
            return true;
        }

        // Removing a marker drops the selection, removes its visual and recalculates the next
        // number.
        PushUndoSnapshot(CaptureSnapshot());
        if (!_orderingService.Remove(_markers, _selectedMarker.Id))
        {
            return false;
        }

        _selectedMarker = null;
        SyncVisualCollection();
        UpdatePreviewAfterSequenceChange(forceDefault: false);
        RefreshMarkerVisuals();
        return true;
    }

    /// <summary>
    /// Saves the current state for redo, then rebuilds everything from the popped snapshot.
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
    /// Mirror of TryUndo: the current state goes back on the undo stack without clearing redo.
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
    }

    /// <summary>
    /// Stack enumeration runs from the top, so both lists hold the most recent entry first.
    /// </summary>
    public CounterHistoryState CaptureHistoryState()
    {
        return new CounterHistoryState(
            UndoStack: _undoStack.Select(ConvertSnapshotToBulkState).ToList(),
            RedoStack: _redoStack.Select(ConvertSnapshotToBulkState).ToList());
    }

    /// <summary>
    /// Lists are top first, so they are reversed before pushing to restore the same top. Example:
    /// [A, B] pushes B then A, and A is popped first.
    /// </summary>
    public void RestoreHistoryState(CounterHistoryState state)
    {
        _undoStack.Clear();
        _redoStack.Clear();
        foreach (var snapshot in state.UndoStack.Reverse().Select(ConvertBulkStateToSnapshot))
        {
            _undoStack.Push(snapshot);
        }

        foreach (var snapshot in state.RedoStack.Reverse().Select(ConvertBulkStateToSnapshot))
        {
            _redoStack.Push(snapshot);
        }
    }

    /// <summary>
    /// One entry per marker in list order, using the same bounds as the drag filter.
    /// </summary>
    public IReadOnlyList<CounterBoundsItem> GetMarkerBounds()
    {
        return _markers
            .Select(marker => new CounterBoundsItem(marker.Id, ResolveMarkerBounds(marker)))
            .ToList();
    }

    public bool ContainsMarker(Guid markerId)
    {
        return _markers.Any(marker => marker.Id == markerId);
    }

    /// <summary>
    /// Ends editing first, even when the id is not found; returns false then and leaves the old
    /// selection.
    /// </summary>
    public bool SelectMarker(Guid markerId)
    {
        EndEditing();
        var marker = _markers.FirstOrDefault(item => item.Id == markerId);
        if (marker is not CounterAnnotation)
        {
            return false;
        }

        SelectMarker(marker);
        RefreshMarkerVisuals();
        return true;
    }

    /// <summary>
    /// Moves bodies, tips and set bend points of the listed markers by the same offset, without an
    /// undo entry. Empty lists, offsets under 0.001 on both axes and ids that match no marker
    /// return false.
    /// </summary>
    public bool MoveMarkers(IReadOnlyCollection<Guid> markerIds, double dx, double dy)
    {
        if (markerIds.Count == 0)
        {
            return false;
        }

        if (Math.Abs(dx) < 0.001 && Math.Abs(dy) < 0.001)
        {
            return false;
        }

        var idSet = markerIds.ToHashSet();
        var changed = false;
        foreach (var marker in _markers)
        {
            if (!idSet.Contains(marker.Id))
            {
                continue;
            }

            marker.BodyX += dx;
            marker.BodyY += dy;
            foreach (var arrow in marker.Arrows)
            {
                arrow.TipX += dx;
                arrow.TipY += dy;
                if (arrow.ControlX is not null && arrow.ControlY is not null)
                {
                    arrow.ControlX = arrow.ControlX!.Value + dx;
                    arrow.ControlY = arrow.ControlY!.Value + dy;
                }
            }

            changed = true;
        }

        if (!changed)
        {
            return false;
        }

        RefreshMarkerVisuals();
        return true;
    }

    /// <summary>
    /// Removes the listed markers without an undo entry, drops the selection if it was among them,
    /// then normalizes the remaining list. Ending the edit first may still record a label change.
    /// </summary>
    public bool RemoveMarkers(IReadOnlyCollection<Guid> markerIds)
    {
        if (markerIds.Count == 0)
        {
            return false;
        }

        var idSet = markerIds.ToHashSet();

        EndEditing();
        var removed = _markers.RemoveAll(marker => idSet.Contains(marker.Id));
        if (removed == 0)
        {
            return false;
        }

        if (_selectedMarker != null && idSet.Contains(_selectedMarker.Id))
        {
            _selectedMarker = null;
            _selectedArrowId = null;
        }

        _orderingService.Normalize(_markers);
        UpdatePreviewAfterSequenceChange(forceDefault: false);
        SyncVisualCollection();
        RefreshMarkerVisuals();
        return true;
    }

    /// <summary>
    /// Clones the listed markers in number order, in place, with new ids and numbers after the
    /// existing ones: with 5 markers, two clones get 6 and 7. No undo entry is made and the
    /// selection is cleared.
    /// </summary>
    public bool DuplicateMarkers(IReadOnlyCollection<Guid> markerIds, out IReadOnlyList<Guid> duplicatedMarkerIds)
    {
        // The out value is set before any early return, so callers always get a list.
        duplicatedMarkerIds = Array.Empty<Guid>();
        if (markerIds.Count == 0)
        {
            return false;
        }

        var idSet = markerIds.ToHashSet();
        var sourceMarkers = _markers
            .OrderBy(marker => marker.Number)
            .Where(marker => idSet.Contains(marker.Id))
            .ToList();
        if (sourceMarkers.Count == 0)
        {
            return false;
        }

        // Pre-increment below means the first clone gets count + 1.
        var nextNumber = _markers.Count;
        var clonedMarkers = new List<CounterAnnotation>(sourceMarkers.Count);
        var clonedIds = new List<Guid>(sourceMarkers.Count);
        foreach (var source in sourceMarkers)
        {
            var newId = Guid.NewGuid();
            var clone = new CounterAnnotation
            {
                Id = newId,
                Number = ++nextNumber,
                UserText = source.UserText,
                Color = source.Color,
                BodyX = source.BodyX,
                BodyY = source.BodyY,
                BodyRadius = source.BodyRadius,
                LabelOffsetX = source.LabelOffsetX,
                LabelOffsetY = source.LabelOffsetY,
                HasCustomLabelOffset = source.HasCustomLabelOffset,
                IsSelected = false,
                IsEditing = false,
                FontId = source.FontId,
                Bold = source.Bold,
                Italic = source.Italic,
                Underline = source.Underline,
            };

            foreach (var arrow in source.Arrows)
            {
                clone.Arrows.Add(new CounterArrowAnnotation
                {
                    TipX = arrow.TipX,
                    TipY = arrow.TipY,
                    ControlX = arrow.ControlX,
                    ControlY = arrow.ControlY,
                });
            }

            clonedMarkers.Add(clone);
            clonedIds.Add(newId);
        }

        EndEditing();
        _markers.AddRange(clonedMarkers);
        _orderingService.Normalize(_markers);
        ClearSelection();
        UpdatePreviewAfterSequenceChange(forceDefault: false);
        SyncVisualCollection();
        RefreshMarkerVisuals();
        duplicatedMarkerIds = clonedIds;
        return true;
    }

    /// <summary>
    /// Public copy of the full model sorted by number, plus the selection, the next number and its
    /// override flag, and the next radius; history is not included.
    /// </summary>
    public CounterBulkState CaptureBulkState()
    {
        var items = _markers
            .OrderBy(marker => marker.Number)
            .Select(marker =>
            {
                return new CounterBulkStateItem(
                    Id: marker.Id,
                    Number: marker.Number,
                    UserText: marker.UserText,
                    Color: marker.Color,
                    BodyX: marker.BodyX,
                    BodyY: marker.BodyY,
                    BodyRadius: marker.BodyRadius,
                    LabelOffsetX: marker.LabelOffsetX,
                    LabelOffsetY: marker.LabelOffsetY,
                    HasCustomLabelOffset: marker.HasCustomLabelOffset,
                    Arrows: marker.Arrows.Select(arrow => new CounterArrowStateItem(arrow.Id, arrow.TipX, arrow.TipY, arrow.ControlX, arrow.ControlY)).ToList(),
                    IsSelected: marker.IsSelected,
                    FontId: marker.FontId,
                    Bold: marker.Bold,
                    Italic: marker.Italic,
                    Underline: marker.Underline);
            })
            .ToList();

        return new CounterBulkState(
            Items: items,
            SelectedMarkerId: _selectedMarker?.Id,
            PreviewNumber: _previewNumber,
            PreviewNumberOverridden: _previewNumberOverridden,
            NextMarkerRadius: _nextMarkerRadius);
    }

    /// <summary>
    /// Replaces all markers from a bulk state and clears both history stacks. Radii are normalized,
    /// the selection comes from the id or else the first marker flagged selected, and the flags are
    /// then reset so at most one marker stays selected.
    /// </summary>
    public void RestoreBulkState(CounterBulkState state)
    {
        _markers.Clear();
        foreach (var item in state.Items)
        {
            _markers.Add(new CounterAnnotation
            {
                Id = item.Id,
                Number = item.Number,
                UserText = item.UserText,
                Color = item.Color,
                BodyX = item.BodyX,
                BodyY = item.BodyY,
                BodyRadius = NormalizeRadiusFromState(item.BodyRadius),
                LabelOffsetX = item.LabelOffsetX,
                LabelOffsetY = item.LabelOffsetY,
                HasCustomLabelOffset = item.HasCustomLabelOffset,
                IsSelected = item.IsSelected,
                IsEditing = false,
                FontId = item.FontId,
                Bold = item.Bold,
                Italic = item.Italic,
                Underline = item.Underline,
            });

            foreach (var arrowState in item.Arrows)
            {
                _markers[^1].Arrows.Add(new CounterArrowAnnotation
                {
                    Id = arrowState.Id,
                    TipX = arrowState.TipX,
                    TipY = arrowState.TipY,
                    ControlX = arrowState.ControlX,
                    ControlY = arrowState.ControlY,
                });
            }
        }

        _selectedMarker = state.SelectedMarkerId == null
            ? _markers.FirstOrDefault(marker => marker.IsSelected)
            : _markers.FirstOrDefault(marker => marker.Id == state.SelectedMarkerId);
        foreach (var marker in _markers)
        {
            marker.IsSelected = _selectedMarker != null && marker.Id == _selectedMarker.Id;
        }
        _selectedArrowId = null;
        // The next number is clamped to the new list: a stored 9 with 3 markers becomes 4.
        _previewNumber = Math.Clamp(state.PreviewNumber, 1, _markers.Count + 1);
        _previewNumberOverridden = state.PreviewNumberOverridden;
        _nextMarkerRadius = NormalizeRadiusFromState(state.NextMarkerRadius);

        // The markers being edited no longer exist, so the editor and session fields are reset
        // directly instead of through EndEditing.
        _editHost.Visibility = Visibility.Collapsed;
        _editSessionSnapshot = null;
        _editSessionOriginalText = string.Empty;
        _editSessionIsNewMarker = false;
        _undoStack.Clear();
        _redoStack.Clear();

        HideCreatePreview();
        RefreshMarkerVisuals();
    }

    /// <summary>
    /// Returns false with no undo entry when there is nothing to clear; otherwise one snapshot lets
    /// undo bring every marker back, and the next number returns to 1.
    /// </summary>
    public bool ClearAll()
    {
        if (_markers.Count == 0)
        {
            return false;
        }

        EndEditing();
        PushUndoSnapshot(CaptureSnapshot());
        _markers.Clear();
        _selectedMarker = null;
        _selectedArrowId = null;
        _previewNumberOverridden = false;
        _previewNumber = 1;
        SyncVisualCollection();
        HideCreatePreview();
        RefreshMarkerVisuals();
        return true;
    }

    /// <summary>
    /// Ends the label edit; an undo entry is added only when the text differs by ordinal
    /// comparison. With nothing being edited it still resets the session fields and hides the
    /// editor.
    /// </summary>
    public void EndEditing()
    {
        if (_selectedMarker is { IsEditing: true })
        {
            var changed = !string.Equals(_selectedMarker.UserText, _editSessionOriginalText, StringComparison.Ordinal);
            if (changed)
            {
                PushUndoSnapshot(_editSessionSnapshot);
            }

            _selectedMarker.IsEditing = false;
        }

        _editSessionSnapshot = null;
        _editSessionOriginalText = string.Empty;
        _editSessionIsNewMarker = false;
        _editHost.Visibility = Visibility.Collapsed;
        RefreshMarkerVisuals();
    }

    /// <summary>
    /// Inserts a marker at the press point, numbered from the next number clamped to 1 to count +
    /// 1, with one undo entry taken before the insert. Example: with 3 markers and the wheel set to
    /// 2, the marker is inserted as number 2 and the next number becomes 5.
    /// </summary>
    private CounterAnnotation CreateMarker(Point releasePoint, bool hasArrow)
    {
        EndEditing();
        PushUndoSnapshot(CaptureSnapshot());

        // LabelOffsetX is stored as 28 but ignored while HasCustomLabelOffset is false; the label
        // then sits radius + 10 to the right.
        var marker = new CounterAnnotation
        {
            Number = Math.Clamp(_previewNumber, 1, _markers.Count + 1),
            UserText = string.Empty,
            Color = _currentColor,
            BodyX = _pointerDown.X,
            BodyY = _pointerDown.Y,
            BodyRadius = _nextMarkerRadius,
            LabelOffsetX = 28,
            LabelOffsetY = 0,
            HasCustomLabelOffset = false,
            IsSelected = false,
            IsEditing = false,
        };

        if (TextStyle is { } textStyle)
        {
            marker.FontId = textStyle.FontId;
            marker.Bold = textStyle.Bold;
            marker.Italic = textStyle.Italic;
            marker.Underline = textStyle.Underline;
        }

        if (hasArrow)
        {
            marker.Arrows.Add(new CounterArrowAnnotation
            {
                TipX = releasePoint.X,
                TipY = releasePoint.Y,
            });
        }

        // The ordering service places the marker at its number; the selection is cleared and the
        // next number reset, since BeginEditing reselects right after.
        _orderingService.InsertAt(_markers, marker, marker.Number);
        ClearSelection();
        UpdatePreviewAfterSequenceChange(forceDefault: true);
        RefreshMarkerVisuals();
        return marker;
    }

    /// <summary>
    /// Selects the marker, records the state and text at this point for EndEditing, loads the text
    /// under the guard and gives the box focus with the caret at the end. For a new marker this
    /// adds a second undo step: undo first clears the label, then removes the marker.
    /// </summary>
    private void BeginEditing(CounterAnnotation marker, bool isNewMarker = false)
    {
        SelectMarker(marker);
        marker.IsEditing = true;
        _editSessionSnapshot = CaptureSnapshot();
        _editSessionOriginalText = marker.UserText;
        _editSessionIsNewMarker = isNewMarker;
        // Prefix shows the marker number, for example "3. ".
        _editPrefixText.Text = $"{marker.Number}. ";

        _updatingEditorText = true;
        _editTextBox.Text = marker.UserText;
        _updatingEditorText = false;

        _editHost.Visibility = Visibility.Visible;
        PositionEditor(marker);
        _editTextBox.Focus();
        _editTextBox.CaretIndex = _editTextBox.Text.Length;
        RefreshMarkerVisuals();
    }

    /// <summary>
    /// Sizes the editor fonts to the marker radius and places the editor on the label spot,
    /// centered on the label's vertical position.
    /// </summary>
    private void PositionEditor(CounterAnnotation marker)
    {
        var labelFontSize = ResolveCounterLabelFontSize(ResolveMarkerRadius(marker));
        _editPrefixText.FontSize = labelFontSize;
        _editTextBox.FontSize = labelFontSize;
        // Measuring first gives a usable height even before the editor has been laid out and
        // ActualHeight is still zero.
        _editHost.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var editorHeight = Math.Max(1, Math.Max(_editHost.ActualHeight, _editHost.DesiredSize.Height));
        // At radius 18 with the default offset, the editor starts at BodyX + 28 − 4 = BodyX + 24.
        Canvas.SetLeft(_editHost, marker.BodyX + ResolveEffectiveLabelOffsetX(marker) - 4);
        Canvas.SetTop(_editHost, marker.BodyY + ResolveEffectiveLabelOffsetY(marker) - (editorHeight / 2));
    }

    /// <summary>
    /// Reselecting the same marker only refreshes its flag and keeps the arrow selection and any
    /// open edit. Switching clears the old marker's flags without committing its edit, so public
    /// callers end editing first.
    /// </summary>
    private void SelectMarker(CounterAnnotation marker)
    {
        if (ReferenceEquals(_selectedMarker, marker))
        {
            marker.IsSelected = true;
            return;
        }

        if (_selectedMarker != null)
        {
            _selectedMarker.IsSelected = false;
            _selectedMarker.IsEditing = false;
        }

        _selectedMarker = marker;
        _selectedArrowId = null;
        marker.IsSelected = true;
    }

    private void ClearSelection()
    {
        if (_selectedMarker != null)
        {
            _selectedMarker.IsSelected = false;
            _selectedMarker.IsEditing = false;
            _selectedMarker = null;
        }

        _selectedArrowId = null;
    }

    /// <summary>
    /// Redraws every marker from its model: colors, sizes, positions, label, arrows, handles and
    /// z-order, then the cursor preview. New brushes are made on each call.
    /// </summary>
    private void RefreshMarkerVisuals()
    {
        SyncVisualCollection();

        foreach (var marker in _markers)
        {
            var markerRadius = ResolveMarkerRadius(marker);
            var circleDiameter = ResolveCircleDiameter(markerRadius);
            var numberFontSize = ResolveCounterNumberFontSize(markerRadius);
            var numberTopOffset = ResolveCounterNumberTopOffset(markerRadius);
            var visual = _visualById[marker.Id];
            var markerColor = ToMediaColor(marker.Color);
            var tintedFill = new SolidColorBrush(markerColor);
            // The body fill forces full opacity, while the arrows and unselected outline keep the
            // color's own alpha.
            var solidFill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, markerColor.R, markerColor.G, markerColor.B));
            var labelBrush = ResolveCounterTextBrush(markerColor);
            // Selected outline lightens each channel by 32, capped at 255, with alpha 220; a red
            // channel of 250 becomes 255.
            var selectedStroke = new SolidColorBrush(System.Windows.Media.Color.FromArgb(220, (byte)Math.Clamp(markerColor.R + 32, 0, 255), (byte)Math.Clamp(markerColor.G + 32, 0, 255), (byte)Math.Clamp(markerColor.B + 32, 0, 255)));

            visual.BodyCircle.Fill = solidFill;
            visual.BodyCircle.Stroke = marker.IsSelected ? selectedStroke : tintedFill;
            visual.BodyCircle.StrokeThickness = marker.IsSelected ? 2.4 : 1.8;
            visual.BodyCircle.Width = circleDiameter;
            visual.BodyCircle.Height = circleDiameter;
            Canvas.SetLeft(visual.BodyCircle, marker.BodyX - markerRadius);
            Canvas.SetTop(visual.BodyCircle, marker.BodyY - markerRadius);

            visual.NumberText.Text = marker.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            visual.NumberText.FontSize = numberFontSize;
            visual.NumberText.Foreground = labelBrush;
            ApplyMarkerFontTo(visual.NumberText, marker, boldOverride: true);
            ApplyMarkerFontTo(visual.LabelText, marker, boldOverride: false);
            // The number is centered using its width in bold Segoe UI, whichever font the marker
            // uses.
            var numberWidth = MeasureTextWidth(visual.NumberText.Text, numberFontSize, FontWeights.Bold);
            Canvas.SetLeft(visual.NumberText, marker.BodyX - (numberWidth / 2));
            // At radius 27 the top offset is 10 × 1.5 = 15 above the center.
            Canvas.SetTop(visual.NumberText, marker.BodyY - numberTopOffset);

            // The badge is hidden while editing because the editor shows the text in its place,
            // and hidden for blank text.
            var isBadgeVisible = !marker.IsEditing && !string.IsNullOrWhiteSpace(marker.UserText);
            visual.LabelBadge.Visibility = isBadgeVisible ? Visibility.Visible : Visibility.Collapsed;
            visual.LabelText.Text = marker.UserText;
            visual.LabelText.FontSize = ResolveCounterLabelFontSize(markerRadius);
            visual.LabelText.Foreground = labelBrush;
            visual.LabelBadge.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(210, markerColor.R, markerColor.G, markerColor.B));
            visual.LabelBadge.BorderBrush = marker.IsSelected
                ? selectedStroke
                : new SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 255, 255, 255));

            if (isBadgeVisible)
            {
                var badgeRect = ResolveLabelBadgeRect(marker);
                Canvas.SetLeft(visual.LabelBadge, badgeRect.Left);
                Canvas.SetTop(visual.LabelBadge, badgeRect.Top);
            }

            // Adds or removes arrow visual groups so there is exactly one per arrow before the
            // loop indexes them.
            visual.EnsureArrowVisualCount(_counterLayer, marker.Arrows.Count);
            for (var arrowIndex = 0; arrowIndex < marker.Arrows.Count; arrowIndex++)
            {
                var arrow = marker.Arrows[arrowIndex];
                var arrowVisual = visual.ArrowVisuals[arrowIndex];
                var shape = ResolveArrowShape(marker, arrow);
                var end = shape.End;

                arrowVisual.ArrowLine.Visibility = Visibility.Visible;
                arrowVisual.ArrowLine.Data = BuildArrowGeometry(shape);
                arrowVisual.ArrowLine.Stroke = tintedFill;
                arrowVisual.ArrowLine.StrokeThickness = marker.IsSelected ? 2.4 : 1.8;
                arrowVisual.ArrowLine.Fill = null;

                arrowVisual.ArrowHead.Visibility = Visibility.Visible;
                arrowVisual.ArrowHead.Fill = tintedFill;
                // The head is aimed from the tip toward the shape's point at 0.95, so on a bent
                // arrow it follows the curve's direction near the tip.
                var headBase = shape.GetPointAt(0.95);
                arrowVisual.ArrowHead.Points = BuildArrowHeadPoints(end.X, end.Y, headBase.X, headBase.Y);

                // Tip handles appear on every arrow of the selected marker; the grabbed arrow gets
                // a white, thicker outline.
                var isArrowSelected = marker.IsSelected && _selectedArrowId == arrow.Id;
                arrowVisual.TipHandle.Visibility = marker.IsSelected ? Visibility.Visible : Visibility.Collapsed;
                arrowVisual.TipHandle.Fill = Brushes.Transparent;
                arrowVisual.TipHandle.Stroke = isArrowSelected ? Brushes.White : selectedStroke;
                arrowVisual.TipHandle.StrokeThickness = isArrowSelected ? 2.2 : 1.4;
                Canvas.SetLeft(arrowVisual.TipHandle, arrow.TipX - TipHandleRadius);
                Canvas.SetTop(arrowVisual.TipHandle, arrow.TipY - TipHandleRadius);

                // The bend handle is highlighted for the selected arrow and for the arrow whose
                // bend is being dragged.
                var hasCustomControl = isArrowSelected
                                     || (marker.IsSelected
                                         && _dragArrowId is not null
                                         && _dragArrowId.Value == arrow.Id
                                         && _dragMode == CounterDragMode.MoveControl);
                var controlPoint = shape.HandlePoint;
                arrowVisual.ControlHandle.Visibility = marker.IsSelected ? Visibility.Visible : Visibility.Collapsed;
                arrowVisual.ControlHandle.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(90, markerColor.R, markerColor.G, markerColor.B));
                arrowVisual.ControlHandle.Stroke = hasCustomControl ? Brushes.White : selectedStroke;
                arrowVisual.ControlHandle.StrokeThickness = hasCustomControl ? 2 : 1.2;
                Canvas.SetLeft(arrowVisual.ControlHandle, controlPoint.X - ControlHandleRadius);
                Canvas.SetTop(arrowVisual.ControlHandle, controlPoint.Y - ControlHandleRadius);
                // Selected marker parts use 131–139 and others 110–118, so the selected marker
                // draws above all others; the create previews at 150–153 draw above both.
                Panel.SetZIndex(arrowVisual.ArrowLine, marker.IsSelected ? 131 : 110);
                Panel.SetZIndex(arrowVisual.ArrowHead, marker.IsSelected ? 132 : 111);
                Panel.SetZIndex(arrowVisual.TipHandle, marker.IsSelected ? 136 : 115);
                Panel.SetZIndex(arrowVisual.ControlHandle, marker.IsSelected ? 137 : 116);
            }

            // The body handle for starting new arrows sits on the top of the circle, at center Y
            // minus the radius.
            var bodyArrowStartPoint = ResolveBodyArrowStartPoint(marker, markerRadius);
            visual.BodyArrowStartHandle.Visibility = marker.IsSelected ? Visibility.Visible : Visibility.Collapsed;
            visual.BodyArrowStartHandle.Fill = Brushes.Transparent;
            visual.BodyArrowStartHandle.Stroke = selectedStroke;
            visual.BodyArrowStartHandle.StrokeThickness = 1.4;
            Canvas.SetLeft(visual.BodyArrowStartHandle, bodyArrowStartPoint.X - TipHandleRadius);
            Canvas.SetTop(visual.BodyArrowStartHandle, bodyArrowStartPoint.Y - TipHandleRadius);

            var showLabelDragHandle = marker.IsSelected && HasVisibleLabel(marker);
            visual.LabelDragHandle.Visibility = showLabelDragHandle ? Visibility.Visible : Visibility.Collapsed;
            if (showLabelDragHandle)
            {
                var handlePoint = ResolveLabelHandlePoint(marker);
                visual.LabelDragHandle.Fill = Brushes.Transparent;
                visual.LabelDragHandle.Stroke = selectedStroke;
                visual.LabelDragHandle.StrokeThickness = 1.4;
                Canvas.SetLeft(visual.LabelDragHandle, handlePoint.X - LabelDragHandleRadius);
                Canvas.SetTop(visual.LabelDragHandle, handlePoint.Y - LabelDragHandleRadius);
            }

            Panel.SetZIndex(visual.BodyCircle, marker.IsSelected ? 133 : 112);
            Panel.SetZIndex(visual.NumberText, marker.IsSelected ? 134 : 113);
            Panel.SetZIndex(visual.LabelBadge, marker.IsSelected ? 135 : 114);
            Panel.SetZIndex(visual.BodyArrowStartHandle, marker.IsSelected ? 138 : 117);
            Panel.SetZIndex(visual.LabelDragHandle, marker.IsSelected ? 139 : 118);

            // Keeps the open editor on the label while the marker moves or is resized, and updates
            // its prefix after renumbering.
            if (marker.IsEditing)
            {
                PositionEditor(marker);
                _editPrefixText.Text = $"{marker.Number}. ";
            }
        }

        UpdatePreviewVisual();
    }

    /// <summary>
    /// Detaches visuals whose marker is gone and attaches empty ones for new markers; positions and
    /// colors are set later by RefreshMarkerVisuals.
    /// </summary>
    private void SyncVisualCollection()
    {
        var existingIds = _markers.Select(marker => marker.Id).ToHashSet();
        // The id list is copied with ToList so entries can be removed from the dictionary during
        // the loop.
        foreach (var id in _visualById.Keys.Where(id => !existingIds.Contains(id)).ToList())
        {
            _visualById[id].Detach(_counterLayer);
            _visualById.Remove(id);
        }

        foreach (var marker in _markers)
        {
            if (_visualById.ContainsKey(marker.Id))
            {
                continue;
            }

            var visual = new CounterMarkerVisual();
            visual.Attach(_counterLayer);
            _visualById[marker.Id] = visual;
        }
    }

    /// <summary>
    /// Markers are tested from the highest number down, so on overlap the higher number wins. Per
    /// marker the order is: arrow tips (any marker, newest arrow first), bend handles, body handle,
    /// label handle (those three only on the selected marker), body circle, label badge.
    /// </summary>
    private (CounterAnnotation? Marker, CounterHitPart Part, Guid? ArrowId) HitTest(Point point)
    {
        foreach (var marker in _markers.OrderByDescending(entry => entry.Number))
        {
            foreach (var arrow in marker.Arrows.AsEnumerable().Reverse())
            {
                // Tips are hit-tested on unselected markers too, although their handles are only
                // drawn for the selected one.
                if (Distance(point, new Point(arrow.TipX, arrow.TipY)) <= TipHandleRadius + 4)
                {
                    return (marker, CounterHitPart.ArrowTip, arrow.Id);
                }

                if (_selectedMarker != null && marker.Id == _selectedMarker.Id && Distance(point, ResolveArrowShape(marker, arrow).HandlePoint) <= ControlHandleRadius + 4)
                {
                    return (marker, CounterHitPart.ArrowControl, arrow.Id);
                }
            }

            if (_selectedMarker != null
                && marker.Id == _selectedMarker.Id
                && Distance(point, ResolveBodyArrowStartPoint(marker, ResolveMarkerRadius(marker))) <= TipHandleRadius + 4)
            {
                return (marker, CounterHitPart.BodyArrowStart, null);
            }

            if (_selectedMarker != null
                && marker.Id == _selectedMarker.Id
                && HasVisibleLabel(marker)
                && Distance(point, ResolveLabelHandlePoint(marker)) <= LabelDragHandleRadius + 4)
            {
                return (marker, CounterHitPart.LabelDragHandle, null);
            }

            // The body accepts points up to 6 beyond the rim: within 24 of the center at radius
            // 18.
            if (Distance(point, new Point(marker.BodyX, marker.BodyY)) <= (ResolveMarkerRadius(marker) + 6))
            {
                return (marker, CounterHitPart.Body, null);
            }

            // A press on the label badge counts as a body press, so dragging the label area moves
            // the whole marker.
            if (IsInsideLabel(point, marker))
            {
                return (marker, CounterHitPart.Body, null);
            }
        }

        return (null, CounterHitPart.None, null);
    }

    /// <summary>
    /// Only a drawn badge is hittable: blank text or an open editor gives false.
    /// </summary>
    private bool IsInsideLabel(Point point, CounterAnnotation marker)
    {
        if (string.IsNullOrWhiteSpace(marker.UserText) || marker.IsEditing)
        {
            return false;
        }

        return ResolveLabelBadgeRect(marker).Contains(point);
    }

    private static bool HasVisibleLabel(CounterAnnotation marker)
    {
        return !marker.IsEditing && !string.IsNullOrWhiteSpace(marker.UserText);
    }

    /// <summary>
    /// Computes the bounding box of a counter marker, including its body circle,
    /// every attached arrow along its flattened path, and its visible label badge.
    /// </summary>
    private Rect ResolveMarkerBounds(CounterAnnotation marker)
    {
        // Starts from the circle's square and grows it to hold each arrow and the visible label.
        var radius = ResolveMarkerRadius(marker);
        var bounds = new Rect(marker.BodyX - radius, marker.BodyY - radius, radius * 2, radius * 2);

        foreach (var arrow in marker.Arrows)
        {
            var shape = ResolveArrowShape(marker, arrow);
            // Each arrow is covered by the bounding box of its flattened path; the 14 added on
            // every side then takes in parts drawn around the path.
            var polyline = shape.BuildFlattenedPath(24);
            var arrowBounds = new Rect(polyline[0], polyline[0]);
            foreach (var point in polyline.Skip(1))
            {
                arrowBounds.Union(point);
            }

            arrowBounds.Inflate(14, 14);
            bounds.Union(arrowBounds);
        }

        if (!string.IsNullOrWhiteSpace(marker.UserText) && !marker.IsEditing)
        {
            var badgeRect = ResolveLabelBadgeRect(marker);
            bounds.Union(badgeRect);
        }

        return bounds;
    }

    /// <summary>
    /// Measures the text in a throwaway SemiBold TextBlock at the label size, adds 12 to the width
    /// and 4 to the height, and centers the box vertically on the label position.
    /// </summary>
    private static Rect ResolveLabelBadgeRect(CounterAnnotation marker)
    {
        var labelText = marker.UserText ?? string.Empty;
        var probe = new TextBlock
        {
            Text = labelText,
            FontSize = ResolveCounterLabelFontSize(ResolveMarkerRadius(marker)),
            FontWeight = FontWeights.SemiBold
        };

        probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Width and height are at least 1, so an empty label still yields a valid rectangle.
        var width = Math.Max(1, probe.DesiredSize.Width + 12);
        var height = Math.Max(1, probe.DesiredSize.Height + 4);
        var left = marker.BodyX + ResolveEffectiveLabelOffsetX(marker);
        var top = marker.BodyY + ResolveEffectiveLabelOffsetY(marker) - height / 2;
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Without a custom offset the label sits radius + 10 to the right of the center: 28 at radius
    /// 18, and it follows later resizes. A custom offset stays fixed when the radius changes.
    /// </summary>
    private static double ResolveEffectiveLabelOffsetX(CounterAnnotation marker)
    {
        if (!marker.HasCustomLabelOffset)
        {
            return ResolveMarkerRadius(marker) + 10;
        }

        return marker.LabelOffsetX;
    }

    private static double ResolveEffectiveLabelOffsetY(CounterAnnotation marker)
    {
        if (!marker.HasCustomLabelOffset)
        {
            return 0;
        }

        return marker.LabelOffsetY;
    }

    /// <summary>
    /// Label handle sits 6 to the right of the badge and 2 below its top.
    /// </summary>
    private static Point ResolveLabelHandlePoint(CounterAnnotation marker)
    {
        var badgeRect = ResolveLabelBadgeRect(marker);
        return new Point(badgeRect.Right + 6, badgeRect.Top + 2);
    }

    /// <summary>
    /// Width of one line in Segoe UI at 1.0 pixels per DIP, in device-independent units.
    /// </summary>
    private static double MeasureTextWidth(string text, double fontSize, FontWeight fontWeight)
    {
        var emSize = 1.0;
        var formatted = new FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, fontWeight, FontStretches.Normal),
            fontSize,
            Brushes.White,
            emSize);

        return formatted.Width;
    }

    /// <summary>
    /// Draws the arrow being dragged out from the pointer back to the body edge. It is hidden until
    /// the tip is at least radius + 20 from the body, with the source marker's radius for
    /// body-handle drags and the next radius otherwise.
    /// </summary>
    private void ShowCreatePreview(Point currentTip, bool showBodyPreview = true)
    {
        if (showBodyPreview)
        {
            ShowCreateBodyPreview();
        }

        var color = ToMediaColor(_currentColor);
        var tintedBrush = new SolidColorBrush(color);
        var previewStartRadius = _arrowCreateSourceMarker == null
            ? _nextMarkerRadius
            : ResolveMarkerRadius(_arrowCreateSourceMarker);
        if (!HasMinimumArrowLength(_pointerDown, currentTip, previewStartRadius))
        {
            _createPreviewLine.Visibility = Visibility.Collapsed;
            _createPreviewHead.Visibility = Visibility.Collapsed;
            return;
        }

        // The line ends on the rim rather than the center, matching how finished arrows start at
        // the body edge.
        var previewBodyEdge = ResolveBodyEdgePoint(_pointerDown, currentTip, previewStartRadius);

        _createPreviewLine.X1 = currentTip.X;
        _createPreviewLine.Y1 = currentTip.Y;
        _createPreviewLine.X2 = previewBodyEdge.X;
        _createPreviewLine.Y2 = previewBodyEdge.Y;
        _createPreviewLine.Stroke = tintedBrush;

        _createPreviewHead.Points = BuildArrowHeadPoints(currentTip.X, currentTip.Y, previewBodyEdge.X, previewBodyEdge.Y);
        _createPreviewHead.Fill = tintedBrush;
        _createPreviewLine.Visibility = Visibility.Visible;
        _createPreviewHead.Visibility = Visibility.Visible;
        Panel.SetZIndex(_createPreviewLine, 150);
        Panel.SetZIndex(_createPreviewHead, 151);
    }

    /// <summary>
    /// Shows the marker about to be placed at the press point, with the next radius, color and
    /// number.
    /// </summary>
    private void ShowCreateBodyPreview()
    {
        var markerColor = ToMediaColor(_currentColor);
        var tintedBrush = new SolidColorBrush(markerColor);
        var solidBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, markerColor.R, markerColor.G, markerColor.B));
        var labelBrush = ResolveCounterTextBrush(markerColor);

        _createPreviewBodyCircle.Stroke = tintedBrush;
        _createPreviewBodyCircle.Fill = solidBrush;
        _createPreviewBodyCircle.StrokeThickness = 1.8;
        var circleDiameter = ResolveCircleDiameter(_nextMarkerRadius);
        _createPreviewBodyCircle.Width = circleDiameter;
        _createPreviewBodyCircle.Height = circleDiameter;
        Canvas.SetLeft(_createPreviewBodyCircle, _pointerDown.X - _nextMarkerRadius);
        Canvas.SetTop(_createPreviewBodyCircle, _pointerDown.Y - _nextMarkerRadius);
        _createPreviewBodyCircle.Visibility = Visibility.Visible;

        _createPreviewBodyNumber.Text = _previewNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _createPreviewBodyNumber.FontSize = ResolveCounterNumberFontSize(_nextMarkerRadius);
        _createPreviewBodyNumber.Foreground = labelBrush;
        var numberWidth = MeasureTextWidth(_createPreviewBodyNumber.Text, _createPreviewBodyNumber.FontSize, FontWeights.Bold);
        Canvas.SetLeft(_createPreviewBodyNumber, _pointerDown.X - (numberWidth / 2));
        Canvas.SetTop(_createPreviewBodyNumber, _pointerDown.Y - ResolveCounterNumberTopOffset(_nextMarkerRadius));
        _createPreviewBodyNumber.Visibility = Visibility.Visible;
        Panel.SetZIndex(_createPreviewBodyCircle, 152);
        Panel.SetZIndex(_createPreviewBodyNumber, 153);
    }

    private void HideCreatePreview()
    {
        _createPreviewLine.Visibility = Visibility.Collapsed;
        _createPreviewHead.Visibility = Visibility.Collapsed;
        _createPreviewBodyCircle.Visibility = Visibility.Collapsed;
        _createPreviewBodyNumber.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Point on the circle toward the target. Example: body (0, 0), tip (30, 40), radius 18:
    /// distance 50, unit (0.6, 0.8), edge (10.8, 14.4). Coincident points return the center.
    /// </summary>
    private static Point ResolveBodyEdgePoint(Point body, Point tip, double radius)
    {
        var dx = tip.X - body.X;
        var dy = tip.Y - body.Y;
        var distance = Math.Sqrt((dx * dx) + (dy * dy));
        if (distance <= 0.0001)
        {
            return body;
        }

        var ux = dx / distance;
        var uy = dy / distance;
        return new Point(body.X + (ux * radius), body.Y + (uy * radius));
    }

    /// <summary>
    /// The arrow leaves the rim toward the bend point when both control coordinates are set,
    /// otherwise toward the tip, so a bent arrow starts in the direction of its bend.
    /// </summary>
    private static LinearCurveShape ResolveArrowShape(CounterAnnotation marker, CounterArrowAnnotation arrow)
    {
        var bodyCenter = new Point(marker.BodyX, marker.BodyY);
        var tipPoint = new Point(arrow.TipX, arrow.TipY);
        var handlePoint = arrow.ControlX is { } controlX && arrow.ControlY is { } controlY
            ? new Point(controlX, controlY)
            : tipPoint;
        var markerStartPoint = ResolveBodyEdgePoint(bodyCenter, handlePoint, ResolveMarkerRadius(marker));

        return new LinearCurveShape(
            markerStartPoint,
            tipPoint,
            arrow.ControlX is { } customControlX && arrow.ControlY is { } customControlY
                ? new Point(customControlX, customControlY)
                : null);
    }

    /// <summary>
    /// A plain line for straight arrows, else a quadratic Bézier through the control point; the
    /// geometry is frozen once built.
    /// </summary>
    private static Geometry BuildArrowGeometry(LinearCurveShape shape)
    {
        if (!shape.IsCurved)
        {
            return new LineGeometry(shape.Start, shape.End);
        }

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(shape.Start, false, false);
            ctx.QuadraticBezierTo(shape.ControlPoint!.Value, shape.End, isStroked: true, isSmoothJoin: true);
        }

        geometry.Freeze();
        return geometry;
    }

    private static Point ResolveBodyArrowStartPoint(CounterAnnotation marker, double radius)
    {
        return new Point(marker.BodyX, marker.BodyY - radius);
    }

    /// <summary>
    /// Triangle with its point at the tip, its base 11 back toward the given point and 5 to either
    /// side. Example: tip (0, 0) toward (0, 100): unit (0, 1), base (0, 11), corners (−5, 11) and
    /// (5, 11).
    /// </summary>
    private static PointCollection BuildArrowHeadPoints(double tipX, double tipY, double bodyX, double bodyY)
    {
        var dx = bodyX - tipX;
        var dy = bodyY - tipY;
        // The floor of 1 prevents a division by zero when both points coincide; the triangle then
        // collapses onto the tip.
        var distance = Math.Max(1, Math.Sqrt((dx * dx) + (dy * dy)));
        var ux = dx / distance;
        var uy = dy / distance;

        const double length = 11;
        const double width = 5;

        var baseX = tipX + (ux * length);
        var baseY = tipY + (uy * length);

        var perpX = -uy;
        var perpY = ux;

        var left = new Point(baseX + perpX * width, baseY + perpY * width);
        var right = new Point(baseX - perpX * width, baseY - perpY * width);

        var points = new PointCollection();
        points.Add(new Point(tipX, tipY));
        points.Add(left);
        points.Add(right);
        return points;
    }

    private static double Distance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// A release counts as an arrow only past the drag threshold and with the minimum visible
    /// length beyond the rim.
    /// </summary>
    private static bool IsArrowCreation(Point start, Point end, double radius)
    {
        const double minDistanceSquared = DragThreshold * DragThreshold;
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        if ((dx * dx) + (dy * dy) < minDistanceSquared)
        {
            return false;
        }

        return HasMinimumArrowLength(start, end, radius);
    }

    /// <summary>
    /// At radius 18 the tip must be at least 38 from the center.
    /// </summary>
    private static bool HasMinimumArrowLength(Point body, Point tip, double radius)
    {
        return Distance(body, tip) - radius >= MinArrowVisibleLengthFromBodyEdge;
    }

    /// <summary>
    /// After a create, forceDefault resets the next number to count + 1 and drops the override.
    /// Otherwise a wheel-chosen number is only clamped to the new range and an automatic one
    /// follows count + 1.
    /// </summary>
    private void UpdatePreviewAfterSequenceChange(bool forceDefault)
    {
        if (forceDefault)
        {
            _previewNumberOverridden = false;
            _previewNumber = _markers.Count + 1;
        }
        else
        {
            if (_previewNumberOverridden)
            {
                _previewNumber = Math.Clamp(_previewNumber, 1, _markers.Count + 1);
            }
            else
            {
                _previewNumber = _markers.Count + 1;
            }
        }

        UpdatePreviewVisual();
    }

    /// <summary>
    /// Recolors and resizes the number preview and custom cursor from the current color, next
    /// number and next radius.
    /// </summary>
    private void UpdatePreviewVisual()
    {
        _previewRoot.Visibility = Visibility.Collapsed;
        // The custom cursor shows only while active, not suppressed, not hidden after a placement,
        // and not during a create drag, where the body preview takes its place.
        _cursorRoot.Visibility = _isActive && !_suppressCustomCursor && !_hideCursorUntilNextPointerMove && _dragMode != CounterDragMode.CreateMarker && _dragMode != CounterDragMode.CreateFromBodyHandle
            ? Visibility.Visible
            : Visibility.Collapsed;
        _previewNumberText.Text = _previewNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _cursorNumberText.Text = _previewNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);

        var color = ToMediaColor(_currentColor);
        var strokeBrush = new SolidColorBrush(color);
        var fillBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, color.R, color.G, color.B));
        var labelBrush = ResolveCounterTextBrush(color);
        _previewCircle.Stroke = strokeBrush;
        _previewCircle.Fill = fillBrush;
        _previewCircle.Width = ResolvePreviewCircleDiameter(_nextMarkerRadius);
        _previewCircle.Height = ResolvePreviewCircleDiameter(_nextMarkerRadius);
        _previewNumberText.Foreground = labelBrush;
        _previewNumberText.FontSize = ResolvePreviewNumberFontSize(_nextMarkerRadius);
        _cursorCircle.Stroke = strokeBrush;
        _cursorCircle.Fill = fillBrush;
        _cursorNumberText.Foreground = labelBrush;
        // The cursor number uses the counter size times 1.4: 19.6 at radius 18.
        _cursorNumberText.FontSize = ResolveCounterNumberFontSize(_nextMarkerRadius) * CursorPreviewScaleFactor;
    }

    /// <summary>
    /// Scales the cursor container, its circle and its number by <see cref="CursorPreviewScaleFactor"/>
    /// relative to the size of the next marker.
    /// </summary>
    private void ApplyCursorPreviewScale()
    {
        // Example: radius 24 gives 48 × 1.4 = 67.2 for the container and its circle.
        var cursorDiameter = ResolveCircleDiameter(_nextMarkerRadius) * CursorPreviewScaleFactor;
        _cursorRoot.Width = cursorDiameter;
        _cursorRoot.Height = cursorDiameter;
        _cursorCircle.Width = cursorDiameter;
        _cursorCircle.Height = cursorDiameter;
        _cursorNumberText.FontSize = ResolveCounterNumberFontSize(_nextMarkerRadius) * CursorPreviewScaleFactor;
    }

    /// <summary>
    /// Changes the selected marker's radius, or only the next radius when nothing is selected, by
    /// one step within 10 to 48, with no undo entry. The resized value also becomes the size of the
    /// next new marker.
    /// </summary>
    private bool TryAdjustSizeFromWheel(int delta)
    {
        var directionDelta = (delta > 0 ? 1 : -1) * CircleRadiusWheelStep;
        var currentRadius = _selectedMarker == null
            ? _nextMarkerRadius
            : ResolveMarkerRadius(_selectedMarker);
        var nextRadius = Math.Clamp(currentRadius + directionDelta, MinCircleRadius, MaxCircleRadius);
        // At a limit nothing changes but true is still returned so the wheel event is consumed; a
        // radius of 48 plus one stays 48.
        if (Math.Abs(nextRadius - currentRadius) < 0.001)
        {
            return true;
        }

        _nextMarkerRadius = nextRadius;
        if (_selectedMarker != null)
        {
            _selectedMarker.BodyRadius = nextRadius;
        }

        ApplyCursorPreviewScale();
        RefreshMarkerVisuals();
        // During a create drag the body preview is redrawn at the new size right away.
        if (_dragMode is CounterDragMode.CreateMarker or CounterDragMode.CreateFromBodyHandle)
        {
            ShowCreateBodyPreview();
        }

        return true;
    }

    /// <summary>
    /// Non-positive radii fall back to 18; others are clamped, so a stored 60 draws as 48.
    /// </summary>
    private static double ResolveMarkerRadius(CounterAnnotation marker)
    {
        if (marker.BodyRadius <= 0)
        {
            return DefaultCircleRadius;
        }

        return Math.Clamp(marker.BodyRadius, MinCircleRadius, MaxCircleRadius);
    }

    /// <summary>
    /// Same rule for radii read back from snapshots and bulk state.
    /// </summary>
    private static double NormalizeRadiusFromState(double radius)
    {
        if (radius <= 0)
        {
            return DefaultCircleRadius;
        }

        return Math.Clamp(radius, MinCircleRadius, MaxCircleRadius);
    }

    private static double ResolveCircleDiameter(double radius)
    {
        return radius * 2;
    }

    /// <summary>
    /// Ratio to the reference radius; every scaled size in this class multiplies its base value by
    /// it.
    /// </summary>
    private static double ResolveCounterScale(double radius)
    {
        return radius / DefaultCircleRadius;
    }

    private static double ResolveCounterNumberFontSize(double radius)
    {
        return DefaultCounterNumberFontSize * ResolveCounterScale(radius);
    }

    private static double ResolveCounterLabelFontSize(double radius)
    {
        return DefaultCounterLabelFontSize * ResolveCounterScale(radius);
    }

    private static double ResolveCounterNumberTopOffset(double radius)
    {
        return DefaultCounterNumberTopOffset * ResolveCounterScale(radius);
    }

    private static double ResolvePreviewCircleDiameter(double radius)
    {
        return DefaultPreviewCircleDiameter * ResolveCounterScale(radius);
    }

    private static double ResolvePreviewNumberFontSize(double radius)
    {
        return DefaultPreviewNumberFontSize * ResolveCounterScale(radius);
    }

    /// <summary>
    /// Copies the box text into the model on every change, skipped while BeginEditing loads text or
    /// when no edit is open.
    /// </summary>
    private void OnEditTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingEditorText || _selectedMarker is null || !_selectedMarker.IsEditing)
        {
            return;
        }

        _selectedMarker.UserText = _editTextBox.Text;
        RefreshMarkerVisuals();
    }

    /// <summary>
    /// PreviewKeyDown runs before the box edits its text, so Delete or Backspace removes the marker
    /// only when the box was already blank before the key, not when the last character is erased.
    /// </summary>
    private void OnEditTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_selectedMarker is { IsEditing: true } && (e.Key == Key.Delete || e.Key == Key.Back))
        {
            if (string.IsNullOrWhiteSpace(_editTextBox.Text))
            {
                // The edit session snapshot is pushed so undo brings the removed marker back with
                // the state from when editing began.
                PushUndoSnapshot(_editSessionSnapshot);
                var markerId = _selectedMarker.Id;
                _editHost.Visibility = Visibility.Collapsed;
                _selectedMarker.IsEditing = false;
                _editSessionSnapshot = null;
                _editSessionOriginalText = string.Empty;
                _editSessionIsNewMarker = false;
                _orderingService.Remove(_markers, markerId);
                _selectedMarker = null;
                SyncVisualCollection();
                UpdatePreviewAfterSequenceChange(forceDefault: false);
                RefreshMarkerVisuals();
                e.Handled = true;
                return;
            }
        }

        switch (e.Key)
        {
            case Key.Enter:
                // Shift+Enter or Ctrl+Enter inserts a line break at the selection, replacing any
                // selected text, and moves the caret after it.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    var caretIndex = _editTextBox.SelectionStart;
                    var insert = Environment.NewLine;
                    _editTextBox.SelectedText = insert;
                    _editTextBox.CaretIndex = caretIndex + insert.Length;
                    _editTextBox.SelectionLength = 0;
                    e.Handled = true;
                    return;
                }

                // Plain Enter commits the text and deselects the marker.
                EndEditing();
                ClearSelection();
                RefreshMarkerVisuals();
                e.Handled = true;
                break;
            case Key.Escape:
                if (_selectedMarker is not { IsEditing: true })
                {
                    EndEditing();
                    e.Handled = true;
                    return;
                }

                // Escape on a just-created marker removes it; the undo stack then holds both the
                // pre-creation state and the state with the new unlabelled marker.
                if (_editSessionIsNewMarker)
                {
                    PushUndoSnapshot(_editSessionSnapshot);
                    var markerId = _selectedMarker.Id;
                    _editHost.Visibility = Visibility.Collapsed;
                    _selectedMarker.IsEditing = false;
                    _editSessionSnapshot = null;
                    _editSessionOriginalText = string.Empty;
                    _editSessionIsNewMarker = false;
                    _orderingService.Remove(_markers, markerId);
                    _selectedMarker = null;
                    SyncVisualCollection();
                    UpdatePreviewAfterSequenceChange(forceDefault: false);
                    RefreshMarkerVisuals();
                    e.Handled = true;
                    return;
                }

                // Escape on an existing marker restores the text from when editing began;
                // EndEditing then sees no change and records nothing.
                _selectedMarker.UserText = _editSessionOriginalText;
                EndEditing();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Null snapshots are ignored. A new entry clears redo, since a new change invalidates the redo
    /// states.
    /// </summary>
    private void PushUndoSnapshot(CounterSnapshot? snapshot)
    {
        if (snapshot == null)
        {
            return;
        }

        _undoStack.Push(snapshot);
        _redoStack.Clear();
        HistoryEntryRecorded?.Invoke();
    }

    /// <summary>
    /// Copies every marker, sorted by number, with its arrows into new immutable records, so later
    /// changes to the markers do not alter history. Selection is kept only as an id; editing state
    /// is not kept.
    /// </summary>
    private CounterSnapshot CaptureSnapshot()
    {
        var items = _markers
            .OrderBy(marker => marker.Number)
            .Select(marker => new CounterSnapshotItem(
                Id: marker.Id,
                Number: marker.Number,
                UserText: marker.UserText,
                Color: marker.Color,
                BodyX: marker.BodyX,
                BodyY: marker.BodyY,
                BodyRadius: marker.BodyRadius,
                LabelOffsetX: marker.LabelOffsetX,
                LabelOffsetY: marker.LabelOffsetY,
                HasCustomLabelOffset: marker.HasCustomLabelOffset,
                Arrows: marker.Arrows.Select(arrow => new CounterArrowStateItem(
                    arrow.Id,
                    arrow.TipX,
                    arrow.TipY,
                    arrow.ControlX,
                    arrow.ControlY)).ToList(),
                FontId: marker.FontId,
                Bold: marker.Bold,
                Italic: marker.Italic,
                Underline: marker.Underline))
            .ToList();

        return new CounterSnapshot(items, _selectedMarker?.Id, _previewNumber, _previewNumberOverridden, _nextMarkerRadius);
    }

    /// <summary>
    /// Converts a history snapshot to the public form, setting each item's IsSelected from the
    /// snapshot's selected id.
    /// </summary>
    private static CounterBulkState ConvertSnapshotToBulkState(CounterSnapshot snapshot)
    {
        return new CounterBulkState(
            Items: snapshot.Items.Select(item => new CounterBulkStateItem(
                Id: item.Id,
                Number: item.Number,
                UserText: item.UserText,
                Color: item.Color,
                BodyX: item.BodyX,
                BodyY: item.BodyY,
                BodyRadius: item.BodyRadius,
                LabelOffsetX: item.LabelOffsetX,
                LabelOffsetY: item.LabelOffsetY,
                HasCustomLabelOffset: item.HasCustomLabelOffset,
                Arrows: item.Arrows.Select(arrow => new CounterArrowStateItem(
                    arrow.Id,
                    arrow.TipX,
                    arrow.TipY,
                    arrow.ControlX,
                    arrow.ControlY)).ToList(),
                IsSelected: snapshot.SelectedMarkerId != null && item.Id == snapshot.SelectedMarkerId.Value,
                FontId: item.FontId,
                Bold: item.Bold,
                Italic: item.Italic,
                Underline: item.Underline)).ToList(),
            SelectedMarkerId: snapshot.SelectedMarkerId,
            PreviewNumber: snapshot.PreviewNumber,
            PreviewNumberOverridden: snapshot.PreviewNumberOverridden,
            NextMarkerRadius: snapshot.NextMarkerRadius);
    }

    /// <summary>
    /// Reverse conversion; per-item IsSelected is dropped, and only SelectedMarkerId carries the
    /// selection.
    /// </summary>
    private static CounterSnapshot ConvertBulkStateToSnapshot(CounterBulkState state)
    {
        return new CounterSnapshot(
            Items: state.Items.Select(item => new CounterSnapshotItem(
                Id: item.Id,
                Number: item.Number,
                UserText: item.UserText,
                Color: item.Color,
                BodyX: item.BodyX,
                BodyY: item.BodyY,
                BodyRadius: item.BodyRadius,
                LabelOffsetX: item.LabelOffsetX,
                LabelOffsetY: item.LabelOffsetY,
                HasCustomLabelOffset: item.HasCustomLabelOffset,
                Arrows: item.Arrows.Select(arrow => new CounterArrowStateItem(
                    arrow.Id,
                    arrow.TipX,
                    arrow.TipY,
                    arrow.ControlX,
                    arrow.ControlY)).ToList(),
                FontId: item.FontId,
                Bold: item.Bold,
                Italic: item.Italic,
                Underline: item.Underline)).ToList(),
            SelectedMarkerId: state.SelectedMarkerId,
            PreviewNumber: state.PreviewNumber,
            PreviewNumberOverridden: state.PreviewNumberOverridden,
            NextMarkerRadius: state.NextMarkerRadius);
    }

    /// <summary>
    /// Rebuilds the markers from a snapshot like RestoreBulkState, but selects only by id, keeps
    /// both history stacks and leaves every marker unselected when the id is missing.
    /// </summary>
    private void RestoreSnapshot(CounterSnapshot snapshot)
    {
        _markers.Clear();
        foreach (var item in snapshot.Items)
        {
            _markers.Add(new CounterAnnotation
            {
                Id = item.Id,
                Number = item.Number,
                UserText = item.UserText,
                Color = item.Color,
                BodyX = item.BodyX,
                BodyY = item.BodyY,
                BodyRadius = NormalizeRadiusFromState(item.BodyRadius),
                LabelOffsetX = item.LabelOffsetX,
                LabelOffsetY = item.LabelOffsetY,
                HasCustomLabelOffset = item.HasCustomLabelOffset,
                IsSelected = false,
                IsEditing = false,
                FontId = item.FontId,
                Bold = item.Bold,
                Italic = item.Italic,
                Underline = item.Underline,
            });

            foreach (var arrowState in item.Arrows)
            {
                _markers[^1].Arrows.Add(new CounterArrowAnnotation
                {
                    Id = arrowState.Id,
                    TipX = arrowState.TipX,
                    TipY = arrowState.TipY,
                    ControlX = arrowState.ControlX,
                    ControlY = arrowState.ControlY,
                });
            }
        }

        _selectedMarker = snapshot.SelectedMarkerId == null
            ? null
            : _markers.FirstOrDefault(marker => marker.Id == snapshot.SelectedMarkerId.Value);
        if (_selectedMarker != null)
        {
            _selectedMarker.IsSelected = true;
        }
        _selectedArrowId = null;

        // Clamps the next number to the restored list, for example 7 with 2 markers becomes 3.
        _previewNumber = Math.Clamp(snapshot.PreviewNumber, 1, _markers.Count + 1);
        _previewNumberOverridden = snapshot.PreviewNumberOverridden;
        _nextMarkerRadius = NormalizeRadiusFromState(snapshot.NextMarkerRadius);

        // Any open edit is closed without recording, because the restored markers replace the ones
        // being edited.
        _editHost.Visibility = Visibility.Collapsed;
        _editSessionSnapshot = null;
        _editSessionOriginalText = string.Empty;
        _editSessionIsNewMarker = false;
        HideCreatePreview();
        RefreshMarkerVisuals();
    }

    private static System.Windows.Media.Color ToMediaColor(System.Drawing.Color color)
    {
        return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    /// <summary>
    /// The number text is always bold; otherwise the marker's own bold and italic flags win over
    /// the weight and style returned by FontCatalog.Resolve, which are used only when a flag is
    /// off.
    /// </summary>
    private static void ApplyMarkerFontTo(TextBlock textBlock, CounterAnnotation marker, bool boldOverride)
    {
        var bold = marker.Bold || boldOverride;
        var fontFamily = FontCatalog.Resolve(marker.FontId, bold, marker.Italic, out var resolvedWeight, out var resolvedStyle);
        textBlock.FontFamily = fontFamily;
        textBlock.FontWeight = bold ? FontWeights.Bold : resolvedWeight;
        textBlock.FontStyle = marker.Italic ? FontStyles.Italic : resolvedStyle;
        textBlock.TextDecorations = marker.Underline ? TextDecorations.Underline : null;
    }

    private static Brush ResolveCounterTextBrush(System.Windows.Media.Color color)
    {
        return IsBlackTextPreferredColor(color) ? Brushes.Black : Brushes.White;
    }

    /// <summary>
    /// Black text for colors with every channel at 245 or more, or within 10 per channel of (253,
    /// 216, 53); for example (250, 220, 60) differs by 3, 4 and 7 and gets black. All other colors
    /// get white.
    /// </summary>
    private static bool IsBlackTextPreferredColor(System.Windows.Media.Color color)
    {
        var isNearWhite = color.R >= 245 && color.G >= 245 && color.B >= 245;
        var isNearYellow = Math.Abs(color.R - 253) <= 10 && Math.Abs(color.G - 216) <= 10 && Math.Abs(color.B - 53) <= 10;
        return isNearWhite || isNearYellow;
    }

    /// <summary>
    /// Immutable in-memory history entry: the marker list plus selection, next number, override
    /// flag and next radius.
    /// </summary>
    private sealed record CounterSnapshot(
        IReadOnlyList<CounterSnapshotItem> Items,
        Guid? SelectedMarkerId,
        int PreviewNumber,
        bool PreviewNumberOverridden,
        double NextMarkerRadius);

    /// <summary>
    /// Per-marker history record; font fields default to Inter and no styling when not given.
    /// </summary>
    private sealed record CounterSnapshotItem(
        Guid Id,
        int Number,
        string UserText,
        System.Drawing.Color Color,
        double BodyX,
        double BodyY,
        double BodyRadius,
        double LabelOffsetX,
        double LabelOffsetY,
        bool HasCustomLabelOffset,
        IReadOnlyList<CounterArrowStateItem> Arrows,
        DrawingFontId FontId = DrawingFontId.Inter,
        bool Bold = false,
        bool Italic = false,
        bool Underline = false);

    /// <summary>
    /// Public saved state of the tool, used by CaptureBulkState, RestoreBulkState and the history
    /// conversions.
    /// </summary>
    public sealed record CounterBulkState(
        IReadOnlyList<CounterBulkStateItem> Items,
        Guid? SelectedMarkerId,
        int PreviewNumber,
        bool PreviewNumberOverridden,
        double NextMarkerRadius);

    /// <summary>
    /// Saved undo and redo stacks, each listed with the most recent entry first.
    /// </summary>
    public sealed record CounterHistoryState(
        IReadOnlyList<CounterBulkState> UndoStack,
        IReadOnlyList<CounterBulkState> RedoStack);

    /// <summary>
    /// Public per-marker record; unlike the history record it carries its own IsSelected flag, used
    /// as a fallback when no selected id is stored.
    /// </summary>
    public sealed record CounterBulkStateItem(
        Guid Id,
        int Number,
        string UserText,
        System.Drawing.Color Color,
        double BodyX,
        double BodyY,
        double BodyRadius,
        double LabelOffsetX,
        double LabelOffsetY,
        bool HasCustomLabelOffset,
        IReadOnlyList<CounterArrowStateItem> Arrows,
        bool IsSelected,
        DrawingFontId FontId = DrawingFontId.Inter,
        bool Bold = false,
        bool Italic = false,
        bool Underline = false);
    /// <summary>
    /// Arrow record; the arrow is straight unless both control coordinates are set.
    /// </summary>
    public sealed record CounterArrowStateItem(
        Guid Id,
        double TipX,
        double TipY,
        double? ControlX,
        double? ControlY);

    /// <summary>
    /// Marker id with its full bounds, as returned by GetMarkerBounds.
    /// </summary>
    public sealed record CounterBoundsItem(Guid Id, Rect Bounds);

    /// <summary>
    /// Gesture set by HandleMouseDown and read by HandleMouseMove and HandleMouseUp.
    /// </summary>
    private enum CounterDragMode
    {
        None,
        CreateMarker,
        CreateFromBodyHandle,
        MoveBody,
        MoveTip,
        MoveControl,
        MoveLabel
    }

    /// <summary>
    /// Marker part returned by HitTest; Body also covers a press on the label badge.
    /// </summary>
    private enum CounterHitPart
    {
        None,
        Body,
        BodyArrowStart,
        ArrowTip,
        ArrowControl,
        LabelDragHandle
    }
}
