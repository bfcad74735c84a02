/*
 * Manages sticky notes on a WPF canvas. It keeps the note models in _items, mirrors each one into
 * a cached group of shapes, and turns mouse, wheel and keyboard input into creating, selecting,
 * moving, rotating, resizing and text editing of those notes. Input handlers change model state
 * and then call RefreshVisuals, which matches the shape cache to the list and repaints every
 * visible note plus the rotation handle. One shared overlay of two text boxes serves as the editor
 * for whichever note _editingId names. Its text reaches the note only when editing is committed,
 * or on Tab, on Enter in the title, or on Escape. Notes rotate around their centre, so
 * hit-testing, the handle and the reported bounds all map points through the same RotatePoint
 * math.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using QuickPen.App.Domain;
using SWM = System.Windows.Media;
using SWS = System.Windows.Shapes;
using SWC = System.Windows.Controls;
using SWIN = System.Windows.Input;

namespace QuickPen.App.Overlay;

/// <summary>
/// Every member touches WPF elements, so calls belong on the canvas's UI thread; the lost-focus
/// handler re-enters through that element's dispatcher.
/// </summary>
internal sealed class PostItToolController
{
    /// <summary>
    /// Limits on a note's side length in canvas units; SetDefaultSize and wheel resizing clamp into
    /// 64..480.
    /// </summary>
    private const double MinSize = 64;
    private const double MaxSize = 480;
    private const double DefaultSize = 160;
    /// <summary>
    /// Offset added to the click point to give a newly created note's top-left corner.
    /// </summary>
    private const double Padding = 10;
    private const double TitleTopOffset = 4;
    /// <summary>
    /// Top margin of the body text. It also bounds the title zone for double-click tests and is
    /// subtracted from the note height when sizing the body editor.
    /// </summary>
    private const double BodyTopOffset = 28;
    /// <summary>
    /// Fraction of note width used for the folded-corner triangle, with a 10-unit floor.
    /// </summary>
    private const double FoldSizeRatio = 0.22;
    /// <summary>
    /// Pointer travel in either axis, in canvas units, before a pending press becomes a drag.
    /// </summary>
    private const double DragThreshold = 4;
    /// <summary>
    /// Font range searched by ResolveAdaptiveFontSize when a note has no explicit font size.
    /// </summary>
    private const double TitleMinFont = 10;
    private const double TitleMaxFont = 22;
    private const double BodyMinFont = 9;
    private const double BodyMaxFont = 18;
    /// <summary>
    /// Before rotation, the handle sits this far right of and above the note's top-right corner.
    /// </summary>
    private const double RotationHandleOffset = 18;
    private const double RotationHandleSize = 10;
    private const double RotationHandleHitRadius = 10;
    /// <summary>
    /// Reference colour for the Auto text mode; a fill within ColorTolerance of it on every channel
    /// counts as a match and gets black text.
    /// </summary>
    private const byte AppYellowR = 253;
    private const byte AppYellowG = 216;
    private const byte AppYellowB = 53;
    private const int ColorTolerance = 10;
    /// <summary>
    /// Values stored in TextColorMode and read by ResolvePostItTextBrush; any value other than 1 or
    /// 2 behaves as Auto.
    /// </summary>
    private const int TextColorModeAuto = 0;
    private const int TextColorModeWhite = 1;
    private const int TextColorModeBlack = 2;

    /// <summary>
    /// Canvas that owns every note visual, the editor overlay and the rotation handle.
    /// </summary>
    private readonly SWC.Canvas _layer;
    /// <summary>
    /// Model list; HitTest searches it from the end, and SyncVisuals creates missing visuals in its
    /// order.
    /// </summary>
    private readonly List<PostItItem> _items = new();
    /// <summary>
    /// Shape cache keyed by note Id; SyncVisuals adds and removes entries so it matches _items
    /// before each repaint.
    /// </summary>
    private readonly Dictionary<Guid, PostItVisual> _visualById = new();
    /// <summary>
    /// A single editor overlay, reused for whichever note is being edited; it stays in the canvas
    /// and is only shown or collapsed.
    /// </summary>
    private readonly SWC.Border _editorHost;
    private readonly SWC.TextBox _titleEditor;
    private readonly SWC.TextBox _bodyEditor;
    private readonly SWS.Rectangle _titleDividerEditor;
    private readonly SWS.Ellipse _rotationHandle;

    /// <summary>
    /// Gates: input handling needs _isActive, and notes are painted only when both visibility flags
    /// are true.
    /// </summary>
    private bool _isActive;
    private bool _isLayerVisible = true;
    private bool _isGlobalVisible = true;
    private double _defaultSize = DefaultSize;
    /// <summary>
    /// Style given to new notes and pushed onto the selected note by SetCurrentStyle.
    /// </summary>
    private System.Drawing.Color _styleColor = System.Drawing.Color.FromArgb(255, 229, 57, 53);
    private float _styleAlpha = 1f;
    private float _styleBrightness = 1f;
    /// <summary>
    /// Note that drag, rotate, wheel resize and style changes act on; null when nothing is
    /// selected.
    /// </summary>
    private PostItItem? _selected;

    /// <summary>
    /// Gesture state. A press on a note sets _dragPending, movement past DragThreshold sets
    /// _dragging, and a press on the handle sets _rotating. Mouse-up and deactivation clear them.
    /// </summary>
    private bool _dragPending;
    private bool _dragging;
    private bool _rotating;
    /// <summary>
    /// Press position and the note's bounds at that moment. Every drag step recomputes the position
    /// from these, so offsets never accumulate.
    /// </summary>
    private System.Windows.Point _dragStartPoint;
    private System.Windows.Rect _dragStartBounds;
    /// <summary>
    /// Id of the note that owns the editor overlay; non-null means editing is open. It is kept
    /// apart from _selected because editing closes and reopens independently of selection.
    /// </summary>
    private Guid? _editingId;

    /// <summary>
    /// Optional hook called on each drag step with the note Id, its start bounds and the raw offset
    /// from the press point; the offset it returns is the one applied.
    /// </summary>
    public Func<Guid, System.Windows.Rect, double, double, (double dx, double dy)>? MoveDragFilter { get; set; }
    /// <summary>
    /// Raised on mouse-up only after a real drag, not for a press that stayed under the threshold.
    /// </summary>
    public Action? MoveDragEnded { get; set; }

    public PostItToolController(SWC.Canvas layer)
    {
        _layer = layer;
        // The overlay starts collapsed; BeginEditing shows it, and PositionEditor recolours it to
        // match the note.
        _editorHost = new SWC.Border
        {
            Background = new SWM.SolidColorBrush(SWM.Color.FromArgb(220, 20, 20, 20)),
            BorderBrush = new SWM.SolidColorBrush(SWM.Color.FromArgb(200, 255, 255, 255)),
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(6),
            Padding = new System.Windows.Thickness(0),
            Visibility = System.Windows.Visibility.Collapsed
        };

        // Both text boxes share one Grid cell and are told apart only by their margins: the title
        // sits at the top, and the body starts at BodyTopOffset.
        var content = new SWC.Grid();
        _titleEditor = new SWC.TextBox
        {
            BorderThickness = new System.Windows.Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = System.Windows.Media.Brushes.White,
            FontWeight = System.Windows.FontWeights.Bold,
            Margin = new System.Windows.Thickness(10, TitleTopOffset, 10, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            CaretBrush = System.Windows.Media.Brushes.White,
            TextAlignment = System.Windows.TextAlignment.Center
        };
        _bodyEditor = new SWC.TextBox
        {
            BorderThickness = new System.Windows.Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = System.Windows.Media.Brushes.White,
            FontWeight = System.Windows.FontWeights.Bold,
            Padding = new System.Windows.Thickness(0),
            AcceptsReturn = true,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
            Margin = new System.Windows.Thickness(10, BodyTopOffset, 10, 10),
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            CaretBrush = System.Windows.Media.Brushes.White,
            TextAlignment = System.Windows.TextAlignment.Center
        };
        _titleDividerEditor = new SWS.Rectangle
        {
            Height = 1,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new System.Windows.Thickness(10, Math.Max(0.0, 26), 10, 0),
            Fill = System.Windows.Media.Brushes.White,
            IsHitTestVisible = false,
            Visibility = System.Windows.Visibility.Collapsed
        };

        // Keys are handled in the preview phase, so Tab, Enter and Escape are intercepted before
        // the text boxes take them as input.
        _titleEditor.PreviewKeyDown += OnEditorPreviewKeyDown;
        _bodyEditor.PreviewKeyDown += OnEditorPreviewKeyDown;
        // Losing focus from either box may end editing; the handler checks whether focus has left
        // the overlay as a whole.
        _titleEditor.LostKeyboardFocus += OnEditorLostKeyboardFocus;
        _bodyEditor.LostKeyboardFocus += OnEditorLostKeyboardFocus;

        content.Children.Add(_titleEditor);
        content.Children.Add(_titleDividerEditor);
        content.Children.Add(_bodyEditor);
        _editorHost.Child = content;
        _layer.Children.Add(_editorHost);
        // Z-order 400 keeps the editor above every note visual, which uses 310.
        SWC.Panel.SetZIndex(_editorHost, 400);

        // Handle de rotación (círculo blanco encima de la nota seleccionada)
        _rotationHandle = new SWS.Ellipse
        {
            Width = RotationHandleSize,
            Height = RotationHandleSize,
            Fill = System.Windows.Media.Brushes.White,
            Stroke = new SWM.SolidColorBrush(SWM.Color.FromArgb(220, 16, 20, 26)),
            StrokeThickness = 1,
            Visibility = System.Windows.Visibility.Collapsed,
            IsHitTestVisible = false
        };
        // The handle is not hit-testable; TryHitTestRotationHandle finds presses on it
        // geometrically, and z 401 keeps it above the editor.
        _layer.Children.Add(_rotationHandle);
        SWC.Panel.SetZIndex(_rotationHandle, 401);
    }

    public bool HasSelection => _selected is not null;
    public bool IsEditing => _editingId.HasValue;
    public double DefaultPostItSize => _defaultSize;

    /// <summary>
    /// Turning the tool off cancels any drag or rotation in progress but leaves the selection and
    /// any open editor as they are.
    /// </summary>
    public void SetActive(bool active)
    {
        _isActive = active;
        if (!active)
        {
            _dragPending = false;
            _dragging = false;
            _rotating = false;
        }

        RefreshVisuals();
    }

    public void SetLayerVisible(bool visible)
    {
        _isLayerVisible = visible;
        RefreshVisuals();
    }

    public void SetGlobalVisible(bool visible)
    {
        _isGlobalVisible = visible;
        RefreshVisuals();
    }

    /// <summary>
    /// Affects only notes created afterwards; for example, 1000 becomes 480 and 10 becomes 64.
    /// </summary>
    public void SetDefaultSize(double size)
    {
        _defaultSize = Math.Clamp(size, MinSize, MaxSize);
    }

    /// <summary>
    /// The incoming colour's alpha is replaced by 255 because transparency is kept separately in
    /// _styleAlpha; alpha and brightness are clamped to 0..1. A selected note takes the new style
    /// at once.
    /// </summary>
    public void SetCurrentStyle(System.Drawing.Color color, float alpha, float brightness)
    {
        _styleColor = System.Drawing.Color.FromArgb(255, color.R, color.G, color.B);
        _styleAlpha = Math.Clamp(alpha, 0f, 1f);
        _styleBrightness = Math.Clamp(brightness, 0f, 1f);
        if (_selected is not null)
        {
            _selected.Color = _styleColor;
            _selected.Alpha = _styleAlpha;
            _selected.Brightness = _styleBrightness;
            RefreshVisuals();
        }
    }

    /// <summary>
    /// Returns true when this tool consumed the press. The handle is checked before note bodies, so
    /// a handle that overlaps a note still starts rotation. The handle is ignored while editing
    /// because it is hidden then.
    /// </summary>
    public bool HandleMouseDown(System.Windows.Point point, int clickCount)
    {
        if (!_isActive || !_isLayerVisible || !_isGlobalVisible)
        {
            return false;
        }

        if (_selected is not null && !_editingId.HasValue && TryHitTestRotationHandle(point, _selected))
        {
            _rotating = true;
            _dragPending = false;
            _dragging = false;
            return true;
        }

        var hit = HitTest(point);
        // A press on empty space either deselects, when something was selected, or creates a note;
        // one click never does both.
        if (hit is null)
        {
            if (_selected is not null)
            {
                // Editing ends first so the editor's text is written to the note; ClearSelection
                // drops _editingId without committing.
                EndEditing();
                ClearSelection();
                return true;
            }

            // Sin selección previa: crear y editar inmediatamente
            EndEditing();
            // The new note's top-left is the click point plus Padding. For example, a click at
            // (100, 50) with the default size gives a 160x160 rect at (110, 60), and the note
            // opens straight into title editing.
            var item = new PostItItem
            {
                Bounds = new System.Windows.Rect(
                    point.X + Padding,
                    point.Y + Padding,
                    _defaultSize,
                    _defaultSize),
                Color = _styleColor,
                Alpha = _styleAlpha,
                Brightness = _styleBrightness,
                Title = string.Empty,
                Body = string.Empty,
                IsVisible = true,
                IsSelected = true
            };
            _items.Add(item);
            Select(item);
            RefreshVisuals();
            BeginEditing(item, true);
            return true;
        }

        // A press on a note selects it even if it was already selected, which clears IsSelected on
        // every other note.
        Select(hit);
        if (clickCount >= 2)
        {
            // A press within BodyTopOffset of the note's unrotated top edge edits the title, and a
            // lower press edits the body; for example, a top at 60 puts the title zone at Y up to
            // 88.
            var isTitleZone = point.Y <= hit.Bounds.Y + BodyTopOffset;
            // Any open edit is committed before the editor is attached to this note.
            EndEditing();
            BeginEditing(hit, isTitleZone);
            RefreshVisuals();
            return true;
        }

        // A single press only arms a drag; HandleMouseMove promotes it once the pointer passes
        // DragThreshold.
        _dragPending = true;
        _dragging = false;
        _dragStartPoint = point;
        _dragStartBounds = hit.Bounds;

        RefreshVisuals();
        return true;
    }

    /// <summary>
    /// Returns true only when a rotation or drag step changed the selected note.
    /// </summary>
    public bool HandleMouseMove(System.Windows.Point point, bool leftPressed)
    {
        if (!_isActive || _selected is null)
        {
            return false;
        }

        if (_rotating)
        {
            if (!leftPressed)
            {
                return false;
            }

            // Example: a 160-unit square at (0, 0) has its centre at (80, 80) and its handle at
            // (178, -18), so baseAngle is -45. A cursor straight right of the centre then gives 0
            // - (-45) = 45 degrees, clockwise on screen.
            var center = ResolveCenter(_selected.Bounds);
            // The angle is measured from the note's centre to the cursor in screen degrees, where
            // 0 points right. The handle's unrotated angle is subtracted, so the handle tracks the
            // cursor without the note jumping when grabbed.
            var baseAngle = Math.Atan2(
                (_selected.Bounds.Top - RotationHandleOffset) - center.Y,
                (_selected.Bounds.Right + RotationHandleOffset) - center.X) * 180.0 / Math.PI;
            var angle = (Math.Atan2(point.Y - center.Y, point.X - center.X) * 180.0 / Math.PI) - baseAngle;

            // Shift: snap a incrementos de 15 grados
            if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
            {
                // Rounds to the nearest multiple of 15; for example, 52 / 15 = 3.47 rounds to 3,
                // giving 45.
                angle = Math.Round(angle / 15.0) * 15.0;
            }

            // The angle is stored without normalising, so it can fall anywhere in -360..360 and is
            // used as is.
            _selected.RotationAngleDegrees = angle;
            RefreshVisuals();
            return true;
        }

        // A move with the button up cancels any pending or active drag without raising
        // MoveDragEnded.
        if (!leftPressed)
        {
            _dragPending = false;
            _dragging = false;
            return false;
        }

        if (_dragPending && !_dragging)
        {
            var dx0 = point.X - _dragStartPoint.X;
            var dy0 = point.Y - _dragStartPoint.Y;
            // Example: a move of (3, 3) stays pending, while (4, 0) or (0, -5) starts the drag.
            if (Math.Abs(dx0) >= DragThreshold || Math.Abs(dy0) >= DragThreshold)
            {
                _dragging = true;
            }
        }

        if (!_dragging)
        {
            return false;
        }

        var dx = point.X - _dragStartPoint.X;
        var dy = point.Y - _dragStartPoint.Y;
        // The filter is skipped when the start bounds are Rect.Empty.
        if (MoveDragFilter is not null && !_dragStartBounds.IsEmpty)
        {
            (dx, dy) = MoveDragFilter.Invoke(_selected.Id, _dragStartBounds, dx, dy);
        }

        // Size comes from the start bounds; only the position changes.
        _selected.Bounds = new System.Windows.Rect(
            _dragStartBounds.X + dx,
            _dragStartBounds.Y + dy,
            _dragStartBounds.Width,
            _dragStartBounds.Height);
        // Keeps an open editor aligned with the moving note.
        PositionEditorForSelected();
        RefreshVisuals();
        return true;
    }

    /// <summary>
    /// Returns true for any press this tool armed, even one that never became a drag, so a plain
    /// click on a note reports its release as handled too.
    /// </summary>
    public bool HandleMouseUp()
    {
        if (!_isActive)
        {
            return false;
        }

        if (_rotating)
        {
            _rotating = false;
            return true;
        }

        var wasDragging = _dragPending || _dragging;
        if (_dragging)
        {
            MoveDragEnded?.Invoke();
        }
        _dragPending = false;
        _dragging = false;
        return wasDragging;
    }

    /// <summary>
    /// The wheel has two roles. While the selected note is being edited and one of its boxes has
    /// focus, it changes that box's font size; otherwise it resizes the selected note.
    /// </summary>
    public bool HandleMouseWheel(int delta)
    {
        if (!_isLayerVisible || !_isGlobalVisible || delta == 0)
        {
            return false;
        }

        if (_editingId.HasValue && _selected is not null && _selected.Id == _editingId.Value)
        {
            // Each wheel event changes the font by one point, whatever the delta's size, with a
            // floor of 0.1. Storing the size on the note makes it explicit, so adaptive sizing no
            // longer applies to that text.
            var fontDelta = delta > 0 ? 1.0 : -1.0;
            if (System.Windows.Input.Keyboard.FocusedElement == _titleEditor)
            {
                var newSize = Math.Max(0.1, _titleEditor.FontSize + fontDelta);
                _titleEditor.FontSize = newSize;
                _selected.TitleFontSize = newSize;
                RefreshVisuals();
                return true;
            }

            if (System.Windows.Input.Keyboard.FocusedElement == _bodyEditor)
            {
                var newSize = Math.Max(0.1, _bodyEditor.FontSize + fontDelta);
                _bodyEditor.FontSize = newSize;
                _selected.BodyFontSize = newSize;
                RefreshVisuals();
                return true;
            }
        }

        // Each wheel event resizes the note by 8 units in either direction.
        var step = delta > 0 ? 8 : -8;
        if (_selected is null)
        {
            return false;
        }

        // Resizing keeps the centre fixed. Only the width is read and used for both sides, so a
        // non-square note becomes square; for example, a 160 note at (100, 100) has centre (180,
        // 180) and grows to 168 at (96, 96).
        var center = new System.Windows.Point(
            _selected.Bounds.X + (_selected.Bounds.Width / 2.0),
            _selected.Bounds.Y + (_selected.Bounds.Height / 2.0));
        var newSize2 = Math.Clamp(_selected.Bounds.Width + step, MinSize, MaxSize);
        _selected.Bounds = new System.Windows.Rect(center.X - (newSize2 / 2.0), center.Y - (newSize2 / 2.0), newSize2, newSize2);
        PositionEditorForSelected();
        RefreshVisuals();
        return true;
    }

    /// <summary>
    /// Opens the editor on the selected note's body; does nothing without a selection.
    /// </summary>
    public void BeginEditingSelected()
    {
        if (_selected is null)
        {
            return;
        }

        BeginEditing(_selected, false);
    }

    /// <summary>
    /// Commits pending editor text to the note when editing is open.
    /// </summary>
    public void EndEditing()
    {
        if (!_editingId.HasValue)
        {
            return;
        }

        CommitEditing();
    }

    /// <summary>
    /// Returns false when nothing was selected. _editingId is cleared without CommitEditing, so
    /// editor text not yet written to the note is dropped here. HandleMouseDown calls EndEditing
    /// first to keep it.
    /// </summary>
    public bool ClearSelection()
    {
        if (_selected is null)
        {
            return false;
        }

        _editingId = null;
        _editorHost.Visibility = System.Windows.Visibility.Collapsed;
        foreach (var item in _items)
        {
            item.IsSelected = false;
        }

        _selected = null;
        _dragPending = false;
        _dragging = false;
        _rotating = false;
        RefreshVisuals();
        return true;
    }

    /// <summary>
    /// Removes the selected note, and the next SyncVisuals drops its visual. An open editor is
    /// closed without saving only if it belonged to that note.
    /// </summary>
    public bool HandleDeleteSelected()
    {
        if (_selected is null)
        {
            return false;
        }

        var selectedId = _selected.Id;
        _items.RemoveAll(item => item.Id == selectedId);
        _selected = null;
        if (_editingId == selectedId)
        {
            _editingId = null;
            _editorHost.Visibility = System.Windows.Visibility.Collapsed;
        }

        RefreshVisuals();
        return true;
    }

    public bool HasAnyItems()
    {
        return _items.Count > 0;
    }

    /// <summary>
    /// Removes every note and closes the editor; RefreshVisuals then removes all cached visuals.
    /// Gesture flags are left as they are.
    /// </summary>
    public void ClearAll()
    {
        _items.Clear();
        _selected = null;
        _editingId = null;
        _editorHost.Visibility = System.Windows.Visibility.Collapsed;
        RefreshVisuals();
    }

    /// <summary>
    /// For each note, reports the axis-aligned box around its four rotated corners. For example, a
    /// 160 square rotated 45 degrees gives a box about 226.3 units wide, because its half-diagonal
    /// is about 113.1.
    /// </summary>
    public IReadOnlyList<PostItBoundsItem> GetItemBounds()
    {
        return _items.Select(item =>
        {
            var center = ResolveCenter(item.Bounds);
            var corners = new[]
            {
                RotatePoint(new System.Windows.Point(item.Bounds.Left, item.Bounds.Top), center, item.RotationAngleDegrees),
                RotatePoint(new System.Windows.Point(item.Bounds.Right, item.Bounds.Top), center, item.RotationAngleDegrees),
                RotatePoint(new System.Windows.Point(item.Bounds.Right, item.Bounds.Bottom), center, item.RotationAngleDegrees),
                RotatePoint(new System.Windows.Point(item.Bounds.Left, item.Bounds.Bottom), center, item.RotationAngleDegrees)
            };

            var minX = corners.Min(p => p.X);
            var minY = corners.Min(p => p.Y);
            var maxX = corners.Max(p => p.X);
            var maxY = corners.Max(p => p.Y);
            return new PostItBoundsItem(item.Id, new System.Windows.Rect(new System.Windows.Point(minX, minY), new System.Windows.Point(maxX, maxY)));
        }).ToList();
    }

    /// <summary>
    /// Commits any open edit, then selects the note with this Id. Returns false when no note has
    /// it, leaving the selection unchanged.
    /// </summary>
    public bool SelectItem(Guid itemId)
    {
        EndEditing();
        var selected = _items.FirstOrDefault(x => x.Id == itemId);
        if (selected is null)
        {
            return false;
        }

        Select(selected);
        RefreshVisuals();
        return true;
    }

    /// <summary>
    /// Moves every listed note by the same offset. Unknown ids are ignored, and duplicates add
    /// nothing because the ids are collected into a set.
    /// </summary>
    public void MoveItems(IReadOnlyCollection<Guid> ids, double dx, double dy)
    {
        if (ids.Count == 0)
        {
            return;
        }

        var idSet = new HashSet<Guid>(ids);
        foreach (var item in _items)
        {
            if (!idSet.Contains(item.Id))
            {
                continue;
            }

            item.Bounds = new System.Windows.Rect(item.Bounds.X + dx, item.Bounds.Y + dy, item.Bounds.Width, item.Bounds.Height);
        }

        PositionEditorForSelected();
        RefreshVisuals();
    }

    /// <summary>
    /// Snapshot of every note plus the selected Id. Values are copied into records, and Color is a
    /// struct and strings are immutable, so later edits to notes do not change the snapshot.
    /// </summary>
    public PostItBulkState CaptureBulkState()
    {
        return new PostItBulkState(
            _items.Select(item => new PostItBulkStateItem(
                item.Id,
                item.Bounds.X,
                item.Bounds.Y,
                item.Bounds.Width,
                item.Bounds.Height,
                item.RotationAngleDegrees,
                item.Color,
                item.Alpha,
                item.Brightness,
                item.Title,
                item.Body,
                item.TitleFontSize,
                item.BodyFontSize,
                item.TextColorMode,
                item.IsVisible,
                item.IsSelected)).ToList(),
            _selected?.Id);
    }

    /// <summary>
    /// Replaces all notes with those in the snapshot; SyncVisuals reuses visuals whose Id survives
    /// and removes or creates the rest. IsSelected flags are taken as stored, and _selected becomes
    /// null when SelectedId is null or matches no note. An open editor is closed without saving.
    /// </summary>
    public void RestoreBulkState(PostItBulkState state)
    {
        _items.Clear();
        foreach (var item in state.Items)
        {
            _items.Add(new PostItItem
            {
                Id = item.Id,
                Bounds = new System.Windows.Rect(item.X, item.Y, item.Width, item.Height),
                RotationAngleDegrees = item.RotationAngleDegrees,
                Color = item.Color,
                Alpha = item.Alpha,
                Brightness = item.Brightness,
                Title = item.Title ?? string.Empty,
                Body = item.Body ?? string.Empty,
                TitleFontSize = item.TitleFontSize,
                BodyFontSize = item.BodyFontSize,
                TextColorMode = item.TextColorMode,
                IsVisible = item.IsVisible,
                IsSelected = item.IsSelected
            });
        }

        _selected = _items.FirstOrDefault(item => item.Id == state.SelectedId);
        _editingId = null;
        _editorHost.Visibility = System.Windows.Visibility.Collapsed;
        RefreshVisuals();
    }

    /// <summary>
    /// Loads the note's text into both boxes, positions and shows the overlay, then focuses one box
    /// with the caret at its end. It does not select the note itself.
    /// </summary>
    private void BeginEditing(PostItItem item, bool focusTitle)
    {
        _editingId = item.Id;
        _titleEditor.Text = item.Title;
        _bodyEditor.Text = item.Body;
        PositionEditor(item.Bounds);
        _editorHost.Visibility = System.Windows.Visibility.Visible;
        if (focusTitle)
        {
            _titleEditor.Focus();
            _titleEditor.CaretIndex = _titleEditor.Text.Length;
        }
        else
        {
            _bodyEditor.Focus();
            _bodyEditor.CaretIndex = _bodyEditor.Text.Length;
        }
    }

    /// <summary>
    /// Repositions the editor only when it belongs to the selected note; otherwise moving or
    /// resizing the selection leaves the editor alone.
    /// </summary>
    private void PositionEditorForSelected()
    {
        if (_selected is null || !_editingId.HasValue || _editingId.Value != _selected.Id)
        {
            return;
        }

        PositionEditor(_selected.Bounds);
    }

    /// <summary>
    /// Sizes the overlay to the note, at least MinSize per side, then picks font sizes and colours
    /// and places the divider. Fonts and colours are read from _selected, not from bounds, which
    /// matches the edited note because every caller selects it first.
    /// </summary>
    private void PositionEditor(System.Windows.Rect bounds)
    {
        _editorHost.Width = Math.Max(MinSize, bounds.Width);
        _editorHost.Height = Math.Max(MinSize, bounds.Height);

        // Calcular y establecer tamaños de fuente basados en el tamaño de la nota
        if (_selected is not null)
        {
            // An explicit size above 0 wins; otherwise the largest size whose text fits on one
            // line in the note width minus 20 is used.
            _titleEditor.FontSize = _selected.TitleFontSize > 0
                ? _selected.TitleFontSize
                : ResolveAdaptiveFontSize(_titleEditor.Text, bounds.Width - 20, TitleMaxFont, TitleMinFont, System.Windows.FontWeights.Bold);
            _bodyEditor.FontSize = _selected.BodyFontSize > 0
                ? _selected.BodyFontSize
                : ResolveAdaptiveFontSize(_bodyEditor.Text, bounds.Width - 20, BodyMaxFont, BodyMinFont, System.Windows.FontWeights.Bold);
        }

        // Reaplicar colores basados en modo de texto
        if (_selected is not null)
        {
            var fillColor = ResolveFillColor(_selected);
            var borderColor = ResolveBorderColor(fillColor);
            var textBrush = ResolvePostItTextBrush(fillColor, _selected.TextColorMode);

            _editorHost.Background = new SWM.SolidColorBrush(fillColor);
            _editorHost.BorderBrush = new SWM.SolidColorBrush(borderColor);
            _titleEditor.Foreground = textBrush;
            _bodyEditor.Foreground = textBrush;
            _titleEditor.CaretBrush = textBrush;
            _bodyEditor.CaretBrush = textBrush;
            _titleDividerEditor.Fill = textBrush;
        }

        // The divider sits 2 units below the measured title block; for example, a title 30 units
        // tall puts it at 4 + 30 + 2 = 36.
        var titleHeight = ResolveTextHeight(_titleEditor.Text, _titleEditor.FontSize, Math.Max(24, bounds.Width - 20), System.Windows.FontWeights.Bold);
        var dividerTop = Math.Max(0, TitleTopOffset + titleHeight + 2);
        _titleDividerEditor.Visibility = string.IsNullOrWhiteSpace(_titleEditor.Text) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        _titleDividerEditor.Margin = new System.Windows.Thickness(10, dividerTop, 10, 0);
        // The body box fills the note below BodyTopOffset, less a 10-unit bottom margin, with a
        // floor of 20; for example, a 160-unit note gives 122.
        _bodyEditor.Height = Math.Max(20, bounds.Height - BodyTopOffset - 10);
        // The overlay is placed at the note's unrotated bounds and gets no rotation transform.
        SWC.Canvas.SetLeft(_editorHost, bounds.X);
        SWC.Canvas.SetTop(_editorHost, bounds.Y);
    }

    /// <summary>
    /// Writes both boxes back to the note, closes the editor and repaints. If the note was removed
    /// in the meantime, it only closes the editor.
    /// </summary>
    private void CommitEditing()
    {
        if (!_editingId.HasValue)
        {
            return;
        }

        var target = _items.FirstOrDefault(x => x.Id == _editingId.Value);
        if (target is null)
        {
            _editingId = null;
            _editorHost.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        target.Title = _titleEditor.Text ?? string.Empty;
        target.Body = _bodyEditor.Text ?? string.Empty;
        _editingId = null;
        _editorHost.Visibility = System.Windows.Visibility.Collapsed;
        RefreshVisuals();
    }

    /// <summary>
    /// Editor shortcuts; each handled key sets Handled so the text box does not also process it.
    /// </summary>
    private void OnEditorPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Ctrl+Space, with Ctrl as the only modifier, flips the text colour. If the focused box
        // draws near-black text (every channel under 16), the note switches to white mode,
        // otherwise to black; either way Auto is replaced by an explicit mode.
        if (e.Key == SWIN.Key.Space &&
            System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control &&
            _selected is not null)
        {
            var focusedForeground = sender == _titleEditor ? _titleEditor.Foreground : _bodyEditor.Foreground;
            var isDark = focusedForeground is SWM.SolidColorBrush scb && scb.Color.R < 16 && scb.Color.G < 16 && scb.Color.B < 16;
            _selected.TextColorMode = isDark ? TextColorModeWhite : TextColorModeBlack;
            PositionEditorForSelected();
            RefreshVisuals();
            e.Handled = true;
            return;
        }

        // Tab saves the draft to the note and moves focus to the other box instead of inserting a
        // tab.
        if (e.Key == SWIN.Key.Tab)
        {
            PersistEditorDraftToItem();
            if (sender == _titleEditor)
            {
                _bodyEditor.Focus();
                _bodyEditor.CaretIndex = _bodyEditor.Text.Length;
            }
            else
            {
                _titleEditor.Focus();
                _titleEditor.CaretIndex = _titleEditor.Text.Length;
            }

            e.Handled = true;
            return;
        }

        // Plain Enter in the title jumps to the body. In the body, Enter is left to the text box,
        // which accepts returns, and Enter with any modifier is not intercepted.
        if (e.Key == SWIN.Key.Enter &&
            System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None &&
            sender == _titleEditor)
        {
            PersistEditorDraftToItem();
            (_bodyEditor as System.Windows.UIElement).Focus();
            _bodyEditor.CaretIndex = _bodyEditor.Text.Length;
            e.Handled = true;
            return;
        }

        // Escape saves the draft before closing the editor, so it does not throw the text away.
        if (e.Key == SWIN.Key.Escape)
        {
            PersistEditorDraftToItem();
            _editingId = null;
            _editorHost.Visibility = System.Windows.Visibility.Collapsed;
            RefreshVisuals();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Moving focus from the title box to the body also raises LostKeyboardFocus. The check is
    /// deferred at Background priority until focus has settled, so only a focus change that leaves
    /// the whole overlay commits the edit.
    /// </summary>
    private void OnEditorLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (!_editingId.HasValue)
        {
            return;
        }

        _editorHost.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_editorHost.IsKeyboardFocusWithin && _editingId.HasValue)
            {
                CommitEditing();
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Saves the editor text to the note but keeps the editor open.
    /// </summary>
    private void PersistEditorDraftToItem()
    {
        if (!_editingId.HasValue)
        {
            return;
        }

        var target = _items.FirstOrDefault(x => x.Id == _editingId.Value);
        if (target is null)
        {
            return;
        }

        target.Title = _titleEditor.Text ?? string.Empty;
        target.Body = _bodyEditor.Text ?? string.Empty;
    }

    /// <summary>
    /// Maps the point into each note's unrotated frame by rotating it back around the note's
    /// centre, then tests the plain rect. The search runs from the end of _items, so the last
    /// matching note wins when notes overlap.
    /// </summary>
    private PostItItem? HitTest(System.Windows.Point point)
    {
        for (var i = _items.Count - 1; i >= 0; i--)
        {
            var item = _items[i];
            var center = ResolveCenter(item.Bounds);
            var localPoint = RotatePoint(point, center, -item.RotationAngleDegrees);
            if (item.Bounds.Contains(localPoint))
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Places the handle centre the same way RefreshRotationHandle draws it and accepts presses
    /// within 10 units of it.
    /// </summary>
    private bool TryHitTestRotationHandle(System.Windows.Point point, PostItItem item)
    {
        var center = ResolveCenter(item.Bounds);

        // El handle está a la derecha del borde superior derecho
        var handleCenter = RotatePoint(
            new System.Windows.Point(item.Bounds.Right + RotationHandleOffset, item.Bounds.Top - RotationHandleOffset),
            center,
            item.RotationAngleDegrees);

        var dx = point.X - handleCenter.X;
        var dy = point.Y - handleCenter.Y;
        // Distances are compared squared; an offset of (6, 8) is exactly 10 and still counts.
        return (dx * dx + dy * dy) <= RotationHandleHitRadius * RotationHandleHitRadius;
    }

    /// <summary>
    /// Shows the handle only for a selected note that is not being edited while the tool is active
    /// and visible; otherwise the handle is hidden.
    /// </summary>
    private void RefreshRotationHandle()
    {
        if (_selected is null || _editingId.HasValue || !_isActive || !_isLayerVisible || !_isGlobalVisible)
        {
            _rotationHandle.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        var center = ResolveCenter(_selected.Bounds);
        var handleCenter = RotatePoint(
            new System.Windows.Point(_selected.Bounds.Right + RotationHandleOffset, _selected.Bounds.Top - RotationHandleOffset),
            center,
            _selected.RotationAngleDegrees);

        SWC.Canvas.SetLeft(_rotationHandle, handleCenter.X - (_rotationHandle.Width / 2.0));
        SWC.Canvas.SetTop(_rotationHandle, handleCenter.Y - (_rotationHandle.Height / 2.0));
        _rotationHandle.Visibility = System.Windows.Visibility.Visible;
    }

    private static System.Windows.Point ResolveCenter(System.Windows.Rect bounds)
    {
        return new System.Windows.Point(
            bounds.Left + (bounds.Width / 2.0),
            bounds.Top + (bounds.Height / 2.0));
    }

    /// <summary>
    /// Standard 2D rotation about center. With y pointing down on screen, positive angles turn
    /// clockwise, as WPF's RotateTransform does. Example: (90, 0) about (0, 0) by 90 degrees gives
    /// (0, 90).
    /// </summary>
    private static System.Windows.Point RotatePoint(System.Windows.Point point, System.Windows.Point center, double angleDegrees)
    {
        var angleRadians = angleDegrees * (Math.PI / 180.0);
        var cos = Math.Cos(angleRadians);
        var sin = Math.Sin(angleRadians);

        var dx = point.X - center.X;
        var dy = point.Y - center.Y;
        return new System.Windows.Point(
            center.X + (dx * cos) - (dy * sin),
            center.Y + (dx * sin) + (dy * cos));
    }

    /// <summary>
    /// Makes this note the only one with IsSelected true. It does not repaint, so callers follow
    /// with RefreshVisuals.
    /// </summary>
    private void Select(PostItItem item)
    {
        foreach (var candidate in _items)
        {
            candidate.IsSelected = candidate.Id == item.Id;
        }
        _selected = item;
    }

    /// <summary>
    /// Repaints from the model. SyncVisuals runs first so every note has a visual, which the
    /// dictionary lookup below relies on. Hidden notes are only collapsed, and the rotation handle
    /// is updated last because it depends on the final selection and bounds.
    /// </summary>
    private void RefreshVisuals()
    {
        SyncVisuals();
        foreach (var item in _items)
        {
            var visual = _visualById[item.Id];
            var visible = _isLayerVisible && _isGlobalVisible && item.IsVisible;
            visual.Root.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (!visible)
            {
                continue;
            }

            visual.Root.Width = item.Bounds.Width;
            visual.Root.Height = item.Bounds.Height;
            SWC.Canvas.SetLeft(visual.Root, item.Bounds.X);
            SWC.Canvas.SetTop(visual.Root, item.Bounds.Y);
            // Rotating about the note's own centre keeps the drawing consistent with
            // ResolveCenter, which hit-testing and the handle use.
            visual.Root.RenderTransform = new System.Windows.Media.RotateTransform(item.RotationAngleDegrees, item.Bounds.Width / 2.0, item.Bounds.Height / 2.0);

            var fillColor = ResolveFillColor(item);
            var borderColor = ResolveBorderColor(fillColor);
            visual.Background.Fill = new SWM.SolidColorBrush(fillColor);
            visual.Background.Stroke = new SWM.SolidColorBrush(borderColor);

            // Triangle in the top-right corner; for example, width 160 gives a 35.2-unit fold, and
            // widths below about 45.5 get the 10-unit floor. Invariant formatting keeps a dot as
            // the decimal separator, which Geometry.Parse needs.
            var foldSize = Math.Max(10, item.Bounds.Width * FoldSizeRatio);
            var right = item.Bounds.Width;
            visual.Fold.Data = System.Windows.Media.Geometry.Parse(FormattableString.Invariant($"M {right - foldSize},0 L {right},0 {right},{foldSize} Z"));
            visual.Fold.Fill = new SWM.SolidColorBrush(ResolveBorderColor(fillColor));

            // Title and body are measured at the same width: the note width minus both 10-unit
            // margins, at least 24.
            var titleTargetWidth = Math.Max(24, item.Bounds.Width - 20);
            var titleFont = item.TitleFontSize > 0
                ? item.TitleFontSize
                : ResolveAdaptiveFontSize(item.Title ?? string.Empty, titleTargetWidth, TitleMaxFont, TitleMinFont, System.Windows.FontWeights.Bold);
            var bodyFont = item.BodyFontSize > 0
                ? item.BodyFontSize
                : ResolveAdaptiveFontSize(item.Body ?? string.Empty, titleTargetWidth, BodyMaxFont, BodyMinFont, System.Windows.FontWeights.Bold);

            var textBrush = ResolvePostItTextBrush(fillColor, item.TextColorMode);
            visual.Title.FontSize = titleFont;
            visual.Body.FontSize = bodyFont;
            visual.Title.Text = item.Title ?? string.Empty;
            visual.Body.Text = item.Body ?? string.Empty;
            visual.Title.Foreground = textBrush;
            visual.Body.Foreground = textBrush;
            visual.TitleDivider.Fill = textBrush;
            visual.TitleDivider.Visibility = string.IsNullOrWhiteSpace(item.Title) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            var titleHeight = ResolveTextHeight(item.Title ?? string.Empty, titleFont, titleTargetWidth, System.Windows.FontWeights.Bold);
            var dividerY = Math.Max(0, TitleTopOffset + titleHeight + 2);
            visual.TitleDivider.Margin = new System.Windows.Thickness(10, dividerY, 10, 0);

            // The selection outline follows only the note's IsSelected flag.
            visual.Selection.Visibility = item.IsSelected
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            visual.Selection.Stroke = new SWM.SolidColorBrush(SWM.Color.FromArgb(220, 255, 255, 255));
        }

        RefreshRotationHandle();
    }

    /// <summary>
    /// Matches the visual cache to _items: visuals of removed notes leave the canvas, and notes
    /// without a visual get a new one. Existing visuals are reused, so repeated refreshes create no
    /// new elements.
    /// </summary>
    private void SyncVisuals()
    {
        var activeIds = _items.Select(item => item.Id).ToHashSet();
        // ToList is needed because the dictionary is modified inside the loop.
        foreach (var id in _visualById.Keys.Where(id => !activeIds.Contains(id)).ToList())
        {
            _layer.Children.Remove(_visualById[id].Root);
            _visualById.Remove(id);
        }

        foreach (var item in _items)
        {
            if (_visualById.ContainsKey(item.Id))
            {
                continue;
            }

            var root = new SWC.Grid();
            var background = new SWS.Rectangle
            {
                RadiusX = 4,
                RadiusY = 4,
                StrokeThickness = 1
            };
            var fold = new SWS.Path();
            var title = new SWC.TextBlock
            {
                Margin = new System.Windows.Thickness(10, TitleTopOffset, 10, 0),
                TextAlignment = System.Windows.TextAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                FontWeight = System.Windows.FontWeights.Bold,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            };
            var body = new SWC.TextBlock
            {
                Margin = new System.Windows.Thickness(10, BodyTopOffset, 10, 10),
                TextAlignment = System.Windows.TextAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontWeight = System.Windows.FontWeights.Bold,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            };
            var titleDivider = new SWS.Rectangle
            {
                Height = 1,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(10, Math.Max(0.0, 26), 10, 0),
                Fill = System.Windows.Media.Brushes.White,
                IsHitTestVisible = false,
                Visibility = System.Windows.Visibility.Collapsed
            };
            var selection = new SWS.Rectangle
            {
                StrokeThickness = 1.5,
                StrokeDashArray = new SWM.DoubleCollection { 4, 3 },
                RadiusX = 6,
                RadiusY = 6,
                Fill = System.Windows.Media.Brushes.Transparent,
                Visibility = System.Windows.Visibility.Collapsed
            };
            // Children are drawn in the order they are added, so the background is at the bottom
            // and the selection outline on top.
            root.Children.Add(background);
            root.Children.Add(fold);
            root.Children.Add(title);
            root.Children.Add(titleDivider);
            root.Children.Add(body);
            root.Children.Add(selection);
            _layer.Children.Add(root);
            // Notes sit at z 310, below the editor (400) and the handle (401).
            SWC.Panel.SetZIndex(root, 310);

            _visualById[item.Id] = new PostItVisual(root, background, fold, title, titleDivider, body, selection);
        }
    }

    /// <summary>
    /// Crea un color de relleno aplicando la brillo y transparencia sobre el color base.
    /// La brillo multiplica cada canal R, G, B por el valor de brillo.
    /// La transparencia se aplica al canal alfa de salida.
    /// </summary>
    private static SWM.Color ResolveFillColor(PostItItem item)
    {
        // Example: base (229, 57, 53) with alpha 0.8 and brightness 0.6 gives alpha 204 and RGB
        // (137, 34, 32). Brightness can only darken, since it is clamped to at most 1.
        var alphaValue = (byte)Math.Clamp(Math.Round(item.Alpha * 255f), 0, 255);
        var brightness = Math.Clamp(item.Brightness, 0f, 1f);
        var r = (byte)Math.Clamp(Math.Round(item.Color.R * brightness), 0, 255);
        var g = (byte)Math.Clamp(Math.Round(item.Color.G * brightness), 0, 255);
        var b = (byte)Math.Clamp(Math.Round(item.Color.B * brightness), 0, 255);

        return SWM.Color.FromArgb(alphaValue, r, g, b);
    }

    /// <summary>
    /// Calcula el borde en un tono más oscuro del mismo color, manteniendo la transparencia.
    /// </summary>
    private static SWM.Color ResolveBorderColor(SWM.Color input)
    {
        // Channels are truncated, not rounded; for example, 137 becomes 98. Alpha passes through
        // unchanged.
        const double DarkenFactor = 0.72;
        return SWM.Color.FromArgb(
            input.A,
            (byte)(input.R * DarkenFactor),
            (byte)(input.G * DarkenFactor),
            (byte)(input.B * DarkenFactor));
    }

    /// <summary>
    /// Resuelve el pincel de texto para una nota post-it.
    /// Modo 0 (Auto): negro si el fondo es blanco o amarillo QuickPen, blanco en caso contrario.
    /// Modo 1 (Blanco): siempre blanco.
    /// Modo 2 (Negro): siempre negro.
    /// Nunca produce colores intermedios.
    /// </summary>
    private static SWM.SolidColorBrush ResolvePostItTextBrush(SWM.Color background, int colorMode)
    {
        if (colorMode == TextColorModeWhite) return new SWM.SolidColorBrush(SWM.Colors.White);
        if (colorMode == TextColorModeBlack) return new SWM.SolidColorBrush(SWM.Colors.Black);

        // Auto: negro para fondo blanco o amarillo QuickPen, blanco para el resto
        return IsWhiteOrAppYellow(background)
            ? new SWM.SolidColorBrush(SWM.Colors.Black)
            : new SWM.SolidColorBrush(SWM.Colors.White);
    }

    /// <summary>
    /// Applied to the final fill after brightness, so a dimmed yellow can fall outside the
    /// tolerance. Brightness 0.9 turns (253, 216, 53) into (228, 194, 48), 25 off in red, so Auto
    /// picks white text. Alpha is not considered.
    /// </summary>
    private static bool IsWhiteOrAppYellow(SWM.Color color)
    {
        var isWhite = color.R >= 245 && color.G >= 245 && color.B >= 245;
        var isYellow = Math.Abs(color.R - AppYellowR) <= ColorTolerance &&
                       Math.Abs(color.G - AppYellowG) <= ColorTolerance &&
                       Math.Abs(color.B - AppYellowB) <= ColorTolerance;
        return isWhite || isYellow;
    }

    /// <summary>
    /// Steps down one point at a time from max and stops at the first size whose one-line width
    /// fits. If nothing above min fits, the loop stops at min without measuring it and returns min;
    /// for example, with 22..10 a long title yields 10. Blank text is measured as a single space.
    /// </summary>
    private static double ResolveAdaptiveFontSize(string text, double targetWidth, double max, double min, System.Windows.FontWeight weight)
    {
        var source = string.IsNullOrWhiteSpace(text) ? " " : text;
        var candidate = max;

        for (; candidate > min; candidate--)
        {
            var formattedText = new System.Windows.Media.FormattedText(
                source,
                CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal, weight, System.Windows.FontStretches.Normal),
                candidate,
                System.Windows.Media.Brushes.White,
                1.0);

            if (formattedText.Width <= targetWidth)
            {
                break;
            }
        }

        return Math.Max(min, candidate);
    }

    /// <summary>
    /// Measures the wrapped height of the text at the given font and width, for placing the title
    /// divider; blank text measures as one line holding a space.
    /// </summary>
    private static double ResolveTextHeight(string text, double fontSize, double targetWidth, System.Windows.FontWeight weight)
    {
        var formattedText = new System.Windows.Media.FormattedText(
            string.IsNullOrWhiteSpace(text) ? " " : text,
            CultureInfo.InvariantCulture,
            System.Windows.FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal, weight, System.Windows.FontStretches.Normal),
            fontSize,
            System.Windows.Media.Brushes.White,
            1.0)
        {
            MaxTextWidth = targetWidth,
            Trimming = System.Windows.TextTrimming.CharacterEllipsis
        };

        return formattedText.Height;
    }

    /// <summary>
    /// Elements that draw one note; Root is positioned and rotated, and the others stack inside it.
    /// </summary>
    private sealed record PostItVisual(
        SWC.Grid Root,
        SWS.Rectangle Background,
        SWS.Path Fold,
        SWC.TextBlock Title,
        SWS.Rectangle TitleDivider,
        SWC.TextBlock Body,
        SWS.Rectangle Selection);

    /// <summary>
    /// Note Id with its rotated, axis-aligned bounds, as returned by GetItemBounds.
    /// </summary>
    public sealed record PostItBoundsItem(Guid Id, System.Windows.Rect Bounds);

    /// <summary>
    /// Snapshot produced by CaptureBulkState and consumed by RestoreBulkState.
    /// </summary>
    public sealed record PostItBulkState(
        IReadOnlyList<PostItBulkStateItem> Items,
        Guid? SelectedId);

    /// <summary>
    /// Flat per-note values; a null Title or Body is turned into an empty string on restore.
    /// </summary>
    public sealed record PostItBulkStateItem(
        Guid Id,
        double X,
        double Y,
        double Width,
        double Height,
        double RotationAngleDegrees,
        System.Drawing.Color Color,
        float Alpha,
        float Brightness,
        string Title,
        string Body,
        double TitleFontSize,
        double BodyFontSize,
        int TextColorMode,
        bool IsVisible,
        bool IsSelected);
}
