/*
 * Lays out, draws and edits text annotations on a WPF Canvas overlay. Elements come in three
 * styles: plain text, labels with a resizable background, and input labels that show key text and
 * a mouse icon; creating an input label by click replaces any existing one. Pointer and key
 * handlers change a list of TextElement models and the selected element, then call RefreshVisuals,
 * which recomputes every element's rectangles with GetLayout and writes them into Border,
 * TextBlock and Image children on the layer. Text is typed into one shared TextBox that
 * BeginEditing places over an element and that CommitActiveEditing or CancelActiveEditing hides
 * again. Undo works on whole-state snapshots taken before a change and pushed through
 * PushUndoSnapshot, which also clears redo. Rotation is handled by inverse-rotating the pointer
 * into each element's unrotated frame about the center of its text rectangle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using QuickPen.App.Application;
using QuickPen.App.Domain;
using Color = System.Windows.Media.Color;
using DrawingColor = System.Drawing.Color;
using Point = System.Windows.Point;

namespace QuickPen.App.Overlay;

internal sealed class TextToolController
{
    /// <summary>
    /// Handles around a label's background rectangle, with None meaning no resize is active.
    /// TryHitTestResizeHandle tries the handles in this declaration order and returns the first one
    /// in reach, so on a very small background where circles overlap, the earlier handle wins.
    /// </summary>
    private enum LabelResizeHandle
    {
        None,
        TopLeft,
        Top,
        TopRight,
        Right,
        BottomRight,
        Bottom,
        BottomLeft,
        Left
    }

    /// <summary>
    /// Font size for new text until the mouse wheel changes it with no selection; HandleMouseWheel
    /// moves it in steps of FontSizeStep within MinFontSize..MaxFontSize.
    /// </summary>
    public const double DefaultFontSize = 24;
    private const double MinFontSize = 8;
    private const double MaxFontSize = 128;
    private const double FontSizeStep = 2;
    /// <summary>
    /// Margin added on every side of the hit rectangle in HitTest. A 40x20 text therefore accepts
    /// presses anywhere in a 52x32 area around it.
    /// </summary>
    private const double HitPadding = 6;
    private const double SelectionPadding = 3;
    /// <summary>
    /// Minimum pointer travel before a press becomes a move drag. It is compared as a squared
    /// distance (36), so no square root is needed.
    /// </summary>
    private const double DragThreshold = 6;
    /// <summary>
    /// The rotation handle sits this far right of and above the top-right corner of the hit
    /// rectangle, measured in the element's unrotated frame and then rotated with it.
    /// </summary>
    private const double RotationHandleOffset = 18;
    private const double RotationHandleSize = 10;
    private const double RotationHandleHitRadius = 10;
    private const double ResizeHandleSize = 10;
    private const double ResizeHandleHitRadius = 10;
    /// <summary>
    /// Lower limits that ApplyLabelResize enforces on a label's background, whichever handle is
    /// dragged and whether or not Shift is held.
    /// </summary>
    private const double MinLabelBackgroundWidth = 24;
    private const double MinLabelBackgroundHeight = 18;
    /// <summary>
    /// Padding per side between a label's text and its background; ResolveLayoutMetrics adds it
    /// twice to the measured size, and RefreshVisuals removes it again to place the TextBlock.
    /// </summary>
    private const double LabelHorizontalPadding = 8;
    private const double LabelVerticalPadding = 3;
    /// <summary>
    /// Vertical gap between an input label's text block and the icon drawn below it.
    /// </summary>
    private const double InputLabelPlaceholderIconSpacing = 4;
    /// <summary>
    /// Icon size is font size times this factor, clamped to 40..384 by ResolveInputLabelIconSize.
    /// At the default size 24 this gives 65.28.
    /// </summary>
    private const double InputLabelIconScaleFactor = 2.72;
    /// <summary>
    /// With Shift held while rotating, the angle rounds to a multiple of this step: 52 degrees
    /// becomes 45 and 53 becomes 60.
    /// </summary>
    private const double RotationSnapStepDegrees = 15;
    /// <summary>
    /// Placeholder text of a new input label. While the tool is inactive, an input label whose text
    /// normalizes to this placeholder hides its text.
    /// </summary>
    private const string DefaultInputLabelText = "<...>";
    /// <summary>
    /// Length of the opacity fade that SetVisibility runs before collapsing a visual.
    /// </summary>
    private static readonly Duration FadeOutDuration = TimeSpan.FromMilliseconds(200);

    private readonly Canvas _layer;
    /// <summary>
    /// Element models in drawing order. Later entries are drawn above and win hit tests, because
    /// HitTest walks the list from its end.
    /// </summary>
    private readonly List<TextElement> _elements = [];
    /// <summary>
    /// WPF children for each element id. SyncVisualCollection adds and removes entries so that the
    /// keys match the ids in _elements.
    /// </summary>
    private readonly Dictionary<Guid, TextVisual> _visualById = [];
    /// <summary>
    /// Each undo or redo entry holds a full copy of all elements plus the selected id, not a delta.
    /// </summary>
    private readonly Stack<TextSnapshot> _undoStack = [];
    private readonly Stack<TextSnapshot> _redoStack = [];
    /// <summary>
    /// Optional conversion from layer DIPs to screen pixels, used to sample what lies behind an
    /// element. When it is null, the selection border samples the local point unchanged and input
    /// labels use the default icon set.
    /// </summary>
    private readonly Func<Point, Point>? _windowDipToGlobalPixels;
    /// <summary>
    /// Icon images per mouse icon kind; the second table is chosen when the area behind the input
    /// label samples as light.
    /// </summary>
    private readonly Dictionary<InputLabelMouseIconKind, ImageSource> _inputLabelIconByKind = new();
    private readonly Dictionary<InputLabelMouseIconKind, ImageSource> _inputLabelIconLightBackgroundByKind = new();
    private readonly TextBox _editor;
    private readonly Ellipse _rotationHandle;
    /// <summary>
    /// A fade-out stores the version it started with and checks it when it finishes. Any later
    /// SetVisibility call raises the version, so a stale fade cannot collapse a visual that has
    /// since been shown again.
    /// </summary>
    private readonly Dictionary<UIElement, int> _visibilityTransitionVersion = [];
    private readonly HashSet<UIElement> _visibilityHiddenTargets = [];
    /// <summary>
    /// Resize handle ellipses created once in the constructor; RefreshResizeHandles moves and shows
    /// them for the selected label.
    /// </summary>
    private readonly Dictionary<LabelResizeHandle, Ellipse> _labelResizeHandles = [];
    /// <summary>
    /// Color for new elements and for all input labels, kept as a System.Drawing color because
    /// element colors use that type; comparisons go through ToArgb.
    /// </summary>
    private DrawingColor _currentColor = DrawingColor.FromArgb(255, 229, 57, 53);
    private TextAlignmentMode _defaultAlignment;
    private double _defaultFontSize = DefaultFontSize;
    private bool _isActive;
    private bool _isLayerVisible = true;
    /// <summary>
    /// The single selected element. Select and ClearSelection keep its IsSelected flag in step, and
    /// IsEditing also requires it to match EditingElementId.
    /// </summary>
    private TextElement? _selected;
    private bool _dragStarted;
    private bool _isRotating;
    private bool _isResizingLabel;
    private LabelResizeHandle _activeLabelResizeHandle;
    /// <summary>
    /// Press position and element anchor at the start of a move. HandleMouseMove sets the anchor
    /// from these plus the total pointer offset, so the result depends only on where the pointer is
    /// now.
    /// </summary>
    private Point _dragStartPointer;
    private Point _dragStartAnchor;
    /// <summary>
    /// Pointer (in the element's unrotated frame) and background rectangle recorded when a resize
    /// starts. ApplyLabelResize recomputes from these on every move instead of adding up small
    /// steps.
    /// </summary>
    private Point _resizeStartPointerLocal;
    private Rect _resizeStartBackgroundRect;
    /// <summary>
    /// Text rectangle at resize start; the new background offsets are stored relative to its
    /// top-left corner.
    /// </summary>
    private Rect _resizeTextRect;
    /// <summary>
    /// State captured on press. It becomes an undo entry only when a drag, rotation or resize ends
    /// in HandleMouseUp; clearing it drops the gesture from history.
    /// </summary>
    private TextSnapshot? _pendingDragSnapshot;
    /// <summary>
    /// Set when a single press lands on an element that was already selected; a release without
    /// dragging then opens the editor.
    /// </summary>
    private bool _pendingEditOnMouseUp;
    /// <summary>
    /// Snapshot and text from the start of an edit session. Commit compares against the text to
    /// decide whether to record undo, and cancel restores the snapshot.
    /// </summary>
    private TextSnapshot? _editSessionSnapshot;
    private string _editSessionOriginalText = string.Empty;
    /// <summary>
    /// True while BeginEditing loads text into the editor, so OnEditorTextChanged does not write
    /// the same text back or re-layout.
    /// </summary>
    private bool _updatingEditorText;
    /// <summary>
    /// Id of an element created by a click and still in its first edit; committing it raises
    /// ElementInserted.
    /// </summary>
    private Guid? _newElementBeingEditedId;
    private TextElementStyle _creationStyle;
    /// <summary>
    /// Rotated bounds of the dragged element at press time, passed to MoveDragFilter. Rect.Empty
    /// after release turns the filter off.
    /// </summary>
    private Rect _dragStartBounds = Rect.Empty;

    /// <summary>
    /// Optional shared style applied to elements when they are created, before their layout is
    /// measured.
    /// </summary>
    public TextStyleState? TextStyle { get; set; }
    public event Action? HistoryEntryRecorded;
    /// <summary>
    /// Optional hook that receives the element id, its bounds at drag start and the raw offset, and
    /// returns the offset actually applied to the anchor.
    /// </summary>
    public Func<Guid, Rect, double, double, (double dx, double dy)>? MoveDragFilter { get; set; }
    /// <summary>
    /// Called on every release that reaches the move branch of HandleMouseUp, whether or not the
    /// pointer moved far enough to drag.
    /// </summary>
    public Action? MoveDragEnded { get; set; }

    /// <summary>
    /// Creates the shared editor, the rotation handle and the resize handles once and adds them to
    /// the layer. Per-element visuals are created later by SyncVisualCollection as elements appear.
    /// </summary>
    public TextToolController(Canvas layer, Func<Point, Point>? windowDipToGlobalPixels = null)
    {
        _layer = layer;
        _windowDipToGlobalPixels = windowDipToGlobalPixels;
        _editor = new TextBox
        {
            Visibility = Visibility.Collapsed,
            Background = new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Segoe UI"),
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4, 1, 4, 1),
            AcceptsReturn = true,
            AcceptsTab = false,
            MinWidth = 56,
            CaretBrush = Brushes.White
        };
        _editor.TextChanged += OnEditorTextChanged;
        // Losing keyboard focus commits the edit, so focusing anything else ends editing the same
        // way Enter does.
        _editor.LostKeyboardFocus += (_, _) => CommitActiveEditing();
        _editor.PreviewKeyDown += OnEditorPreviewKeyDown;
        _layer.Children.Add(_editor);
        _rotationHandle = new Ellipse
        {
            Width = RotationHandleSize,
            Height = RotationHandleSize,
            Fill = Brushes.White,
            Stroke = new SolidColorBrush(Color.FromArgb(220, 16, 20, 26)),
            StrokeThickness = 1,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        _layer.Children.Add(_rotationHandle);
        // One ellipse per handle except None, keyed by handle for RefreshResizeHandles.
        foreach (LabelResizeHandle handle in Enum.GetValues<LabelResizeHandle>())
        {
            if (handle == LabelResizeHandle.None)
            {
                continue;
            }

            var ellipse = new Ellipse
            {
                Width = ResizeHandleSize,
                Height = ResizeHandleSize,
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(Color.FromArgb(220, 16, 20, 26)),
                StrokeThickness = 1,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            _labelResizeHandles[handle] = ellipse;
            _layer.Children.Add(ellipse);
            // Element visuals use z-indices 208 to 213 in RefreshVisuals, so handles at 214 and
            // 215 and the editor at 220 draw above every element.
            Panel.SetZIndex(ellipse, 215);
        }
        Panel.SetZIndex(_rotationHandle, 214);
        Panel.SetZIndex(_editor, 220);
    }

    public bool IsActive => _isActive;
    /// <summary>
    /// Editing needs both an editing id and the same element still selected; clearing the selection
    /// alone ends IsEditing.
    /// </summary>
    public bool IsEditing => EditingElementId is not null && _selected?.Id == EditingElementId;
    public bool HasSelection => _selected is not null;
    /// <summary>
    /// Size shown as a preview: the selected element's font size, or the size that new text would
    /// get.
    /// </summary>
    public double PreviewFontSize => _selected?.FontSize ?? _defaultFontSize;
    public event Action<Guid>? ElementInserted;

    private Guid? EditingElementId { get; set; }

    /// <summary>
    /// Reports whether the pointer is over a resize handle of the selected label or over any
    /// element body. It returns false while editing, while inactive and while the layer is hidden.
    /// </summary>
    public bool IsPointerOverText(Point point)
    {
        if (!_isActive || !_isLayerVisible || IsEditing)
        {
            return false;
        }

        if (_selected is not null && TryHitTestResizeHandle(point, _selected, out _))
        {
            return true;
        }

        return HitTest(point) is not null;
    }

    /// <summary>
    /// Deactivating commits any open edit and drops a drag, rotation or resize in progress together
    /// with its pending snapshot. The selection stays, but the handles hide because their refresh
    /// methods require the active state.
    /// </summary>
    public void SetActive(bool active)
    {
        if (_isActive == active)
        {
            return;
        }

        _isActive = active;
        if (!active)
        {
            CommitActiveEditing();
            _dragStarted = false;
            _isRotating = false;
            _isResizingLabel = false;
            _activeLabelResizeHandle = LabelResizeHandle.None;
            _pendingEditOnMouseUp = false;
            _pendingDragSnapshot = null;
        }
        // Also needed on activation, since input labels show placeholder text only while active
        // and icon-less, placeholder-only input labels fade out while inactive.
        RefreshVisuals();
    }

    /// <summary>
    /// Unlike SetActive, this applies the value and refreshes even when it has not changed. Hiding
    /// commits any edit and clears the selection and the rotate and resize flags.
    /// </summary>
    public void SetLayerVisible(bool visible)
    {
        _isLayerVisible = visible;
        if (!visible)
        {
            CommitActiveEditing();
            ClearSelection();
            _isRotating = false;
            _isResizingLabel = false;
            _activeLabelResizeHandle = LabelResizeHandle.None;
        }
        RefreshVisuals();
    }

    /// <summary>
    /// Input labels follow the current color whether or not they are selected; a regular element
    /// changes only when it is the selected one. No undo entry is recorded, and the screen
    /// refreshes only if some element actually changed.
    /// </summary>
    public void SetCurrentColor(Color color)
    {
        _currentColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        var changed = false;
        foreach (var element in _elements)
        {
            if (element.Style == TextElementStyle.InputLabel && element.Color.ToArgb() != _currentColor.ToArgb())
            {
                element.Color = _currentColor;
                changed = true;
            }
        }

        if (_selected is not null && _selected.Style != TextElementStyle.InputLabel && _selected.Color.ToArgb() != _currentColor.ToArgb())
        {
            _selected.Color = _currentColor;
            // The editor's brushes are copies of the element color, so they must be applied again
            // when the element being edited changes color.
            if (IsEditing)
            {
                ApplyEditorStyle(_selected);
            }
            changed = true;
        }

        if (changed)
        {
            RefreshVisuals();
        }
    }

    public void SetDefaultAlignment(TextAlignmentMode alignment) => _defaultAlignment = alignment;

    public TextAlignmentMode DefaultAlignment => _defaultAlignment;

    public void SetCreationStyle(TextElementStyle style) => _creationStyle = style;

    /// <summary>
    /// Replaces both icon tables. Without a light-background set, the normal icons fill both
    /// tables, so either lookup finds the same images.
    /// </summary>
    public void SetInputLabelIcons(
        IReadOnlyDictionary<InputLabelMouseIconKind, ImageSource> icons,
        IReadOnlyDictionary<InputLabelMouseIconKind, ImageSource>? lightBackgroundIcons = null)
    {
        _inputLabelIconByKind.Clear();
        foreach (var icon in icons)
        {
            _inputLabelIconByKind[icon.Key] = icon.Value;
        }

        _inputLabelIconLightBackgroundByKind.Clear();
        if (lightBackgroundIcons is not null)
        {
            foreach (var icon in lightBackgroundIcons)
            {
                _inputLabelIconLightBackgroundByKind[icon.Key] = icon.Value;
            }
        }
        else
        {
            foreach (var icon in icons)
            {
                _inputLabelIconLightBackgroundByKind[icon.Key] = icon.Value;
            }
        }

        RefreshVisuals();
    }

    /// <summary>
    /// Handles a press in priority order: clicks inside the editor, then resize handles, then the
    /// rotation handle, then element bodies, then empty space. Returns true when the press was used
    /// here.
    /// </summary>
    public bool HandleMouseDown(Point point, int clickCount, object originalSource)
    {
        if (!_isActive || !_isLayerVisible)
        {
            return false;
        }

        // Returning false leaves clicks inside the editor to the TextBox itself, for caret
        // placement and text selection.
        if (originalSource is DependencyObject source && IsDescendantOf(source, _editor))
        {
            return false;
        }

        // Resize start: records the text and background rectangles and the pointer in the label's
        // unrotated frame, because ApplyLabelResize measures movement along the label's own axes.
        if (_selected is not null && !IsEditing && TryHitTestResizeHandle(point, _selected, out var activeHandle))
        {
            _isResizingLabel = true;
            _activeLabelResizeHandle = activeHandle;
            _pendingEditOnMouseUp = false;
            _pendingDragSnapshot = CaptureSnapshot();
            var layout = GetLayout(_selected);
            _resizeTextRect = new Rect(layout.TextLeft, layout.TextTop, layout.TextWidth, layout.TextHeight);
            _resizeStartBackgroundRect = new Rect(layout.BackgroundLeft, layout.BackgroundTop, layout.BackgroundWidth, layout.BackgroundHeight);
            _resizeStartPointerLocal = InverseRotate(point, ResolveRotationCenter(layout), _selected.RotationAngleDegrees);
            return true;
        }

        if (_selected is not null && !IsEditing && TryHitTestRotationHandle(point, _selected))
        {
            _isRotating = true;
            _pendingEditOnMouseUp = false;
            _pendingDragSnapshot = CaptureSnapshot();
            return true;
        }

        // On empty space a press does one thing: it ends an open edit, or else drops the
        // selection, and only with nothing selected does it create a new element at the point.
        var hit = HitTest(point);
        if (hit is null)
        {
            if (IsEditing)
            {
                CommitActiveEditing();
                ClearSelection();
                return true;
            }

            if (_selected is not null)
            {
                ClearSelection();
                RefreshVisuals();
                return true;
            }

            CreateAndBeginEditing(point);
            return true;
        }

        // Committing also clears the selection, so wasSelected is true only when the hit element
        // was already selected and not being edited.
        CommitActiveEditing();
        var wasSelected = _selected?.Id == hit.Id;
        Select(hit);
        RefreshVisuals();

        // Input labels are only dragged; they never open the editor, whatever the click count.
        if (hit.Style == TextElementStyle.InputLabel)
        {
            _dragStartPointer = point;
            _dragStartAnchor = new Point(hit.AnchorX, hit.AnchorY);
            _dragStartBounds = TryGetBoundsForElement(hit);
            _dragStarted = false;
            _pendingEditOnMouseUp = false;
            _pendingDragSnapshot = CaptureSnapshot();
            return true;
        }

        if (clickCount >= 2)
        {
            BeginEditing(hit);
            return true;
        }

        // A single press arms a possible drag. If the element was selected before this press, a
        // release without movement opens the editor.
        _dragStartPointer = point;
        _dragStartAnchor = new Point(hit.AnchorX, hit.AnchorY);
        _dragStartBounds = TryGetBoundsForElement(hit);
        _dragStarted = false;
        _pendingEditOnMouseUp = wasSelected;
        _pendingDragSnapshot = CaptureSnapshot();
        return true;
    }

    /// <summary>
    /// Sends movement to the gesture started in HandleMouseDown: resize, rotation or move. Returns
    /// false when no gesture applies or the left button is up.
    /// </summary>
    public bool HandleMouseMove(Point point, bool leftPressed)
    {
        if (!_isActive || !_isLayerVisible)
        {
            return false;
        }

        if (_isResizingLabel)
        {
            if (!leftPressed || _selected is null || _activeLabelResizeHandle == LabelResizeHandle.None)
            {
                return false;
            }

            // The pointer is inverse-rotated about the text center so that resizing works along
            // the label's unrotated axes.
            var center = ResolveRotationCenter(GetLayout(_selected));
            var currentLocalPoint = InverseRotate(point, center, _selected.RotationAngleDegrees);
            ApplyLabelResize(_selected, _activeLabelResizeHandle, currentLocalPoint, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            RefreshVisuals();
            return true;
        }

        if (_isRotating)
        {
            if (!leftPressed || _selected is null)
            {
                return false;
            }

            var center = ResolveRotationCenter(GetLayout(_selected));
            // Pointer direction about the text center in degrees via Atan2: 0 points right and,
            // with Y growing downward, 90 points straight down. This direction becomes the element
            // angle directly.
            var rawDeg = Math.Atan2(point.Y - center.Y, point.X - center.X) * (180.0 / Math.PI);
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // Math.Round rounds halves to even here, so 22.5 degrees gives 1.5 steps, rounds
                // to 2 and becomes 30.
                rawDeg = Math.Round(rawDeg / RotationSnapStepDegrees) * RotationSnapStepDegrees;
            }

            _selected.RotationAngleDegrees = rawDeg;
            RefreshVisuals();
            return true;
        }

        if (!leftPressed || _selected is null || IsEditing)
        {
            return false;
        }

        var dx = point.X - _dragStartPointer.X;
        var dy = point.Y - _dragStartPointer.Y;
        // Example: a move of 4 right and 4 down gives 32, below 36, so no drag yet; 5 and 4 give
        // 41 and start the drag. Once started, the release no longer opens the editor.
        if (!_dragStarted)
        {
            _dragStarted = dx * dx + dy * dy >= DragThreshold * DragThreshold;
            if (!_dragStarted)
            {
                return false;
            }

            _pendingEditOnMouseUp = false;
        }

        // The filter may change the offset; the anchor below uses whatever it returns.
        if (MoveDragFilter is not null && !_dragStartBounds.IsEmpty)
        {
            (dx, dy) = MoveDragFilter(_selected.Id, _dragStartBounds, dx, dy);
        }

        _selected.AnchorX = _dragStartAnchor.X + dx;
        _selected.AnchorY = _dragStartAnchor.Y + dy;
        RefreshVisuals();
        return true;
    }

    /// <summary>
    /// Ends the active gesture and records the snapshot taken at press time as one undo step.
    /// Rotation and resize record it even if the pointer did not move.
    /// </summary>
    public bool HandleMouseUp()
    {
        if (!_isActive || !_isLayerVisible)
        {
            return false;
        }

        if (_isResizingLabel)
        {
            _isResizingLabel = false;
            _activeLabelResizeHandle = LabelResizeHandle.None;
            PushUndoSnapshot(_pendingDragSnapshot);
            _pendingDragSnapshot = null;
            return true;
        }

        if (_isRotating)
        {
            _isRotating = false;
            PushUndoSnapshot(_pendingDragSnapshot);
            _pendingDragSnapshot = null;
            return true;
        }

        var wasDragging = _dragStarted;
        // Editing opens only for a plain click on an element that was already selected, and only
        // if no edit is open yet.
        var shouldEdit = !wasDragging && _pendingEditOnMouseUp && _selected is not null && !IsEditing;
        _dragStarted = false;
        _pendingEditOnMouseUp = false;
        _dragStartBounds = Rect.Empty;
        // MoveDragEnded is raised both after a real drag and after a click that did not pass the
        // threshold; only a real drag records undo.
        if (wasDragging)
        {
            PushUndoSnapshot(_pendingDragSnapshot);
            MoveDragEnded?.Invoke();
        }
        else
        {
            MoveDragEnded?.Invoke();
        }

        _pendingDragSnapshot = null;
        if (shouldEdit && _selected is not null)
        {
            BeginEditing(_selected);
            return true;
        }

        // Returns true for a completed drag or an opened editor; a click that only selected
        // returns false.
        return wasDragging;
    }

    /// <summary>
    /// With no selection, the wheel changes the size for new text; with a selection, it resizes
    /// that element by 2 within 8..128. Example: 127 plus one step gives 128, and a further step up
    /// leaves 128 and records nothing.
    /// </summary>
    public bool HandleMouseWheel(int delta)
    {
        if (!_isActive || !_isLayerVisible)
        {
            return false;
        }

        var element = _selected;
        var step = delta > 0 ? FontSizeStep : -FontSizeStep;
        if (element is null)
        {
            _defaultFontSize = Math.Clamp(_defaultFontSize + step, MinFontSize, MaxFontSize);
            return true;
        }

        var updatedSize = Math.Clamp(element.FontSize + step, MinFontSize, MaxFontSize);
        // An unchanged size returns early so that no empty undo entry is pushed.
        if (Math.Abs(updatedSize - element.FontSize) < double.Epsilon)
        {
            return true;
        }

        PushUndoSnapshot(CaptureSnapshot());
        element.FontSize = updatedSize;
        // During editing, the editor's font size and frame follow the new size right away.
        if (IsEditing)
        {
            _editor.FontSize = updatedSize;
            PositionEditor(element);
        }

        RefreshVisuals();
        return true;
    }

    /// <summary>
    /// Removes the selected regular element with one undo step. Input labels are left to
    /// HandleDeleteInputLabelKey, so the two keys cannot remove each other's elements.
    /// </summary>
    public bool HandleDeleteKey()
    {
        if (!_isActive || !_isLayerVisible || _selected is null || IsEditing)
        {
            return false;
        }

        if (_selected.Style == TextElementStyle.InputLabel)
        {
            return false;
        }

        PushUndoSnapshot(CaptureSnapshot());
        RemoveElement(_selected.Id);
        _selected = null;
        RefreshVisuals();
        return true;
    }

    public bool HandleDeleteInputLabelKey()
    {
        if (!_isActive || !_isLayerVisible || _selected is null || IsEditing)
        {
            return false;
        }

        if (_selected.Style != TextElementStyle.InputLabel)
        {
            return false;
        }

        PushUndoSnapshot(CaptureSnapshot());
        RemoveElement(_selected.Id);
        _selected = null;
        RefreshVisuals();
        return true;
    }

    /// <summary>
    /// The current state goes onto redo before the popped state is restored, so a following redo
    /// returns here. Restoring closes any open editor without committing it.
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
    /// Enumerating a Stack yields the top first, so index 0 of each list is the most recent entry.
    /// </summary>
    public TextHistoryState CaptureHistoryState()
    {
        return new TextHistoryState(
            _undoStack.Select(ConvertSnapshotToBulkState).ToList(),
            _redoStack.Select(ConvertSnapshotToBulkState).ToList());
    }

    public void RestoreHistoryState(TextHistoryState state)
    {
        _undoStack.Clear();
        _redoStack.Clear();

        // Pushing the reversed list rebuilds the stacks in their original order. Example: an undo
        // list [C, B, A] pushes A, then B, then C, leaving C on top as it was captured.
        foreach (var entry in state.UndoStack.Reverse().Select(ConvertBulkStateToSnapshot))
        {
            _undoStack.Push(entry);
        }

        foreach (var entry in state.RedoStack.Reverse().Select(ConvertBulkStateToSnapshot))
        {
            _redoStack.Push(entry);
        }
    }

    /// <summary>
    /// Removes every regular element and keeps input labels, as one undo step. Returns false,
    /// without an undo entry, when nothing regular exists.
    /// </summary>
    public bool ClearAll()
    {
        if (_elements.Count == 0 || _elements.All(static element => element.Style == TextElementStyle.InputLabel))
        {
            return false;
        }

        CommitActiveEditing();
        PushUndoSnapshot(CaptureSnapshot());
        _elements.RemoveAll(element => element.Style != TextElementStyle.InputLabel);
        _selected = null;
        SyncVisualCollection();
        RefreshVisuals();
        return true;
    }

    /// <summary>
    /// Unlike the pointer handlers, this works while the tool is inactive, but not while the layer
    /// is hidden. Any open edit is committed first, which clears the selection and may itself
    /// remove an element left empty.
    /// </summary>
    public bool EraseAtPoint(Point point)
    {
        if (!_isLayerVisible)
        {
            return false;
        }

        CommitActiveEditing();
        var hit = HitTest(point);
        if (hit is null)
        {
            return false;
        }

        // Input labels cannot be erased this way.
        if (hit.Style == TextElementStyle.InputLabel)
        {
            return false;
        }

        PushUndoSnapshot(CaptureSnapshot());
        RemoveElement(hit.Id);
        if (_selected?.Id == hit.Id)
        {
            _selected = null;
        }

        RefreshVisuals();
        return true;
    }

    public bool ContainsElement(Guid id) => _elements.Any(element => element.Id == id);

    /// <summary>
    /// Commits any edit first, so selecting by id never leaves the editor attached to another
    /// element. Returns false for an unknown id.
    /// </summary>
    public bool SelectElement(Guid id)
    {
        CommitActiveEditing();
        var element = _elements.FirstOrDefault(item => item.Id == id);
        if (element is null)
        {
            return false;
        }

        Select(element);
        RefreshVisuals();
        return true;
    }

    /// <summary>
    /// Reports the style of an element by id; for an unknown id, style is Plain and the result
    /// false.
    /// </summary>
    public bool TryGetElementStyle(Guid id, out TextElementStyle style)
    {
        var element = _elements.FirstOrDefault(item => item.Id == id);
        if (element is null)
        {
            style = TextElementStyle.Plain;
            return false;
        }

        style = element.Style;
        return true;
    }

    /// <summary>
    /// Gives the selected id, or Guid.Empty and false when nothing is selected.
    /// </summary>
    public bool TryGetSelectedElementId(out Guid id)
    {
        if (_selected is null)
        {
            id = Guid.Empty;
            return false;
        }

        id = _selected.Id;
        return true;
    }

    public void ClearSelectionState()
    {
        CommitActiveEditing();
        ClearSelection();
        RefreshVisuals();
    }

    /// <summary>
    /// Copies the listed regular elements with new ids at the same positions and appends the copies
    /// on top of the drawing order. Input labels and unknown ids are skipped, copies start
    /// unselected, and duplicatedIds follows the order of _elements rather than of ids. With
    /// recordHistory false, no undo entry is made here.
    /// </summary>
    public bool DuplicateElements(
        IReadOnlyCollection<Guid> ids,
        out List<Guid> duplicatedIds,
        bool recordHistory = true)
    {
        duplicatedIds = [];
        if (ids.Count == 0)
        {
            return false;
        }

        // Reuses the caller's set when it already is a HashSet; otherwise the ids are copied into
        // one, which also drops duplicates.
        var idSet = ids as HashSet<Guid> ?? [.. ids];
        var sourceElements = _elements
            .Where(element => idSet.Contains(element.Id) && element.Style != TextElementStyle.InputLabel)
            .ToList();
        if (sourceElements.Count == 0)
        {
            return false;
        }

        if (recordHistory)
        {
            PushUndoSnapshot(CaptureSnapshot());
            _redoStack.Clear();
        }

        foreach (var source in sourceElements)
        {
            var duplicate = new TextElement
            {
                Id = Guid.NewGuid(),
                AnchorX = source.AnchorX,
                AnchorY = source.AnchorY,
                RotationAngleDegrees = source.RotationAngleDegrees,
                Text = source.Text,
                Alignment = source.Alignment,
                FontSize = source.FontSize,
                Color = source.Color,
                Style = source.Style,
                InputMouseIcon = source.InputMouseIcon,
                BackgroundOffsetX = source.BackgroundOffsetX,
                BackgroundOffsetY = source.BackgroundOffsetY,
                BackgroundWidth = source.BackgroundWidth,
                BackgroundHeight = source.BackgroundHeight,
                HasCustomBackgroundBounds = source.HasCustomBackgroundBounds,
                IsSelected = false,
                FontId = source.FontId,
                Bold = source.Bold,
                Italic = source.Italic,
                Underline = source.Underline
            };
            _elements.Add(duplicate);
            duplicatedIds.Add(duplicate.Id);
        }

        RefreshVisuals();
        return duplicatedIds.Count > 0;
    }

    /// <summary>
    /// Axis-aligned bounds of each element after rotation: labels use their background rectangle
    /// and other styles the text rectangle. Example: a 100x20 text rotated by 90 degrees about its
    /// center gives a 20x100 box with the same center.
    /// </summary>
    public IReadOnlyList<TextElementBounds> GetElementBounds()
    {
        return _elements.Select(element =>
        {
            var layout = GetLayout(element);
            var rotationCenter = ResolveRotationCenter(layout);
            var left = element.Style == TextElementStyle.Label ? layout.BackgroundLeft : layout.TextLeft;
            var top = element.Style == TextElementStyle.Label ? layout.BackgroundTop : layout.TextTop;
            var width = element.Style == TextElementStyle.Label ? layout.BackgroundWidth : layout.TextWidth;
            var height = element.Style == TextElementStyle.Label ? layout.BackgroundHeight : layout.TextHeight;

            var corners = new[]
            {
                RotatePoint(new Point(left, top), rotationCenter, element.RotationAngleDegrees),
                RotatePoint(new Point(left + width, top), rotationCenter, element.RotationAngleDegrees),
                RotatePoint(new Point(left + width, top + height), rotationCenter, element.RotationAngleDegrees),
                RotatePoint(new Point(left, top + height), rotationCenter, element.RotationAngleDegrees)
            };

            var minX = corners.Min(p => p.X);
            var minY = corners.Min(p => p.Y);
            var maxX = corners.Max(p => p.X);
            var maxY = corners.Max(p => p.Y);
            return new TextElementBounds(element.Id, new Rect(new Point(minX, minY), new Point(maxX, maxY)));
        }).ToList();
    }

    /// <summary>
    /// The same rotated-bounds calculation as GetElementBounds for one element; HandleMouseDown
    /// stores it as the drag start bounds for MoveDragFilter.
    /// </summary>
    private Rect TryGetBoundsForElement(TextElement element)
    {
        var layout = GetLayout(element);
        var rotationCenter = ResolveRotationCenter(layout);
        var left = element.Style == TextElementStyle.Label ? layout.BackgroundLeft : layout.TextLeft;
        var top = element.Style == TextElementStyle.Label ? layout.BackgroundTop : layout.TextTop;
        var width = element.Style == TextElementStyle.Label ? layout.BackgroundWidth : layout.TextWidth;
        var height = element.Style == TextElementStyle.Label ? layout.BackgroundHeight : layout.TextHeight;
        var corners = new[]
        {
            RotatePoint(new Point(left, top), rotationCenter, element.RotationAngleDegrees),
            RotatePoint(new Point(left + width, top), rotationCenter, element.RotationAngleDegrees),
            RotatePoint(new Point(left + width, top + height), rotationCenter, element.RotationAngleDegrees),
            RotatePoint(new Point(left, top + height), rotationCenter, element.RotationAngleDegrees)
        };
        var minX = corners.Min(p => p.X);
        var minY = corners.Min(p => p.Y);
        var maxX = corners.Max(p => p.X);
        var maxY = corners.Max(p => p.Y);
        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }

    /// <summary>
    /// Shifts anchors by one offset, without undo and without checking style, so input labels move
    /// too. Unknown ids are ignored, and an offset of zero on both axes returns without a refresh.
    /// </summary>
    public void MoveElements(IReadOnlyCollection<Guid> ids, double dx, double dy)
    {
        if (ids.Count == 0 || (Math.Abs(dx) < double.Epsilon && Math.Abs(dy) < double.Epsilon))
        {
            return;
        }

        var idSet = ids as HashSet<Guid> ?? [.. ids];
        foreach (var element in _elements)
        {
            if (idSet.Contains(element.Id))
            {
                element.AnchorX += dx;
                element.AnchorY += dy;
            }
        }

        RefreshVisuals();
    }

    /// <summary>
    /// Removes the listed elements without recording undo; input labels are kept unless
    /// includeInputLabels is set. If the element being edited is removed, the editor closes without
    /// committing.
    /// </summary>
    public bool RemoveElements(IReadOnlyCollection<Guid> ids, bool includeInputLabels = false)
    {
        if (ids.Count == 0)
        {
            return false;
        }

        var idSet = ids as HashSet<Guid> ?? [.. ids];
        var removed = _elements.RemoveAll(element =>
            idSet.Contains(element.Id) && (includeInputLabels || element.Style != TextElementStyle.InputLabel));
        if (removed <= 0)
        {
            return false;
        }

        if (_selected is not null && idSet.Contains(_selected.Id))
        {
            _selected = null;
        }

        if (EditingElementId is not null && idSet.Contains(EditingElementId.Value))
        {
            CancelEditingUi();
        }

        RefreshVisuals();
        return true;
    }

    /// <summary>
    /// Removes all input labels; with recordHistory true this is one undo step. Any open edit is
    /// committed first.
    /// </summary>
    public bool RemoveAllInputLabels(bool recordHistory = true)
    {
        if (!_elements.Any(static element => element.Style == TextElementStyle.InputLabel))
        {
            return false;
        }

        CommitActiveEditing();
        if (recordHistory)
        {
            PushUndoSnapshot(CaptureSnapshot());
            _redoStack.Clear();
        }

        _elements.RemoveAll(static element => element.Style == TextElementStyle.InputLabel);
        if (_selected is not null && _selected.Style == TextElementStyle.InputLabel)
        {
            _selected = null;
        }

        // CommitActiveEditing does nothing when the edited element is no longer selected, so a
        // leftover editing id is cleared here once its element is gone.
        if (EditingElementId is not null && _elements.All(element => element.Id != EditingElementId.Value))
        {
            CancelEditingUi();
        }

        RefreshVisuals();
        return true;
    }

    /// <summary>
    /// Copies every field of each element in drawing order, including its IsSelected flag, so
    /// RestoreBulkState can rebuild the same state.
    /// </summary>
    public TextBulkState CaptureBulkState()
    {
        var items = _elements.Select(element =>
            new TextBulkStateItem(
                    element.Id,
                    element.AnchorX,
                    element.AnchorY,
                    element.RotationAngleDegrees,
                    element.Text,
                    element.Alignment,
                    element.FontSize,
                    element.Color,
                    element.Style,
                    element.InputMouseIcon,
                    element.BackgroundOffsetX,
                    element.BackgroundOffsetY,
                    element.BackgroundWidth,
                    element.BackgroundHeight,
                    element.HasCustomBackgroundBounds,
                    element.IsSelected,
                    element.FontId,
                    element.Bold,
                    element.Italic,
                    element.Underline))
            .ToList();

        return new TextBulkState(items);
    }

    /// <summary>
    /// Replaces all elements and closes the editor without committing. The first item flagged
    /// selected becomes the selection, and both history stacks are cleared, so undo cannot step
    /// back across a bulk restore.
    /// </summary>
    public void RestoreBulkState(TextBulkState state)
    {
        _elements.Clear();
        foreach (var item in state.Items)
        {
            _elements.Add(new TextElement
            {
                Id = item.Id,
                AnchorX = item.AnchorX,
                AnchorY = item.AnchorY,
                RotationAngleDegrees = item.RotationAngleDegrees,
                Text = item.Text,
                Alignment = item.Alignment,
                FontSize = item.FontSize,
                Color = item.Color,
                Style = item.Style,
                InputMouseIcon = item.InputMouseIcon,
                BackgroundOffsetX = item.BackgroundOffsetX,
                BackgroundOffsetY = item.BackgroundOffsetY,
                BackgroundWidth = item.BackgroundWidth,
                BackgroundHeight = item.BackgroundHeight,
                HasCustomBackgroundBounds = item.HasCustomBackgroundBounds,
                IsSelected = item.IsSelected,
                FontId = item.FontId,
                Bold = item.Bold,
                Italic = item.Italic,
                Underline = item.Underline
            });
        }

        EditingElementId = null;
        _editor.Visibility = Visibility.Collapsed;
        _editSessionSnapshot = null;
        _editSessionOriginalText = string.Empty;
        _newElementBeingEditedId = null;
        _selected = _elements.FirstOrDefault(element => element.IsSelected);
        _undoStack.Clear();
        _redoStack.Clear();
        RefreshVisuals();
    }

    /// <summary>
    /// Removes one element without history. It refuses the element being edited, unknown ids and
    /// input labels.
    /// </summary>
    public bool TryRemoveElementSilently(Guid id)
    {
        if (EditingElementId == id)
        {
            return false;
        }

        var removed = _elements.FindIndex(element => element.Id == id);
        if (removed < 0)
        {
            return false;
        }

        if (_elements[removed].Style == TextElementStyle.InputLabel)
        {
            return false;
        }

        _elements.RemoveAt(removed);
        if (_selected?.Id == id)
        {
            _selected = null;
        }

        RefreshVisuals();
        return true;
    }

    /// <summary>
    /// Cursor for the pointer position: an I-beam while editing, a sizing arrow over a resize
    /// handle matching its axis, a hand over an element, and the arrow elsewhere or while inactive
    /// or hidden.
    /// </summary>
    public Cursor ResolveCursor(Point point)
    {
        if (!_isActive || !_isLayerVisible)
        {
            return Cursors.Arrow;
        }

        if (IsEditing)
        {
            return Cursors.IBeam;
        }

        if (_selected is not null && TryHitTestResizeHandle(point, _selected, out var handle))
        {
            return handle switch
            {
                LabelResizeHandle.Right or LabelResizeHandle.Left => Cursors.SizeWE,
                LabelResizeHandle.Top or LabelResizeHandle.Bottom => Cursors.SizeNS,
                LabelResizeHandle.TopLeft or LabelResizeHandle.BottomRight => Cursors.SizeNWSE,
                LabelResizeHandle.TopRight or LabelResizeHandle.BottomLeft => Cursors.SizeNESW,
                _ => Cursors.Arrow
            };
        }

        return HitTest(point) is null ? Cursors.Arrow : Cursors.Hand;
    }

    /// <summary>
    /// True when at least one input label exists.
    /// </summary>
    public bool HasInputLabelElement()
    {
        return _elements.Any(static element => element.Style == TextElementStyle.InputLabel);
    }

    /// <summary>
    /// True when at least one element is not an input label.
    /// </summary>
    public bool HasRegularElements()
    {
        return _elements.Any(static element => element.Style != TextElementStyle.InputLabel);
    }

    /// <summary>
    /// Writes outside content into every input label. Blank text becomes empty, which
    /// ResolveVisibleText shows as the placeholder while active and hides while inactive; a null
    /// displayColor falls back to the current color. No undo is recorded, and the screen refreshes
    /// only when a field changed.
    /// </summary>
    public void UpdateInputLabelContent(
        string text,
        InputLabelMouseIconKind mouseIcon,
        Color? displayColor = null)
    {
        var normalizedText = string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : text.Trim();
        var effectiveColor = displayColor.HasValue
            ? DrawingColor.FromArgb(displayColor.Value.A, displayColor.Value.R, displayColor.Value.G, displayColor.Value.B)
            : _currentColor;
        var changed = false;
        foreach (var element in _elements)
        {
            if (element.Style != TextElementStyle.InputLabel)
            {
                continue;
            }

            if (!string.Equals(element.Text, normalizedText, StringComparison.Ordinal))
            {
                element.Text = normalizedText;
                changed = true;
            }

            if (element.InputMouseIcon != mouseIcon)
            {
                element.InputMouseIcon = mouseIcon;
                changed = true;
            }

            if (element.Color.ToArgb() != effectiveColor.ToArgb())
            {
                element.Color = effectiveColor;
                changed = true;
            }
        }

        if (changed)
        {
            RefreshVisuals();
        }
    }

    /// <summary>
    /// Returns input labels to the placeholder text with no icon, in the current color.
    /// </summary>
    public void ResetInputLabelContent()
    {
        UpdateInputLabelContent(DefaultInputLabelText, InputLabelMouseIconKind.None);
    }

    /// <summary>
    /// The snapshot is taken before the new element is added, so the undo entry of this edit
    /// session restores the canvas without it.
    /// </summary>
    private void CreateAndBeginEditing(Point point)
    {
        if (_creationStyle == TextElementStyle.InputLabel)
        {
            CreateInputLabel(point);
            return;
        }

        var snapshot = CaptureSnapshot();
        var element = new TextElement
        {
            AnchorX = point.X,
            AnchorY = point.Y,
            Text = string.Empty,
            Alignment = _defaultAlignment,
            FontSize = _defaultFontSize,
            Color = _currentColor,
            Style = _creationStyle,
            IsSelected = true
        };
        // Shared style settings are applied before measuring, so the anchor shift below uses the
        // element's final font.
        TextStyle?.Apply(element);
        InitializeDefaultLabelBackground(element);
        // Shifts the anchor so that the editor opens centered on the click for every alignment.
        element.AnchorX = ResolveCreationAnchorX(element, point.X);
        _elements.Add(element);
        Select(element);
        BeginEditing(element, snapshot, isNewElement: true);
        RefreshVisuals();
    }

    /// <summary>
    /// Moves the anchor by half the editor width for left and right alignment, using the same width
    /// formula as PositionEditor. Example: if the empty text measures 20 wide, a plain element's
    /// editor is max(56, 34) = 56 wide, so a left-aligned anchor goes 28 left of the click and its
    /// editor spans the click evenly.
    /// </summary>
    private double ResolveCreationAnchorX(TextElement element, double clickX)
    {
        var metrics = ResolveLayoutMetrics(element);
        var editorWidth = element.Style == TextElementStyle.Label
            ? Math.Max(56, metrics.TextWidth + 2)
            : Math.Max(56, metrics.TextWidth + 14);
        return element.Alignment switch
        {
            TextAlignmentMode.Left => clickX - editorWidth / 2,
            TextAlignmentMode.Right => clickX + editorWidth / 2,
            _ => clickX
        };
    }

    /// <summary>
    /// Replaces any existing input label with a new one at the point and selects it without opening
    /// the editor. The removal and the creation share one undo step, because the snapshot is taken
    /// before both.
    /// </summary>
    private void CreateInputLabel(Point point)
    {
        var snapshot = CaptureSnapshot();
        _elements.RemoveAll(element => element.Style == TextElementStyle.InputLabel);

        var inputLabel = new TextElement
        {
            AnchorX = point.X,
            AnchorY = point.Y,
            Text = DefaultInputLabelText,
            Alignment = _defaultAlignment,
            FontSize = _defaultFontSize,
            Color = _currentColor,
            Style = TextElementStyle.InputLabel,
            InputMouseIcon = InputLabelMouseIconKind.None,
            IsSelected = true
        };
        TextStyle?.Apply(inputLabel);
        InitializeDefaultLabelBackground(inputLabel);
        _elements.Add(inputLabel);
        Select(inputLabel);
        PushUndoSnapshot(snapshot);
        RefreshVisuals();
    }

    /// <summary>
    /// Selects the element, keeps its text and a snapshot for later commit or cancel, loads the
    /// editor with the element's size, alignment and style, and focuses it with the caret at the
    /// end. RefreshVisuals hides the element's own text and background while it is being edited.
    /// </summary>
    private void BeginEditing(TextElement element, TextSnapshot? snapshotOverride = null, bool isNewElement = false)
    {
        Select(element);
        EditingElementId = element.Id;
        _newElementBeingEditedId = isNewElement ? element.Id : null;
        _editSessionSnapshot = snapshotOverride ?? CaptureSnapshot();
        _editSessionOriginalText = element.Text;
        // The guard stops OnEditorTextChanged from reacting to this programmatic load.
        _updatingEditorText = true;
        _editor.Text = element.Text;
        _updatingEditorText = false;
        _editor.FontSize = element.FontSize;
        _editor.TextAlignment = ToTextAlignment(element.Alignment);
        ApplyEditorStyle(element);
        _editor.Visibility = Visibility.Visible;
        RefreshVisuals();
        PositionEditor(element);
        _editor.Focus();
        _editor.CaretIndex = _editor.Text.Length;
    }

    /// <summary>
    /// Writes the editor text into the element, then either removes the element if the text is
    /// blank or records one undo step if the text changed. Either way editing ends and the
    /// selection is cleared.
    /// </summary>
    private void CommitActiveEditing()
    {
        if (!IsEditing || _selected is null)
        {
            return;
        }

        var editedElementId = _selected.Id;
        var wasNewElement = _newElementBeingEditedId.HasValue && _newElementBeingEditedId.Value == editedElementId;
        _selected.Text = NormalizeEditorText(_editor.Text);
        // Blank text removes the element. Undo is recorded only if the element had text when the
        // session began, so a new element left empty vanishes without any history.
        if (string.IsNullOrWhiteSpace(_selected.Text))
        {
            var discardedEditSnapshot = _editSessionSnapshot;
            var originalText = _editSessionOriginalText;
            var editedId = _selected.Id;
            CancelEditingUi();
            RemoveElement(editedId);
            if (!string.IsNullOrWhiteSpace(originalText))
            {
                PushUndoSnapshot(discardedEditSnapshot);
            }

            _newElementBeingEditedId = null;
            _selected = null;
            RefreshVisuals();
            return;
        }

        // Unchanged text records nothing, so opening and closing the editor leaves the history as
        // it was.
        if (!string.Equals(_selected.Text, _editSessionOriginalText, StringComparison.Ordinal))
        {
            PushUndoSnapshot(_editSessionSnapshot);
        }

        CancelEditingUi();
        ClearSelection();
        RefreshVisuals();
        // ElementInserted fires after the first commit of a newly created element, once selection
        // and visuals are already updated.
        if (wasNewElement)
        {
            ElementInserted?.Invoke(editedElementId);
        }
        _newElementBeingEditedId = null;
    }

    /// <summary>
    /// The Escape path. An element whose session began with blank text is removed; otherwise the
    /// session snapshot is restored, which rebuilds all elements as they were when editing began.
    /// </summary>
    private void CancelActiveEditing()
    {
        if (!IsEditing || _selected is null)
        {
            return;
        }

        var snapshot = _editSessionSnapshot;
        if (string.IsNullOrWhiteSpace(_editSessionOriginalText))
        {
            var editedId = _selected.Id;
            CancelEditingUi();
            RemoveElement(editedId);
            _selected = null;
            _newElementBeingEditedId = null;
            RefreshVisuals();
            return;
        }

        // Reverts the text directly; when a snapshot exists, the restore below rebuilds the
        // elements from it instead.
        _selected.Text = _editSessionOriginalText;
        CancelEditingUi();

        if (snapshot is not null)
        {
            RestoreSnapshot(snapshot);
        }
        else
        {
            RefreshVisuals();
        }
        _newElementBeingEditedId = null;
    }

    /// <summary>
    /// Ends the session state only; it does not save text, change the selection or touch history.
    /// </summary>
    private void CancelEditingUi()
    {
        EditingElementId = null;
        _editor.Visibility = Visibility.Collapsed;
        _editSessionSnapshot = null;
        _editSessionOriginalText = string.Empty;
        _newElementBeingEditedId = null;
    }

    /// <summary>
    /// Each text change is written into the model at once, and the editor is re-laid out, so the
    /// element's measured size follows the typing.
    /// </summary>
    private void OnEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingEditorText || !IsEditing || _selected is null)
        {
            return;
        }

        _selected.Text = NormalizeEditorText(_editor.Text);
        PositionEditor(_selected);
        RefreshVisuals();
    }

    /// <summary>
    /// Ctrl+Enter or Shift+Enter inserts a line break at the caret, replacing any selected text;
    /// Enter alone commits and Escape cancels. The guarded Enter case must stay before the plain
    /// one, because a switch takes the first matching case.
    /// </summary>
    private void OnEditorPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter when Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift):
                var insertionIndex = _editor.SelectionStart;
                _editor.SelectedText = Environment.NewLine;
                // Puts the caret after the inserted line break and clears the selection.
                _editor.CaretIndex = insertionIndex + Environment.NewLine.Length;
                _editor.SelectionLength = 0;
                e.Handled = true;
                break;
            case Key.Enter:
                CommitActiveEditing();
                e.Handled = true;
                break;
            case Key.Escape:
                CancelActiveEditing();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Sizes the editor from the element's measured text and from the editor's own line count,
    /// taking the larger height. Example: if LineSpacing is 1.25 at size 24, lineHeight is 30, and
    /// two lines give 60, so a plain element's editor is max(30, 68) = 68 high when the measured
    /// height is smaller. It is centered on AnchorY and aligned horizontally like the text.
    /// </summary>
    private void PositionEditor(TextElement element)
    {
        var metrics = ResolveLayoutMetrics(element);
        var editorWidth = element.Style == TextElementStyle.Label
            ? Math.Max(56, metrics.TextWidth + 2)
            : Math.Max(56, metrics.TextWidth + 14);
        var lineCount = GetEditorLineCount(_editor.Text);
        var lineHeight = _editor.FontFamily.LineSpacing * _editor.FontSize;
        var textHeight = Math.Max(lineHeight, lineHeight * lineCount);
        var editorHeight = element.Style == TextElementStyle.Label
            ? Math.Max(30, Math.Max(metrics.TextHeight, textHeight) + 2)
            : Math.Max(30, Math.Max(metrics.TextHeight, textHeight) + 8);
        var left = ResolveAlignedLeft(element.Alignment, element.AnchorX, editorWidth);
        var top = element.AnchorY - (editorHeight / 2);

        _editor.Width = editorWidth;
        _editor.Height = editorHeight;
        Canvas.SetLeft(_editor, left);
        Canvas.SetTop(_editor, top);
    }

    /// <summary>
    /// Counts lines after turning CRLF and lone CR into LF: "a\r\nb" gives 2, and an empty string
    /// gives 1.
    /// </summary>
    private static int GetEditorLineCount(string text)
    {
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        return Math.Max(1, normalized.Split('\n').Length);
    }

    /// <summary>
    /// Walks from the topmost element down, so overlapping elements resolve to the one drawn last.
    /// The pointer is inverse-rotated into the element's frame and then tested against the padded
    /// hit rectangle.
    /// </summary>
    private TextElement? HitTest(Point point)
    {
        for (var i = _elements.Count - 1; i >= 0; i--)
        {
            var element = _elements[i];
            var layout = GetLayout(element);
            var local = InverseRotate(point, ResolveRotationCenter(layout), element.RotationAngleDegrees);
            var hitBounds = new Rect(
                layout.HitLeft - HitPadding,
                layout.HitTop - HitPadding,
                layout.HitWidth + (HitPadding * 2),
                layout.HitHeight + (HitPadding * 2));
            if (hitBounds.Contains(local))
            {
                return element;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds all rectangles in the element's unrotated frame. The text rectangle is aligned on
    /// AnchorX and centered vertically on AnchorY; input labels center on the anchor whatever their
    /// Alignment. Example: centered text 100x20 at anchor (300, 200) gives a text rectangle
    /// starting at (250, 190).
    /// </summary>
    private ElementLayout GetLayout(TextElement element)
    {
        var metrics = ResolveLayoutMetrics(element);
        var textWidth = Math.Max(1, metrics.TextWidth);
        var textHeight = Math.Max(1, metrics.TextHeight);
        var textLeft = ResolveAlignedLeft(
            element.Style == TextElementStyle.InputLabel ? TextAlignmentMode.Center : element.Alignment,
            element.AnchorX,
            textWidth);
        var textTop = element.AnchorY - (textHeight / 2);

        var textRect = new Rect(textLeft, textTop, textWidth, textHeight);
        var backgroundLeft = textLeft;
        var backgroundTop = textTop;
        var backgroundWidth = textWidth;
        var backgroundHeight = textHeight;

        if (element.Style == TextElementStyle.Label)
        {
            // Custom label backgrounds are stored as offsets from the text's top-left corner, so
            // they move with the anchor. Stored sizes of zero or less fall back to the text size.
            if (element.HasCustomBackgroundBounds)
            {
                backgroundLeft = textLeft + element.BackgroundOffsetX;
                backgroundTop = textTop + element.BackgroundOffsetY;
                backgroundWidth = element.BackgroundWidth > 0 ? element.BackgroundWidth : textWidth;
                backgroundHeight = element.BackgroundHeight > 0 ? element.BackgroundHeight : textHeight;
            }
            else
            {
                backgroundLeft = textLeft;
                backgroundTop = textTop;
                backgroundWidth = textWidth;
                backgroundHeight = textHeight;
            }
        }

        var backgroundRect = new Rect(backgroundLeft, backgroundTop, Math.Max(1, backgroundWidth), Math.Max(1, backgroundHeight));
        // For labels the hit area is the union of text and background, so presses on an enlarged
        // background select the label.
        var hitRect = element.Style == TextElementStyle.Label
            ? Rect.Union(textRect, backgroundRect)
            : textRect;

        return new ElementLayout(
            textRect.Left,
            textRect.Top,
            textRect.Width,
            textRect.Height,
            backgroundRect.Left,
            backgroundRect.Top,
            backgroundRect.Width,
            backgroundRect.Height,
            hitRect.Left,
            hitRect.Top,
            hitRect.Width,
            hitRect.Height,
            metrics.TextOffsetX,
            metrics.TextOffsetY);
    }
    /// <summary>
    /// Rotation, hit tests and handles all use the center of the text rectangle, not the
    /// background, so a label with an offset background rotates about its text.
    /// </summary>
    private static Point ResolveRotationCenter(ElementLayout layout)
    {
        return new Point(layout.TextLeft + (layout.TextWidth / 2), layout.TextTop + (layout.TextHeight / 2));
    }

    /// <summary>
    /// Input label: the text block gets 16 extra width and 6 extra height, the icon goes below it
    /// with a 4 gap, and the width is the larger of the two. Example: text 60x20 with an icon at
    /// size 24 gives a 76x26 text block, icon 65.28, width 76 and height 95.28. Labels add 8 and 3
    /// padding per side; plain text uses the bare measurement.
    /// </summary>
    private LayoutMetrics ResolveLayoutMetrics(TextElement element)
    {
        // MeasureText substitutes one "W" for blank text, so even an empty element has a usable
        // size.
        var formatted = MeasureElementText(ResolveVisibleText(element), element);
        var labelTextWidth = Math.Max(1, formatted.Width);
        var labelTextHeight = Math.Max(1, formatted.Height);
        if (element.Style == TextElementStyle.InputLabel)
        {
            var renderTextOnly = ShouldRenderInputLabelText(element);
            var renderIconOnly = ShouldRenderInputLabelIcon(element);
            var textWidth = renderTextOnly ? labelTextWidth + 16 : 0;
            var textHeight = renderTextOnly ? labelTextHeight + 6 : 0;
            var iconRenderSize = renderIconOnly ? ResolveInputLabelIconSize(element.FontSize) : 0;
            var renderTextAndIcon = renderTextOnly && renderIconOnly;
            var width = Math.Max(1, Math.Max(textWidth, iconRenderSize));
            var textOffsetX = renderTextOnly ? ((width - textWidth) / 2) + LabelHorizontalPadding : 0;
            return new LayoutMetrics(
                width,
                Math.Max(1, textHeight + (renderTextAndIcon ? InputLabelPlaceholderIconSpacing : 0) + iconRenderSize),
                textOffsetX,
                renderTextOnly ? LabelVerticalPadding : 0);
        }

        if (element.Style == TextElementStyle.Label)
        {
            return new LayoutMetrics(
                labelTextWidth + (LabelHorizontalPadding * 2),
                labelTextHeight + (LabelVerticalPadding * 2),
                LabelHorizontalPadding,
                LabelVerticalPadding);
        }

        return new LayoutMetrics(labelTextWidth, labelTextHeight, 0, 0);
    }

    /// <summary>
    /// Starts the background equal to the text rectangle; only ApplyLabelResize turns on custom
    /// bounds.
    /// </summary>
    private void InitializeDefaultLabelBackground(TextElement element)
    {
        element.BackgroundOffsetX = 0;
        element.BackgroundOffsetY = 0;
        element.BackgroundWidth = 0;
        element.BackgroundHeight = 0;
        element.HasCustomBackgroundBounds = false;
    }

    /// <summary>
    /// The anchor is the left edge, the right edge or the center depending on alignment. Example
    /// with width 100 and anchor 300: left is 300, 200 or 250.
    /// </summary>
    private static double ResolveAlignedLeft(TextAlignmentMode alignment, double anchorX, double width) => alignment switch
    {
        TextAlignmentMode.Left => anchorX,
        TextAlignmentMode.Right => anchorX - width,
        TextAlignmentMode.Center => anchorX - (width / 2),
        _ => anchorX
    };

    /// <summary>
    /// Computes the handle in the unrotated frame and rotates it, the same way as
    /// RefreshRotationHandle, so the drawn handle and the clickable circle of radius 10 coincide.
    /// </summary>
    private bool TryHitTestRotationHandle(Point point, TextElement element)
    {
        if (element.Id == EditingElementId)
        {
            return false;
        }

        var layout = GetLayout(element);
        var center = ResolveRotationCenter(layout);
        var handleLocal = new Point(
            layout.HitLeft + layout.HitWidth + RotationHandleOffset,
            layout.HitTop - RotationHandleOffset);
        var handlePoint = RotatePoint(handleLocal, center, element.RotationAngleDegrees);
        var dx = point.X - handlePoint.X;
        var dy = point.Y - handlePoint.Y;
        return ((dx * dx) + (dy * dy)) <= (RotationHandleHitRadius * RotationHandleHitRadius);
    }

    /// <summary>
    /// Shows the rotation handle for the selected element while the tool is active, the layer is
    /// visible and no edit is open; otherwise it is collapsed.
    /// </summary>
    private void RefreshRotationHandle()
    {
        if (_selected is null || IsEditing || !_isLayerVisible || !_isActive)
        {
            _rotationHandle.Visibility = Visibility.Collapsed;
            return;
        }

        var layout = GetLayout(_selected);
        var center = ResolveRotationCenter(layout);
        var handleLocal = new Point(
            layout.HitLeft + layout.HitWidth + RotationHandleOffset,
            layout.HitTop - RotationHandleOffset);
        var handlePoint = RotatePoint(handleLocal, center, _selected.RotationAngleDegrees);
        Canvas.SetLeft(_rotationHandle, handlePoint.X - (_rotationHandle.Width / 2));
        Canvas.SetTop(_rotationHandle, handlePoint.Y - (_rotationHandle.Height / 2));
        _rotationHandle.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only the selected label, with no edit open, the tool active and the layer visible, has
    /// resize handles.
    /// </summary>
    private bool TryHitTestResizeHandle(Point point, TextElement element, out LabelResizeHandle handle)
    {
        handle = LabelResizeHandle.None;
        if (element.Style != TextElementStyle.Label || element.Id == EditingElementId || _selected?.Id != element.Id || IsEditing || !_isLayerVisible || !_isActive)
        {
            return false;
        }

        var layout = GetLayout(element);
        var center = ResolveRotationCenter(layout);
        foreach (LabelResizeHandle candidate in Enum.GetValues<LabelResizeHandle>())
        {
            if (candidate == LabelResizeHandle.None)
            {
                continue;
            }

            var point2 = ResolveResizeHandlePoint(layout, center, element.RotationAngleDegrees, candidate);
            var dx = point.X - point2.X;
            var dy = point.Y - point2.Y;
            if ((dx * dx) + (dy * dy) <= ResizeHandleHitRadius * ResizeHandleHitRadius)
            {
                handle = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Shows the eight handles for a selected label under the same conditions as
    /// TryHitTestResizeHandle and hides them in every other case.
    /// </summary>
    private void RefreshResizeHandles()
    {
        if (_selected is null || _selected.Style != TextElementStyle.Label || IsEditing || !_isLayerVisible || !_isActive)
        {
            foreach (var ellipse in _labelResizeHandles.Values)
            {
                ellipse.Visibility = Visibility.Collapsed;
            }
            return;
        }

        var layout = GetLayout(_selected);
        var center = ResolveRotationCenter(layout);
        foreach (var pair in _labelResizeHandles)
        {
            var point = ResolveResizeHandlePoint(layout, center, _selected.RotationAngleDegrees, pair.Key);
            Canvas.SetLeft(pair.Value, point.X - (pair.Value.Width / 2));
            Canvas.SetTop(pair.Value, point.Y - (pair.Value.Height / 2));
            pair.Value.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Handles sit on the background's corners and edge midpoints and are then rotated about the
    /// text center.
    /// </summary>
    private static Point ResolveResizeHandlePoint(ElementLayout layout, Point center, double angleDegrees, LabelResizeHandle handle)
    {
        var local = handle switch
        {
            LabelResizeHandle.TopLeft => new Point(layout.BackgroundLeft, layout.BackgroundTop),
            LabelResizeHandle.Top => new Point(layout.BackgroundLeft + (layout.BackgroundWidth / 2), layout.BackgroundTop),
            LabelResizeHandle.TopRight => new Point(layout.BackgroundLeft + layout.BackgroundWidth, layout.BackgroundTop),
            LabelResizeHandle.Right => new Point(layout.BackgroundLeft + layout.BackgroundWidth, layout.BackgroundTop + (layout.BackgroundHeight / 2)),
            LabelResizeHandle.BottomRight => new Point(layout.BackgroundLeft + layout.BackgroundWidth, layout.BackgroundTop + layout.BackgroundHeight),
            LabelResizeHandle.Bottom => new Point(layout.BackgroundLeft + (layout.BackgroundWidth / 2), layout.BackgroundTop + layout.BackgroundHeight),
            LabelResizeHandle.BottomLeft => new Point(layout.BackgroundLeft, layout.BackgroundTop + layout.BackgroundHeight),
            LabelResizeHandle.Left => new Point(layout.BackgroundLeft, layout.BackgroundTop + (layout.BackgroundHeight / 2)),
            _ => new Point(layout.BackgroundLeft, layout.BackgroundTop)
        };

        return RotatePoint(local, center, angleDegrees);
    }

    /// <summary>
    /// Computes the new background from the rectangle and pointer recorded at resize start and the
    /// total pointer movement, along the label's own axes. The result is stored as custom bounds
    /// relative to the text rectangle.
    /// </summary>
    private void ApplyLabelResize(TextElement element, LabelResizeHandle handle, Point currentLocalPoint, bool mirrorFromCenter)
    {
        if (element.Style != TextElementStyle.Label || handle == LabelResizeHandle.None)
        {
            return;
        }

        var deltaX = currentLocalPoint.X - _resizeStartPointerLocal.X;
        var deltaY = currentLocalPoint.Y - _resizeStartPointerLocal.Y;
        var left = _resizeStartBackgroundRect.Left;
        var top = _resizeStartBackgroundRect.Top;
        var right = _resizeStartBackgroundRect.Right;
        var bottom = _resizeStartBackgroundRect.Bottom;

        // With Shift, the opposite edge moves the same amount the other way, keeping the
        // background centered. Example: a 100-wide background with the right handle dragged 10
        // right becomes 120 wide around the same center.
        if (mirrorFromCenter)
        {
            var centerX = (_resizeStartBackgroundRect.Left + _resizeStartBackgroundRect.Right) / 2;
            var centerY = (_resizeStartBackgroundRect.Top + _resizeStartBackgroundRect.Bottom) / 2;
            switch (handle)
            {
                case LabelResizeHandle.TopLeft:
                    left += deltaX;
                    right -= deltaX;
                    top += deltaY;
                    bottom -= deltaY;
                    break;
                case LabelResizeHandle.Top:
                    top += deltaY;
                    bottom -= deltaY;
                    break;
                case LabelResizeHandle.TopRight:
                    right += deltaX;
                    left -= deltaX;
                    top += deltaY;
                    bottom -= deltaY;
                    break;
                case LabelResizeHandle.Right:
                    right += deltaX;
                    left -= deltaX;
                    break;
                case LabelResizeHandle.BottomRight:
                    right += deltaX;
                    left -= deltaX;
                    bottom += deltaY;
                    top -= deltaY;
                    break;
                case LabelResizeHandle.Bottom:
                    bottom += deltaY;
                    top -= deltaY;
                    break;
                case LabelResizeHandle.BottomLeft:
                    left += deltaX;
                    right -= deltaX;
                    bottom += deltaY;
                    top -= deltaY;
                    break;
                case LabelResizeHandle.Left:
                    left += deltaX;
                    right -= deltaX;
                    break;
            }

            // Shrinking below the minimum snaps to the minimum around the original center;
            // dragging an edge past the center also ends here, because the width becomes negative.
            if (right - left < MinLabelBackgroundWidth)
            {
                left = centerX - (MinLabelBackgroundWidth / 2);
                right = centerX + (MinLabelBackgroundWidth / 2);
            }

            if (bottom - top < MinLabelBackgroundHeight)
            {
                top = centerY - (MinLabelBackgroundHeight / 2);
                bottom = centerY + (MinLabelBackgroundHeight / 2);
            }
        }
        else
        {
            switch (handle)
            {
                case LabelResizeHandle.TopLeft:
                    left += deltaX;
                    top += deltaY;
                    break;
                case LabelResizeHandle.Top:
                    top += deltaY;
                    break;
                case LabelResizeHandle.TopRight:
                    right += deltaX;
                    top += deltaY;
                    break;
                case LabelResizeHandle.Right:
                    right += deltaX;
                    break;
                case LabelResizeHandle.BottomRight:
                    right += deltaX;
                    bottom += deltaY;
                    break;
                case LabelResizeHandle.Bottom:
                    bottom += deltaY;
                    break;
                case LabelResizeHandle.BottomLeft:
                    left += deltaX;
                    bottom += deltaY;
                    break;
                case LabelResizeHandle.Left:
                    left += deltaX;
                    break;
            }

            // Without Shift, a size below the minimum keeps the edge opposite the dragged handle
            // fixed. Example: dragging the left edge of a 100-wide background 90 to the right
            // leaves 10, so left becomes right minus 24.
            if (right - left < MinLabelBackgroundWidth)
            {
                if (handle is LabelResizeHandle.TopLeft or LabelResizeHandle.Left or LabelResizeHandle.BottomLeft)
                {
                    left = right - MinLabelBackgroundWidth;
                }
                else
                {
                    right = left + MinLabelBackgroundWidth;
                }
            }

            if (bottom - top < MinLabelBackgroundHeight)
            {
                if (handle is LabelResizeHandle.TopLeft or LabelResizeHandle.Top or LabelResizeHandle.TopRight)
                {
                    top = bottom - MinLabelBackgroundHeight;
                }
                else
                {
                    bottom = top + MinLabelBackgroundHeight;
                }
            }
        }

        // Offsets are relative to the text rectangle from resize start, so the background keeps
        // its place next to the text when the element later moves.
        element.BackgroundOffsetX = left - _resizeTextRect.Left;
        element.BackgroundOffsetY = top - _resizeTextRect.Top;
        element.BackgroundWidth = Math.Max(MinLabelBackgroundWidth, right - left);
        element.BackgroundHeight = Math.Max(MinLabelBackgroundHeight, bottom - top);
        element.HasCustomBackgroundBounds = true;
    }

    /// <summary>
    /// Rotates a point about a center; with Y growing downward, positive angles turn clockwise on
    /// screen. Example: (10, 0) about the origin by 90 degrees gives (0, 10).
    /// </summary>
    private static Point RotatePoint(Point point, Point center, double angleDegrees)
    {
        var radians = angleDegrees * (Math.PI / 180);
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var dx = point.X - center.X;
        var dy = point.Y - center.Y;
        return new Point((center.X + (dx * cos)) - (dy * sin), center.Y + (dx * sin) + (dy * cos));
    }

    /// <summary>
    /// Maps a screen point into the element's unrotated frame by rotating by the negative angle.
    /// </summary>
    private static Point InverseRotate(Point point, Point center, double angleDegrees)
    {
        return RotatePoint(point, center, -angleDegrees);
    }

    /// <summary>
    /// RenderTransform centers are relative to the element's own position, so the shared rotation
    /// center is converted by subtracting its Canvas offset; an unset offset counts as 0. All parts
    /// of an element thus rotate about one point.
    /// </summary>
    private static void ApplyRotationTransform(UIElement visual, Point globalCenter, double angleDegrees)
    {
        var left = Canvas.GetLeft(visual);
        var top = Canvas.GetTop(visual);
        if (double.IsNaN(left))
        {
            left = 0;
        }

        if (double.IsNaN(top))
        {
            top = 0;
        }

        visual.RenderTransform = new RotateTransform(angleDegrees, globalCenter.X - left, globalCenter.Y - top);
    }

    /// <summary>
    /// Keeps IsSelected true on only the current selection by clearing it on the previous element
    /// first.
    /// </summary>
    private void Select(TextElement element)
    {
        if (_selected is not null && _selected.Id != element.Id)
        {
            _selected.IsSelected = false;
        }

        _selected = element;
        _selected.IsSelected = true;
    }

    private void ClearSelection()
    {
        if (_selected is not null)
        {
            _selected.IsSelected = false;
            _selected = null;
        }
    }

    /// <summary>
    /// Recomputes every visual property from the models on each call, with no change tracking,
    /// after first matching the set of visuals to the element list. Handles are positioned last.
    /// </summary>
    private void RefreshVisuals()
    {
        SyncVisualCollection();

        foreach (var element in _elements)
        {
            var layout = GetLayout(element);
            var rotationCenter = ResolveRotationCenter(layout);
            var visual = _visualById[element.Id];
            var color = ToMediaColor(element.Color);
            var isLabel = element.Style == TextElementStyle.Label;
            var isInputLabel = element.Style == TextElementStyle.InputLabel;
            var hasInputText = isInputLabel && ShouldRenderInputLabelText(element);
            var hasInputIcon = isInputLabel && ShouldRenderInputLabelIcon(element);
            var showBackground = isLabel || (isInputLabel && hasInputText);

            // While inactive, input labels with only the placeholder and no icon fade out but
            // still get their rotation applied.
            if (isInputLabel && ShouldHideInactiveInputLabel(element))
            {
                SetVisibility(visual.Background, visible: false, useFadeOut: true);
                SetVisibility(visual.Text, visible: false, useFadeOut: true);
                SetVisibility(visual.InputIcon, visible: false, useFadeOut: true);
                visual.SelectionBorder.Visibility = Visibility.Collapsed;
                ApplyRotationTransform(visual.Background, rotationCenter, element.RotationAngleDegrees);
                ApplyRotationTransform(visual.Text, rotationCenter, element.RotationAngleDegrees);
                ApplyRotationTransform(visual.InputIcon, rotationCenter, element.RotationAngleDegrees);
                ApplyRotationTransform(visual.SelectionBorder, rotationCenter, element.RotationAngleDegrees);
                continue;
            }

            var backgroundBorder = visual.Background;
            // An element's background hides while it is being edited, since the editor draws its
            // own.
            var shouldShowBackground = showBackground && element.Id != EditingElementId;
            SetVisibility(backgroundBorder, shouldShowBackground, useFadeOut: true);
            if (showBackground)
            {
                var backgroundHeight = layout.BackgroundHeight;
                // With an icon shown, the background covers only the text block above the icon.
                // Example: layout height 95.28 minus icon 65.28 minus 4 gives 26.
                if (isInputLabel && hasInputIcon)
                {
                    backgroundHeight = Math.Max(
                        1,
                        layout.TextHeight - ResolveInputLabelIconSize(element.FontSize) - InputLabelPlaceholderIconSpacing);
                }

                backgroundBorder.Width = layout.BackgroundWidth;
                backgroundBorder.Height = backgroundHeight;
                backgroundBorder.Background = new SolidColorBrush(color);
                Canvas.SetLeft(backgroundBorder, layout.BackgroundLeft);
                Canvas.SetTop(backgroundBorder, layout.BackgroundTop);
            }

            var textBlock = visual.Text;
            textBlock.Text = ResolveVisibleText(element);
            textBlock.FontSize = element.FontSize;
            ApplyElementFontTo(textBlock, element);
            // Text on a colored background gets a contrasting black or white brush; other text
            // uses the element color.
            textBlock.Foreground = showBackground
                ? ResolveLabelTextBrush(color)
                : new SolidColorBrush(color);
            textBlock.TextAlignment = isInputLabel ? TextAlignment.Center : ToTextAlignment(element.Alignment);
            var hideText = element.Id == EditingElementId || (isInputLabel && !hasInputText);
            SetVisibility(textBlock, visible: !hideText, useFadeOut: true);
            // A NaN width lets plain text size itself; labels and input labels with text get a
            // fixed width so their alignment applies inside it.
            var textWidth = (isLabel || (isInputLabel && hasInputText)) ? layout.TextWidth : double.NaN;
            var textLeft = layout.TextLeft + layout.TextOffsetX;
            if (element.Style == TextElementStyle.Label)
            {
                textWidth = Math.Max(1, layout.TextWidth - (LabelHorizontalPadding * 2));
                textLeft = layout.TextLeft + LabelHorizontalPadding;
            }
            if (isInputLabel && hasInputText)
            {
                textLeft = layout.TextLeft;
                textWidth = layout.TextWidth;
            }
            textBlock.Width = textWidth;
            Canvas.SetLeft(textBlock, textLeft);
            var textTop = layout.TextTop + layout.TextOffsetY;
            // Centers the input label's text vertically within the area above the icon.
            if (isInputLabel && hasInputText)
            {
                var measured = MeasureElementText(ResolveVisibleText(element), element);
                var availableTextHeight = layout.TextHeight;
                if (hasInputIcon)
                {
                    availableTextHeight = Math.Max(
                        1,
                        layout.TextHeight - ResolveInputLabelIconSize(element.FontSize) - InputLabelPlaceholderIconSpacing);
                }

                textTop = layout.TextTop + Math.Max(0, (availableTextHeight - measured.Height) / 2);
            }
            Canvas.SetTop(textBlock, textTop);

            var inputIcon = visual.InputIcon;
            if (element.Style == TextElementStyle.InputLabel &&
                element.Id != EditingElementId &&
                hasInputIcon &&
                TryResolveInputLabelIconSource(element.InputMouseIcon, layout, out var iconSource))
            {
                inputIcon.Source = iconSource;
                var iconSize = ResolveInputLabelIconSize(element.FontSize);
                inputIcon.Width = iconSize;
                inputIcon.Height = iconSize;
                // The icon is centered horizontally and, when text is present, placed at the
                // bottom of the layout; otherwise at its top.
                var iconLeft = layout.TextLeft + ((layout.TextWidth - iconSize) / 2);
                var iconTop = hasInputText
                    ? layout.TextTop + Math.Max(1, layout.TextHeight - iconSize)
                    : layout.TextTop;
                Canvas.SetLeft(inputIcon, iconLeft);
                Canvas.SetTop(inputIcon, iconTop);
                SetVisibility(inputIcon, visible: true, useFadeOut: true);
            }
            else
            {
                SetVisibility(inputIcon, visible: false, useFadeOut: true);
            }

            // The selection border is hidden for the element being edited and drawn with 3 padding
            // around the background for labels or the text rectangle for other styles.
            var isSelected = element.IsSelected && element.Id != EditingElementId;
            visual.SelectionBorder.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
            if (isSelected)
            {
                var left = element.Style == TextElementStyle.Label ? layout.BackgroundLeft : layout.TextLeft;
                var top = element.Style == TextElementStyle.Label ? layout.BackgroundTop : layout.TextTop;
                var width = element.Style == TextElementStyle.Label ? layout.BackgroundWidth : layout.TextWidth;
                var height = element.Style == TextElementStyle.Label ? layout.BackgroundHeight : layout.TextHeight;
                visual.SelectionBorder.Width = width + (SelectionPadding * 2);
                visual.SelectionBorder.Height = height + (SelectionPadding * 2);
                Canvas.SetLeft(visual.SelectionBorder, left - SelectionPadding);
                Canvas.SetTop(visual.SelectionBorder, top - SelectionPadding);
                ApplyAdaptiveSelectionBorderBrush(visual.SelectionBorder, layout);
            }

            ApplyRotationTransform(visual.Background, rotationCenter, element.RotationAngleDegrees);
            ApplyRotationTransform(visual.Text, rotationCenter, element.RotationAngleDegrees);
            ApplyRotationTransform(visual.InputIcon, rotationCenter, element.RotationAngleDegrees);
            ApplyRotationTransform(visual.SelectionBorder, rotationCenter, element.RotationAngleDegrees);
            // Selected elements draw two z-steps higher, above unselected ones that overlap them.
            Panel.SetZIndex(visual.Background, element.IsSelected ? 210 : 208);
            Panel.SetZIndex(visual.Text, element.IsSelected ? 212 : 210);
            Panel.SetZIndex(visual.InputIcon, element.IsSelected ? 212 : 210);
            Panel.SetZIndex(visual.SelectionBorder, element.IsSelected ? 213 : 211);
        }

        RefreshRotationHandle();
        RefreshResizeHandles();
    }

    /// <summary>
    /// Removes the visuals whose ids no longer exist and creates visuals for new ids. Visuals are
    /// reused by id, so restoring a snapshot with the same ids keeps the existing children.
    /// </summary>
    private void SyncVisualCollection()
    {
        var existingIds = _elements.Select(static element => element.Id).ToHashSet();
        foreach (var id in _visualById.Keys.Where(id => !existingIds.Contains(id)).ToList())
        {
            var visual = _visualById[id];
            _layer.Children.Remove(visual.SelectionBorder);
            _layer.Children.Remove(visual.Background);
            _layer.Children.Remove(visual.Text);
            _layer.Children.Remove(visual.InputIcon);
            _visualById.Remove(id);
        }

        foreach (var element in _elements)
        {
            if (_visualById.ContainsKey(element.Id))
            {
                continue;
            }

            // These initial brushes are overwritten by RefreshVisuals before the visual is shown.
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            var text = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false
            };
            var inputIcon = new Image
            {
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            var selectionBorder = new Border
            {
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
                CornerRadius = new CornerRadius(4)
            };

            _visualById[element.Id] = new TextVisual(border, selectionBorder, text, inputIcon);
            _layer.Children.Add(border);
            _layer.Children.Add(selectionBorder);
            _layer.Children.Add(text);
            _layer.Children.Add(inputIcon);
        }
    }

    /// <summary>
    /// Removes only the model; its visuals are removed on the next SyncVisualCollection.
    /// </summary>
    private void RemoveElement(Guid id)
    {
        var index = _elements.FindIndex(element => element.Id == id);
        if (index >= 0)
        {
            _elements.RemoveAt(index);
        }
    }

    /// <summary>
    /// Samples the screen at the element's center through AdaptiveDashColorResolver and uses the
    /// returned contrast color for the border and, at alpha 24, for a faint fill.
    /// </summary>
    private void ApplyAdaptiveSelectionBorderBrush(Border border, ElementLayout layout)
    {
        var sampleCenter = _selected?.Style == TextElementStyle.Label
            ? new Point(layout.BackgroundLeft + (layout.BackgroundWidth / 2), layout.BackgroundTop + (layout.BackgroundHeight / 2))
            : new Point(layout.TextLeft + (layout.TextWidth / 2), layout.TextTop + (layout.TextHeight / 2));
        var globalCenter = _windowDipToGlobalPixels?.Invoke(sampleCenter) ?? sampleCenter;
        var dashColor = AdaptiveDashColorResolver.ResolveContrastColor(globalCenter, 230, 230, 24);
        border.BorderBrush = new SolidColorBrush(dashColor);
        border.Background = new SolidColorBrush(Color.FromArgb(24, dashColor.R, dashColor.G, dashColor.B));
    }

    /// <summary>
    /// Maps null to an empty string; other text is kept as typed, including whitespace.
    /// </summary>
    private static string NormalizeEditorText(string value)
    {
        return string.IsNullOrEmpty(value) ? string.Empty : value;
    }

    /// <summary>
    /// Labels edit on their own background color with a contrasting text brush; other styles use a
    /// faint light background and the element color for text.
    /// </summary>
    private void ApplyEditorStyle(TextElement element)
    {
        ApplyElementFontTo(_editor, element);
        if (element.Style == TextElementStyle.Label)
        {
            var backgroundColor = ToMediaColor(element.Color);
            _editor.Foreground = ResolveLabelTextBrush(backgroundColor);
            _editor.Background = new SolidColorBrush(backgroundColor);
            _editor.BorderBrush = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0));
            _editor.BorderThickness = new Thickness(1);
            _editor.Padding = new Thickness(4, 1, 4, 1);
        }
        else
        {
            _editor.Background = new SolidColorBrush(Color.FromArgb(22, 255, 255, 255));
            _editor.BorderBrush = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255));
            _editor.BorderThickness = new Thickness(1);
            _editor.Padding = new Thickness(4, 1, 4, 1);
            _editor.Foreground = new SolidColorBrush(ToMediaColor(element.Color));
        }
    }

    private static FormattedText MeasureText(string text, double fontSize, FontWeight weight)
    {
        return MeasureText(text, fontSize, weight, FontStyles.Normal, new FontFamily("Segoe UI"));
    }

    /// <summary>
    /// Explicit Bold and Italic flags take precedence over the weight and style returned by
    /// FontCatalog.
    /// </summary>
    private static FormattedText MeasureElementText(string text, TextElement element)
    {
        var family = FontCatalog.Resolve(element.FontId, element.Bold, element.Italic, out var catalogWeight, out var catalogStyle);
        var weight = element.Bold ? FontWeights.Bold : catalogWeight;
        var style = element.Italic ? FontStyles.Italic : catalogStyle;
        return MeasureText(text, element.FontSize, weight, style, family);
    }

    private static FormattedText MeasureText(string text, double fontSize, FontWeight weight, FontStyle style, FontFamily family)
    {
        // Measured at 1.0 pixels per DIP with the invariant culture, so sizes come out in layout
        // units.
        return new FormattedText(
            string.IsNullOrWhiteSpace(text) ? "W" : text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(family, style, weight, FontStretches.Normal),
            fontSize,
            Brushes.White,
            1.0);
    }

    /// <summary>
    /// Applies the same font resolution as MeasureElementText, so the drawn text matches the
    /// measured size.
    /// </summary>
    private static void ApplyElementFontTo(TextBlock textBlock, TextElement element)
    {
        var family = FontCatalog.Resolve(element.FontId, element.Bold, element.Italic, out var weight, out var style);
        textBlock.FontFamily = family;
        textBlock.FontWeight = element.Bold ? FontWeights.Bold : weight;
        textBlock.FontStyle = element.Italic ? FontStyles.Italic : style;
        textBlock.TextDecorations = element.Underline ? TextDecorations.Underline : null;
    }

    /// <summary>
    /// Editor version of the font application above, keeping the editor's text the same shape as
    /// the drawn text.
    /// </summary>
    private static void ApplyElementFontTo(TextBox textBox, TextElement element)
    {
        var family = FontCatalog.Resolve(element.FontId, element.Bold, element.Italic, out var weight, out var style);
        textBox.FontFamily = family;
        textBox.FontWeight = element.Bold ? FontWeights.Bold : weight;
        textBox.FontStyle = element.Italic ? FontStyles.Italic : style;
        textBox.TextDecorations = element.Underline ? TextDecorations.Underline : null;
    }

    private static TextAlignment ToTextAlignment(TextAlignmentMode alignment) => alignment switch
    {
        TextAlignmentMode.Left => TextAlignment.Left,
        TextAlignmentMode.Right => TextAlignment.Right,
        TextAlignmentMode.Center => TextAlignment.Center,
        _ => TextAlignment.Left
    };

    private static Color ToMediaColor(DrawingColor color) => Color.FromArgb(color.A, color.R, color.G, color.B);

    /// <summary>
    /// Black text on near-white and on the second tolerated color band, white otherwise.
    /// </summary>
    private static Brush ResolveLabelTextBrush(Color color)
    {
        return IsWhiteOrAppYellow(color) ? Brushes.Black : Brushes.White;
    }

    /// <summary>
    /// Near-white needs every channel at 245 or above. The second test allows each channel within
    /// 10 of the listed values, so (250, 220, 50) passes and (240, 216, 53) does not.
    /// </summary>
    private static bool IsWhiteOrAppYellow(Color color)
    {
        var isWhite = color.R >= 245 && color.G >= 245 && color.B >= 245;
        var isAppYellow = Math.Abs(color.R - 253) <= 10 && Math.Abs(color.G - 216) <= 10 && Math.Abs(color.B - 53) <= 10;
        return isWhite || isAppYellow;
    }

    /// <summary>
    /// Walks visual parents up from the source. A node that is neither a Visual nor a Visual3D ends
    /// the walk, so a click reported on such a node counts as outside.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject source, DependencyObject ancestor)
    {
        DependencyObject? current = source;
        while (current is not null)
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }

            current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : null;
        }

        return false;
    }

    /// <summary>
    /// Input labels hide only while inactive and only when they would show neither text nor an
    /// icon.
    /// </summary>
    private bool ShouldHideInactiveInputLabel(TextElement element)
    {
        if (_isActive)
        {
            return false;
        }

        return !ShouldRenderInputLabelText(element) && element.InputMouseIcon == InputLabelMouseIconKind.None;
    }

    /// <summary>
    /// Ignores null, otherwise pushes the entry, clears redo and notifies listeners.
    /// </summary>
    private void PushUndoSnapshot(TextSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return;
        }

        _undoStack.Push(snapshot);
        _redoStack.Clear();
        HistoryEntryRecorded?.Invoke();
    }

    /// <summary>
    /// Copies every element field in drawing order plus the selected id.
    /// </summary>
    private TextSnapshot CaptureSnapshot()
    {
        var items = _elements.Select(element =>
            new TextSnapshotItem(
                    element.Id,
                    element.AnchorX,
                    element.AnchorY,
                    element.RotationAngleDegrees,
                    element.Text,
                    element.Alignment,
                    element.FontSize,
                    element.Color,
                    element.Style,
                    element.InputMouseIcon,
                    element.BackgroundOffsetX,
                    element.BackgroundOffsetY,
                    element.BackgroundWidth,
                    element.BackgroundHeight,
                    element.HasCustomBackgroundBounds,
                    element.IsSelected,
                    element.FontId,
                    element.Bold,
                    element.Italic,
                    element.Underline))
            .ToList();

        return new TextSnapshot(items, _selected?.Id);
    }

    /// <summary>
    /// The saved selection flag comes from the snapshot's SelectedId, not from each item's
    /// IsSelected.
    /// </summary>
    private static TextBulkState ConvertSnapshotToBulkState(TextSnapshot snapshot)
    {
        return new TextBulkState(
            snapshot.Items.Select(item => new TextBulkStateItem(
                    item.Id,
                    item.AnchorX,
                    item.AnchorY,
                    item.RotationAngleDegrees,
                    item.Text,
                    item.Alignment,
                    item.FontSize,
                    item.Color,
                    item.Style,
                    item.InputMouseIcon,
                    item.BackgroundOffsetX,
                    item.BackgroundOffsetY,
                    item.BackgroundWidth,
                    item.BackgroundHeight,
                    item.HasCustomBackgroundBounds,
                    snapshot.SelectedId.HasValue && snapshot.SelectedId.Value == item.Id,
                    item.FontId,
                    item.Bold,
                    item.Italic,
                    item.Underline))
                .ToList());
    }

    /// <summary>
    /// The first item flagged as selected becomes the snapshot's selected id. The flag is set
    /// inside the lambda while ToList runs, before selectedId is read below.
    /// </summary>
    private static TextSnapshot ConvertBulkStateToSnapshot(TextBulkState state)
    {
        Guid? selectedId = null;
        var items = state.Items.Select(item =>
        {
            if (item.IsSelected && !selectedId.HasValue)
            {
                selectedId = item.Id;
            }

            return new TextSnapshotItem(
                    item.Id,
                    item.AnchorX,
                    item.AnchorY,
                    item.RotationAngleDegrees,
                    item.Text,
                    item.Alignment,
                    item.FontSize,
                    item.Color,
                    item.Style,
                    item.InputMouseIcon,
                    item.BackgroundOffsetX,
                    item.BackgroundOffsetY,
                    item.BackgroundWidth,
                    item.BackgroundHeight,
                    item.HasCustomBackgroundBounds,
                    item.IsSelected,
                    item.FontId,
                    item.Bold,
                    item.Italic,
                    item.Underline);
        })
            .ToList();

        return new TextSnapshot(
            items,
            selectedId);
    }

    /// <summary>
    /// Rebuilds all elements from the snapshot and closes the editor without committing; the
    /// selected id is looked up again among the rebuilt elements.
    /// </summary>
    private void RestoreSnapshot(TextSnapshot snapshot)
    {
        _elements.Clear();
        foreach (var item in snapshot.Items)
        {
            _elements.Add(new TextElement
            {
                Id = item.Id,
                AnchorX = item.AnchorX,
                AnchorY = item.AnchorY,
                RotationAngleDegrees = item.RotationAngleDegrees,
                Text = item.Text,
                Alignment = item.Alignment,
                FontSize = item.FontSize,
                Color = item.Color,
                Style = item.Style,
                InputMouseIcon = item.InputMouseIcon,
                BackgroundOffsetX = item.BackgroundOffsetX,
                BackgroundOffsetY = item.BackgroundOffsetY,
                BackgroundWidth = item.BackgroundWidth,
                BackgroundHeight = item.BackgroundHeight,
                HasCustomBackgroundBounds = item.HasCustomBackgroundBounds,
                IsSelected = item.IsSelected,
                FontId = item.FontId,
                Bold = item.Bold,
                Italic = item.Italic,
                Underline = item.Underline
            });
        }

        EditingElementId = null;
        _editor.Visibility = Visibility.Collapsed;
        _editSessionSnapshot = null;
        _editSessionOriginalText = string.Empty;
        _newElementBeingEditedId = null;
        // A selected id missing from the snapshot leaves nothing selected.
        _selected = snapshot.SelectedId.HasValue
            ? _elements.FirstOrDefault(element => element.Id == snapshot.SelectedId.Value)
            : null;
        if (_selected is not null)
        {
            _selected.IsSelected = true;
        }

        RefreshVisuals();
    }

    /// <summary>
    /// Chooses the light or normal table by sampling the screen, then falls back to the normal
    /// table when the chosen one lacks this kind.
    /// </summary>
    private bool TryResolveInputLabelIconSource(InputLabelMouseIconKind kind, ElementLayout layout, out ImageSource source)
    {
        var hasLightBackground = ShouldUseLightBackgroundIconVariant(layout);
        var lookup = hasLightBackground ? _inputLabelIconLightBackgroundByKind : _inputLabelIconByKind;
        if (lookup.TryGetValue(kind, out source!))
        {
            return true;
        }

        return _inputLabelIconByKind.TryGetValue(kind, out source!);
    }

    /// <summary>
    /// Treats the area as light when the resolver's dash color for it has every channel at 32 or
    /// below. Without a coordinate converter it returns false.
    /// </summary>
    private bool ShouldUseLightBackgroundIconVariant(ElementLayout layout)
    {
        if (_windowDipToGlobalPixels is null)
        {
            return false;
        }

        var localCenter = new Point(layout.TextLeft + (layout.TextWidth / 2), layout.TextTop + (layout.TextHeight / 2));
        var globalCenter = _windowDipToGlobalPixels(localCenter);
        var sampledDashColor = AdaptiveDashColorResolver.ResolveDashColor(globalCenter);
        return sampledDashColor.R <= 32 && sampledDashColor.G <= 32 && sampledDashColor.B <= 32;
    }

    /// <summary>
    /// Example: font size 10 gives 27.2, raised to 40; font size 128 gives 348.16.
    /// </summary>
    private static double ResolveInputLabelIconSize(double fontSize)
    {
        return Math.Clamp(fontSize * InputLabelIconScaleFactor, 40, 384);
    }

    /// <summary>
    /// Regular elements show their text as is; input labels show nothing when their text is hidden,
    /// else the trimmed text or the placeholder for blank text.
    /// </summary>
    private string ResolveVisibleText(TextElement element)
    {
        if (element.Style != TextElementStyle.InputLabel)
        {
            return element.Text;
        }

        if (!ShouldRenderInputLabelText(element))
        {
            return string.Empty;
        }

        return NormalizeInputLabelText(element.Text);
    }

    /// <summary>
    /// Regular elements render text when it is not blank. Input labels render it while the tool is
    /// active, and while inactive only when it differs from the placeholder.
    /// </summary>
    private bool ShouldRenderInputLabelText(TextElement element)
    {
        if (element.Style != TextElementStyle.InputLabel)
        {
            return !string.IsNullOrWhiteSpace(element.Text);
        }

        if (_isActive)
        {
            return true;
        }

        return !string.Equals(
            NormalizeInputLabelText(element.Text),
            DefaultInputLabelText,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// An input label shows an icon when its kind is not None.
    /// </summary>
    private static bool ShouldRenderInputLabelIcon(TextElement element)
    {
        return element.Style == TextElementStyle.InputLabel &&
               element.InputMouseIcon != InputLabelMouseIconKind.None;
    }

    /// <summary>
    /// Blank text becomes the placeholder; other text is trimmed.
    /// </summary>
    private static string NormalizeInputLabelText(string text)
    {
        return string.IsNullOrWhiteSpace(text)
            ? DefaultInputLabelText
            : text.Trim();
    }

    /// <summary>
    /// Showing cancels any running fade and sets full opacity at once. Hiding collapses at once
    /// when the visual is not visible or useFadeOut is false; otherwise it fades opacity to 0 and
    /// collapses when the fade ends.
    /// </summary>
    private void SetVisibility(UIElement element, bool visible, bool useFadeOut)
    {
        var transitionVersion = _visibilityTransitionVersion.TryGetValue(element, out var version) ? version : 0;
        if (visible)
        {
            _visibilityTransitionVersion[element] = transitionVersion + 1;
            _visibilityHiddenTargets.Remove(element);
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1;
            element.Visibility = Visibility.Visible;
            return;
        }

        if (element.Visibility != Visibility.Visible)
        {
            _visibilityTransitionVersion[element] = transitionVersion + 1;
            _visibilityHiddenTargets.Add(element);
            element.Opacity = 1;
            element.Visibility = Visibility.Collapsed;
            return;
        }

        if (!useFadeOut)
        {
            _visibilityTransitionVersion[element] = transitionVersion + 1;
            _visibilityHiddenTargets.Add(element);
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1;
            element.Visibility = Visibility.Collapsed;
            return;
        }

        var trackedTransitionVersion = transitionVersion + 1;
        _visibilityTransitionVersion[element] = trackedTransitionVersion;
        _visibilityHiddenTargets.Add(element);
        // FillBehavior.Stop returns opacity to its base value after the fade; the Completed
        // handler then sets opacity 1 and collapses the visual.
        var animation = new DoubleAnimation
        {
            From = element.Opacity,
            To = 0,
            Duration = FadeOutDuration,
            FillBehavior = FillBehavior.Stop
        };
        animation.Completed += (_, _) =>
        {
            // A newer call, or a later show that removed the element from the hidden set, makes
            // this fade stale, and it does nothing.
            if (!_visibilityTransitionVersion.TryGetValue(element, out var latestVersion) ||
                latestVersion != trackedTransitionVersion ||
                !_visibilityHiddenTargets.Contains(element))
            {
                return;
            }

            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1;
            element.Visibility = Visibility.Collapsed;
        };
        element.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    /// <summary>
    /// The four WPF children drawn for one element.
    /// </summary>
    private sealed record TextVisual(
        Border SelectionBorder,
        Border Background,
        System.Windows.Controls.TextBlock Text,
        System.Windows.Controls.Image InputIcon);

    /// <summary>
    /// Rectangles of one element in layer DIPs, in the unrotated frame about the text center.
    /// TextOffsetX and TextOffsetY place the TextBlock inside the text rectangle.
    /// </summary>
    private sealed record ElementLayout(
        double TextLeft,
        double TextTop,
        double TextWidth,
        double TextHeight,
        double BackgroundLeft,
        double BackgroundTop,
        double BackgroundWidth,
        double BackgroundHeight,
        double HitLeft,
        double HitTop,
        double HitWidth,
        double HitHeight,
        double TextOffsetX,
        double TextOffsetY);

    /// <summary>
    /// Measured size of an element including style padding, with the text's offset inside it.
    /// </summary>
    private sealed record LayoutMetrics(
        double TextWidth,
        double TextHeight,
        double TextOffsetX,
        double TextOffsetY);

    /// <summary>
    /// One undo or redo entry: all elements plus the selected id at capture time.
    /// </summary>
    private sealed record TextSnapshot(
        IReadOnlyList<TextSnapshotItem> Items,
        Guid? SelectedId);

    /// <summary>
    /// Font fields have defaults, so entries built without them get the default font, no bold, no
    /// italic and no underline.
    /// </summary>
    private sealed record TextSnapshotItem(
        Guid Id,
        double AnchorX,
        double AnchorY,
        double RotationAngleDegrees,
        string Text,
        TextAlignmentMode Alignment,
        double FontSize,
        System.Drawing.Color Color,
        TextElementStyle Style,
        InputLabelMouseIconKind InputMouseIcon,
        double BackgroundOffsetX,
        double BackgroundOffsetY,
        double BackgroundWidth,
        double BackgroundHeight,
        bool HasCustomBackgroundBounds,
        bool IsSelected,
        DrawingFontId FontId = DrawingFontId.Inter,
        bool Bold = false,
        bool Italic = false,
        bool Underline = false);

    /// <summary>
    /// Rotated axis-aligned bounds of one element, as returned by GetElementBounds.
    /// </summary>
    public sealed record TextElementBounds(Guid Id, Rect Bounds);

    /// <summary>
    /// Undo and redo stacks as lists, most recent entry first; RestoreHistoryState expects this
    /// order.
    /// </summary>
    public sealed record TextHistoryState(
        IReadOnlyList<TextBulkState> UndoStack,
        IReadOnlyList<TextBulkState> RedoStack);

    public sealed record TextBulkState(IReadOnlyList<TextBulkStateItem> Items);

    /// <summary>
    /// Public copy of every element field, used for bulk state and history transfer.
    /// </summary>
    public sealed record TextBulkStateItem(
        Guid Id,
        double AnchorX,
        double AnchorY,
        double RotationAngleDegrees,
        string Text,
        TextAlignmentMode Alignment,
        double FontSize,
        System.Drawing.Color Color,
        TextElementStyle Style,
        InputLabelMouseIconKind InputMouseIcon,
        double BackgroundOffsetX,
        double BackgroundOffsetY,
        double BackgroundWidth,
        double BackgroundHeight,
        bool HasCustomBackgroundBounds,
        bool IsSelected,
        DrawingFontId FontId = DrawingFontId.Inter,
        bool Bold = false,
        bool Italic = false,
        bool Underline = false);
}
