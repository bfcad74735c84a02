/*
 * Keeps fixed bookmarks in the _fixedBookmarks map, keyed by slot, and recent ones in the
 * _recentBookmarks list. It converts entries to and from persisted snapshots, which also record
 * the monitor the region lies on. After any change it rebuilds the wheel items and raises
 * CaptureSelectionBookmarksChanged. Saving runs through a prompt: ShowSaveSelectionNamePrompt
 * stores the region and enters NamingSelection, and Confirm or Cancel close it again.
 * _activeBookmarkSlot ties the name box, deletion and the pending commit to the recalled slot, and
 * 0 matches no slot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuickPen.App.Domain;
using QuickPen.App.Localization;

namespace QuickPen.App.Overlay;

/// <summary>
/// Saved capture selections (bookmarks): fixed slots 1..SelectionWheelMaxSavedCount, the recent
/// list (slots -1..-3), the selection wheel that recalls them and the prompt that names a new one.
/// </summary>
internal sealed partial class ScreenshotToolController
{
    /// <summary>
    /// NormalizeBookmarkName trims names and cuts them to this many characters, so typed names and
    /// loaded snapshots share one limit.
    /// </summary>
    private const int BookmarkNameMaxLength = 48;
    /// <summary>
    /// Space between the region's bottom edge and the prompt, in the canvas's local units.
    /// </summary>
    private const double SaveSelectionNamePromptGap = 8;

    private readonly partial record struct CaptureBookmarkEntry(string Name, ScreenshotRegion Rect);

    /// <summary>
    /// Null becomes empty, and a whitespace-only name becomes empty, which callers treat as blank.
    /// For example, a 60-character name keeps its first 48 characters after trimming.
    /// </summary>
    private static string NormalizeBookmarkName(string? name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        return trimmed.Length > BookmarkNameMaxLength ? trimmed[..BookmarkNameMaxLength] : trimmed;
    }

    /// <summary>
    /// Every entry is built here, so a stored name is never longer than BookmarkNameMaxLength.
    /// </summary>
    private static CaptureBookmarkEntry CreateBookmarkEntry(ScreenshotRegion region, string name) =>
        new(NormalizeBookmarkName(name), region);

    /// <summary>
    /// A stored bookmark without a positive size is refused.
    /// </summary>
    private static bool TryCreateBookmarkEntry(CaptureSelectionBookmarkSnapshot? snapshot, out CaptureBookmarkEntry entry)
    {
        // The out value must be assigned before the early false return.
        entry = default;
        // A null snapshot and a null Rect also fail here, as do width 0 with height 100.
        if (snapshot?.Rect is not { Width: > 0, Height: > 0 } rect)
        {
            return false;
        }

        // Only the rect and name are read, and the snapshot's monitor data is ignored. A null Name
        // becomes an empty string.
        entry = CreateBookmarkEntry(new ScreenshotRegion(rect.X, rect.Y, rect.Width, rect.Height), snapshot.Name);
        return true;
    }

    /// <summary>
    /// Screen.FromRectangle picks the display holding the largest part of the region, and that
    /// display's bounds and work area are stored with it.
    /// </summary>
    private static CaptureSelectionBookmarkSnapshot ToSnapshot(CaptureBookmarkEntry entry)
    {
        var screen = System.Windows.Forms.Screen.FromRectangle(new System.Drawing.Rectangle(entry.Rect.X, entry.Rect.Y, entry.Rect.Width, entry.Rect.Height));
        return new CaptureSelectionBookmarkSnapshot
        {
            Name = entry.Name,
            Rect = new CaptureSelectionRectSnapshot { X = entry.Rect.X, Y = entry.Rect.Y, Width = entry.Rect.Width, Height = entry.Rect.Height },
            Monitor = new CaptureSelectionMonitorSnapshot
            {
                DeviceName = screen.DeviceName,
                Bounds = ToRectSnapshot(screen.Bounds),
                WorkArea = ToRectSnapshot(screen.WorkingArea),
                IsPrimary = screen.Primary
            }
        };
    }

    private static CaptureSelectionRectSnapshot ToRectSnapshot(System.Drawing.Rectangle rect) =>
        new() { X = rect.X, Y = rect.Y, Width = rect.Width, Height = rect.Height };

    /// <summary>
    /// Keeps global screen pixels; ToLocalRect maps the result into the window.
    /// </summary>
    private static Rect ToRect(ScreenshotRegion region) => new(region.X, region.Y, region.Width, region.Height);

    private void RaiseCaptureSelectionBookmarksChanged() => CaptureSelectionBookmarksChanged?.Invoke();

    /// <summary>
    /// Slot 1 and up is a fixed bookmark, -1 the newest recent selection and -3 the oldest.
    /// </summary>
    private bool TryGetSlotEntry(int slot, out CaptureBookmarkEntry entry)
    {
        // Slot 2 is a dictionary lookup, and a missing key yields false with a default entry.
        if (slot >= 1)
        {
            return _fixedBookmarks.TryGetValue(slot, out entry);
        }

        // Slot -1 maps to index 0 and -3 to index 2. Slot 0 gives -1 but fails the slot < 0 test.
        var recentIndex = -slot - 1;
        // With only two recent entries, slot -3 gives index 2 and fails.
        if (slot < 0 && recentIndex < _recentBookmarks.Count)
        {
            entry = _recentBookmarks[recentIndex];
            return true;
        }

        entry = default;
        return false;
    }

    /// <summary>
    /// Recent slots share a localized generic label. Fixed slot 2 shows "#2", the same default that
    /// Confirm gives an unnamed save.
    /// </summary>
    private string ResolveBookmarkNamePlaceholder() =>
        _activeBookmarkSlot < 0
            ? AppLocalization.Current.Get("screenshot.last_selection")
            : $"#{_activeBookmarkSlot}";

    /// <summary>
    /// Remembers the region being captured, with the slot it was recalled from and that slot's
    /// name, for CompleteCaptureSelectionWorkflow.
    /// </summary>
    private void TrackPendingBookmarkCommit(ScreenshotRegion region)
    {
        // The name is empty when no slot is active or the slot no longer exists.
        var name = _activeBookmarkSlot != 0 && TryGetSlotEntry(_activeBookmarkSlot, out var entry) ? entry.Name : string.Empty;
        _pendingBookmarkCommit = new PendingBookmarkCommit(_activeBookmarkSlot, region, name);
    }

    private void TrackPendingBookmarkCommitFromCurrentSelection()
    {
        // Clamping keeps only the on-desktop part of the selection. If the result is not valid,
        // the earlier pending commit stays unchanged.
        var clamped = ScreenshotSelectionMath.ClampToVirtualDesktop(_selectionGlobal);
        if (clamped.IsSelectionValid())
        {
            TrackPendingBookmarkCommit(ScreenshotSelectionMath.CreateRegionFromGlobalRect(clamped));
        }
    }

    private void OnBookmarkDeleteRequested()
    {
        // Only fixed slots can be deleted. A recent slot, no slot or an already removed slot does
        // nothing and raises no event.
        if (_activeBookmarkSlot < 1 || !_fixedBookmarks.Remove(_activeBookmarkSlot))
        {
            return;
        }

        // Cleared so CompleteCaptureSelectionWorkflow does not act on a region tied to the removed
        // slot.
        _pendingBookmarkCommit = null;
        // The wheel is rebuilt before the default item is selected, because removing a slot shifts
        // the item indices.
        BuildSelectionWheelItems();
        SelectSelectionWheelDefaultItem();
        ResetToSuggestionState(_lastPointerGlobal);
        RaiseCaptureSelectionBookmarksChanged();
        UpdateVisuals();
    }

    /// <summary>
    /// Selecting everything lets typing replace the whole name.
    /// </summary>
    private void OnBookmarkNameGotFocus() => _bookmarkNameTextBox.SelectAll();

    /// <summary>
    /// Leaving the name box renames the recalled fixed bookmark; a blank name keeps the old one.
    /// </summary>
    private void OnBookmarkNameLostFocus()
    {
        // Normalizing before the comparison makes " Foo " equal a stored "Foo", so no change is
        // raised.
        var name = NormalizeBookmarkName(_bookmarkNameTextBox.Text);
        if (_activeBookmarkSlot < 1 ||
            string.IsNullOrWhiteSpace(name) ||
            !_fixedBookmarks.TryGetValue(_activeBookmarkSlot, out var entry) ||
            entry.Name == name)
        {
            return;
        }

        // The with expression keeps the entry's Rect and replaces only its name.
        _fixedBookmarks[_activeBookmarkSlot] = entry with { Name = name };
        BuildSelectionWheelItems();
        RaiseCaptureSelectionBookmarksChanged();
    }

    private void ShowSaveSelectionNamePrompt(ScreenshotRegion region)
    {
        // The region is held until confirm or cancel, and UpdateSaveSelectionNamePromptPosition
        // reads it.
        _pendingSaveSelectionRegion = region;
        // Leaving SuggestingTarget hides the wheel, because UpdateSelectionWheelVisual requires
        // that state.
        _state = ScreenshotSessionState.NamingSelection;
        _saveSelectionNamePromptTitle.Text = AppLocalization.Current.Get("screenshot.name_selection");
        _saveSelectionNameTextBox.Text = string.Empty;
        _saveSelectionNamePromptPanel.Visibility = Visibility.Visible;
        // This runs after the panel is made visible, since the positioning method returns early
        // while the panel is hidden.
        UpdateSaveSelectionNamePromptPosition();
        UpdateVisuals();
        // Focus is queued through the dispatcher so it runs after the current handler, once the
        // newly visible box can take focus.
        _saveSelectionNameTextBox.Dispatcher.BeginInvoke(() =>
        {
            _saveSelectionNameTextBox.Focus();
            Keyboard.Focus(_saveSelectionNameTextBox);
        });
    }

    private void HideSaveSelectionNamePrompt(bool cancelled)
    {
        _saveSelectionNamePromptPanel.Visibility = Visibility.Collapsed;
        if (cancelled)
        {
            // On confirm the region survives here, and ConfirmSaveSelectionNamePrompt clears it
            // after storing the entry.
            _pendingSaveSelectionRegion = null;
        }

        // Focus is cleared only when the box holds it, so focus elsewhere is left alone.
        if (_saveSelectionNameTextBox.IsKeyboardFocusWithin)
        {
            Keyboard.ClearFocus();
        }
    }

    /// <summary>
    /// Stores the region under the first free fixed slot with the typed name (or "#slot"), then
    /// recalls it as the pending selection.
    /// </summary>
    private void ConfirmSaveSelectionNamePrompt()
    {
        // A prompt without a region is handled as a cancel.
        if (_pendingSaveSelectionRegion is not { } region)
        {
            CancelSaveSelectionNamePrompt();
            return;
        }

        // FirstOrDefault gives 0, the int default, when every slot is taken. For example, with
        // slots 1, 2 and 4 used, it returns 3.
        var slot = Enumerable.Range(1, SelectionWheelMaxSavedCount).FirstOrDefault(candidate => !_fixedBookmarks.ContainsKey(candidate));
        if (slot == 0)
        {
            CancelSaveSelectionNamePrompt();
            // Raised after cancelling, so the prompt is already closed and the suggestion state
            // restored.
            SavedSelectionLimitReached?.Invoke();
            return;
        }

        var name = NormalizeBookmarkName(_saveSelectionNameTextBox.Text);
        // A blank name in slot 3 is saved as "#3".
        _fixedBookmarks[slot] = CreateBookmarkEntry(region, string.IsNullOrWhiteSpace(name) ? $"#{slot}" : name);
        HideSaveSelectionNamePrompt(cancelled: false);
        _pendingSaveSelectionRegion = null;
        BuildSelectionWheelItems();
        // The new item is found in the rebuilt list so ApplySelectionWheelItem recalls the region
        // that was just saved.
        _selectionWheelSelectedIndex = _selectionWheelItems.FindIndex(item => item.Kind == SelectionWheelItemKind.Saved && item.Slot == slot);
        ApplySelectionWheelItem();
        RaiseCaptureSelectionBookmarksChanged();
        UpdateVisuals();
    }

    /// <summary>
    /// Used by Escape, by a missing region and by full slots, and restores suggesting at the last
    /// pointer position.
    /// </summary>
    private void CancelSaveSelectionNamePrompt()
    {
        HideSaveSelectionNamePrompt(cancelled: true);
        BuildSelectionWheelItems();
        SelectSelectionWheelDefaultItem();
        ResetToSuggestionState(_lastPointerGlobal);
        UpdateVisuals();
    }

    private void OnSaveSelectionNamePromptKeyDown(object sender, KeyEventArgs e)
    {
        // Setting Handled stops the Enter or Escape routed event from reaching further handlers.
        if (e.Key == Key.Enter)
        {
            ConfirmSaveSelectionNamePrompt();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CancelSaveSelectionNamePrompt();
            e.Handled = true;
        }
    }

    private bool IsSaveSelectionNamePromptPoint(Point pointInWindowDip)
    {
        if (_saveSelectionNamePromptPanel.Visibility != Visibility.Visible)
        {
            return false;
        }

        // The prompt's bounds come from its canvas position and rendered size, in the same window
        // units as the point.
        var bounds = new Rect(
            Canvas.GetLeft(_saveSelectionNamePromptPanel),
            Canvas.GetTop(_saveSelectionNamePromptPanel),
            _saveSelectionNamePromptPanel.ActualWidth,
            _saveSelectionNamePromptPanel.ActualHeight);
        return bounds.Contains(pointInWindowDip);
    }

    /// <summary>
    /// Keeps the name prompt just below the region being named.
    /// </summary>
    private void UpdateSaveSelectionNamePromptPosition()
    {
        if (_saveSelectionNamePromptPanel.Visibility != Visibility.Visible || _pendingSaveSelectionRegion is not { } region)
        {
            return;
        }

        // An empty local rect leaves the prompt where it was.
        var local = ToLocalRect(ToRect(region));
        if (local.IsEmpty)
        {
            return;
        }

        Canvas.SetLeft(_saveSelectionNamePromptPanel, local.Left);
        // The prompt's left edge aligns with the region's left edge, and its top sits the gap
        // below the region's bottom.
        Canvas.SetTop(_saveSelectionNamePromptPanel, local.Bottom + SaveSelectionNamePromptGap);
    }

    /// <summary>
    /// While a target is being picked, shows the wheel beside the pointer: the chosen item in the
    /// middle row, its neighbours above and below, fainter with distance.
    /// </summary>
    private void UpdateSelectionWheelVisual()
    {
        // At least two items are needed, since a single item gives nothing to switch to.
        var show = IsActive &&
                   _state == ScreenshotSessionState.SuggestingTarget &&
                   SupportsBookmarkSlots(_mode) &&
                   _selectionWheelItems.Count > 1 &&
                   !IsAutoCaptureUiLocked();
        if (!show)
        {
            _selectionWheelPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // The signature is the selected index plus every label, such as "1|A|B|C". Rows are
        // rebuilt only when it changes, and pointer moves only reposition the panel.
        var signature = $"{_selectionWheelSelectedIndex}|{string.Join("|", _selectionWheelItems.Select(item => item.Label))}";
        if (!_selectionWheelVisualInitialized || signature != _selectionWheelRenderSignature)
        {
            // The center row shows the selected item, and a row k rows above shows the index k
            // lower. Near the start of the list, upper rows fall below 0 and are hidden.
            for (var row = 0; row < SelectionWheelMaxVisibleItems; row++)
            {
                var index = _selectionWheelSelectedIndex + (row - SelectionWheelCenterRow);
                var visible = index >= 0 && index < _selectionWheelItems.Count;
                var distance = Math.Abs(row - SelectionWheelCenterRow);
                // Hidden, unlike Collapsed, keeps each row's space, so the rows stay at fixed
                // positions.
                _selectionWheelRows[row].Visibility = visible ? Visibility.Visible : Visibility.Hidden;
                // Distance 1 gives 0.55 opacity and distance 2 gives 0.35, while the center stays
                // at 1.
                _selectionWheelRows[row].Opacity = distance == 0 ? 1 : 0.75 - (0.2 * distance);
                _selectionWheelRows[row].Background = distance == 0
                    ? new SolidColorBrush(Color.FromArgb(0x66, 0x58, 0xA6, 0xFF))
                    : Brushes.Transparent;
                // Only the center row is enlarged, by 8%.
                _selectionWheelRowScale[row].ScaleX = _selectionWheelRowScale[row].ScaleY = distance == 0 ? 1.08 : 1;
                // Each row is offset by its index times the spacing, whether or not it is visible.
                _selectionWheelRowTranslate[row].Y = row * SelectionWheelItemSpacing;
                _selectionWheelRowText[row].Text = visible ? _selectionWheelItems[index].Label : string.Empty;
            }

            _selectionWheelRenderSignature = signature;
            _selectionWheelVisualInitialized = true;
        }

        // The panel is centered vertically on the pointer using ActualHeight from the last layout
        // pass.
        var pointer = ToLocalPoint(_lastPointerGlobal);
        _selectionWheelPanel.Visibility = Visibility.Visible;
        Canvas.SetLeft(_selectionWheelPanel, pointer.X + SelectionWheelOffsetX);
        Canvas.SetTop(_selectionWheelPanel, pointer.Y - (_selectionWheelPanel.ActualHeight / 2));
    }
}
