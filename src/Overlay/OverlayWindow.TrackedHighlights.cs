/*
 * Keeps ink strokes tied to screen-tracked highlights in step with the tracker by shifting them,
 * fading their alpha and drawing a translucent ghost rectangle when a match is ambiguous, with
 * optional debug rectangles on top. Three dictionaries link strokes to highlight ids and remember
 * each stroke's first-seen alpha. GetTrackedHighlightStrokes drops entries whose strokes have left
 * DrawingCanvas before other methods act on them. Capture isolation lifts a highlight's strokes
 * out of the canvas and raises a suppression counter, and the matching end call puts them back at
 * their former indexes, so the two must be paired. The remaining helpers sort drawing tools into
 * families and shape kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Overlay.Tracking;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow
{
    /// <summary>
    /// Returns how many stylus points were shifted, or 0 when nothing moved. The global pixel delta
    /// is only a quick exit. The applied offset comes from the overlay DIP rects, because pixel and
    /// DIP sizes differ under display scaling. Example: old location (100,50) and new (112,47)
    /// shift every point by (12,-3).
    /// </summary>
    private int ApplyTrackedHighlightMovement(TrackerMovementPlan plan)
    {
        if (Math.Abs(plan.DeltaGlobalPx.X) < 0.001 && Math.Abs(plan.DeltaGlobalPx.Y) < 0.001)
        {
            return 0;
        }

        var strokes = GetTrackedHighlightStrokes(plan.TrackerId);
        if (strokes.Count == 0)
        {
            return 0;
        }

        var localDelta = plan.NewHighlightOverlayRectDip.Location - plan.OldHighlightOverlayRectDip.Location;
        if (Math.Abs(localDelta.X) < 0.001 && Math.Abs(localDelta.Y) < 0.001)
        {
            return 0;
        }

        var movedStylusPoints = 0;
        // Tracker-driven moves are applied through RunWithoutRecording, so the shift is not
        // handled as a user edit in _history.
        _history.RunWithoutRecording(() =>
        {
            foreach (var stroke in strokes)
            {
                // The tracked list can include strokes removed since it was built; those are
                // skipped and not counted.
                if (!DrawingCanvas.Strokes.Contains(stroke))
                {
                    continue;
                }

                movedStylusPoints += stroke.StylusPoints.Count;
                // Each point is rebuilt from X and Y plus the offset, and the new collection
                // replaces the stroke's points in one assignment.
                var movedPoints = new StylusPointCollection(stroke.StylusPoints.Count);
                foreach (var point in stroke.StylusPoints)
                {
                    movedPoints.Add(new StylusPoint(point.X + localDelta.X, point.Y + localDelta.Y));
                }

                stroke.StylusPoints = movedPoints;
            }
        });

        return movedStylusPoints;
    }

    /// <summary>
    /// The clamped factor (0 to 1) always scales the alpha recorded the first time a stroke is
    /// faded, so repeated calls never compound. Example: base alpha 200 with factor 0.5 gives 100,
    /// and a later factor of 1 brings it back to 200.
    /// </summary>
    private void SetTrackedHighlightOpacity(Guid highlightId, double opacityFactor)
    {
        var strokes = GetTrackedHighlightStrokes(highlightId);
        if (strokes.Count == 0)
        {
            return;
        }

        var factor = Math.Clamp(opacityFactor, 0, 1);
        foreach (var stroke in strokes)
        {
            if (!DrawingCanvas.Strokes.Contains(stroke))
            {
                continue;
            }

            // The base alpha is stored only once per stroke and kept until UntrackHighlightStroke
            // or ClearHighlightTrackingMaps drops it.
            if (!_highlightBaseAlphaByStroke.TryGetValue(stroke, out var baseAlpha))
            {
                baseAlpha = stroke.DrawingAttributes.Color.A;
                _highlightBaseAlphaByStroke[stroke] = baseAlpha;
            }

            // Works on a clone and assigns the whole attributes object back instead of editing the
            // stroke's own attributes.
            var attributes = stroke.DrawingAttributes.Clone();
            var newAlpha = (byte)Math.Clamp((int)Math.Round(baseAlpha * factor), 0, 255);
            var color = attributes.Color;
            attributes.Color = Color.FromArgb(newAlpha, color.R, color.G, color.B);
            stroke.DrawingAttributes = attributes;
        }
    }

    /// <summary>
    /// A null, empty or non-positive rect removes any ghost for the highlight, and the same check
    /// repeats after conversion to window DIPs, since that conversion can also give a degenerate
    /// rect.
    /// </summary>
    private void SetTrackedHighlightAmbiguityGhostRect(Guid highlightId, Rect? ghostGlobalRectPx)
    {
        if (ghostGlobalRectPx is null || ghostGlobalRectPx.Value.IsEmpty || ghostGlobalRectPx.Value.Width <= 0 || ghostGlobalRectPx.Value.Height <= 0)
        {
            RemoveTrackedHighlightAmbiguityGhostRect(highlightId);
            return;
        }

        var ghostWindowRect = ConvertGlobalPixelRectToWindowDip(ghostGlobalRectPx.Value);
        if (ghostWindowRect.IsEmpty || ghostWindowRect.Width <= 0 || ghostWindowRect.Height <= 0)
        {
            RemoveTrackedHighlightAmbiguityGhostRect(highlightId);
            return;
        }

        // One ghost rectangle is reused per highlight. It takes the highlight's stroke colour with
        // alpha 153 (60% of 255) and has no outline.
        var ghostVisual = EnsureTrackedHighlightAmbiguityGhostVisual(highlightId);
        var ghostColor = ResolveTrackedHighlightGhostColor(highlightId);
        ghostVisual.Fill = new SolidColorBrush(Color.FromArgb(153, ghostColor.R, ghostColor.G, ghostColor.B));
        ghostVisual.Stroke = null;
        ghostVisual.Width = Math.Max(1, ghostWindowRect.Width);
        ghostVisual.Height = Math.Max(1, ghostWindowRect.Height);
        Canvas.SetLeft(ghostVisual, ghostWindowRect.X);
        Canvas.SetTop(ghostVisual, ghostWindowRect.Y);
        ghostVisual.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Creates the ghost lazily and stores it before returning. It starts collapsed so it is
    /// invisible until positioned, is not hit-testable so pointer input passes through to the
    /// canvas, and sits at z-index 215 among the overlay children.
    /// </summary>
    private Rectangle EnsureTrackedHighlightAmbiguityGhostVisual(Guid highlightId)
    {
        if (_trackerAmbiguityGhostByHighlightId.TryGetValue(highlightId, out var existing))
        {
            return existing;
        }

        var ghostVisual = new Rectangle
        {
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        _trackerAmbiguityGhostByHighlightId[highlightId] = ghostVisual;
        OverlayCanvas.Children.Add(ghostVisual);
        Panel.SetZIndex(ghostVisual, 215);
        return ghostVisual;
    }

    /// <summary>
    /// Removes both the canvas child and the map entry. It does nothing if the highlight has no
    /// ghost.
    /// </summary>
    private void RemoveTrackedHighlightAmbiguityGhostRect(Guid highlightId)
    {
        if (!_trackerAmbiguityGhostByHighlightId.TryGetValue(highlightId, out var ghostVisual))
        {
            return;
        }

        OverlayCanvas.Children.Remove(ghostVisual);
        _trackerAmbiguityGhostByHighlightId.Remove(highlightId);
    }

    /// <summary>
    /// Uses the colour of the first tracked stroke still on the canvas, or falls back to a fixed
    /// yellow when none remains.
    /// </summary>
    private Color ResolveTrackedHighlightGhostColor(Guid highlightId)
    {
        foreach (var stroke in GetTrackedHighlightStrokes(highlightId))
        {
            if (DrawingCanvas.Strokes.Contains(stroke))
            {
                return stroke.DrawingAttributes.Color;
            }
        }

        return Color.FromRgb(255, 0xF0, 0);
    }

    /// <summary>
    /// Puts the remembered base alpha back on every tracked stroke still on the canvas. The map is
    /// left intact, so later fades start from the same base.
    /// </summary>
    private void RestoreTrackedHighlightOpacity()
    {
        foreach (var pair in _highlightBaseAlphaByStroke.ToList())
        {
            if (!DrawingCanvas.Strokes.Contains(pair.Key))
            {
                continue;
            }

            var attributes = pair.Key.DrawingAttributes.Clone();
            var color = attributes.Color;
            attributes.Color = Color.FromArgb(pair.Value, color.R, color.G, color.B);
            pair.Key.DrawingAttributes = attributes;
        }
    }

    /// <summary>
    /// Hides all four debug visuals when debug visuals are off or no frame is given. The detected
    /// rect is optional and is hidden when absent.
    /// </summary>
    private void UpdateTrackerDebugFrame(TrackerDebugFrame? frame)
    {
        if (!_trackerDebugVisualsEnabled || frame is null)
        {
            _trackerDebugSearchRect.Visibility = Visibility.Collapsed;
            _trackerDebugDetectedRect.Visibility = Visibility.Collapsed;
            _trackerDebugCurrentRect.Visibility = Visibility.Collapsed;
            _trackerDebugLabel.Visibility = Visibility.Collapsed;
            return;
        }

        var snapshot = frame.Value;
        var searchWindowRect = ConvertGlobalPixelRectToWindowDip(snapshot.SearchGlobalRectPx);

        SetDebugRectangle(_trackerDebugSearchRect, searchWindowRect);
        if (snapshot.DetectedHighlightGlobalRectPx is { } detectedRect)
        {
            SetDebugRectangle(_trackerDebugDetectedRect, ConvertGlobalPixelRectToWindowDip(detectedRect));
        }
        else
        {
            _trackerDebugDetectedRect.Visibility = Visibility.Collapsed;
        }
        SetDebugRectangle(_trackerDebugCurrentRect, ConvertGlobalPixelRectToWindowDip(snapshot.CurrentHighlightGlobalRectPx));

        // The label shows the first 8 characters of the tracker id's GUID text, followed by the
        // frame note.
        _trackerDebugLabel.Text = $"Tracker {snapshot.TrackerId.ToString()[..8]} | {snapshot.Note}";
        Canvas.SetLeft(_trackerDebugLabel, searchWindowRect.Left);
        // The label sits 22 DIPs above the search rect, clamped at 0 so it stays inside the window
        // near the top edge.
        Canvas.SetTop(_trackerDebugLabel, Math.Max(0, searchWindowRect.Top - 22));
        _trackerDebugLabel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Degenerate rects collapse the rectangle. Valid ones get a size of at least 1 DIP.
    /// </summary>
    private static void SetDebugRectangle(Rectangle rectangle, Rect rect)
    {
        if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
        {
            rectangle.Visibility = Visibility.Collapsed;
            return;
        }

        rectangle.Width = Math.Max(1, rect.Width);
        rectangle.Height = Math.Max(1, rect.Height);
        Canvas.SetLeft(rectangle, rect.X);
        Canvas.SetTop(rectangle, rect.Y);
        rectangle.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Suppression is raised before any early return, so every snapshot returned has
    /// VisualsSuppressed set. EndTrackedHighlightCaptureIsolation must receive the token even when
    /// no strokes were removed, or the counter stays raised.
    /// </summary>
    private object BeginTrackedHighlightCaptureIsolation(Guid highlightId)
    {
        SetTrackerCaptureVisualSuppressed(true);

        if (!_highlightStrokesById.TryGetValue(highlightId, out var strokes) || strokes.Count == 0)
        {
            return new HighlightCaptureIsolationSnapshot(Array.Empty<HighlightCaptureIsolationEntry>(), true);
        }

        var restoreEntries = new List<HighlightCaptureIsolationEntry>(strokes.Count);
        foreach (var stroke in strokes.ToList())
        {
            // Only strokes actually on the canvas are recorded, each with its current index for
            // restoring later.
            var originalIndex = DrawingCanvas.Strokes.IndexOf(stroke);
            if (originalIndex >= 0)
            {
                restoreEntries.Add(new HighlightCaptureIsolationEntry(stroke, originalIndex));
            }
        }

        if (restoreEntries.Count == 0)
        {
            return new HighlightCaptureIsolationSnapshot(Array.Empty<HighlightCaptureIsolationEntry>(), true);
        }

        _history.RunWithoutRecording(() =>
        {
            // Strokes are removed from the highest index down.
            foreach (var entry in restoreEntries.OrderByDescending(item => item.OriginalIndex))
            {
                if (DrawingCanvas.Strokes.Contains(entry.Stroke))
                {
                    DrawingCanvas.Strokes.Remove(entry.Stroke);
                }
            }
        });

        return new HighlightCaptureIsolationSnapshot(restoreEntries, true);
    }

    /// <summary>
    /// Any token that is not a HighlightCaptureIsolationSnapshot is ignored, null included, in
    /// which case neither strokes nor the suppression counter are restored.
    /// </summary>
    private void EndTrackedHighlightCaptureIsolation(object? isolationToken)
    {
        if (isolationToken is not HighlightCaptureIsolationSnapshot snapshot)
        {
            return;
        }

        if (snapshot.Entries.Count > 0)
        {
            _history.RunWithoutRecording(() =>
            {
                // Reinserting in ascending index order puts each stroke back where it was.
                // Example: strokes from indexes 2 and 5 go back at 2 first, and then 5 lines up
                // again.
                foreach (var entry in snapshot.Entries.OrderBy(item => item.OriginalIndex))
                {
                    // A stroke already back on the canvas is skipped so it is not inserted twice.
                    if (DrawingCanvas.Strokes.Contains(entry.Stroke))
                    {
                        continue;
                    }

                    // The index is clamped in case the canvas shrank meanwhile. Example: index 7
                    // on a canvas of 4 strokes becomes 4, which appends the stroke.
                    var index = Math.Clamp(entry.OriginalIndex, 0, DrawingCanvas.Strokes.Count);
                    DrawingCanvas.Strokes.Insert(index, entry.Stroke);
                }
            });
        }

        if (snapshot.VisualsSuppressed)
        {
            SetTrackerCaptureVisualSuppressed(false);
        }
    }

    /// <summary>
    /// Works as a nesting counter: each begin adds one, each end removes one and never drops below
    /// zero. The cursor visual is refreshed on every change.
    /// </summary>
    private void SetTrackerCaptureVisualSuppressed(bool suppressed)
    {
        _trackerCaptureVisualSuppressionDepth = suppressed
            ? _trackerCaptureVisualSuppressionDepth + 1
            : Math.Max(0, _trackerCaptureVisualSuppressionDepth - 1);

        UpdateToolCursorVisual();
    }

    /// <summary>
    /// Prunes strokes no longer on the canvas and then returns a fresh list of the live ones, or an
    /// empty list for unknown ids.
    /// </summary>
    private IReadOnlyList<Stroke> GetTrackedHighlightStrokes(Guid highlightId)
    {
        if (!_highlightStrokesById.TryGetValue(highlightId, out var strokes))
        {
            return [];
        }

        // Iterates over a copy because UntrackHighlightStroke removes items from this same set.
        foreach (var stroke in strokes.ToList())
        {
            if (!DrawingCanvas.Strokes.Contains(stroke))
            {
                UntrackHighlightStroke(stroke);
            }
        }

        // The lookup is repeated because pruning can delete the whole id entry once its set is
        // empty.
        if (!_highlightStrokesById.TryGetValue(highlightId, out var remaining))
        {
            return [];
        }

        return remaining.Where(DrawingCanvas.Strokes.Contains).ToList();
    }

    private bool HasTrackedHighlightStrokes(Guid highlightId)
        => GetTrackedHighlightStrokes(highlightId).Count > 0;

    /// <summary>
    /// Detaches a stroke from both the id-to-strokes and stroke-to-id maps and drops empty sets.
    /// The base-alpha entry is removed even if the stroke was never mapped to an id.
    /// </summary>
    private void UntrackHighlightStroke(Stroke stroke)
    {
        if (_highlightIdByStroke.TryGetValue(stroke, out var highlightId))
        {
            if (_highlightStrokesById.TryGetValue(highlightId, out var set))
            {
                set.Remove(stroke);
                if (set.Count == 0)
                {
                    _highlightStrokesById.Remove(highlightId);
                }
            }

            _highlightIdByStroke.Remove(stroke);
        }

        _highlightBaseAlphaByStroke.Remove(stroke);
    }

    /// <summary>
    /// Clears all three maps and removes every ghost rectangle from the overlay canvas before
    /// clearing the ghost map.
    /// </summary>
    private void ClearHighlightTrackingMaps()
    {
        _highlightStrokesById.Clear();
        _highlightIdByStroke.Clear();
        _highlightBaseAlphaByStroke.Clear();

        foreach (var ghostClone in _trackerAmbiguityGhostByHighlightId.ToList())
        {
            OverlayCanvas.Children.Remove(ghostClone.Value);
        }
        _trackerAmbiguityGhostByHighlightId.Clear();
    }

    /// <summary>
    /// Tells the screen tracker, removes the ghost and untracks the highlight's strokes. The
    /// strokes themselves stay on DrawingCanvas.
    /// </summary>
    private void OnHighlightDestroyed(Guid highlightId)
    {
        _screenTracker.OnHighlightDestroyed(highlightId);
        RemoveTrackedHighlightAmbiguityGhostRect(highlightId);

        if (!_highlightStrokesById.TryGetValue(highlightId, out var strokes))
        {
            return;
        }

        foreach (var stroke in strokes.ToList())
        {
            UntrackHighlightStroke(stroke);
        }
    }

    /// <summary>
    /// Moves each colour channel 22% of the way toward 255 and keeps alpha unchanged. Example: a
    /// channel of 100 becomes 100 + 155 × 0.22 = 134.1, which rounds to 134.
    /// </summary>
    private static Color LightenSelectionColor(Color color)
    {
        byte Lighten(byte channel) => (byte)Math.Clamp((int)Math.Round(channel + (255 - channel) * 0.22), 0, 255);
        return Color.FromArgb(color.A, Lighten(color.R), Lighten(color.G), Lighten(color.B));
    }

    private static bool IsDrawableInteractionTool(DrawingTool tool)
        => ResolveDrawableFamilyForTool(tool) != DrawableToolFamily.None;

    /// <summary>
    /// Pen and ArrowPen may select strokes tagged Brush, Arrow or Shapes. Strokes without family
    /// metadata qualify for them only if they are not highlighter strokes. Every other tool needs
    /// an exact family match.
    /// </summary>
    private bool IsStrokeSelectableByActiveTool(Stroke stroke, DrawableToolFamily expectedFamily)
    {
        if (_activeTool is DrawingTool.Pen or DrawingTool.ArrowPen)
        {
            if (DrawableStrokeMetadata.TryGetFamily(stroke, out var strokeFamily))
            {
                return strokeFamily is DrawableToolFamily.Brush or DrawableToolFamily.Arrow or DrawableToolFamily.Shapes;
            }

            return !stroke.DrawingAttributes.IsHighlighter;
        }

        return IsStrokeEligibleForFamily(stroke, expectedFamily);
    }

    /// <summary>
    /// Family metadata decides when present. Otherwise the highlighter flag does: the Marker family
    /// takes highlighter strokes, and any other family takes the rest.
    /// </summary>
    private static bool IsStrokeEligibleForFamily(Stroke stroke, DrawableToolFamily expectedFamily)
    {
        if (DrawableStrokeMetadata.TryGetFamily(stroke, out var strokeFamily))
        {
            return strokeFamily == expectedFamily;
        }

        if (expectedFamily == DrawableToolFamily.Marker)
        {
            return stroke.DrawingAttributes.IsHighlighter;
        }

        return !stroke.DrawingAttributes.IsHighlighter;
    }

    /// <summary>
    /// Tools not listed map to None, which IsDrawableInteractionTool and ApplyDrawableMetadata
    /// treat as not drawable.
    /// </summary>
    private static DrawableToolFamily ResolveDrawableFamilyForTool(DrawingTool tool)
       => tool switch
    {
        DrawingTool.Pen => DrawableToolFamily.Brush,
        DrawingTool.Highlighter => DrawableToolFamily.Marker,
        DrawingTool.HighlighterMultiPoint => DrawableToolFamily.Marker,
        DrawingTool.ArrowPen => DrawableToolFamily.Arrow,
        DrawingTool.ShapeCircle or
            DrawingTool.ShapeRectangle or
            DrawingTool.ShapeMultiPoint or
            DrawingTool.ShapeLine or
            DrawingTool.ShapeArrow or
            DrawingTool.ShapeCircleFilled or
            DrawingTool.ShapeRectangleFilled or
            DrawingTool.ShapeMultiPointFilled => DrawableToolFamily.Shapes,
        _ => DrawableToolFamily.None
    };

    /// <summary>
    /// Does nothing for None. Otherwise it writes family, element id and tool, and rewrites style
    /// and rotation from the values the stroke already reports. The stroke's current stylus points
    /// are recorded as its base path.
    /// </summary>
    private static void ApplyDrawableMetadata(Stroke stroke, DrawableToolFamily family, Guid elementId, DrawingTool tool)
    {
        if (family == DrawableToolFamily.None)
        {
            return;
        }

        DrawableStrokeMetadata.SetMetadata(stroke, family, elementId);
        DrawableStrokeMetadata.SetTool(stroke, tool);
        DrawableStrokeMetadata.SetStrokeStyle(
            stroke,
            DrawableStrokeMetadata.IsDashed(stroke),
            DrawableStrokeMetadata.IsDashEligible(stroke),
            DrawableStrokeMetadata.ResolveSourcePath(stroke));
        DrawableStrokeMetadata.SetBasePath(
            stroke,
            stroke.StylusPoints.Select(point => new Point(point.X, point.Y)).ToList());
        DrawableStrokeMetadata.SetRotationAngleDegrees(
            stroke,
            DrawableStrokeMetadata.GetRotationAngleDegrees(stroke));
    }

    /// <summary>
    /// Highlighter counts as a closed drag shape and, in IsFilledShapeTool, as filled.
    /// HighlighterMultiPoint is filled but multi-point rather than drag.
    /// </summary>
    private static bool IsClosedDragShapeTool(DrawingTool tool)
        => tool == DrawingTool.Highlighter
            || tool is DrawingTool.ShapeCircle or DrawingTool.ShapeRectangle
            || tool is DrawingTool.ShapeCircleFilled or DrawingTool.ShapeRectangleFilled;

    private static bool IsMultiPointTool(DrawingTool tool)
        => tool is DrawingTool.ShapeMultiPoint or DrawingTool.ShapeMultiPointFilled or DrawingTool.HighlighterMultiPoint;

    private static bool IsFilledShapeTool(DrawingTool tool)
        => tool == DrawingTool.Highlighter
            || tool is DrawingTool.ShapeCircleFilled or DrawingTool.ShapeRectangleFilled or DrawingTool.ShapeMultiPointFilled
            || tool == DrawingTool.HighlighterMultiPoint;

    private static bool IsCircleTool(DrawingTool tool)
        => tool is DrawingTool.ShapeCircle or DrawingTool.ShapeCircleFilled;

    private static bool SupportsCenterOriginConstraint(DrawingTool tool)
        => tool is DrawingTool.ShapeCircle or DrawingTool.ShapeRectangle or DrawingTool.ShapeCircleFilled or DrawingTool.ShapeRectangleFilled;
}
