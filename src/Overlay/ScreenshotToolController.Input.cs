/*
 * Routes keyboard, mouse and wheel input into a state machine for a screen-capture overlay. A
 * session moves from hovering over window suggestions, through dragging, moving or resizing a
 * selection, to a pending confirmation, and then to a capture request raised after the overlay
 * hides. Start resets the session fields and shows the layer. The mouse handlers convert window
 * points to global coordinates, update _selectionGlobal or _suggestedGlobal according to _state,
 * and leave redrawing to UpdateVisuals or a queued drag update. Alongside this, numbered fixed
 * bookmark slots and up to three recent regions are loaded from and exported to a snapshot, and a
 * pending commit is turned into entries by CompleteCaptureSelectionWorkflow.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Overlay.Recording;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace QuickPen.App.Overlay;

internal sealed partial class ScreenshotToolController
{
    /// <summary>
    /// Replaces all bookmark state from a snapshot. A null snapshot leaves both collections empty,
    /// but the wheel selection is still reset and the change event still raised.
    /// </summary>
    public void SetCaptureSelectionBookmarks(CaptureSelectionBookmarksSnapshot snapshot)
    {
        // Clearing first makes this a full replacement rather than a merge, so any slot not
        // present in the snapshot ends up empty.
        _fixedBookmarks.Clear();
        _recentBookmarks.Clear();

        if (snapshot is not null)
        {
            foreach (var entry in snapshot.Fixed)
            {
                // Fixed keys are strings, and only integers from 1 to SelectionWheelMaxSavedCount
                // are kept. Keys such as "0", "-1" or "abc" are skipped without error. Two keys
                // that parse to the same slot, such as "1" and "01", both write that slot, and the
                // one enumerated later wins.
                if (!int.TryParse(entry.Key, out var slot) || slot < 1 || slot > SelectionWheelMaxSavedCount)
                {
                    continue;
                }

                // An entry that TryCreateBookmarkEntry rejects is dropped, leaving its slot unset
                // instead of failing the whole load.
                if (TryCreateBookmarkEntry(entry.Value, out var bookmarkEntry))
                {
                    _fixedBookmarks[slot] = bookmarkEntry;
                }
            }

            foreach (var recent in snapshot.Recent)
            {
                // The recent list is capped at three. Rejected entries do not count toward the
                // cap, so a fourth snapshot entry can still be loaded if an earlier one was
                // invalid.
                if (_recentBookmarks.Count >= 3)
                {
                    break;
                }

                if (TryCreateBookmarkEntry(recent, out var bookmarkEntry))
                {
                    _recentBookmarks.Add(bookmarkEntry);
                }
            }
        }

        // The wheel index, render signature and preview flag refer to the previous item list. They
        // are cleared before BuildSelectionWheelItems rebuilds the list.
        _activeBookmarkSlot = 0;
        _selectionWheelSelectedIndex = -1;
        _selectionWheelVisualInitialized = false;
        _selectionWheelRenderSignature = string.Empty;
        _isBookmarkPreviewSelection = false;
        _pendingBookmarkCommit = null;
        _bookmarkNameTextBox.Text = string.Empty;
        // Order matters here: items are built before a default index is chosen among them, and the
        // event is raised last so listeners see the finished state.
        BuildSelectionWheelItems();
        SelectSelectionWheelDefaultItem();
        RaiseCaptureSelectionBookmarksChanged();
    }

    /// <summary>
    /// Fixed slot numbers become decimal strings, which int.TryParse in
    /// SetCaptureSelectionBookmarks reads back unchanged. Recent entries keep their list order,
    /// newest first.
    /// </summary>
    public CaptureSelectionBookmarksSnapshot ExportCaptureSelectionBookmarks()
    {
        var snapshot = new CaptureSelectionBookmarksSnapshot();

        foreach (var entry in _fixedBookmarks)
        {
            snapshot.Fixed[entry.Key.ToString()] = ToSnapshot(entry.Value);
        }

        foreach (var entry in _recentBookmarks)
        {
            snapshot.Recent.Add(ToSnapshot(entry));
        }

        return snapshot;
    }

    /// <summary>
    /// Consumes the pending commit at most once. The field is cleared before any other work, so a
    /// second call returns immediately.
    /// </summary>
    public void CompleteCaptureSelectionWorkflow(bool succeeded, bool commitIfCancelledWithBookmark = false)
    {
        if (_pendingBookmarkCommit is not { } pending)
        {
            return;
        }

        _pendingBookmarkCommit = null;
        // A slot counts as a bookmark slot if it is a fixed slot from 1 to
        // SelectionWheelMaxSavedCount or one of -1 to -3. For example, with a maximum of 5, slots
        // 2 and -2 pass, while 0 and -4 do not.
        var hasBookmarkSlot = (pending.Slot >= 1 && pending.Slot <= SelectionWheelMaxSavedCount) || (pending.Slot <= -1 && pending.Slot >= -3);
        // A cancelled workflow still commits only when the caller asks for it and the pending slot
        // is within one of those ranges.
        var shouldCommit = succeeded || (commitIfCancelledWithBookmark && hasBookmarkSlot);
        var normalizedName = NormalizeBookmarkName(pending.Name);

        // Only a positive slot with a non-blank normalized name writes a fixed entry, replacing
        // whatever that slot held before. Negative slots never write a fixed entry here.
        if (shouldCommit && pending.Slot >= 1 && pending.Slot <= SelectionWheelMaxSavedCount && !string.IsNullOrWhiteSpace(normalizedName))
        {
            _fixedBookmarks[pending.Slot] = CreateBookmarkEntry(pending.Region, normalizedName);
        }

        // This recent-list update runs whatever shouldCommit evaluated to. When three entries are
        // already present, the last (oldest) one is dropped before inserting at the front. For
        // example, [A,B,C] followed by D gives [D,A,B].
        if (_recentBookmarks.Count >= 3)
        {
            _recentBookmarks.RemoveAt(_recentBookmarks.Count - 1);
        }

        _recentBookmarks.Insert(0, CreateBookmarkEntry(pending.Region, normalizedName));
        BuildSelectionWheelItems();
        RaiseCaptureSelectionBookmarksChanged();
    }

    /// <summary>
    /// The return value tells the caller whether the wheel event was consumed. False lets it pass
    /// through to other handlers.
    /// </summary>
    public bool HandleMouseWheel(int delta, out string? slotNameToast)
    {
        slotNameToast = null;

        if (_isAutoCaptureRunning)
        {
            // Keep the running capture visible while the user scrolls over the region.
            return true;
        }

        // The wheel is ignored when the overlay is inactive, the selection is locked, the mode has
        // no bookmark slots, or there is no scroll movement.
        if (!IsActive ||
            !_isSelectionEditable ||
            !SupportsBookmarkSlots(_mode) ||
            delta == 0)
        {
            return false;
        }

        // While a recording is running, paused or finalizing, the wheel goes back to the caller so
        // the region cannot be switched mid-recording.
        if (IsRecordingMode(_mode) &&
            _recordingState is RecordingWorkflowState.Recording or RecordingWorkflowState.Paused or RecordingWorkflowState.Finalizing)
        {
            return false;
        }

        // Items can only be switched while hovering for a target or waiting for confirmation, not
        // mid-drag, mid-resize or while naming.
        if (_state is not (ScreenshotSessionState.SuggestingTarget or ScreenshotSessionState.PendingConfirmation))
        {
            return false;
        }

        // The item list is rebuilt lazily. If it is still empty afterwards, the event is consumed
        // with nothing to step through.
        if (_selectionWheelItems.Count == 0)
        {
            BuildSelectionWheelItems();
        }

        if (_selectionWheelItems.Count == 0)
        {
            return true;
        }

        // An index that is out of range, such as the -1 left by a reset, is replaced by the
        // default item before stepping.
        if (_selectionWheelSelectedIndex < 0 || _selectionWheelSelectedIndex >= _selectionWheelItems.Count)
        {
            SelectSelectionWheelDefaultItem();
        }

        var previousIndex = _selectionWheelSelectedIndex;
        // Positive delta (scrolling up) moves toward index 0, and negative delta moves toward the
        // last item. The magnitude is ignored, so each event moves exactly one step, and the index
        // is clamped rather than wrapped.
        if (delta > 0)
        {
            _selectionWheelSelectedIndex = Math.Max(0, _selectionWheelSelectedIndex - 1);
        }
        else
        {
            _selectionWheelSelectedIndex = Math.Min(_selectionWheelItems.Count - 1, _selectionWheelSelectedIndex + 1);
        }

        // At either end the index does not change. The event is still consumed, but the item is
        // not reapplied and nothing is redrawn.
        if (previousIndex == _selectionWheelSelectedIndex)
        {
            return true;
        }

        ApplySelectionWheelItem();
        UpdateVisuals();
        return true;
    }

    public string? GetCurrentBookmarkSlotLabel() => null;

    /// <summary>
    /// Locking the selection abandons any gesture in progress and closes the naming prompt.
    /// Unlocking only records the flag and redraws.
    /// </summary>
    public void SetSelectionEditable(bool editable)
    {
        if (_isSelectionEditable == editable)
        {
            return;
        }

        AppLogger.Info($"[ScreenshotTool] SetSelectionEditable {_isSelectionEditable} -> {editable} state={_state} mode={_mode}");
        _isSelectionEditable = editable;

        if (!_isSelectionEditable)
        {
            // Clearing the press and handle stops a later MouseMove or MouseUp from continuing a
            // gesture that began before the lock.
            _isPrimaryButtonDown = false;
            _activeResizeHandle = ScreenshotHandle.None;
            // A naming prompt in progress is cancelled, and the session returns to suggestion mode
            // with the wheel rebuilt and its default item selected.
            if (_state == ScreenshotSessionState.NamingSelection)
            {
                HideSaveSelectionNamePrompt(cancelled: true);
                _state = ScreenshotSessionState.SuggestingTarget;
                BuildSelectionWheelItems();
                SelectSelectionWheelDefaultItem();
            }

            // Typed keys no longer reach the bookmark name box once the selection is locked.
            if (_bookmarkNameTextBox.IsKeyboardFocusWithin)
            {
                Keyboard.ClearFocus();
            }

            // A move or resize in progress is settled into PendingConfirmation with the rectangle
            // it had reached.
            if (_state is ScreenshotSessionState.ResizingSelection or ScreenshotSessionState.MovingSelection)
            {
                _state = ScreenshotSessionState.PendingConfirmation;
            }
        }

        UpdateVisuals();
    }

    public void SetCaptureWireframeSuppressed(bool suppressed)
    {
        if (_isCaptureWireframeSuppressed == suppressed)
        {
            return;
        }

        _isCaptureWireframeSuppressed = suppressed;
        if (IsActive)
        {
            UpdateVisuals();
        }
    }

    public void SetCaptureSelectionPadding(int paddingPixels)
    {
        // Negative padding is clamped to zero, so -5 is stored as 0. A redraw happens only when
        // the stored value actually changes and the overlay is active.
        var normalizedPadding = Math.Max(0, paddingPixels);
        if (_captureSelectionPaddingPixels == normalizedPadding)
        {
            return;
        }

        _captureSelectionPaddingPixels = normalizedPadding;
        if (IsActive)
        {
            UpdateVisuals();
        }
    }

    public void SetActiveTool(QuickPen.App.Domain.DrawingTool tool)
    {
        // Only the Pointer tool sets this flag. Every other tool collapses to false, so switching
        // between two non-pointer tools does nothing.
        var pointerActive = tool == QuickPen.App.Domain.DrawingTool.Pointer;
        if (_isPointerToolActive == pointerActive)
        {
            return;
        }

        _isPointerToolActive = pointerActive;
        if (IsActive)
        {
            UpdateVisuals();
        }
    }

    /// <summary>
    /// Resets every session field for a new capture in the given mode and shows the layer. Values
    /// set earlier through SetCaptureWireframeSuppressed, SetCaptureSelectionPadding or
    /// SetSelectionEditable are overwritten, so callers must reapply them after Start.
    /// </summary>
    public void Start(ScreenshotMode mode)
    {
        AppLogger.Info($"[ScreenshotTool] Start begin mode={mode} editableBefore={_isSelectionEditable} stateBefore={_state}");
        // Any auto-capture left over from a previous session is stopped before the state it
        // depends on is reset.
        StopAutoCapture(true, true);
        _dragVisualUpdateTimer.Stop();
        _pendingDragVisualUpdate = false;
        _hasRenderedVisualSnapshot = false;
        InvalidateRecordingControlsLayoutCache();
        _mode = mode;
        // Start from suggestion-only state. We do not enter capture visuals (dim & selection)
        // until something has actionable material (e.g. a working window under the cursor).
        _state = ScreenshotSessionState.SuggestingTarget;
        _selectionGlobal = Rect.Empty;
        _suggestedGlobal = Rect.Empty;
        _activeSuggestion = null;
        // Two suggestion lists are captured once per session: top-level windows only, and windows
        // including their children. Holding Ctrl switches between them through
        // _suggestionGranularity. Modes without auto-suggestion get empty lists.
        _baseSuggestions = SupportsAutoSuggestion(mode)
            ? _windowSuggestionProvider.CaptureSuggestions(_currentProcessId, includeChildWindows: false)
            : Array.Empty<SelectionSuggestion>();
        _expandedSuggestions = SupportsAutoSuggestion(mode)
            ? _windowSuggestionProvider.CaptureSuggestions(_currentProcessId, includeChildWindows: true)
            : Array.Empty<SelectionSuggestion>();
        _suggestionGranularity = SuggestionGranularity.Base;
        _activeResizeHandle = ScreenshotHandle.None;
        _customDragActive = false;
        _lastPointerGlobal = CursorPoint();
        // The click anchor starts at the cursor so the first drag-distance check measures from a
        // real point.
        _pendingClickDownGlobal = _lastPointerGlobal;
        _pendingClickSuggestion = Rect.Empty;
        _pendingClickSuggestionProcessName = null;
        _pendingSuggestionClickArmed = false;
        _confirmedSelectionProcessName = null;
        _isPrimaryButtonDown = false;
        _recordingState = IsRecordingMode(mode) ? RecordingWorkflowState.ReadyToRecord : RecordingWorkflowState.Idle;
        _recordedDuration = TimeSpan.Zero;
        _recordingZoomLevel = VideoRecordingZoomLevel.Zoom1x;
        _recordingZoomFrameState = null;
        _recordingSpeed = 1.0f;
        _isRecordingSpeedRowExpanded = false;
        _recordingTimerText.Text = "00:00";
        _activeBookmarkSlot = 0;
        _pendingSaveSelectionRegion = null;
        _isBookmarkPreviewSelection = false;
        _isCaptureWireframeSuppressed = false;
        _captureSelectionPaddingPixels = 0;
        _isSelectionEditable = true;
        _pendingBookmarkCommit = null;
        _bookmarkNameTextBox.Text = string.Empty;
        BuildSelectionWheelItems();
        SelectSelectionWheelDefaultItem();
        HideSaveSelectionNamePrompt(cancelled: true);
        _layer.Visibility = Visibility.Visible;
        _layer.IsHitTestVisible = true;
        // All four mask rectangles are emptied before the first UpdateVisuals, so nothing from a
        // previous session is drawn.
        SetMaskRect(_maskTop, Rect.Empty);
        SetMaskRect(_maskLeft, Rect.Empty);
        SetMaskRect(_maskRight, Rect.Empty);
        SetMaskRect(_maskBottom, Rect.Empty);
        // Resolving a suggestion at the current cursor lets a window be highlighted before the
        // first mouse move arrives.
        UpdateSuggestedSelection(_lastPointerGlobal);
        UpdateVisuals();
        AppLogger.Info($"[ScreenshotTool] Start ready mode={_mode} editable={_isSelectionEditable} state={_state}");
    }

    /// <summary>
    /// Unlike ResetToSuggestionState, which keeps the session open, this ends it. Suggestion lists
    /// and selection state are dropped, the layer is hidden, and CaptureCancelled is raised last.
    /// </summary>
    public void Cancel()
    {
        if (!IsActive)
        {
            return;
        }

        StopAutoCapture(true, true);
        _state = ScreenshotSessionState.Cancelled;
        _recordingState = RecordingWorkflowState.Cancelled;
        _recordingZoomFrameState = null;
        _isPrimaryButtonDown = false;
        _selectionGlobal = Rect.Empty;
        _suggestedGlobal = Rect.Empty;
        _activeSuggestion = null;
        _pendingClickSuggestionProcessName = null;
        _confirmedSelectionProcessName = null;
        _pendingSuggestionClickArmed = false;
        _baseSuggestions = Array.Empty<SelectionSuggestion>();
        _expandedSuggestions = Array.Empty<SelectionSuggestion>();
        _suggestionGranularity = SuggestionGranularity.Base;
        _pendingSaveSelectionRegion = null;
        _isBookmarkPreviewSelection = false;
        HideSaveSelectionNamePrompt(cancelled: true);
        Hide();
        CaptureCancelled?.Invoke();
    }

    /// <summary>
    /// Key handling is checked in a fixed order: the naming prompt, the auto-capture lock, zoom
    /// shortcuts, Shift and Ctrl, Escape, Delete, then Enter. Returning false leaves the key to the
    /// caller.
    /// </summary>
    public bool HandleKeyDown(Key key)
    {
        if (!IsActive)
        {
            return false;
        }

        // While naming, only Enter confirms and Escape cancels. All other keys return false.
        if (_state == ScreenshotSessionState.NamingSelection)
        {
            if (key == Key.Enter)
            {
                ConfirmSaveSelectionNamePrompt();
                return true;
            }

            if (key == Key.Escape)
            {
                CancelSaveSelectionNamePrompt();
                return true;
            }

            return false;
        }

        if (IsAutoCaptureUiLocked())
        {
            return false;
        }

        if (TryHandleVideoRecordingZoomShortcut(key))
        {
            return true;
        }

        // Shift shows the magnifier and Ctrl switches to child-window suggestions. Both still
        // return false, so the key keeps propagating, and HandleKeyUp reverses each one.
        if (IsShiftKey(key))
        {
            UpdateMagnifierVisual(true);
            return false;
        }

        if (IsControlKey(key))
        {
            TrySetSuggestionGranularity(SuggestionGranularity.WithChildWindows);
            return false;
        }


        if (key == Key.Escape)
        {
            // In OCR mode with a valid pending selection, and in recording modes that are ready or
            // recording, Escape is returned to the caller instead of cancelling the session.
            if (_mode == ScreenshotMode.Ocr &&
                _state == ScreenshotSessionState.PendingConfirmation &&
                ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal))
            {
                return false;
            }

            if (IsRecordingMode(_mode) &&
                _recordingState is RecordingWorkflowState.Recording or RecordingWorkflowState.Paused or RecordingWorkflowState.Finalizing or RecordingWorkflowState.ReadyToRecord)
            {
                return false;
            }

            Cancel();
            return true;
        }

        if (key == Key.Delete && CanDeletePendingSelection())
        {
            ResetToSuggestionState(_lastPointerGlobal);
            UpdateVisuals();
            return true;
        }

        // A selection under the minimum selection size does not start a recording and falls
        // through.
        if (IsRecordingMode(_mode) &&
            key == Key.Enter &&
            _recordingState == RecordingWorkflowState.ReadyToRecord &&
            ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal))
        {
            OnRecordingStartRequested();
            return true;
        }

        // Enter commits the selection clamped to the virtual desktop. If clamping leaves an
        // invalid rectangle, the key is consumed but the selection and state stay as they were.
        if (key == Key.Enter && ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal))
        {
            var selectionToCommit = ScreenshotSelectionMath.ClampToVirtualDesktop(_selectionGlobal);
            if (!ScreenshotSelectionMath.IsSelectionValid(selectionToCommit))
            {
                return true;
            }

            var region = ScreenshotSelectionMath.CreateRegionFromGlobalRect(selectionToCommit);
            TrackPendingBookmarkCommit(region);
            // The session moves to Processing and the overlay hides before the request is raised.
            _state = ScreenshotSessionState.Processing;
            Hide();

            // The request is raised from a 40 ms timer at Background priority rather than directly
            // after Hide. This gives the dispatcher time to process the hide before listeners
            // receive the region. The timer stops itself on its first tick, so it fires only once.
            var settleTimer = new DispatcherTimer(DispatcherPriority.Background, _layer.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(40)
            };
            settleTimer.Tick += (_, _) =>
            {
                settleTimer.Stop();
                // Quality is fixed at High and speed at 1.0. The process name comes from a
                // confirmed suggestion click, or is null after a custom drag.
                CaptureConfirmed?.Invoke(new ScreenshotCaptureRequest(
                    _mode,
                    region,
                    false,
                    false,
                    true,
                    false,
                    false,
                    VideoRecordingQuality.High,
                    1.0f,
                    _confirmedSelectionProcessName));
            };
            settleTimer.Start();
            return true;
        }

        return false;
    }

    public void HandleKeyUp(Key key)
    {
        if (!IsActive)
        {
            return;
        }

        if (IsShiftKey(key))
        {
            UpdateMagnifierVisual(false);
            return;
        }

        if (IsControlKey(key))
        {
            TrySetSuggestionGranularity(SuggestionGranularity.Base);
        }
    }

    /// <summary>
    /// Returns true when the press was used to start or arm a selection gesture. False leaves the
    /// click to the caller.
    /// </summary>
    public bool HandleMouseDown(Point pointInWindowDip, ModifierKeys modifiers)
    {
        if (!IsActive)
        {
            return false;
        }

        if (_state == ScreenshotSessionState.NamingSelection)
        {
            // While naming, a click outside the prompt cancels it. Every click is consumed either
            // way.
            if (!IsSaveSelectionNamePromptPoint(pointInWindowDip))
            {
                CancelSaveSelectionNamePrompt();
            }

            return true;
        }

        if (IsRecordingControlsPoint(pointInWindowDip))
        {
            return false;
        }

        if (IsRecordingMode(_mode) &&
            _recordingState is RecordingWorkflowState.Recording or RecordingWorkflowState.Paused or RecordingWorkflowState.Finalizing)
        {
            _isPrimaryButtonDown = false;
            return false;
        }

        var globalPoint = ResolveGlobalCapturePoint(pointInWindowDip);
        LogCaptureMapping("MouseDown", pointInWindowDip, globalPoint, _selectionGlobal);

        // The press and the drag anchors are recorded before the lock check. If the overlay is
        // locked, only the press flag is undone, and the anchors keep the new point.
        _isPrimaryButtonDown = true;
        _lastPointerGlobal = globalPoint;
        _dragStartGlobal = globalPoint;
        _dragCurrentGlobal = globalPoint;

        if (IsAutoCaptureUiLocked())
        {
            _isPrimaryButtonDown = false;
            return false;
        }

        if (_state == ScreenshotSessionState.PendingConfirmation &&
            ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal))
        {
            if (!_isSelectionEditable)
            {
                _isPrimaryButtonDown = false;
                return false;
            }

            // A hit inside the selection starts a move, and a hit on an edge handle starts a
            // resize. _resizeStartRect keeps the rectangle as it was at the press, and MouseMove
            // measures from it.
            var hit = HitTest(globalPoint);
            if (hit != ScreenshotHandle.None)
            {
                _resizeStartRect = _selectionGlobal;
                _activeResizeHandle = hit;
                _state = hit == ScreenshotHandle.Inside
                    ? ScreenshotSessionState.MovingSelection
                    : ScreenshotSessionState.ResizingSelection;
                _isBookmarkPreviewSelection = false;
                return true;
            }

            // A click outside the selection's handles leaves the selection unchanged. In OCR and
            // recording modes it additionally raises PendingSelectionBackgroundClicked.
            if (_mode == ScreenshotMode.Ocr || IsRecordingMode(_mode))
            {
                PendingSelectionBackgroundClicked?.Invoke();
            }

            _isPrimaryButtonDown = false;
            return false;
        }

        if (!_isSelectionEditable)
        {
            _isPrimaryButtonDown = false;
            return false;
        }

        // Arms a click by remembering the down point and the suggestion under it. Because
        // _isPrimaryButtonDown is already true, the UpdateSuggestedSelection call below clears the
        // live suggestion, so MouseUp relies on these saved copies.
        _pendingClickDownGlobal = globalPoint;
        _pendingClickSuggestion = _suggestedGlobal;
        _pendingClickSuggestionProcessName = _activeSuggestion?.ProcessName;
        _pendingSuggestionClickArmed = true;
        _customDragActive = false;
        _state = ScreenshotSessionState.SuggestingTarget;
        _isBookmarkPreviewSelection = false;
        UpdateSuggestedSelection(globalPoint);
        return true;
    }

    /// <summary>
    /// Returns whether the cursor is over something actionable: a renderable suggestion, a drag in
    /// progress, or a usable handle of a pending selection.
    /// </summary>
    public bool HandleMouseMove(Point pointInWindowDip, ModifierKeys modifiers, DrawingTool activeTool, bool isLeftPressed)
    {
        if (!IsActive)
        {
            return false;
        }

        var globalPoint = ResolveGlobalCapturePoint(pointInWindowDip);
        // isLeftPressed is checked alongside the stored flag, so a drag is still tracked when the
        // button state reported by the caller differs from the flag.
        if (_isPrimaryButtonDown || isLeftPressed)
        {
            LogCaptureMapping("MouseMoveDrag", pointInWindowDip, globalPoint, _selectionGlobal);
        }

        _lastPointerGlobal = globalPoint;
        _dragCurrentGlobal = globalPoint;

        // The wheel and the naming prompt follow the pointer on every move, even while
        // auto-capture locks the rest of the UI.
        UpdateSelectionWheelVisual();
        UpdateSaveSelectionNamePromptPosition();

        if (IsAutoCaptureUiLocked())
        {
            UpdateMagnifierVisual();
            QueueDragVisualUpdate();
            return false;
        }

        // Ctrl is re-read on every move, so the suggestion granularity follows the modifier even
        // if a key event was missed.
        TrySetSuggestionGranularity(modifiers.HasFlag(ModifierKeys.Control)
            ? SuggestionGranularity.WithChildWindows
            : SuggestionGranularity.Base);

        var hasValidSelection = true;

        switch (_state)
        {
            case ScreenshotSessionState.SuggestingTarget:
                if (!_isSelectionEditable)
                {
                    hasValidSelection = false;
                    break;
                }

                if (_isPrimaryButtonDown || isLeftPressed)
                {
                    if (!_customDragActive)
                    {
                        // A press becomes a drag only after moving at least 4 units from the down
                        // point. For example, a press at (100,100) moved to (103,100) is still a
                        // click, while (104,100) starts a drag anchored at the original down
                        // point.
                        var dragDistance = ScreenshotSelectionMath.Distance(_pendingClickDownGlobal, globalPoint);
                        if (dragDistance >= 4)
                        {
                            _customDragActive = true;
                            _state = ScreenshotSessionState.DraggingSelection;
                            _dragStartGlobal = _pendingClickDownGlobal;
                            _isBookmarkPreviewSelection = false;
                            _confirmedSelectionProcessName = null;
                            _selectionGlobal = BuildSelectionRect(_dragStartGlobal, globalPoint, modifiers, 1.0);
                            _suggestedGlobal = Rect.Empty;
                            _activeSuggestion = null;
                        }
                    }
                    else
                    {
                        _selectionGlobal = BuildSelectionRect(_dragStartGlobal, globalPoint, modifiers, 1.0);
                    }
                }
                else
                {
                    // Hovering with no button pressed clears any selection and re-resolves the
                    // suggestion. The return value then reflects whether that suggestion can be
                    // drawn.
                    _customDragActive = false;
                    _selectionGlobal = Rect.Empty;
                    UpdateSuggestedSelection(globalPoint);
                    hasValidSelection = ScreenshotSelectionMath.IsRenderableSelection(_suggestedGlobal);
                }
                break;
            case ScreenshotSessionState.DraggingSelection:
                if (!_isSelectionEditable)
                {
                    hasValidSelection = false;
                    break;
                }
                _selectionGlobal = BuildSelectionRect(_dragStartGlobal, globalPoint, modifiers, 1.0);
                break;
            // Resize and move are always computed from the rectangle and point captured at the
            // press, never from the previous move, so the steps do not accumulate.
            case ScreenshotSessionState.ResizingSelection:
                _selectionGlobal = ScreenshotSelectionMath.ResizeSelection(
                    _resizeStartRect,
                    _activeResizeHandle,
                    _dragStartGlobal,
                    globalPoint,
                    modifiers);
                break;
            case ScreenshotSessionState.MovingSelection:
                _selectionGlobal = ScreenshotSelectionMath.MoveSelection(_resizeStartRect, _dragStartGlobal, globalPoint);
                break;
            case ScreenshotSessionState.PendingConfirmation:
                _suggestedGlobal = Rect.Empty;
                _activeSuggestion = null;
                var handle = HitTest(globalPoint);
                // Over a pending selection, edge handles always count as actionable. The Inside
                // area counts only while the selection is editable.
                hasValidSelection = handle != ScreenshotHandle.None && (_isSelectionEditable || handle != ScreenshotHandle.Inside);
                break;
        }

        UpdateMagnifierVisual();
        // While the shape is changing, the redraw is queued rather than done at once. In
        // suggestion mode it is done at once, and in other states this method does not redraw.
        if (IsSelectionShapeChanging())
        {
            QueueDragVisualUpdate();
        }
        else if (_state == ScreenshotSessionState.SuggestingTarget)
        {
            UpdateVisuals();
        }
        return hasValidSelection;
    }

    public bool HandleMouseUp(Point pointInWindowDip, ModifierKeys modifiers)
    {
        if (!IsActive)
        {
            return false;
        }

        var globalPoint = ResolveGlobalCapturePoint(pointInWindowDip);
        LogCaptureMapping("MouseUp", pointInWindowDip, globalPoint, _selectionGlobal);

        // The press flag is cleared before the lock check so a locked overlay never keeps a button
        // stuck down.
        _isPrimaryButtonDown = false;
        if (IsAutoCaptureUiLocked())
        {
            return false;
        }

        var handled = false;

        switch (_state)
        {
            case ScreenshotSessionState.DraggingSelection:
                if (ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal))
                {
                    // When the save-new-selection wheel item is active, a finished drag opens the
                    // naming prompt instead of reaching pending confirmation.
                    if (IsSaveNewSelectionItemActive())
                    {
                        var saveSelection = ScreenshotSelectionMath.ClampToVirtualDesktop(_selectionGlobal);
                        if (!ScreenshotSelectionMath.IsSelectionValid(saveSelection))
                        {
                            ResetToSuggestionState(globalPoint);
                            handled = true;
                            break;
                        }

                        // With no MaxSavedSelectionsProvider there is no limit. For example, with
                        // a provider returning 5 and five fixed slots already filled,
                        // SavedSelectionLimitReached is raised and the drag is discarded.
                        if (MaxSavedSelectionsProvider is { } maxSaved && _fixedBookmarks.Count >= maxSaved())
                        {
                            SavedSelectionLimitReached?.Invoke();
                            ResetToSuggestionState(globalPoint);
                            handled = true;
                            break;
                        }

                        var saveRegion = ScreenshotSelectionMath.CreateRegionFromGlobalRect(saveSelection);
                        ShowSaveSelectionNamePrompt(saveRegion);
                        handled = true;
                        break;
                    }

                    // A custom drag has no source window, so the confirmed process name is
                    // cleared.
                    _state = ScreenshotSessionState.PendingConfirmation;
                    _confirmedSelectionProcessName = null;
                    TrackPendingBookmarkCommitFromCurrentSelection();
                    // Recording modes wait for Enter or their controls. OCR confirms straight
                    // away, and the other modes wait for Enter.
                    if (IsRecordingMode(_mode))
                    {
                        _recordingState = RecordingWorkflowState.ReadyToRecord;
                        SelectionPendingConfirmationReached?.Invoke();
                        handled = true;
                        break;
                    }

                    if (_mode == ScreenshotMode.Ocr)
                    {
                        ConfirmCurrentSelection(false);
                        SelectionPendingConfirmationReached?.Invoke();
                        handled = true;
                        break;
                    }

                    SelectionPendingConfirmationReached?.Invoke();
                }
                else
                {
                    // A drag too small to be valid falls back to suggestion mode as if no drag had
                    // happened.
                    ResetToSuggestionState(globalPoint);
                }

                handled = true;
                break;
            case ScreenshotSessionState.SuggestingTarget:
                handled = TryConfirmSuggestionFromClick(globalPoint);
                break;
            case ScreenshotSessionState.ResizingSelection:
            case ScreenshotSessionState.MovingSelection:
                _state = ScreenshotSessionState.PendingConfirmation;
                _activeResizeHandle = ScreenshotHandle.None;
                TrackPendingBookmarkCommitFromCurrentSelection();
                handled = true;
                break;
        }

        // After an unhandled release the button is up, so UpdateSuggestedSelection is no longer
        // blocked and can show the suggestion under the pointer again.
        if (_state == ScreenshotSessionState.SuggestingTarget && !handled)
        {
            UpdateSuggestedSelection(globalPoint);
        }

        // The armed click is cleared on every release, so a later release without a new press
        // cannot confirm anything.
        _pendingSuggestionClickArmed = false;
        UpdateVisuals();
        return handled;
    }

    private bool TryConfirmSuggestionFromClick(Point releaseGlobal)
    {
        // A click confirms a suggestion only if the pointer moved no more than 4 units between
        // press and release and no custom drag started.
        if (!SupportsAutoSuggestion(_mode) ||
            IsSaveNewSelectionItemActive() ||
            !_pendingSuggestionClickArmed ||
            !_isSelectionEditable ||
            _customDragActive ||
            ScreenshotSelectionMath.Distance(_pendingClickDownGlobal, releaseGlobal) > 4)
        {
            return false;
        }

        // The suggestion saved at the press is preferred over the one under the release point. The
        // process name is taken from the same source as the rectangle.
        var usePending = ScreenshotSelectionMath.IsSelectionValid(_pendingClickSuggestion);
        var target = usePending ? _pendingClickSuggestion : _suggestedGlobal;
        if (!ScreenshotSelectionMath.IsSelectionValid(target))
        {
            return false;
        }

        _selectionGlobal = ScreenshotSelectionMath.NormalizeRect(target);
        _suggestedGlobal = Rect.Empty;
        _confirmedSelectionProcessName = usePending
            ? _pendingClickSuggestionProcessName
            : _activeSuggestion?.ProcessName;
        _activeSuggestion = null;
        _state = ScreenshotSessionState.PendingConfirmation;
        _isBookmarkPreviewSelection = false;
        if (IsRecordingMode(_mode))
        {
            _recordingState = RecordingWorkflowState.ReadyToRecord;
        }
        SelectionPendingConfirmationReached?.Invoke();
        return true;
    }

    /// <summary>
    /// Returns to hovering without ending the session. Auto-capture is stopped with both arguments
    /// false, whereas Start and Cancel pass true. The pointer becomes the new click anchor, and
    /// recording modes go back to ready.
    /// </summary>
    private void ResetToSuggestionState(Point globalPointer)
    {
        StopAutoCapture(false, false);
        _selectionGlobal = Rect.Empty;
        _suggestedGlobal = Rect.Empty;
        _activeSuggestion = null;
        _activeResizeHandle = ScreenshotHandle.None;
        _isBookmarkPreviewSelection = false;
        _customDragActive = false;
        _pendingSaveSelectionRegion = null;
        _state = ScreenshotSessionState.SuggestingTarget;
        _recordingState = IsRecordingMode(_mode) ? RecordingWorkflowState.ReadyToRecord : RecordingWorkflowState.Idle;
        _pendingClickDownGlobal = globalPointer;
        _pendingClickSuggestion = Rect.Empty;
        _pendingClickSuggestionProcessName = null;
        _pendingSuggestionClickArmed = false;
        _confirmedSelectionProcessName = null;
        UpdateSuggestedSelection(globalPointer);
    }

    private void UpdateSuggestedSelection(Point globalPointer)
    {
        // No suggestion is shown while the mode lacks auto-suggestion, the state is not
        // SuggestingTarget, the selection is locked, a custom drag is active, or the button is
        // down.
        if (!SupportsAutoSuggestion(_mode) ||
            _state != ScreenshotSessionState.SuggestingTarget ||
            !_isSelectionEditable ||
            _customDragActive ||
            _isPrimaryButtonDown)
        {
            _suggestedGlobal = Rect.Empty;
            _activeSuggestion = null;
            return;
        }

        // The candidates come from the base or the child-window list, depending on the current
        // granularity.
        var candidates = GetActiveSuggestions();
        if (SelectionSuggestionResolver.TryResolve(globalPointer, candidates, out var suggestion))
        {
            // If the resolved suggestion equals the active one, the existing object is kept and
            // only its bounds are refreshed. Otherwise the new suggestion replaces it.
            if (_activeSuggestion is { } existing && existing.Equals(suggestion))
            {
                _suggestedGlobal = suggestion.ScreenBounds;
                return;
            }

            _activeSuggestion = suggestion;
            _suggestedGlobal = suggestion.ScreenBounds;
            return;
        }

        _activeSuggestion = null;
        _suggestedGlobal = Rect.Empty;
    }
}
