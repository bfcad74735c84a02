/*
 * Draws and edits text labels inside drawn shapes on the overlay, and also keeps solid fill paths
 * and vertex handles in step with the ink. Every label property (text, font id, font size, colour
 * mode) is stored as metadata on the ink strokes that share an element id, so each read or write
 * helper scans DrawingCanvas.Strokes for that id. An edit session starts in BeginShapeTextEditing,
 * which first commits any open session. While it runs, OnShapeTextEditorChanged writes every
 * keystroke straight into the strokes, and CommitShapeTextEditing ends it, resets the shared
 * editing fields and records undo history. RefreshShapeTextVisuals rebuilds one label per element,
 * hides the label being edited and moves the editor after its shape, committing if the shape is
 * gone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Microsoft.Win32.SafeHandles;
using QuickPen.App.Application;
using QuickPen.App.Domain;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColors = System.Windows.Media.Colors;
using WpfCursors = System.Windows.Input.Cursors;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WindowsMouse = System.Windows.Input.Mouse;
using WpfPath = System.Windows.Shapes.Path;
using System.Media;
using NAudio.Wave;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using System.Windows.Media;
using System.Windows.Ink;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;
using QuickPen.App.Overlay.Shapes;
using WpfPen = System.Windows.Media.Pen;
using WpfSize = System.Windows.Size;
using WpfColorDialog = System.Windows.Forms.ColorDialog;
using WpfDialogResult = System.Windows.Forms.DialogResult;
using WpfFontWeight = System.Windows.FontWeight;
using WpfFontWeights = System.Windows.FontWeights;
using WpfFontDialog = System.Windows.Forms.FontDialog;
using WpfFontStyle = System.Windows.FontStyle;
using IOPath = System.IO.Path;

namespace QuickPen.App.Overlay
{
    public partial class OverlayWindow : System.Windows.Window
    {
        /// <summary>
        /// Measures text with the element's font as WPF would lay it out. Empty text is measured as
        /// a single space, so the result still has one line's height, and the font size is clamped
        /// to at least 1.
        /// </summary>
        private (double Width, double Height) MeasureShapeText(string text, DrawingFontId fontId, double fontSize, double maxWidth)
        {
            var typeface = new System.Windows.Media.Typeface(FontCatalog.Resolve(fontId, true, false, out WpfFontWeight weight, out WpfFontStyle style), style, weight, System.Windows.FontStretches.Normal);
            // Using this window's DPI scale makes the measurement match what is rendered on a
            // scaled monitor.
            var pixelsPerDip = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var formatted = new System.Windows.Media.FormattedText(
                string.IsNullOrEmpty(text) ? " " : text,
                System.Globalization.CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight,
                typeface,
                Math.Max(1d, fontSize),
                System.Windows.Media.Brushes.Black,
                pixelsPerDip)
            {
                TextAlignment = System.Windows.TextAlignment.Center
            };
            // A positive maxWidth turns on wrapping, so the height grows with the number of lines.
            // Zero or a negative value leaves the text on one line with unbounded width.
            if (maxWidth > 0)
            {
                formatted.MaxTextWidth = maxWidth;
            }

            return (formatted.Width, formatted.Height);
        }

        /// <summary>
        /// Starts editing by element id alone. It rejects Guid.Empty, elements that don't support
        /// shape text and elements whose strokes all have empty bounds. Unlike the hit-stroke path,
        /// it leaves the current selection unchanged.
        /// </summary>
        private bool TryBeginShapeTextEditingForElement(Guid elementId)
        {
            if (elementId == Guid.Empty || !ElementSupportsShapeText(elementId))
            {
                return false;
            }

            if (!TryGetShapeTextElementBounds(elementId, out var bounds))
            {
                return false;
            }

            BeginShapeTextEditing(elementId, bounds);
            return true;
        }

        /// <summary>
        /// Groups the strokes that carry a solid fill by element id and keeps exactly one
        /// non-hit-testable Path per group in ShapeFillLayer. It reuses existing paths and removes
        /// those whose element no longer has fill strokes.
        /// </summary>
        private void RefreshSolidFillVisuals()
        {
            var grouped = new Dictionary<Guid, List<Stroke>>();
            foreach (var stroke in DrawingCanvas.Strokes)
            {
                if (DrawableStrokeMetadata.TryGetElementId(stroke, out var elementId)
                    && DrawableStrokeMetadata.HasSolidFill(stroke))
                {
                    if (!grouped.TryGetValue(elementId, out var strokes))
                    {
                        strokes = new List<Stroke>();
                        grouped[elementId] = strokes;
                    }

                    strokes.Add(stroke);
                }
            }

            // The stale keys are copied to a list first, because removing entries from the
            // dictionary while enumerating it would throw.
            foreach (var staleId in _solidFillVisualByElementId.Keys.Where(id => !grouped.ContainsKey(id)).ToList())
            {
                ShapeFillLayer.Children.Remove(_solidFillVisualByElementId[staleId]);
                _solidFillVisualByElementId.Remove(staleId);
            }

            foreach (var item in grouped)
            {
                // If no polygon can be built (wrong tool, or too few distinct points), any
                // existing path for the element is removed so an outdated fill does not stay on
                // screen.
                if (!TryBuildSolidFillVisual(item.Value, out var geometry, out var fillColor))
                {
                    if (_solidFillVisualByElementId.TryGetValue(item.Key, out var staleVisual))
                    {
                        ShapeFillLayer.Children.Remove(staleVisual);
                        _solidFillVisualByElementId.Remove(item.Key);
                    }
                    continue;
                }

                if (!_solidFillVisualByElementId.TryGetValue(item.Key, out var visual))
                {
                    visual = new WpfPath
                    {
                        IsHitTestVisible = false
                    };
                    _solidFillVisualByElementId[item.Key] = visual;
                    ShapeFillLayer.Children.Add(visual);
                }

                visual.Data = geometry;
                // A new brush is built on each refresh, so colour changes to the primary stroke
                // show up right away.
                visual.Fill = new WpfSolidColorBrush(fillColor);
                visual.Stroke = null;
                visual.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds the fill from a single stroke: the first solid-fill proxy in the group, or the
        /// first stroke if there is no proxy. Only Highlighter and the filled circle, rectangle,
        /// multi-point and highlighter multi-point tools produce geometry. The fill colour is set
        /// before the tool check, but callers ignore it when this returns false.
        /// </summary>
        private bool TryBuildSolidFillVisual(IReadOnlyList<Stroke> group, out System.Windows.Media.Geometry geometry, out WpfColor fillColor)
        {
            geometry = System.Windows.Media.Geometry.Empty;
            fillColor = WpfColors.Transparent;
            if (group.Count == 0)
            {
                return false;
            }

            var primary = group.FirstOrDefault(DrawableStrokeMetadata.IsSolidFillProxy) ?? group[0];
            if (!DrawableStrokeMetadata.TryGetTool(primary, out var tool))
            {
                return false;
            }

            var path = new List<System.Windows.Point>(primary.StylusPoints.Count);
            foreach (var point in primary.StylusPoints)
            {
                path.Add(new System.Windows.Point(point.X, point.Y));
            }

            // If the stroke has fewer than two stylus points, the outline falls back first to the
            // base path and then to the source path. A two-point result passes these checks, but
            // the polygon builder still rejects it.
            if (path.Count < 2)
            {
                path = DrawableStrokeMetadata.ResolveBasePath(primary).ToList();
            }

            if (path.Count < 2)
            {
                path = DrawableStrokeMetadata.ResolveSourcePath(primary).ToList();
            }

            if (path.Count < 2)
            {
                return false;
            }

            fillColor = GetEditableDrawingAttributes(primary).Color;
            return (tool == DrawingTool.Highlighter ||
                    tool is DrawingTool.ShapeCircleFilled or DrawingTool.ShapeRectangleFilled or DrawingTool.ShapeMultiPointFilled or DrawingTool.HighlighterMultiPoint)
                && TryBuildPolygonGeometry(path, out geometry);
        }

        /// <summary>
        /// Turns a point list into a closed, filled polygon. It needs at least three points, and
        /// needs three again after a duplicated closing point is dropped. For example, a square
        /// given as five points with the last equal to the first becomes four vertices and
        /// succeeds, while A, B, A shrinks to two points and returns false.
        /// </summary>
        private static bool TryBuildPolygonGeometry(IReadOnlyList<System.Windows.Point> path, out System.Windows.Media.Geometry geometry)
        {
            geometry = System.Windows.Media.Geometry.Empty;
            if (path.Count < 3)
            {
                return false;
            }

            var ordered = path.ToList();
            if (ordered.Count > 1)
            {
                var first = ordered[0];
                var last = ordered[^1];
                // Points within 0.001 in both X and Y count as the same point, which absorbs
                // floating-point drift in a closing point.
                if (Math.Abs(first.X - last.X) < 0.001 && Math.Abs(first.Y - last.Y) < 0.001)
                {
                    ordered.RemoveAt(ordered.Count - 1);
                }
            }

            if (ordered.Count < 3)
            {
                return false;
            }

            var streamGeometry = new StreamGeometry();
            using (var context = streamGeometry.Open())
            {
                // The figure is marked closed, so the last vertex joins back to the first without
                // repeating it in the list.
                context.BeginFigure(ordered[0], isFilled: true, isClosed: true);
                context.PolyLineTo(ordered.Skip(1).ToList(), true, true);
            }
            // Freezing makes the geometry read-only, which lets WPF skip change tracking and share
            // it across threads.
            streamGeometry.Freeze();
            geometry = streamGeometry;
            return true;
        }

        /// <summary>
        /// Places one handle per editable vertex. Every pooled handle is collapsed first, so
        /// handles left over from a shape with more vertices stay hidden when the current shape has
        /// fewer.
        /// </summary>
        private void RefreshDrawableVertexHandles()
        {
            foreach (var handle in _drawableVertexHandles)
            {
                handle.Visibility = Visibility.Collapsed;
            }

            // For a linear curve shape, vertex index 1 is treated as the curve control point and
            // gets a larger, blue-filled handle with a thicker white outline.
            var hasPrimaryCurveLikeShape = TryGetDrawablePrimaryStroke(out var primary)
                && TryResolveEditableLinearCurveShape(primary, out _);
            var vertices = ResolveEditableDrawableVertices();
            if (vertices.Count == 0)
            {
                return;
            }

            // Grows the handle pool as needed, so the indexing below is within range.
            EnsureDrawableVertexHandleCount(vertices.Count);
            for (var i = 0; i < vertices.Count; i++)
            {
                var handle = _drawableVertexHandles[i];
                var point = vertices[i];
                var isCurveControlHandle = hasPrimaryCurveLikeShape && i == 1;
                var handleSize = isCurveControlHandle ? DrawableCurveControlHandleSize : 12d;
                handle.Width = handleSize;
                handle.Height = handleSize;
                handle.Fill = isCurveControlHandle
                    ? new WpfSolidColorBrush(WpfColor.FromArgb(255, 90, 200, 250))
                    : WpfBrushes.White;
                handle.Stroke = isCurveControlHandle
                    ? WpfBrushes.White
                    : new WpfSolidColorBrush(WpfColor.FromArgb(230, 16, 20, 26));
                handle.StrokeThickness = isCurveControlHandle ? 2.2 : 1.2;
                // Each handle is centred on its vertex. A 12-pixel handle at (100, 50) gets left
                // 94 and top 44.
                System.Windows.Controls.Canvas.SetLeft(handle, point.X - (handle.Width / 2d));
                System.Windows.Controls.Canvas.SetTop(handle, point.Y - (handle.Height / 2d));
                handle.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Editing counts as active only when a session id is set and the editor host is visible.
        /// Both are cleared together in CommitShapeTextEditing.
        /// </summary>
        private bool IsShapeTextEditing => _shapeTextEditingElementId.HasValue && _shapeTextEditorHost.Visibility == Visibility.Visible;

        /// <summary>
        /// Starts editing from a clicked stroke. The selection is replaced with that stroke's group
        /// only when the stroke is not already selected, so a larger selection that contains it is
        /// kept.
        /// </summary>
        private bool TryBeginShapeTextEditingFromHitStroke(Stroke? hitStroke)
        {
            if (!TryResolveShapeTextEditableElement(hitStroke, out var elementId, out var bounds))
            {
                return false;
            }

            if (!_selectedDrawableStrokes.Contains(hitStroke!))
            {
                SetSelectedDrawableStrokes(BuildDrawableStrokeGroup(hitStroke!));
            }

            BeginShapeTextEditing(elementId, bounds);
            return true;
        }

        /// <summary>
        /// Resolves the element and its bounds from a hit stroke. Every stroke in the stroke's
        /// group must use a tool that supports shape text, or the whole element is rejected. The
        /// bounds are the union of the strokes' non-empty bounds.
        /// </summary>
        private bool TryResolveShapeTextEditableElement(Stroke? hitStroke, out Guid elementId, out Rect bounds)
        {
            elementId = Guid.Empty;
            bounds = Rect.Empty;

            if (!DrawableStrokeMetadata.TryGetElementId(hitStroke!, out var resolvedId))
            {
                return false;
            }

            var group = BuildDrawableStrokeGroup(hitStroke!);
            if (group.Count == 0)
            {
                return false;
            }

            var hasBounds = false;
            foreach (var stroke in group)
            {
                if (!DrawableStrokeMetadata.TryGetTool(stroke, out var tool) || !SupportsShapeText(tool))
                {
                    return false;
                }

                var strokeBounds = stroke.GetBounds();
                if (strokeBounds.IsEmpty)
                {
                    continue;
                }

                if (!hasBounds)
                {
                    bounds = strokeBounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Union(strokeBounds);
                }
            }

            if (!hasBounds || bounds.IsEmpty)
            {
                return false;
            }

            elementId = resolvedId;
            return true;
        }

        /// <summary>
        /// Commits any open session first, so switching between shapes saves the previous label and
        /// its undo entry. The session id has to be set before PositionShapeTextEditor runs,
        /// because that method reads it to pick the text colour.
        /// </summary>
        private void BeginShapeTextEditing(Guid elementId, Rect bounds)
        {
            CommitShapeTextEditing();

            _shapeTextEditingElementId = elementId;
            _shapeTextEditingBounds = bounds;
            _shapeTextEditSessionOriginalText = ResolveShapeTextForElement(elementId);
            // The text area is the bounds inset by 10 on each side, with a minimum of 8. A 200 by
            // 100 shape gives 180 by 80, and anything narrower than 28 gives 8.
            var availableWidth = Math.Max(8d, bounds.Width - 20d);
            var availableHeight = Math.Max(8d, bounds.Height - 20d);
            _shapeTextEditingFontId = ResolveShapeTextFontIdForElement(elementId);
            _shapeTextEditingFontSize = ResolveShapeTextFontSizeForElement(elementId);
            // A stored size of zero or less means none was saved, so a size is computed to fit the
            // original text in the inset area.
            if (_shapeTextEditingFontSize <= 0)
            {
                _shapeTextEditingFontSize = ResolveAdaptiveFontSizeForShapeText(_shapeTextEditSessionOriginalText, availableWidth, availableHeight, _shapeTextEditingFontId);
            }
            _shapeTextEditor.Text = _shapeTextEditSessionOriginalText;
            PositionShapeTextEditor(bounds, _shapeTextEditor.Text);
            _shapeTextEditorHost.Visibility = Visibility.Visible;
            // Focusing and then selecting all lets the first keystroke replace the existing label.
            _shapeTextEditor.Focus();
            _shapeTextEditor.SelectAll();
            // The refresh hides the static label for this element, because its id now matches the
            // session id.
            RefreshShapeTextVisuals();
            RefreshShapeTextEditAffordance();
        }

        /// <summary>
        /// Lays the editor over the shape using the same 10-pixel inset as RefreshShapeTextVisuals,
        /// so the editor sits exactly where the label is drawn. The text colour and caret colour
        /// come from the element's colour source and mode, and the bounds are passed in as well.
        /// The method is also called on every refresh, so the editor follows the shape when it
        /// moves or is resized.
        /// </summary>
        private void PositionShapeTextEditor(Rect bounds, string text)
        {
            var textContentWidth = Math.Max(8d, bounds.Width - 20d);
            var textContentHeight = Math.Max(8d, bounds.Height - 20d);
            var textContentRect = new Rect(
                bounds.Left + 10d,
                bounds.Top + 10d,
                textContentWidth,
                textContentHeight);
            // The font size is recomputed here only if it is still unset. After that, a size set
            // at session start or by the mouse wheel is kept.
            if (_shapeTextEditingFontSize <= 0)
            {
                _shapeTextEditingFontSize = ResolveAdaptiveFontSizeForShapeText(text, textContentWidth, textContentHeight, _shapeTextEditingFontId);
            }
            var solidColor = ResolveShapeTextColorSource(_shapeTextEditingElementId ?? Guid.Empty);
            var mode = ResolveShapeTextColorModeForElement(_shapeTextEditingElementId ?? Guid.Empty);
            var brush = new System.Windows.Media.SolidColorBrush(ResolveShapeTextColor(_shapeTextEditingElementId ?? Guid.Empty, solidColor, mode, bounds));
            _shapeTextEditor.Foreground = brush;
            _shapeTextEditor.CaretBrush = brush;
            var typeface = ResolveShapeTextTypeface(_shapeTextEditingFontId);
            _shapeTextEditor.FontFamily = typeface.Family;
            _shapeTextEditor.FontWeight = typeface.Weight;
            _shapeTextEditor.FontStyle = typeface.Style;
            _shapeTextEditor.FontSize = _shapeTextEditingFontSize;
            _shapeTextEditorHost.Width = textContentWidth;
            _shapeTextEditorHost.Height = textContentHeight;
            System.Windows.Controls.Canvas.SetLeft(_shapeTextEditorHost, textContentRect.Left);
            System.Windows.Controls.Canvas.SetTop(_shapeTextEditorHost, textContentRect.Top);
            _shapeTextEditingBounds = bounds;
        }

        /// <summary>
        /// Writes every edit straight into the element's strokes, together with the session font
        /// size and font id. This is why the metadata already holds the new text by the time
        /// CommitShapeTextEditing runs.
        /// </summary>
        private void OnShapeTextEditorChanged()
        {
            if (!_shapeTextEditingElementId.HasValue)
            {
                return;
            }

            ApplyShapeTextToElement(_shapeTextEditingElementId.Value, _shapeTextEditor.Text);
            ApplyShapeTextFontSizeToElement(_shapeTextEditingElementId.Value, _shapeTextEditingFontSize);
            ApplyShapeTextFontIdToElement(_shapeTextEditingElementId.Value, _shapeTextEditingFontId);
            RefreshShapeTextVisuals();
            RefreshShapeTextColorPalette();
        }

        /// <summary>
        /// Each wheel event changes the size by exactly one point in the direction of delta,
        /// whatever its magnitude, with a floor of 0.1. For example, 12 becomes 13 on the way up,
        /// and 0.5 drops to 0.1 on the way down. It returns false when not editing, so the caller
        /// can handle the wheel some other way.
        /// </summary>
        private bool TryAdjustShapeTextEditorFontFromWheel(int delta)
        {
            if (!IsShapeTextEditing || delta == 0)
            {
                return false;
            }

            var direction = delta > 0 ? 1d : -1d;
            _shapeTextEditingFontSize = Math.Max(0.1, _shapeTextEditor.FontSize + direction);
            _shapeTextEditor.FontSize = _shapeTextEditingFontSize;
            ApplyShapeTextFontSizeToElement(_shapeTextEditingElementId!.Value, _shapeTextEditingFontSize);
            RefreshShapeTextVisuals();
            return true;
        }

        /// <summary>
        /// Handles the editor's own shortcuts and leaves all other keys to the text box.
        /// </summary>
        private void OnShapeTextEditorPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!IsShapeTextEditing)
            {
                return;
            }

            // Ctrl+Space, with Control as the only modifier, toggles the colour mode between 1 and
            // 2. Any other stored mode, such as 0, moves to 1.
            if (e.Key == System.Windows.Input.Key.Space
                && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control
                && _shapeTextEditingElementId.HasValue)
            {
                var mode = ResolveShapeTextColorModeForElement(_shapeTextEditingElementId.Value);
                var nextMode = mode == 1 ? 2 : 1;
                ApplyShapeTextColorModeToElement(_shapeTextEditingElementId.Value, nextMode);
                RefreshShapeTextVisuals();
                e.Handled = true;
                return;
            }

            // Escape commits the session and hides the editor rather than discarding the text.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                CommitShapeTextEditing();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends the session and records undo history. Because edits were already written live, it
        /// temporarily writes the original text back, takes the before snapshot, then writes the
        /// new text and takes the after snapshot. The comparison is ordinal, so a change in case
        /// alone counts as a change. Changing only the font size or font creates no history entry.
        /// Without a session it does nothing.
        /// </summary>
        private void CommitShapeTextEditing()
        {
            if (!_shapeTextEditingElementId.HasValue)
            {
                return;
            }

            var elementId = _shapeTextEditingElementId.Value;
            var newText = _shapeTextEditor.Text ?? string.Empty;
            var textChanged = !string.Equals(_shapeTextEditSessionOriginalText, newText, StringComparison.Ordinal);
            MoveToolSnapshot? beforeSnapshot = null;
            if (textChanged)
            {
                ApplyShapeTextToElement(elementId, _shapeTextEditSessionOriginalText);
                beforeSnapshot = CaptureMoveToolSnapshot();
            }

            ApplyShapeTextToElement(elementId, newText);
            ApplyShapeTextFontSizeToElement(elementId, _shapeTextEditingFontSize);
            ApplyShapeTextFontIdToElement(elementId, _shapeTextEditingFontId);
            // The id is cleared before RefreshShapeTextVisuals runs. That refresh can call back
            // into this method, and with no session it does not re-enter here, and
            // OnShapeTextEditorChanged also returns early.
            _shapeTextEditingElementId = null;
            _shapeTextEditSessionOriginalText = string.Empty;
            // A font size of zero marks the size as unresolved, so the next session loads it from
            // the element again.
            _shapeTextEditingFontSize = 0;
            _shapeTextEditorHost.Visibility = Visibility.Collapsed;
            _shapeTextEditor.Text = string.Empty;
            _shapeTextEditingBounds = Rect.Empty;
            RefreshShapeTextVisuals();
            RefreshShapeTextColorPalette();
            RefreshShapeTextEditAffordance();
            if (textChanged && beforeSnapshot is not null)
            {
                PushMoveToolHistory(beforeSnapshot, CaptureMoveToolSnapshot());
            }
        }

        /// <summary>
        /// Rebuilds the labels from the current strokes. It removes the hosts and the cached
        /// dynamic-colour data of elements that no longer have text, and creates a clipped Border
        /// holding a TextBlock for each new element.
        /// </summary>
        private void RefreshShapeTextVisuals()
        {
            var snapshots = ResolveShapeTextSnapshots();
            var activeIds = snapshots.Select(item => item.ElementId).ToHashSet();

            foreach (var staleId in _shapeTextVisualsByElementId.Keys.Where(id => !activeIds.Contains(id)).ToList())
            {
                ShapeTextLayer.Children.Remove(_shapeTextVisualsByElementId[staleId]);
                _shapeTextVisualsByElementId.Remove(staleId);
                _shapeTextDynamicColorByElementId.Remove(staleId);
                _shapeTextDynamicSamplePointByElementId.Remove(staleId);
                _shapeTextDynamicSampleUtcByElementId.Remove(staleId);
            }

            foreach (var snapshot in snapshots)
            {
                if (!_shapeTextVisualsByElementId.TryGetValue(snapshot.ElementId, out var host))
                {
                    // The Bold weight set here is replaced by the typeface's weight on every
                    // refresh below.
                    var textBlock = new TextBlock
                    {
                        FontWeight = WpfFontWeights.Bold,
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                        TextAlignment = System.Windows.TextAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                    host = new Border
                    {
                        Background = System.Windows.Media.Brushes.Transparent,
                        ClipToBounds = true,
                        Child = textBlock,
                        IsHitTestVisible = false
                    };
                    _shapeTextVisualsByElementId[snapshot.ElementId] = host;
                    ShapeTextLayer.Children.Add(host);
                }

                // Uses the same 10-pixel inset with a minimum of 8 as the editor, so the label and
                // the editor line up.
                var availableWidth = Math.Max(8d, snapshot.Bounds.Width - 20d);
                var availableHeight = Math.Max(8d, snapshot.Bounds.Height - 20d);
                var contentRect = new Rect(
                    snapshot.Bounds.Left + 10d,
                    snapshot.Bounds.Top + 10d,
                    availableWidth,
                    availableHeight);

                if (host.Child is not TextBlock tb)
                {
                    continue;
                }

                tb.Text = snapshot.Text;
                var typeface = ResolveShapeTextTypeface(snapshot.FontId);
                tb.FontFamily = typeface.Family;
                tb.FontWeight = typeface.Weight;
                tb.FontStyle = typeface.Style;
                tb.FontSize = snapshot.FontSize;
                tb.Foreground = new System.Windows.Media.SolidColorBrush(ResolveShapeTextColor(snapshot.ElementId, snapshot.ColorSource, snapshot.TextColorMode, snapshot.Bounds));
                host.Width = contentRect.Width;
                host.Height = contentRect.Height;
                System.Windows.Controls.Canvas.SetLeft(host, contentRect.Left);
                System.Windows.Controls.Canvas.SetTop(host, contentRect.Top);
                // The label of the element being edited is collapsed, so it does not show through
                // under the editor.
                host.Visibility = _shapeTextEditingElementId == snapshot.ElementId
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            // Keeps the editor on its shape after moves or resizes. If the element's strokes are
            // gone or have empty bounds, the session is committed instead.
            if (IsShapeTextEditing && _shapeTextEditingElementId.HasValue)
            {
                if (TryGetShapeTextElementBounds(_shapeTextEditingElementId.Value, out var currentBounds))
                {
                    PositionShapeTextEditor(currentBounds, _shapeTextEditor.Text);
                }
                else
                {
                    CommitShapeTextEditing();
                }
            }
        }

        /// <summary>
        /// Returns an empty list while drawings are hidden, which makes RefreshShapeTextVisuals
        /// remove every label. Only strokes whose tool supports shape text are grouped, and
        /// elements whose text is blank or whitespace are skipped.
        /// </summary>
        private List<ShapeTextSnapshot> ResolveShapeTextSnapshots()
        {
            if (!_drawingsVisible)
            {
                return new List<ShapeTextSnapshot>();
            }

            var groups = new Dictionary<Guid, List<Stroke>>();
            foreach (var stroke in DrawingCanvas.Strokes)
            {
                if (!DrawableStrokeMetadata.TryGetElementId(stroke, out var elementId) || !DrawableStrokeMetadata.TryGetTool(stroke, out var tool) || !SupportsShapeText(tool))
                {
                    continue;
                }

                if (!groups.TryGetValue(elementId, out var map))
                {
                    map = new List<Stroke>();
                    groups[elementId] = map;
                }

                map.Add(stroke);
            }

            var stackedSnapshots = new List<ShapeTextSnapshot>(groups.Count);
            foreach (var group in groups)
            {
                var text = ResolveShapeTextForElement(group.Key);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (TryResolveShapeTextSnapshot(group.Key, group.Value, text, out var snapshot))
                {
                    stackedSnapshots.Add(snapshot);
                }
            }

            return stackedSnapshots;
        }

        /// <summary>
        /// Unions the non-empty bounds of the group's strokes. A stored font size wins. Otherwise a
        /// fitted size is computed for the inset area on each call, and that size is not saved back
        /// to the strokes.
        /// </summary>
        private bool TryResolveShapeTextSnapshot(Guid elementId, IReadOnlyList<Stroke> strokes, string text, out ShapeTextSnapshot snapshot)
        {
            var hasBounds = false;
            var bounds = Rect.Empty;

            foreach (var stroke in strokes)
            {
                var b = stroke.GetBounds();
                if (b.IsEmpty)
                {
                    continue;
                }

                if (!hasBounds)
                {
                    bounds = b;
                    hasBounds = true;
                    continue;
                }

                bounds.Union(b);
            }

            if (!hasBounds || bounds.IsEmpty)
            {
                snapshot = null!;
                return false;
            }

            var colorSource = ResolveShapeTextColorSource(elementId);
            var textColorMode = ResolveShapeTextColorModeForElement(elementId);
            var fontId = ResolveShapeTextFontIdForElement(elementId);
            var storedFontSize = ResolveShapeTextFontSizeForElement(elementId);
            var availableWidth = Math.Max(8d, bounds.Width - 20d);
            var availableHeight = Math.Max(8d, bounds.Height - 20d);
            var resolvedFontSize = storedFontSize > 0d
                ? storedFontSize
                : ResolveAdaptiveFontSizeForShapeText(text, availableWidth, availableHeight, fontId);
            snapshot = new ShapeTextSnapshot(elementId, text, resolvedFontSize, fontId, textColorMode, colorSource, bounds);
            return true;
        }

        /// <summary>
        /// Unions the bounds of every stroke with this id, whatever its tool, and fails when all of
        /// them are empty or none exists.
        /// </summary>
        private bool TryGetShapeTextElementBounds(Guid elementId, out Rect bounds)
        {
            bounds = Rect.Empty;
            var hasBounds = false;
            foreach (var stroke in DrawingCanvas.Strokes)
            {
                if (!DrawableStrokeMetadata.TryGetElementId(stroke, out var candidate) || candidate != elementId)
                {
                    continue;
                }

                var strokeBounds = stroke.GetBounds();
                if (strokeBounds.IsEmpty)
                {
                    continue;
                }

                if (!hasBounds)
                {
                    bounds = strokeBounds;
                    hasBounds = true;
                    continue;
                }

                bounds.Union(strokeBounds);
            }

            return hasBounds && !bounds.IsEmpty;
        }

        /// <summary>
        /// Returns the text of the first stroke with this id in canvas order, or an empty string if
        /// there is none. ApplyShapeTextToElement writes to every stroke of the element, so which
        /// one is read does not matter.
        /// </summary>
        private string ResolveShapeTextForElement(Guid elementId)
        {
            foreach (var stroke in DrawingCanvas.Strokes)
            {
                if (!DrawableStrokeMetadata.TryGetElementId(stroke, out var candidate) || candidate != elementId)
                {
                    continue;
                }

                return DrawableStrokeMetadata.GetShapeText(stroke);
            }

            return string.Empty;
        }

        /// <summary>
        /// Null is stored as an empty string, so readers never see null text.
        /// </summary>
        private void ApplyShapeTextToElement(Guid elementId, string text)
        {
            var normalized = text ?? string.Empty;
            foreach (var stroke in DrawingCanvas.Strokes)
            {
                if (!DrawableStrokeMetadata.TryGetElementId(stroke, out var candidate) || candidate != elementId)
                {
                    continue;
                }

                DrawableStrokeMetadata.SetShapeText(stroke, normalized);
            }
        }

        private void ApplyShapeTextFontSizeToElement(Guid elementId, double fontSize)
        {
            foreach (var stroke in DrawingCanvas.Strokes)
            {
                if (!DrawableStrokeMetadata.TryGetElementId(stroke, out var candidate) || candidate != elementId)
                {
                    continue;
                }

                DrawableStrokeMetadata.SetShapeTextFontSize(stroke, fontSize);
            }
        }

        /// <summary>
        /// Returns the first positive size found among the element's strokes. A result of 0 means
        /// no size is stored, and callers then compute a fitted size.
        /// </summary>
        private double ResolveShapeTextFontSizeForElement(Guid elementId)
        {
            foreach (var stroke in DrawingCanvas.Strokes)
            {
                if (!DrawableStrokeMetadata.TryGetElementId(stroke, out var candidate) || candidate != elementId)
                {
                    continue;
                }

                var fontSize = DrawableStrokeMetadata.GetShapeTextFontSize(stroke);
                if (fontSize > 0)
                {
                    return fontSize;
                }
            }

            return 0;
        }

        private void ApplyShapeTextFontIdToElement(Guid elementId, DrawingFontId fontId)
        {
            foreach (var stroke in DrawingCanvas.Strokes)
            {
                if (!DrawableStrokeMetadata.TryGetElementId(stroke, out var candidate) || candidate != elementId)
                {
                    continue;
                }

                // The font id is stored as its integer value, and ResolveShapeTextFontIdForElement
                // checks it against the enum when reading it back.
                DrawableStrokeMetadata.SetShapeTextFontId(stroke, (int)fontId);
            }
        }

        /// <summary>
        /// Returns the first stored value that is non-negative and a defined DrawingFontId.
        /// Otherwise it falls back to the shared text style's current font.
        /// </summary>
        private DrawingFontId ResolveShapeTextFontIdForElement(Guid elementId)
        {
            foreach (var stroke in DrawingCanvas.Strokes)
            {
                if (!DrawableStrokeMetadata.TryGetElementId(stroke, out var candidate) || candidate != elementId)
                {
                    continue;
                }

                var persisted = DrawableStrokeMetadata.GetShapeTextFontId(stroke);
                if (persisted >= 0 && Enum.IsDefined(typeof(DrawingFontId), persisted))
                {
                    return (DrawingFontId)persisted;
                }
            }

            return TextStyleState.Shared.FontId;
        }

        /// <summary>
        /// Calls FontCatalog.Resolve with the same arguments as MeasureShapeText, so the measured
        /// text and the drawn text use the same face.
        /// </summary>
        private static (System.Windows.Media.FontFamily Family, WpfFontWeight Weight, WpfFontStyle Style) ResolveShapeTextTypeface(DrawingFontId fontId)
        {
            var family = FontCatalog.Resolve(fontId, true, false, out var weight, out var style);
            return (family, weight, style);
        }
    }
}
