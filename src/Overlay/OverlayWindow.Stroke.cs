/*
 * Turns mouse and keyboard input into committed ink strokes for the overlay's freehand and shape
 * tools. Shape input goes to one of two sessions. A multi-point session collects clicks until a
 * click or Enter finalizes it. A drag session is created on button down, updated while the primary
 * button is held, and committed on release. Committing builds an ordered list of stroke specs
 * (optional fill, solid or dashed outline, arrow head), and AddSyntheticStrokeSpecs turns them
 * into strokes that share one element id and adds them to the canvas in a single batch.
 * Highlighter shapes also get a pre-chosen id, a render flush and registration of their screen
 * bounds with the tracker, and the file ends by building the preview and selection overlay
 * visuals.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using QuickPen.App.Domain;
using QuickPen.App.Overlay.Shapes;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow
{
    /// <summary>
    /// Acts only when a freehand tool is active and a synthetic capture is running; otherwise it
    /// returns early, leaves the event unhandled and lets it flow on.
    /// </summary>
    private void OnDrawingCanvasPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!IsFreehandTool(_activeTool) || !_isFreehandSyntheticCaptureActive)
        {
            return;
        }

        var releasePoint = e.GetPosition(DrawingCanvas);
        // The release point is appended before the tap test, so a press and release without
        // movement still yields a path to check. If that path resolves as a tap selection of an
        // existing drawable, no stroke is committed.
        AppendFreehandSyntheticPoint(releasePoint);
        if (!TryResolveDrawableTapSelection(_freehandSyntheticPath))
        {
            CommitSyntheticFreehandStroke(releasePoint);
        }

        // Mouse capture is released only if the canvas still holds it. The freehand flags, capture
        // state and point buffer are then cleared so the next press starts from an empty path.
        if (DrawingCanvas.IsMouseCaptured)
        {
            DrawingCanvas.ReleaseMouseCapture();
        }

        _isFreehandStrokeConstrainedToAngles = false;
        _isFreehandStrokeInProgress = false;
        _isFreehandSyntheticCaptureActive = false;
        _isConstrainedFreehandSyntheticCapture = false;
        _freehandCaptureState.ResetForToolSwitch();
        _freehandSyntheticPath.Clear();
        RestoreCurrentFreehandDrawingAttributes();
        HideFreehandConstraintPreview();
        // Marking the release handled keeps later handlers from processing the same button up.
        e.Handled = true;
    }

    /// <summary>
    /// Returns false when the active tool is not a shape tool so the caller can route the press
    /// elsewhere, and true once a shape session has consumed it.
    /// </summary>
    private bool HandleShapeMouseLeftButtonDown(Point point, int clickCount)
    {
        if (!IsShapeTool(_activeTool))
        {
            return false;
        }

        // The multi-point session is activated lazily on its first click, and Shift asks for
        // restricted angles. When HandleClick reports that the shape is finished, the poly is
        // committed and the session reset. The preview is refreshed either way, so it shows the
        // new vertex or the cleared state.
        if (IsMultiPointTool(_activeTool))
        {
            if (!_multiPointSession.IsActive)
            {
                _multiPointSession.Activate();
            }

            var preferRestrictedAngles = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            if (_multiPointSession.HandleClick(point, clickCount, preferRestrictedAngles))
            {
                CommitMultiPointSession();
                _multiPointSession.ResetAfterFinalize();
            }

            RefreshShapePreviewFromSession();
            return true;
        }

        // An existing drag session is reused, otherwise one is created for the current tool. Ctrl
        // requests a center-origin drag only for tools that support it; for other tools the flag
        // is forced to false.
        _dragShapeSession ??= new DragShapeSession(_activeTool, _shapeGeometryBuilder);
        _dragShapeSession.Begin(
            point,
            Keyboard.Modifiers.HasFlag(ModifierKeys.Shift),
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && SupportsCenterOriginConstraint(_activeTool));
        RefreshShapePreviewFromSession();
        return true;
    }

    private bool HandleShapeMouseMove(Point point, bool isPrimaryPressed)
    {
        if (!IsShapeTool(_activeTool))
        {
            return false;
        }

        // Multi-point tools follow the cursor even with no button pressed, so the preview can
        // stretch toward the next vertex.
        if (IsMultiPointTool(_activeTool))
        {
            var preferRestrictedAngles = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            _multiPointSession.UpdateCursor(point, preferRestrictedAngles);
            RefreshShapePreviewFromSession();
            return true;
        }

        // Drag tools ignore moves unless a drag is active and the primary button is still down,
        // returning false so the caller may handle the move.
        if (_dragShapeSession is null || !_dragShapeSession.IsActive || !isPrimaryPressed)
        {
            return false;
        }

        _dragShapeSession.Update(
            point,
            Keyboard.Modifiers.HasFlag(ModifierKeys.Shift),
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && SupportsCenterOriginConstraint(_activeTool));
        RefreshShapePreviewFromSession();
        return true;
    }

    private bool HandleShapeMouseLeftButtonUp(Point point)
    {
        if (!IsShapeTool(_activeTool))
        {
            return false;
        }

        // Multi-point vertices are added on press, so the release is swallowed here with nothing
        // else to do.
        if (IsMultiPointTool(_activeTool))
        {
            return true;
        }

        if (_dragShapeSession is null || !_dragShapeSession.IsActive)
        {
            return false;
        }

        // When a tap on an existing drawable is pending and the press point plus release point
        // resolve as a selection, the drag is discarded instead of committed.
        if (_pendingDrawableTapStroke is not null &&
            TryResolveDrawableTapSelection([_pendingDrawableTapPoint, point]))
        {
            _dragShapeSession.Cancel();
            _dragShapeSession = null;
            ClearShapePreview();
            return true;
        }

        // A final update with the release point and the modifiers held at release ensures the
        // committed shape matches the last input rather than the last mouse move.
        _dragShapeSession.Update(
            point,
            Keyboard.Modifiers.HasFlag(ModifierKeys.Shift),
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && SupportsCenterOriginConstraint(_activeTool));
        CommitDragSession(_dragShapeSession);
        // The session is cancelled and dropped after commit, so the next press builds a fresh
        // session for whatever tool is active then.
        _dragShapeSession.Cancel();
        _dragShapeSession = null;
        ClearShapePreview();
        return true;
    }

    private bool HandleShapeEnter()
    {
        if (!IsMultiPointTool(_activeTool))
        {
            return false;
        }

        // When Enter does not finalize the shape, the preview is cleared and the key counts as
        // handled only if the session ended in the Cancelled state.
        if (!_multiPointSession.HandleEnter())
        {
            ClearShapePreview();
            return _multiPointSession.State == MultiPointState.Cancelled;
        }

        CommitMultiPointSession();
        _multiPointSession.ResetAfterFinalize();
        ClearShapePreview();
        return true;
    }

    private bool HandleShapeCancel()
    {
        if (!IsShapeTool(_activeTool))
        {
            return false;
        }

        CancelShapeSessions();
        return true;
    }

    /// <summary>
    /// Specs are appended in a fixed order: fill, then outline, then arrow head. That is also their
    /// order in the canvas stroke collection.
    /// </summary>
    private void CommitDragSession(DragShapeSession session)
    {
        var path = session.BuildCurrentPath();
        // A path with fewer than two points cannot form a stroke, so nothing is committed.
        if (path.Count < 2)
        {
            return;
        }

        Guid? forcedElementId = null;
        // For the Highlighter tool the element id is chosen up front, and only when the path
        // bounds are non-empty, so the same id can be handed to the screen tracker after commit.
        var shouldPromoteHighlighter = _activeTool == DrawingTool.Highlighter;
        if (shouldPromoteHighlighter)
        {
            var highlightBounds = ResolveBounds(path);
            if (!highlightBounds.IsEmpty)
            {
                forcedElementId = Guid.NewGuid();
            }
        }

        var attributes = BuildCurrentShapeDrawingAttributes(IsCircleTool(_activeTool));
        var strokeSpecs = new List<SyntheticStrokeSpec>();
        // Continuous-fill tools get one fill spec spanning the whole path, flagged as a solid
        // fill. Other filled tools get hairline segments from ShapeFillGeometryBuilder, 2 wide for
        // the Highlighter and 1 wide otherwise.
        if (ShapeSolidFillToolPolicy.UsesContinuousFill(_activeTool))
        {
            strokeSpecs.Add(new SyntheticStrokeSpec(
                path,
                BuildShapeFillDrawingAttributes(),
                false,
                false,
                true,
                true));
        }
        else if (IsFilledShapeTool(_activeTool))
        {
            var fillHairlineWidth = _activeTool == DrawingTool.Highlighter ? 2d : 1d;
            var fillSegments = ShapeFillGeometryBuilder.BuildFillSegments(path, fillHairlineWidth);
            foreach (var fillSegment in fillSegments)
            {
                strokeSpecs.Add(new SyntheticStrokeSpec(
                    fillSegment,
                    BuildShapeFillDrawingAttributes(),
                    false,
                    false));
            }
        }

        // The Highlighter tool adds no outline spec here; its committed shape is limited to the
        // fill specs above.
        if (_activeTool != DrawingTool.Highlighter)
        {
            if (IsActiveShapeDashed())
            {
                // Lines and arrows pass the full path along as the dashes' editable base path,
                // while other shapes pass null, so each dash's base path falls back to its own
                // segment.
                IReadOnlyList<Point>? arrowSourcePath =
                    _activeTool is DrawingTool.ShapeLine or DrawingTool.ShapeArrow ? path : null;
                strokeSpecs.AddRange(BuildDashedSyntheticStrokeSpecs(path, attributes, arrowSourcePath));
            }
            else
            {
                strokeSpecs.Add(new SyntheticStrokeSpec(path, attributes, true, false));
            }
        }

        // The arrow head is added only when a final direction can be found from segments at least
        // MinSegmentLength long. It is built at the last path point.
        if (_activeTool == DrawingTool.ShapeArrow &&
            ShapeMathUtility.TryGetLastValidDirection(path, _arrowHeadSettings.MinSegmentLength, out var arrowDirection))
        {
            var arrowSegments = _arrowGeometryBuilder.BuildArrowHead(
                path[^1],
                arrowDirection,
                _arrowHeadSettings);
            foreach (var arrowSegment in arrowSegments)
            {
                if (IsActiveShapeDashed())
                {
                    // Head segments carry the shaft path as their base path, whether dashed or
                    // solid, so they stay tied to the shaft's geometry.
                    strokeSpecs.AddRange(BuildDashedSyntheticStrokeSpecs(arrowSegment, attributes, editableBasePath: path));
                }
                else
                {
                    strokeSpecs.Add(new SyntheticStrokeSpec(
                        arrowSegment,
                        attributes,
                        true,
                        false,
                        false,
                        false,
                        null,
                        path));
                }
            }
        }

        // All specs are added in one batch under one element id, which is either the forced
        // highlighter id or a new id created inside AddSyntheticStrokeSpecs.
        IReadOnlyList<Stroke> committedStrokes =
            AddSyntheticStrokeSpecs(strokeSpecs, forcedElementId);
        TrackCommittedStrokes(committedStrokes);

        // For highlighters the preview is removed and pending render-priority work is drained
        // before the committed strokes' bounds are measured and registered.
        if (shouldPromoteHighlighter && forcedElementId.HasValue)
        {
            ClearShapePreview();
            FlushUiRenderPassForTrackerRegistration();
            RegisterTrackedHighlightFromCommittedStrokes(forcedElementId.Value, committedStrokes);
        }
    }

    /// <summary>
    /// Mirrors CommitDragSession, except the path comes from BuildPoly over the session's points
    /// and closed flag. Fills are added only for closed shapes, outlines never fit to a curve, and
    /// no arrow head is drawn.
    /// </summary>
    private void CommitMultiPointSession()
    {
        var path = _shapeGeometryBuilder.BuildPoly(_multiPointSession.Points, _multiPointSession.IsClosed);
        if (path.Count < 2)
        {
            return;
        }

        Guid? forcedElementId = null;
        var shouldPromoteHighlighter = _activeTool == DrawingTool.HighlighterMultiPoint;
        if (shouldPromoteHighlighter)
        {
            var highlightBounds = ResolveBounds(path);
            if (!highlightBounds.IsEmpty)
            {
                forcedElementId = Guid.NewGuid();
            }
        }

        var strokeSpecs = new List<SyntheticStrokeSpec>();
        if (ShapeSolidFillToolPolicy.UsesContinuousFill(_activeTool) && _multiPointSession.IsClosed)
        {
            strokeSpecs.Add(new SyntheticStrokeSpec(
                path,
                BuildShapeFillDrawingAttributes(),
                false,
                false,
                true,
                true));
        }
        else if (IsFilledShapeTool(_activeTool) && _multiPointSession.IsClosed)
        {
            var fillHairlineWidth = _activeTool == DrawingTool.HighlighterMultiPoint ? 2d : 1d;
            var fillSegments = ShapeFillGeometryBuilder.BuildFillSegments(path, fillHairlineWidth);
            foreach (var fillSegment in fillSegments)
            {
                strokeSpecs.Add(new SyntheticStrokeSpec(
                    fillSegment,
                    BuildShapeFillDrawingAttributes(),
                    false,
                    false));
            }
        }

        if (_activeTool != DrawingTool.HighlighterMultiPoint)
        {
            var strokeAttributes = BuildCurrentShapeDrawingAttributes(fitToCurve: false);
            if (IsActiveShapeDashed())
            {
                strokeSpecs.AddRange(BuildDashedSyntheticStrokeSpecs(path, strokeAttributes));
            }
            else
            {
                strokeSpecs.Add(new SyntheticStrokeSpec(path, strokeAttributes, true, false));
            }
        }

        IReadOnlyList<Stroke> committedStrokes =
            AddSyntheticStrokeSpecs(strokeSpecs, forcedElementId);
        TrackCommittedStrokes(committedStrokes);

        if (shouldPromoteHighlighter && forcedElementId.HasValue)
        {
            ClearShapePreview();
            FlushUiRenderPassForTrackerRegistration();
            RegisterTrackedHighlightFromCommittedStrokes(forcedElementId.Value, committedStrokes);
        }
    }

    /// <summary>
    /// Registers the union of the committed strokes' bounds, converted from window coordinates to
    /// global pixels. Nothing is registered when none of the strokes has non-empty bounds.
    /// </summary>
    private void RegisterTrackedHighlightFromCommittedStrokes(
        Guid highlightId,
        IReadOnlyList<Stroke> committedStrokes)
    {
        if (!TryResolveCommittedStrokesBounds(committedStrokes, out var highlightBounds))
        {
            return;
        }

        _screenTracker.RegisterHighlight(
            highlightId,
            ConvertWindowRectToGlobalPixels(highlightBounds));
    }

    /// <summary>
    /// Pushes a nested dispatcher frame that ends when a Render-priority callback runs, so queued
    /// work ahead of it is processed before this returns. Off the UI thread it returns at once
    /// without flushing.
    /// </summary>
    private void FlushUiRenderPassForTrackerRegistration()
    {
        if (!Dispatcher.CheckAccess())
        {
            return;
        }

        var frame = new System.Windows.Threading.DispatcherFrame();
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Render,
            new System.Windows.Threading.DispatcherOperationCallback(_ =>
            {
                frame.Continue = false;
                return null;
            }),
            null);
        System.Windows.Threading.Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Strokes with empty bounds are skipped; the first non-empty one seeds the result and the rest
    /// are unioned into it. For example, (0,0,10,10) and (20,5,5,5) give (0,0,25,10). An empty list
    /// returns false.
    /// </summary>
    private static bool TryResolveCommittedStrokesBounds(
        IReadOnlyList<Stroke> strokes,
        out Rect bounds)
    {
        bounds = Rect.Empty;
        var hasAny = false;
        foreach (var stroke in strokes)
        {
            var strokeBounds = stroke.GetBounds();
            if (strokeBounds.IsEmpty)
            {
                continue;
            }

            if (!hasAny)
            {
                bounds = strokeBounds;
                hasAny = true;
                continue;
            }

            bounds.Union(strokeBounds);
        }

        return hasAny && !bounds.IsEmpty;
    }

    /// <summary>
    /// Wraps each path as a solid outline spec sharing one set of shape attributes, then forwards
    /// them with the optional id and family overrides.
    /// </summary>
    private IReadOnlyList<Stroke> AddSyntheticStrokes(
        IReadOnlyList<IReadOnlyList<Point>> paths,
        bool fitToCurve,
        Guid? forcedElementId = null,
        DrawableToolFamily? forcedFamily = null)
    {
        var attributes = BuildCurrentShapeDrawingAttributes(fitToCurve);
        var strokeSpecs = new List<SyntheticStrokeSpec>(paths.Count);
        foreach (var path in paths)
        {
            strokeSpecs.Add(new SyntheticStrokeSpec(path, attributes, true, false));
        }

        return AddSyntheticStrokeSpecs(strokeSpecs, forcedElementId, forcedFamily);
    }

    /// <summary>
    /// The element id and tool family are resolved once, so every stroke created from this batch
    /// shares them. _isAddingSyntheticStrokes stays true for the whole canvas update and is cleared
    /// in finally, even if a step throws.
    /// </summary>
    private IReadOnlyList<Stroke> AddSyntheticStrokeSpecs(
        IReadOnlyList<SyntheticStrokeSpec> strokeSpecs,
        Guid? forcedElementId = null,
        DrawableToolFamily? forcedFamily = null)
    {
        var createdStrokes = new List<Stroke>(strokeSpecs.Count);
        var elementId = forcedElementId ?? Guid.NewGuid();
        var drawableFamily = forcedFamily ?? ResolveDrawableFamilyForTool(_activeTool);
        _isAddingSyntheticStrokes = true;
        try
        {
            var strokesToAdd = new StrokeCollection();
            foreach (var strokeSpec in strokeSpecs)
            {
                var stroke = CreateStroke(
                    strokeSpec.Path,
                    strokeSpec.Attributes,
                    strokeSpec.IsSolidFillProxy);
                // Specs with fewer than two points yield null and are skipped, so the returned
                // list can be shorter than the spec list.
                if (stroke is null)
                {
                    continue;
                }

                // Source and base paths fall back to the spec's own path when they are not set.
                var editableSourcePath = strokeSpec.SourcePath ?? strokeSpec.Path;
                var editableBasePath = strokeSpec.BasePath ?? strokeSpec.Path;
                ApplyDrawableMetadata(stroke, drawableFamily, elementId, _activeTool);
                DrawableStrokeMetadata.SetStrokeStyle(
                    stroke,
                    strokeSpec.IsDashed,
                    strokeSpec.DashEligible,
                    editableSourcePath);
                DrawableStrokeMetadata.SetBasePath(stroke, editableBasePath);
                DrawableStrokeMetadata.SetSolidFill(
                    stroke,
                    strokeSpec.HasSolidFill,
                    strokeSpec.IsSolidFillProxy);
                strokesToAdd.Add(stroke);
                createdStrokes.Add(stroke);
            }

            // All strokes go to the canvas in a single Add call, and the call is skipped when
            // nothing was created.
            if (strokesToAdd.Count > 0)
            {
                DrawingCanvas.Strokes.Add(strokesToAdd);
            }
        }
        finally
        {
            _isAddingSyntheticStrokes = false;
        }

        return createdStrokes;
    }

    /// <summary>
    /// Splits the path using a pattern sized by the larger of width and height. Every dash spec
    /// keeps the whole path as its source path.
    /// </summary>
    private List<SyntheticStrokeSpec> BuildDashedSyntheticStrokeSpecs(
        IReadOnlyList<Point> path,
        DrawingAttributes attributes,
        IReadOnlyList<Point>? editableBasePath = null)
    {
        var dashPattern = BuildDashPattern(Math.Max(attributes.Width, attributes.Height));
        var dashes = DashedStrokeBuilder.BuildDashedSegments(
            path,
            dashPattern[0],
            dashPattern[1]);
        var specs = new List<SyntheticStrokeSpec>(dashes.Count);
        foreach (var dash in dashes)
        {
            specs.Add(new SyntheticStrokeSpec(
                dash,
                attributes,
                true,
                true,
                false,
                false,
                path,
                editableBasePath));
        }

        return specs;
    }

    private DoubleCollection BuildDashPattern(double strokeSize)
    {
        // Dash and gap lengths scale with stroke size through the two factors but never drop below
        // 6 and 4, so a very thin stroke still gets visible dashes.
        var dashLength = Math.Max(6d, strokeSize * DashedBrushDashLengthFactor);
        var gapLength = Math.Max(4d, strokeSize * DashedBrushGapLengthFactor);
        return new DoubleCollection
        {
            dashLength,
            gapLength
        };
    }

    /// <summary>
    /// A Shape's StrokeDashArray is measured in multiples of its thickness, so lengths are divided
    /// by the render thickness. For example, dash 6 at thickness 3 gives 2. Thickness is floored at
    /// 0.1 so a zero value cannot divide by zero.
    /// </summary>
    private DoubleCollection BuildPreviewDashArray(double strokeSize, double renderThickness)
    {
        var baseDashArray = BuildDashPattern(strokeSize);
        var thickness = Math.Max(renderThickness, 0.1);
        return new DoubleCollection
        {
            baseDashArray[0] / thickness,
            baseDashArray[1] / thickness
        };
    }

    private bool IsActiveFreehandDashed()
    {
        // Pattern matching binds tighter than &&, so this reads as dashed AND (Pen or
        // ArrowPen).
        return _isStrokeStyleDashed && _activeTool is DrawingTool.Pen or DrawingTool.ArrowPen;
    }

    private bool IsActiveShapeDashed()
    {
        // The dashed style applies to every shape tool, while freehand dashing is limited to Pen
        // and ArrowPen.
        return _isStrokeStyleDashed && IsShapeTool(_activeTool);
    }

    /// <summary>
    /// Width and height are both _shapeSize and pressure is ignored, so shape strokes keep a
    /// constant thickness.
    /// </summary>
    private DrawingAttributes BuildCurrentShapeDrawingAttributes(bool fitToCurve)
    {
        return new DrawingAttributes
        {
            Color = GetFinalStrokeColor(),
            Width = _shapeSize,
            Height = _shapeSize,
            FitToCurve = fitToCurve,
            IgnorePressure = true
        };
    }

    private DrawingAttributes BuildShapeFillDrawingAttributes()
    {
        // Highlighter fill uses the unchanged stroke color at 2 wide.
        if (_activeTool is DrawingTool.Highlighter or DrawingTool.HighlighterMultiPoint)
        {
            return new DrawingAttributes
            {
                Color = GetFinalStrokeColor(),
                Width = 2d,
                Height = 2d,
                FitToCurve = false,
                IgnorePressure = true
            };
        }

        // Other fills use the brightened color at alpha round(255 × 0.2) = 51 and 1 wide.
        var brightened = GetBrightenedColor();
        var fillAlpha = (byte)Math.Clamp((int)Math.Round(255d * 0.2d), 0, 255);
        return new DrawingAttributes
        {
            Color = System.Windows.Media.Color.FromArgb(
                fillAlpha,
                brightened.R,
                brightened.G,
                brightened.B),
            Width = 1d,
            Height = 1d,
            FitToCurve = false,
            IgnorePressure = true
        };
    }

    /// <summary>
    /// Returns null below two points. Attributes are cloned so the stroke does not share the
    /// caller's object. When suppressRendering is true, a SolidFillProxyStroke is created instead
    /// of a plain Stroke.
    /// </summary>
    private static Stroke? CreateStroke(
        IReadOnlyList<Point> points,
        DrawingAttributes attributes,
        bool suppressRendering = false)
    {
        if (points.Count < 2)
        {
            return null;
        }

        var stylusPoints = new StylusPointCollection(points.Count);
        foreach (var point in points)
        {
            stylusPoints.Add(new StylusPoint(point.X, point.Y));
        }

        if (!suppressRendering)
        {
            return new Stroke(stylusPoints, attributes.Clone());
        }

        return new SolidFillProxyStroke(stylusPoints, attributes.Clone());
    }

    /// <summary>
    /// Swaps in the new stroke at the original's index so collection order is kept. It returns null
    /// when the points are too few or the original is no longer on the canvas, and defaults to the
    /// original's attributes.
    /// </summary>
    private Stroke? ReplaceCollectedStroke(
        Stroke originalStroke,
        IReadOnlyList<Point> points,
        DrawingAttributes? replacementAttributes = null)
    {
        var replacement = CreateStroke(points, replacementAttributes ?? originalStroke.DrawingAttributes);
        if (replacement is null || !DrawingCanvas.Strokes.Contains(originalStroke))
        {
            return null;
        }

        _isAddingSyntheticStrokes = true;
        try
        {
            var index = DrawingCanvas.Strokes.IndexOf(originalStroke);
            DrawingCanvas.Strokes.RemoveAt(index);
            DrawingCanvas.Strokes.Insert(index, replacement);
        }
        finally
        {
            _isAddingSyntheticStrokes = false;
        }

        return replacement;
    }

    /// <summary>
    /// The preview path and arrow head use round caps and joins and stay collapsed until a session
    /// shows them. The 10×10 marker is for the first multi-point vertex. Children are added after
    /// ApplyShapePreviewStyle, and the marker is added last so it sits above the paths.
    /// </summary>
    private void InitializeShapePreviewLayer()
    {
        _shapePreviewPath.StrokeThickness = 2;
        _shapePreviewPath.StrokeStartLineCap = PenLineCap.Round;
        _shapePreviewPath.StrokeEndLineCap = PenLineCap.Round;
        _shapePreviewPath.StrokeLineJoin = PenLineJoin.Round;
        _shapePreviewPath.Visibility = Visibility.Collapsed;
        _shapePreviewArrowHeadPath.StrokeThickness = 2;
        _shapePreviewArrowHeadPath.StrokeStartLineCap = PenLineCap.Round;
        _shapePreviewArrowHeadPath.StrokeEndLineCap = PenLineCap.Round;
        _shapePreviewArrowHeadPath.StrokeLineJoin = PenLineJoin.Round;
        _shapePreviewArrowHeadPath.Fill = System.Windows.Media.Brushes.Transparent;
        _shapePreviewArrowHeadPath.Visibility = Visibility.Collapsed;
        _multiPointFirstPointMarker.Width = 10;
        _multiPointFirstPointMarker.Height = 10;
        _multiPointFirstPointMarker.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(210, 255, 255, 255));
        _multiPointFirstPointMarker.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 16, 20, 26));
        _multiPointFirstPointMarker.StrokeThickness = 1;
        _multiPointFirstPointMarker.Visibility = Visibility.Collapsed;
        ApplyShapePreviewStyle();
        ShapePreviewLayer.Children.Add(_shapePreviewPath);
        ShapePreviewLayer.Children.Add(_shapePreviewArrowHeadPath);
        ShapePreviewLayer.Children.Add(_multiPointFirstPointMarker);
    }

    /// <summary>
    /// Every selection visual has hit testing turned off so it cannot intercept mouse input.
    /// Z-indexes 350 to 353 stack lasso, highlight, group bounds, then both snap guides on top.
    /// </summary>
    private void InitializeMoveSelectionLayer()
    {
        _moveSelectionLassoPath.Stroke = _moveLassoStrokeBrush;
        _moveSelectionLassoPath.StrokeThickness = 1.4d;
        _moveSelectionLassoPath.StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 };
        _moveSelectionLassoPath.Fill = _moveLassoFillBrush;
        _moveSelectionLassoPath.Visibility = Visibility.Collapsed;
        _moveSelectionLassoPath.IsHitTestVisible = false;

        _moveSelectionHighlightPath.Stroke = _moveHighlightStrokeBrush;
        _moveSelectionHighlightPath.StrokeThickness = 1.3d;
        _moveSelectionHighlightPath.StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 2 };
        _moveSelectionHighlightPath.Fill = _moveHighlightFillBrush;
        _moveSelectionHighlightPath.Visibility = Visibility.Collapsed;
        _moveSelectionHighlightPath.IsHitTestVisible = false;

        _moveSelectionGroupBoundsPath.Stroke = _moveGroupStrokeBrush;
        _moveSelectionGroupBoundsPath.StrokeThickness = 1.4d;
        _moveSelectionGroupBoundsPath.StrokeDashArray = new System.Windows.Media.DoubleCollection { 6, 3 };
        _moveSelectionGroupBoundsPath.Fill = System.Windows.Media.Brushes.Transparent;
        _moveSelectionGroupBoundsPath.Visibility = Visibility.Collapsed;
        _moveSelectionGroupBoundsPath.IsHitTestVisible = false;

        MoveSelectionLayer.Children.Add(_moveSelectionLassoPath);
        MoveSelectionLayer.Children.Add(_moveSelectionHighlightPath);
        MoveSelectionLayer.Children.Add(_moveSelectionGroupBoundsPath);
        Panel.SetZIndex(_moveSelectionLassoPath, 350);
        Panel.SetZIndex(_moveSelectionHighlightPath, 351);
        Panel.SetZIndex(_moveSelectionGroupBoundsPath, 352);

        // Both snap guides share one brush. SnapsToDevicePixels keeps their 1-pixel lines aligned
        // to device pixels.
        var guideBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(220, 64, 200, 255));
        _snapGuideVerticalLine.Stroke = guideBrush;
        _snapGuideVerticalLine.StrokeThickness = 1.0d;
        _snapGuideVerticalLine.IsHitTestVisible = false;
        _snapGuideVerticalLine.Visibility = Visibility.Collapsed;
        _snapGuideVerticalLine.SnapsToDevicePixels = true;

        _snapGuideHorizontalLine.Stroke = guideBrush;
        _snapGuideHorizontalLine.StrokeThickness = 1.0d;
        _snapGuideHorizontalLine.IsHitTestVisible = false;
        _snapGuideHorizontalLine.Visibility = Visibility.Collapsed;
        _snapGuideHorizontalLine.SnapsToDevicePixels = true;

        MoveSelectionLayer.Children.Add(_snapGuideVerticalLine);
        MoveSelectionLayer.Children.Add(_snapGuideHorizontalLine);
        Panel.SetZIndex(_snapGuideVerticalLine, 353);
        Panel.SetZIndex(_snapGuideHorizontalLine, 353);
    }
}
