/*
 * Handles editing of drawable strokes on the overlay ink canvas and the Move tool's mouse and
 * delete handling. Covered edits are corner radii on rectangle-like strokes, rotation, vertex
 * dragging, rebuilding linear or curved shapes (with dashes and arrowheads), and moving curve
 * control points. During a gesture, transforms are recomputed on every mouse event from per-stroke
 * snapshots taken when the gesture began (base points, dash segments, base control points,
 * _drawableStartBounds, _drawableRotationCenter), so changes never compound. Each stroke keeps its
 * unrotated base path, rotation angle and corner radii in DrawableStrokeMetadata, and its rendered
 * stylus points are that base path rotated about the shared center. The Move tool runs as
 * button-down (arm a drag or start a selection), move (promote to a drag, translate, snap) and
 * button-up (finalize).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using QuickPen.App.Domain;
using QuickPen.App.Overlay.Shapes;
using ShapeLinearCurve = QuickPen.App.Overlay.Shapes.LinearCurveShape;
using UiPoint = System.Windows.Point;
using UiColors = System.Windows.Media.Colors;
using UiDoubleCollection = System.Windows.Media.DoubleCollection;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow
{
	/// <summary>
	/// Acts only when at least one selected on-canvas stroke is both corner-radius editable and
	/// dashed. It reapplies stored radii over the current selection bounds through
	/// ApplyCornerRadiiToSelection.
	/// </summary>
	private void RebuildDashedRectanglesAfterResize()
	{
		if (!_selectedDrawableStrokes.Any(stroke => DrawingCanvas.Strokes.Contains(stroke) && IsCornerRadiusEditableStroke(stroke) && DrawableStrokeMetadata.IsDashed(stroke)))
		{
			return;
		}

		if (!TryGetDrawableSelectionBounds(out var oldBounds))
		{
			return;
		}

		var tl = 0d;
		var tr = 0d;
		var br = 0d;
		var bl = 0d;
		// Only the first selected stroke that carries radii is the reference, so every stroke gets
		// its radii. If no stroke has radii, all four stay zero.
		var reference = _selectedDrawableStrokes.FirstOrDefault(stroke => DrawableStrokeMetadata.TryGetCornerRadii(stroke, out _, out _, out _, out _));
		if (reference is not null)
		{
			DrawableStrokeMetadata.TryGetCornerRadii(reference, out tl, out tr, out br, out bl);
		}

		ApplyCornerRadiiToSelection(oldBounds, tl, tr, br, bl);
	}

	/// <summary>
	/// Radii and the unrotated path go into metadata first; only the rendered stylus points are
	/// rotated. Later edits can then start again from the unrotated base.
	/// </summary>
	private static void UpdateStrokeAsRoundedRect(
		Stroke stroke,
		IReadOnlyList<UiPoint> newPath,
		double angle,
		UiPoint center,
		double tl,
		double tr,
		double br,
		double bl)
	{
		DrawableStrokeMetadata.SetCornerRadii(stroke, tl, tr, br, bl);
		DrawableStrokeMetadata.SetBasePath(stroke, newPath);
		var stylusPoints = new StylusPointCollection(newPath.Select(p => new StylusPoint(p.X, p.Y)));
		stroke.StylusPoints = BuildRotatedStylusPoints(stylusPoints, angle, center);
	}

	/// <summary>
	/// Zeroes either the clicked corner or all four, then records the whole change as one move-tool
	/// history entry and clears _drawableTransformDirty.
	/// </summary>
	private void ResetCornerRadiusFromHandle(DrawableCornerRadiusHandle handle, bool resetOnlyThisCorner)
	{
		if (!TryResolveCornerRadiusEditableSelection(out var oldBounds, out var topLeft, out var topRight, out var bottomRight, out var bottomLeft))
		{
			return;
		}

		// Taken before any radius changes so the history entry's "before" state holds the original
		// corners.
		var beforeSnapshot = CaptureMoveToolSnapshot();
		if (resetOnlyThisCorner)
		{
			switch (handle)
			{
				case DrawableCornerRadiusHandle.TopLeft:
					topLeft = 0;
					break;
				case DrawableCornerRadiusHandle.TopRight:
					topRight = 0;
					break;
				case DrawableCornerRadiusHandle.BottomRight:
					bottomRight = 0;
					break;
				case DrawableCornerRadiusHandle.BottomLeft:
					bottomLeft = 0;
					break;
			}
		}
		else
		{
			topLeft = 0;
			topRight = 0;
			bottomRight = 0;
			bottomLeft = 0;
		}

		ApplyCornerRadiiToSelection(oldBounds, topLeft, topRight, bottomRight, bottomLeft);
		PushMoveToolHistory(beforeSnapshot, CaptureMoveToolSnapshot());
		_drawableTransformDirty = false;
	}

	/// <summary>
	/// Rectangle shape tools always qualify. Highlighter strokes qualify only if they already store
	/// radii or their base path is an axis-aligned rectangle. Every other tool, and a stroke with
	/// no tool metadata, returns false.
	/// </summary>
	private static bool IsCornerRadiusEditableStroke(Stroke stroke)
	{
		if (!DrawableStrokeMetadata.TryGetTool(stroke, out var tool))
		{
			return false;
		}

		if (tool == DrawingTool.ShapeRectangle || tool == DrawingTool.ShapeRectangleFilled)
		{
			return true;
		}

		if (tool == DrawingTool.Highlighter || tool == DrawingTool.HighlighterMultiPoint)
		{
			return DrawableStrokeMetadata.TryGetCornerRadii(stroke, out _, out _, out _, out _)
				|| IsAxisAlignedRectanglePath(DrawableStrokeMetadata.ResolveBasePath(stroke));
		}

		return false;
	}

	private static bool IsAxisAlignedRectanglePath(IReadOnlyList<UiPoint> path)
	{
		// Four or five points are accepted, but only the first four are examined below.
		if (path.Count is < 4 or > 5)
		{
			return false;
		}

		var minX = double.MaxValue;
		var maxX = double.MinValue;
		var minY = double.MaxValue;
		var maxY = double.MinValue;
		foreach (var point in path)
		{
			if (point.X < minX)
			{
				minX = point.X;
			}

			if (point.X > maxX)
			{
				maxX = point.X;
			}

			if (point.Y < minY)
			{
				minY = point.Y;
			}

			if (point.Y > maxY)
			{
				maxY = point.Y;
			}
		}

		// Rejects degenerate boxes narrower or shorter than 1 unit.
		if (maxX - minX < 1 || maxY - minY < 1)
		{
			return false;
		}

		var cornerMask = 0;
		for (var i = 0; i < 4; i++)
		{
			var point = path[i];
			var nearMinX = Math.Abs(point.X - minX) <= SelectionVisualMinimumDelta;
			var nearMinY = Math.Abs(point.Y - minY) <= SelectionVisualMinimumDelta;
			var onVerticalEdge = nearMinX || Math.Abs(point.X - maxX) <= SelectionVisualMinimumDelta;
			var onHorizontalEdge = nearMinY || Math.Abs(point.Y - maxY) <= SelectionVisualMinimumDelta;
			// Each examined point must lie, within SelectionVisualMinimumDelta, on a vertical edge
			// and on a horizontal edge, which means on a corner of the bounding box.
			if (!onVerticalEdge || !onHorizontalEdge)
			{
				return false;
			}

			// Bit 1 is set for the max-X side and bit 0 for the max-Y side. For example, a point
			// at (maxX, minY) gives index (1<<1)|0 = 2 and sets mask bit 0b0100. Two points on the
			// same corner leave a bit unset, so the mask reaches 0b1111 only with four distinct
			// corners.
			var cornerIndex = (nearMinX ? 0 : 1) << 1 | (nearMinY ? 0 : 1);
			cornerMask |= 1 << cornerIndex;
		}

		return cornerMask == 0b1111;
	}

	/// <summary>
	/// The angle is absolute, from the rotation center to the pointer, and is not a delta. It is
	/// always applied to base points captured at gesture start, so repeated mouse moves do not
	/// accumulate rotation.
	/// </summary>
	private void ApplyDrawableRotation(UiPoint point, ModifierKeys modifiers)
	{
		if (_drawableStartBounds.IsEmpty)
		{
			return;
		}

		var angle = Math.Atan2(point.Y - _drawableRotationCenter.Y, point.X - _drawableRotationCenter.X) * (180.0 / Math.PI);
		if (modifiers.HasFlag(ModifierKeys.Shift))
		{
			// Shift snaps to 15° steps. For example, 37° gives 37/15 = 2.47, which rounds to 2,
			// giving 30°.
			angle = Math.Round(angle / 15.0) * 15.0;
		}

		var shouldPreventDistortion = modifiers.HasFlag(ModifierKeys.Control);

		foreach (var stroke in _selectedDrawableStrokes)
		{
			if (!DrawingCanvas.Strokes.Contains(stroke) || !_drawableTransformBasePoints.TryGetValue(stroke, out var baseStylusPoints))
			{
				continue;
			}

			// A dashed stroke rotates its captured dash segments when they exist, otherwise its
			// base points.
			var pointsToRotate = DrawableStrokeMetadata.IsDashed(stroke) && _drawableTransformDashSegments.TryGetValue(stroke, out var dashSegments)
				? dashSegments
				: baseStylusPoints;

			// With Control held, no center is passed to BuildRotatedStylusPoints in place of the
			// shared rotation center.
			stroke.StylusPoints = shouldPreventDistortion ? BuildRotatedStylusPoints(pointsToRotate, angle, null) : BuildRotatedStylusPoints(pointsToRotate, angle, _drawableRotationCenter);

			// The angle is stored so vertex edits can later map pointer positions back into
			// unrotated space.
			DrawableStrokeMetadata.SetRotationAngleDegrees(stroke, angle);
		}
	}

	private void ApplyDrawableVertexEdit(UiPoint point)
	{
		// Linear or curve shapes are rebuilt as a whole group rather than by moving one stylus
		// point.
		if (_activeDrawableVertexStroke is not null
			&& TryResolveEditableLinearCurveShape(_activeDrawableVertexStroke, out _)
			&& _activeDrawableLinearShapeBase.HasValue)
		{
			ApplyLinearDrawableVertexEdit(point);
			return;
		}

		// Does nothing if the stroke left the canvas, has no base snapshot, or the vertex index is
		// outside the snapshot.
		if (_activeDrawableVertexStroke is null
			|| !DrawingCanvas.Strokes.Contains(_activeDrawableVertexStroke)
			|| !_drawableTransformBasePoints.TryGetValue(_activeDrawableVertexStroke, out var basePointsRaw)
			|| _activeDrawableVertexIndex < 0
			|| _activeDrawableVertexIndex >= basePointsRaw.Count)
		{
			return;
		}

		// Cloned so the snapshot taken at gesture start stays intact for later mouse moves in the
		// same drag.
		var basePoints = basePointsRaw.Clone();
		var angle = ResolveDrawableSelectionRotationAngle();
		// Rotating the pointer by the negative selection angle about the center places it in the
		// unrotated base-path space.
		var renderedUnrotated = RotatePointAround(point, _drawableRotationCenter, -angle);
		basePoints[_activeDrawableVertexIndex] = new StylusPoint(renderedUnrotated.X, renderedUnrotated.Y);
		DrawableStrokeMetadata.SetBasePath(_activeDrawableVertexStroke, basePoints.Select(p => new UiPoint(p.X, p.Y)).ToList());
		_activeDrawableVertexStroke.StylusPoints = BuildRotatedStylusPoints(basePoints, angle, _drawableRotationCenter);
	}

	private void ApplyLinearDrawableVertexEdit(UiPoint point)
	{
		if (_activeDrawableVertexStroke is null || !_activeDrawableLinearShapeBase.HasValue)
		{
			return;
		}

		var shapeBase = _activeDrawableLinearShapeBase.Value;
		var angle = ResolveDrawableSelectionRotationAngle();
		var renderedUnrotated = RotatePointAround(point, _drawableRotationCenter, -angle);
		// Index 0 moves Start, 1 moves the control point (built with the constructor taking Start,
		// End and the control point), and 2 moves End. Any other index rebuilds the shape
		// unchanged.
		var updatedShape = _activeDrawableVertexIndex switch
		{
			0 => shapeBase with { Start = renderedUnrotated },
			1 => new ShapeLinearCurve(shapeBase.Start, shapeBase.End, renderedUnrotated),
			2 => shapeBase with { End = renderedUnrotated },
			_ => shapeBase
		};

		var rebuiltStrokes = RebuildLinearDrawableGroup(_activeDrawableVertexStroke, updatedShape, angle);
		if (rebuiltStrokes.Count == 0)
		{
			return;
		}

		// The rebuild replaces Stroke objects, so the active vertex stroke must point at the new
		// first stroke for the next mouse move to find it on the canvas.
		_activeDrawableVertexStroke = rebuiltStrokes[0];
	}

	private List<Stroke> RebuildLinearDrawableGroup(Stroke primaryStroke, ShapeLinearCurve shape, double angle)
	{
		// Tool, family and element id metadata are all required; without any of them nothing is
		// rebuilt.
		if (!DrawableStrokeMetadata.TryGetTool(primaryStroke, out var tool)
			|| !DrawableStrokeMetadata.TryGetFamily(primaryStroke, out var family)
			|| !DrawableStrokeMetadata.TryGetElementId(primaryStroke, out var elementId))
		{
			return [];
		}

		var existingStrokes = BuildDrawableStrokeGroup(primaryStroke)
			.Where(DrawingCanvas.Strokes.Contains)
			.ToList();
		// New strokes go in at the lowest index of the old group, which keeps their stacking
		// order. If none of the group is on the canvas, they are appended at the end.
		var insertIndex = existingStrokes.Count > 0 ? existingStrokes.Min(stroke => DrawingCanvas.Strokes.IndexOf(stroke)) : DrawingCanvas.Strokes.Count;
		var attributes = GetEditableDrawingAttributes(primaryStroke);
		var specs = BuildLinearShapeStrokeSpecs(shape, tool, attributes, DrawableStrokeMetadata.IsDashed(primaryStroke));
		// Specs are built before the old strokes are removed, so an empty result leaves the canvas
		// untouched.
		if (specs.Count == 0)
		{
			return [];
		}

		foreach (var stroke in existingStrokes)
		{
			DrawingCanvas.Strokes.Remove(stroke);
		}

		var rebuiltStrokes = new List<Stroke>(specs.Count);
		foreach (var spec in specs)
		{
			// A null stroke is skipped, and insertIndex advances only for strokes actually
			// inserted.
			var rebuiltStroke = CreateStroke(spec.Path, spec.Attributes);
			if (rebuiltStroke is null)
			{
				continue;
			}

			ApplyDrawableMetadata(rebuiltStroke, family, elementId, tool);
			DrawableStrokeMetadata.SetStrokeStyle(rebuiltStroke, spec.IsDashed, spec.DashEligible, spec.SourcePath);
			DrawableStrokeMetadata.SetBasePath(rebuiltStroke, spec.BasePath);
			DrawableStrokeMetadata.SetSolidFill(rebuiltStroke, false, false);
			DrawableStrokeMetadata.SetRotationAngleDegrees(rebuiltStroke, angle);
			DrawableStrokeMetadata.SetCurveControlPoint(rebuiltStroke, spec.CurveControlPoint);
			rebuiltStroke.StylusPoints = BuildRotatedStylusPoints(new StylusPointCollection(spec.Path.Select(pathPoint => new StylusPoint(pathPoint.X, pathPoint.Y))), angle, _drawableRotationCenter);
			DrawingCanvas.Strokes.Insert(insertIndex++, rebuiltStroke);
			rebuiltStrokes.Add(rebuiltStroke);
		}

		if (rebuiltStrokes.Count > 0)
		{
			// The selection is replaced by the new strokes only when at least one was created.
			SetSelectedDrawableStrokes(rebuiltStrokes);
		}

		return rebuiltStrokes;
	}

	private List<LinearShapeStrokeSpec> BuildLinearShapeStrokeSpecs(ShapeLinearCurve shape, DrawingTool tool, DrawingAttributes attributes, bool isDashed)
	{
		var specs = new List<LinearShapeStrokeSpec>();
		// The curve is flattened into a polyline. The shaft's base path is used as the base path
		// of every spec, including arrowhead specs.
		var mainPath = shape.BuildFlattenedPath(24);
		if (isDashed)
		{
			// When dashed, the shaft is split into dash specs, and each keeps the curve's control
			// point. Missing source or base paths fall back to the dash path and the shaft.
			specs.AddRange(BuildDashedSyntheticStrokeSpecs(mainPath, attributes, mainPath).Select(spec => new LinearShapeStrokeSpec(spec.Path, spec.SourcePath ?? spec.Path, spec.BasePath ?? mainPath, spec.Attributes, spec.DashEligible, spec.IsDashed, shape.ControlPoint)));
		}
		else
		{
			specs.Add(new LinearShapeStrokeSpec(mainPath, mainPath, mainPath, attributes, true, false, shape.ControlPoint));
		}

		if (tool == DrawingTool.ShapeArrow)
		{
			// The head direction comes from the last 5% of the curve (t 0.95 to 1.0), so the head
			// follows the curve's final tangent. A zero-length direction skips the head.
			var direction = shape.GetPointAt(1.0) - shape.GetPointAt(0.95);
			if (direction.Length > double.Epsilon)
			{
				foreach (var headPath in _arrowGeometryBuilder.BuildArrowHead(shape.End, direction, _arrowHeadSettings))
				{
					if (isDashed)
					{
						// Head pieces carry no control point, so only shaft strokes store the
						// curve control point.
						specs.AddRange(BuildDashedSyntheticStrokeSpecs(headPath, attributes, mainPath).Select(spec => new LinearShapeStrokeSpec(spec.Path, spec.SourcePath ?? spec.Path, spec.BasePath ?? mainPath, spec.Attributes, spec.DashEligible, spec.IsDashed, null)));
					}
					else
					{
						specs.Add(new LinearShapeStrokeSpec(headPath, headPath, mainPath, attributes, true, false, null));
					}
				}
			}
		}

		return specs;
	}

	/// <summary>
	/// Sets the control point as an absolute offset from the gesture-start snapshot. It does
	/// nothing if no snapshot was captured for this stroke.
	/// </summary>
	private void TranslateDrawableCurveControlPointFromBase(Stroke stroke, double dx, double dy)
	{
		if (!_drawableTransformBaseCurveControlPoints.TryGetValue(stroke, out var baseControlPoint))
		{
			return;
		}

		DrawableStrokeMetadata.SetCurveControlPoint(stroke, new UiPoint(baseControlPoint.X + dx, baseControlPoint.Y + dy));
	}

	/// <summary>
	/// Offsets the current stored control point, so repeated calls add up. A stroke with no control
	/// point is left alone.
	/// </summary>
	private void TranslateDrawableCurveControlPoint(Stroke stroke, double dx, double dy)
	{
		var controlPoint = DrawableStrokeMetadata.GetCurveControlPoint(stroke);
		if (controlPoint is null)
		{
			return;
		}

		DrawableStrokeMetadata.SetCurveControlPoint(stroke, new UiPoint(controlPoint.Value.X + dx, controlPoint.Value.Y + dy));
	}

	private void ScaleDrawableCurveControlPointFromBase(Stroke stroke, Rect targetBounds)
	{
		if (!_drawableTransformBaseCurveControlPoints.TryGetValue(stroke, out var baseControlPoint) || _drawableStartBounds.IsEmpty)
		{
			return;
		}

		// The control point keeps its relative position in the box. For example, start bounds left
		// 100, width 200 and base X 150 give relX 0.25, and target left 0, width 400 then gives X
		// 100. Max(1, …) avoids dividing by a zero width or height.
		var relX = (baseControlPoint.X - _drawableStartBounds.Left) / Math.Max(1.0, _drawableStartBounds.Width);
		var relY = (baseControlPoint.Y - _drawableStartBounds.Top) / Math.Max(1.0, _drawableStartBounds.Height);
		DrawableStrokeMetadata.SetCurveControlPoint(stroke, new UiPoint(targetBounds.Left + relX * targetBounds.Width, targetBounds.Top + relY * targetBounds.Height));
	}

	private bool HandleSelectedDrawableDelete()
	{
		if (_selectedDrawableStrokes.Count == 0)
		{
			return false;
		}

		var removedAny = false;
		var affectedHighlightIds = new HashSet<Guid>();
		// Off-canvas and non-interactive strokes are skipped. Visuals are restored before removal
		// and highlight tracking is dropped after it.
		foreach (var stroke in _selectedDrawableStrokes)
		{
			if (!DrawingCanvas.Strokes.Contains(stroke) || !IsStrokeInteractive(stroke))
			{
				continue;
			}

			var highlightId = TryGetHighlightId(stroke);
			RestoreSelectedDrawableVisual(stroke);
			DrawingCanvas.Strokes.Remove(stroke);
			UntrackHighlightStroke(stroke);
			if (highlightId.HasValue)
			{
				affectedHighlightIds.Add(highlightId.Value);
			}

			removedAny = true;
		}

		ClearDrawableInteractionSelection();
		// A highlight is reported destroyed only once none of its strokes remain tracked.
		foreach (var highlightId in affectedHighlightIds)
		{
			if (!HasTrackedHighlightStrokes(highlightId))
			{
				OnHighlightDestroyed(highlightId);
			}
		}
		// Raised even when nothing was removed; the return value tells callers whether anything
		// was deleted.
		BatchDeleteCompleted?.Invoke(IsCanvasEffectivelyEmpty());
		return removedAny;
	}

	private bool HandleMoveToolMouseLeftButtonDown(UiPoint point, int clickCount = 1)
	{
		if (_activeTool != DrawingTool.Move || !_drawingsVisible)
		{
			return false;
		}

		if (clickCount >= 2 && TryHitTestInteractiveStroke(point, out var doubleClickedStroke) && TryBeginShapeTextEditingFromHitStroke(doubleClickedStroke))
		{
			return true;
		}

		// A press inside the current selection only arms a pending drag. The snapshot is deferred
		// until the pointer actually moves far enough.
		if (HasMoveSelection() && _moveGroupBounds.Contains(point))
		{
			_isMoveDragPending = true;
			_isMoveDragging = false;
			_moveDragStartPoint = point;
			_moveDragLastPoint = point;
			_moveDragLockedAxis = MoveDragAxis.None;
			_moveDragBeforeSnapshot = null;
			return true;
		}

		BeginMoveSelection(point);
		return true;
	}

	private bool HandleMoveToolMouseMove(UiPoint point, bool leftButtonPressed)
	{
		if (_activeTool != DrawingTool.Move || !_drawingsVisible)
		{
			return false;
		}

		// In a selection in progress, points are added only while the button is held.
		if (_isMoveSelectionInProgress)
		{
			SetWindowCursor(System.Windows.Input.Cursors.Cross);
			if (!leftButtonPressed)
			{
				return true;
			}

			AppendMoveSelectionPoint(point);
			RenderMoveSelectionPreview();
			return true;
		}

		if (_isMoveDragPending || _isMoveDragging)
		{
			// A move with the button already released ends the drag here, covering a missed
			// button-up event.
			if (!leftButtonPressed)
			{
				FinalizeMoveDrag();
				SetWindowCursor(HasMoveSelection() && _moveGroupBounds.Contains(point) ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Cross);
				return true;
			}

			var snapDisabled = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
			// The locked axis carries over between moves, so a constrained drag stays on the axis
			// chosen earlier. Shift is passed as snapDisabled.
			var (rawX, rawY) = MoveDragAxisConstraint.ConstrainDragPoint(_moveDragStartPoint.X, _moveDragStartPoint.Y, point.X, point.Y, snapDisabled, _moveDragLockedAxis, out var appliedAxis);
			_moveDragLockedAxis = appliedAxis;
			var clampedPoint = new UiPoint(rawX, rawY);

			var rawDeltaX = clampedPoint.X - _moveDragStartPoint.X;
			var rawDeltaY = clampedPoint.Y - _moveDragStartPoint.Y;
			if (!_isMoveDragging)
			{
				// Squared distance is compared with 16, so the drag starts once the pointer moves
				// 4 units from the press point.
				var distance = rawDeltaX * rawDeltaX + rawDeltaY * rawDeltaY;
				if (distance < 16)
				{
					SetWindowCursor(System.Windows.Input.Cursors.SizeAll);
					return true;
				}

				_isMoveDragging = true;
				_isMoveDragPending = false;
				// The before snapshot and start bounds are captured once, at the moment dragging
				// begins.
				_moveDragBeforeSnapshot = CaptureMoveToolSnapshot();
				_moveDragGroupBoundsAtStart = _moveGroupBounds;
				_hasMoveDragGroupBoundsAtStart = !_moveGroupBounds.IsEmpty;
			}

			var snapSuspended = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
			// The position comes from the start bounds plus the total pointer offset, so snap
			// offsets do not drift across moves. If the start bounds were empty, it falls back to
			// the delta since the last point.
			var rawLeft = _hasMoveDragGroupBoundsAtStart ? _moveDragGroupBoundsAtStart.X + (clampedPoint.X - _moveDragStartPoint.X) : _moveGroupBounds.X + (clampedPoint.X - _moveDragLastPoint.X);
			var rawTop = _hasMoveDragGroupBoundsAtStart ? _moveDragGroupBoundsAtStart.Y + (clampedPoint.Y - _moveDragStartPoint.Y) : _moveGroupBounds.Y + (clampedPoint.Y - _moveDragLastPoint.Y);
			var snapResult = QuickPen.App.Snapping.SnapResult.None;
			// Alt suspends snapping. Snapping also requires captured start bounds and enabled
			// settings, and each axis takes its offset only when that axis snapped.
			if (!snapSuspended && _hasMoveDragGroupBoundsAtStart && _snapSettings.Enabled)
			{
				var rawGroupBounds = new Rect(rawLeft, rawTop, _moveDragGroupBoundsAtStart.Width, _moveDragGroupBoundsAtStart.Height);
				snapResult = _snapService.GetSnapOffset(new QuickPen.App.Snapping.SnapTarget(rawGroupBounds), EnumerateMoveSnapTargets(), _snapSettings, GetCanvasCenterForSnap());
			}
			var currentLeft = rawLeft + (snapResult.HasSnapX ? snapResult.OffsetX : 0);
			var currentTop = rawTop + (snapResult.HasSnapY ? snapResult.OffsetY : 0);

			// Selection moves by the difference between the target and the current bounds. Changes
			// below double.Epsilon on both axes skip translation.
			var dx = currentLeft - _moveGroupBounds.X;
			var dy = currentTop - _moveGroupBounds.Y;
			if (Math.Abs(dx) >= double.Epsilon || Math.Abs(dy) >= double.Epsilon)
			{
				TranslateMoveSelection(dx, dy);
			}

			_moveDragLastPoint = clampedPoint;
			UpdateSnapGuides(snapResult);
			SetWindowCursor(System.Windows.Input.Cursors.SizeAll);
			return true;
		}

		SetWindowCursor(HasMoveSelection() && _moveGroupBounds.Contains(point) ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Cross);
		return true;
	}

	private bool HandleMoveToolMouseLeftButtonUp(UiPoint point)
	{
		if (_activeTool != DrawingTool.Move || !_drawingsVisible)
		{
			return false;
		}

		// The release point is added before the selection is finalized.
		if (_isMoveSelectionInProgress)
		{
			AppendMoveSelectionPoint(point);
			FinalizeMoveSelection();
			return true;
		}

		if (_isMoveDragPending || _isMoveDragging)
		{
			FinalizeMoveDrag();
			return true;
		}

		return true;
	}

	private bool HandleMoveToolDeleteSelection()
	{
		if (_activeTool != DrawingTool.Move || !HasMoveSelection())
		{
			return false;
		}

		// This snapshot is the "before" state of the single history entry pushed after all
		// removals.
		var beforeSnapshot = CaptureMoveToolSnapshot();
		var removedAny = false;
		if (_moveSelectedStrokes.Count > 0)
		{
			var removedHighlightIds = new HashSet<Guid>();
			// Stroke removals run inside _history.RunWithoutRecording; the whole deletion is then
			// recorded through PushMoveToolHistory.
			_history.RunWithoutRecording(() =>
			{
				foreach (var stroke in _moveSelectedStrokes)
				{
					if (DrawingCanvas.Strokes.Contains(stroke))
					{
						var highlightId = TryGetHighlightId(stroke);
						DrawingCanvas.Strokes.Remove(stroke);
						UntrackHighlightStroke(stroke);
						if (highlightId.HasValue)
						{
							removedHighlightIds.Add(highlightId.Value);
						}

						removedAny = true;
					}
				}
			});
			// Removed strokes leave timed entries, and entries left with no strokes are dropped.
			// They are also removed from the expiring set.
			_timedStrokeElements.RemoveAll(item =>
			{
				item.Strokes.RemoveAll(stroke => _moveSelectedStrokes.Contains(stroke.Stroke));
				return item.Strokes.Count == 0;
			});
			foreach (var stroke in _moveSelectedStrokes)
			{
				_expiringStrokes.Remove(stroke);
			}
			foreach (var highlightId in removedHighlightIds)
			{
				if (!HasTrackedHighlightStrokes(highlightId))
				{
					OnHighlightDestroyed(highlightId);
				}
			}
		}

		if (_moveSelectedTextIds.Count > 0)
		{
			removedAny |= _textTool.RemoveElements(_moveSelectedTextIds, true);
			_timedTextElements.RemoveAll(item => _moveSelectedTextIds.Contains(item.ElementId));
		}

		if (_moveSelectedFocusIds.Count > 0)
		{
			removedAny |= _focusTool.RemoveRegions(_moveSelectedFocusIds);
		}

		if (_moveSelectedCounterIds.Count > 0)
		{
			removedAny |= _counterTool.RemoveMarkers(_moveSelectedCounterIds);
		}

		if (_moveSelectedPostItIds.Count > 0)
		{
			var hasMatchingPostIts = false;
			foreach (var postItId in _moveSelectedPostItIds)
			{
				// Checks whether at least one selected post-it id still exists among current
				// items.
				hasMatchingPostIts |= _postItTool.GetItemBounds().Any(item => item.Id == postItId);
			}
			if (hasMatchingPostIts)
			{
				// Post-its are deleted by restoring a bulk state that keeps every item except the
				// selected ones.
				var remainingItems = _postItTool.CaptureBulkState().Items.Where(item => !_moveSelectedPostItIds.Contains(item.Id)).ToList();
				_postItTool.RestoreBulkState(new QuickPen.App.Overlay.PostItToolController.PostItBulkState(remainingItems, null));
				removedAny = true;
			}
		}

		// When nothing was removed, no history is pushed and the selection is kept.
		if (!removedAny)
		{
			return false;
		}

		var afterSnapshot = CaptureMoveToolSnapshot();
		PushMoveToolHistory(beforeSnapshot, afterSnapshot);
		ClearMoveToolSelectionState();
		BatchDeleteCompleted?.Invoke(IsCanvasEffectivelyEmpty());
		return true;
	}
}
