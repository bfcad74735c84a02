/*
 * Drives the recording toolbar and the selection wheel on the screenshot overlay. Each handler
 * first checks _mode, _recordingState and sometimes the auto-capture lock or the
 * pending-confirmation UI. It then changes controller fields, raises an event for the host and
 * calls UpdateVisuals or a narrower style refresh. The primary and secondary buttons branch
 * between confirming a still capture and starting or cancelling a recording. The selection wheel
 * works in two steps: BuildSelectionWheelItems rebuilds the item list and keeps the selected index
 * usable, and ApplySelectionWheelItem either resets to suggestion mode or loads a bookmarked
 * rectangle into pending confirmation. The Create and Initialize methods build the WPF elements
 * that these handlers later show and update.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using QuickPen.App.Domain;
using QuickPen.App.Localization;
using QuickPen.App.Overlay.Recording;
using SharpVectors.Renderers.Wpf;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace QuickPen.App.Overlay;

internal sealed partial class ScreenshotToolController
{
    private void LogCaptureMapping(string stage, Point localDip, Point globalPx, Rect currentSelectionGlobal)
    {
    }

    private static void LogRegionCommit(string stage, Rect clamped, ScreenshotRegion region)
    {
    }

    /// <summary>
    /// Returns a global pixel point for capture. It prefers the live cursor position from the
    /// native call; when that call fails, it converts the given window DIP point through the
    /// _windowDipToGlobalPixels delegate.
    /// </summary>
    private Point ResolveGlobalCapturePoint(Point fallbackWindowDip)
    {
        if (NativeMethods.TryGetCursorPosition(out var cursorPixels))
        {
            return cursorPixels;
        }

        return _windowDipToGlobalPixels(fallbackWindowDip);
    }

    /// <summary>
    /// Acts only while Recording or Paused, so a second stop request during Finalizing is ignored.
    /// The state changes and UpdateVisuals runs before RecordingStopRequested is raised, so the
    /// toolbar already shows Finalizing when subscribers handle the stop.
    /// </summary>
    private void OnRecordingStopRequested()
    {
        if (_recordingState is not (RecordingWorkflowState.Recording or RecordingWorkflowState.Paused))
        {
            return;
        }

        _recordingState = RecordingWorkflowState.Finalizing;
        UpdateVisuals();
        RecordingStopRequested?.Invoke();
    }

    /// <summary>
    /// Cursor capture can be toggled in any recording mode while ReadyToRecord, Recording or
    /// Paused. Subscribers receive the new flag value before the visuals refresh.
    /// </summary>
    private void OnRecordingCaptureCursorToggleRequested()
    {
        if (!IsRecordingMode(_mode) ||
            _recordingState is not (RecordingWorkflowState.ReadyToRecord or RecordingWorkflowState.Recording or RecordingWorkflowState.Paused))
        {
            return;
        }

        _isRecordingCursorCaptureEnabled = !_isRecordingCursorCaptureEnabled;
        RecordingCursorCaptureToggled?.Invoke(_isRecordingCursorCaptureEnabled);
        UpdateVisuals();
    }

    /// <summary>
    /// Same gate as the cursor toggle, plus _mode must be Video, so system audio cannot be changed
    /// in any other mode.
    /// </summary>
    private void OnRecordingCaptureAudioToggleRequested()
    {
        if (!IsRecordingMode(_mode) ||
            _mode != ScreenshotMode.Video ||
            _recordingState is not (RecordingWorkflowState.ReadyToRecord or RecordingWorkflowState.Recording or RecordingWorkflowState.Paused))
        {
            return;
        }

        _isRecordingSystemAudioCaptureEnabled = !_isRecordingSystemAudioCaptureEnabled;
        RecordingSystemAudioCaptureToggled?.Invoke(_isRecordingSystemAudioCaptureEnabled);
        UpdateVisuals();
    }

    /// <summary>
    /// Microphone capture uses the same Video-only gate as system audio and follows the same order:
    /// flip the flag, notify, refresh.
    /// </summary>
    private void OnRecordingCaptureMicrophoneToggleRequested()
    {
        if (!IsRecordingMode(_mode) ||
            _mode != ScreenshotMode.Video ||
            _recordingState is not (RecordingWorkflowState.ReadyToRecord or RecordingWorkflowState.Recording or RecordingWorkflowState.Paused))
        {
            return;
        }

        _isRecordingMicrophoneCaptureEnabled = !_isRecordingMicrophoneCaptureEnabled;
        RecordingMicrophoneCaptureToggled?.Invoke(_isRecordingMicrophoneCaptureEnabled);
        UpdateVisuals();
    }


    /// <summary>
    /// No recording state is checked here, so quality can change even while a recording is running.
    /// It cycles Low to Mid to High and back to Low; any other value falls through to Low.
    /// </summary>
    private void OnRecordingVideoQualityToggleRequested()
    {
        if (!IsRecordingMode(_mode) || _mode != ScreenshotMode.Video)
        {
            return;
        }

        _recordingVideoQuality = _recordingVideoQuality switch
        {
            VideoRecordingQuality.Low => VideoRecordingQuality.Mid,
            VideoRecordingQuality.Mid => VideoRecordingQuality.High,
            _ => VideoRecordingQuality.Low
        };

        RecordingVideoQualityChanged?.Invoke(_recordingVideoQuality);
        UpdateVisuals();
    }

    /// <summary>
    /// Only opens or closes the speed picker row. The chosen speed is unchanged until
    /// OnRecordingSpeedSelected runs.
    /// </summary>
    private void OnRecordingSpeedButtonRequested()
    {
        if (!CanEditRecordingSpeed())
        {
            return;
        }

        _isRecordingSpeedRowExpanded = !_isRecordingSpeedRowExpanded;
        UpdateVisuals();
    }

    /// <summary>
    /// Stores the normalized multiplier and collapses the row. The host is told only while
    /// Recording or Paused; in ReadyToRecord the value is just kept in _recordingSpeed for later
    /// use.
    /// </summary>
    private void OnRecordingSpeedSelected(float multiplier)
    {
        if (!CanEditRecordingSpeed())
        {
            return;
        }

        var normalized = RecordingSpeed.Normalize(multiplier);
        _recordingSpeed = normalized;
        _isRecordingSpeedRowExpanded = false;
        if (_recordingState is RecordingWorkflowState.Recording or RecordingWorkflowState.Paused)
        {
            RecordingSpeedMultiplierRequested?.Invoke(normalized);
        }

        UpdateVisuals();
    }

    /// <summary>
    /// True in a recording mode while ReadyToRecord, Recording or Paused. It is false in Idle and
    /// Finalizing, so speed cannot change once stopping has begun.
    /// </summary>
    private bool CanEditRecordingSpeed() =>
        IsRecordingMode(_mode) &&
        _recordingState is RecordingWorkflowState.ReadyToRecord or RecordingWorkflowState.Recording or RecordingWorkflowState.Paused;

    /// <summary>
    /// Has no state guard; the cancel event is raised every time this is called.
    /// </summary>
    private void OnRecordingCancelRequested()
    {
        RecordingCancelRequested?.Invoke();
    }

    /// <summary>
    /// Zoom applies only in Video mode while Recording or Paused. Only the four zoom buttons are
    /// restyled, not the whole UI, and they are restyled before subscribers hear the new level.
    /// </summary>
    private void OnRecordingZoomLevelRequested(VideoRecordingZoomLevel zoomLevel)
    {
        if (_mode != ScreenshotMode.Video ||
            _recordingState is not (RecordingWorkflowState.Recording or RecordingWorkflowState.Paused))
        {
            return;
        }

        _recordingZoomLevel = zoomLevel;
        UpdateRecordingZoomButtonStyles();
        RecordingZoomLevelRequested?.Invoke(zoomLevel);
    }

    /// <summary>
    /// Returns true only when it used the key. Keys are ignored when focus is in a TextBox, so
    /// typing in the bookmark name box is not taken over. Modifiers must be exactly Ctrl+Shift, so
    /// an added Alt is rejected. Example: Ctrl+Shift+NumPad3 gives Zoom3x and true; Ctrl+Shift+5
    /// maps to null and gives false.
    /// </summary>
    private bool TryHandleVideoRecordingZoomShortcut(Key key)
    {
        if (_mode != ScreenshotMode.Video ||
            _recordingState is not (RecordingWorkflowState.Recording or RecordingWorkflowState.Paused))
        {
            return false;
        }

        if (Keyboard.FocusedElement is TextBox)
        {
            return false;
        }

        if (Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift))
        {
            return false;
        }

        VideoRecordingZoomLevel? zoomLevel = key switch
        {
            Key.D1 or Key.NumPad1 => VideoRecordingZoomLevel.Zoom1x,
            Key.D2 or Key.NumPad2 => VideoRecordingZoomLevel.Zoom2x,
            Key.D3 or Key.NumPad3 => VideoRecordingZoomLevel.Zoom3x,
            Key.D4 or Key.NumPad4 => VideoRecordingZoomLevel.Zoom4x,
            _ => null
        };

        if (zoomLevel is null)
        {
            return false;
        }

        OnRecordingZoomLevelRequested(zoomLevel.Value);
        return true;
    }

    /// <summary>
    /// With a still-capture selection waiting for confirmation, it locks the selection and confirms
    /// with false (the multi-capture button passes true). Otherwise it starts recording. A locked
    /// auto-capture UI blocks both paths.
    /// </summary>
    private void OnPrimaryActionButtonRequested()
    {
        if (IsAutoCaptureUiLocked())
        {
            return;
        }

        if (IsPrintscreenPendingConfirmationVisible())
        {
            SetSelectionEditable(false);
            ConfirmCurrentSelection(false);
            return;
        }

        OnRecordingStartRequested();
    }

    /// <summary>
    /// Does nothing unless the still-capture confirmation is showing. It then takes the same
    /// lock-and-confirm path as the primary button, but passes true.
    /// </summary>
    private void OnMultiCaptureActionButtonRequested()
    {
        if (IsAutoCaptureUiLocked())
        {
            return;
        }

        if (!IsPrintscreenPendingConfirmationVisible())
        {
            return;
        }

        SetSelectionEditable(false);
        ConfirmCurrentSelection(true);
    }

    /// <summary>
    /// Only raises ScreenshotFreezeToggleRequested; the freeze state itself is not flipped here.
    /// The button label changes once _isScreenFreezeLocked changes and
    /// UpdateRecordingFreezeToggleButton runs.
    /// </summary>
    private void OnRecordingFreezeToggleButtonRequested()
    {
        if (IsAutoCaptureUiLocked())
        {
            return;
        }

        if (!IsPrintscreenPendingConfirmationVisible())
        {
            return;
        }

        ScreenshotFreezeToggleRequested?.Invoke();
    }

    /// <summary>
    /// During still-capture confirmation it cancels the whole session through Cancel. Otherwise it
    /// raises the recording cancel event.
    /// </summary>
    private void OnSecondaryActionButtonRequested()
    {
        if (IsAutoCaptureUiLocked())
        {
            return;
        }

        if (IsPrintscreenPendingConfirmationVisible())
        {
            Cancel();
            return;
        }

        OnRecordingCancelRequested();
    }

    private void OnRecordingModeLabelMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!CanCycleCaptureModeFromLabel())
        {
            return;
        }

        // The cycle order is Printscreen, then Video, then Gif, and back to Printscreen. Leaving
        // Printscreen stops auto capture, because auto capture only belongs to still mode. The
        // recording state is reset so a new mode never inherits Finalizing or Idle from the
        // last one.
        _mode = NextCaptureCycleMode(_mode);

        if (_mode != ScreenshotMode.Printscreen)
        {
            StopAutoCapture(true, true);
        }

        _recordingState = IsRecordingMode(_mode)
            ? RecordingWorkflowState.ReadyToRecord
            : RecordingWorkflowState.Idle;

        CaptureModeChanged?.Invoke(_mode);
        UpdateVisuals();
        // Marks the click as handled so the mouse-up event does not travel further up the tree.
        e.Handled = true;
    }

    /// <summary>
    /// Cycling needs a pending confirmation with a valid selection and no recording that is active
    /// or finalizing. Only the three cyclable modes pass, so the pass-through arm of
    /// NextCaptureCycleMode is not reached from the label.
    /// </summary>
    private bool CanCycleCaptureModeFromLabel()
    {
        if (IsAutoCaptureUiLocked())
        {
            return false;
        }

        if (_state != ScreenshotSessionState.PendingConfirmation || !ScreenshotSelectionMath.IsSelectionValid(_selectionGlobal))
        {
            return false;
        }

        if (_recordingState is RecordingWorkflowState.Recording or RecordingWorkflowState.Paused or RecordingWorkflowState.Finalizing)
        {
            return false;
        }

        return _mode is ScreenshotMode.Printscreen or ScreenshotMode.Video or ScreenshotMode.Gif;
    }

    /// <summary>
    /// Any mode outside the three-step cycle maps to itself.
    /// </summary>
    private static ScreenshotMode NextCaptureCycleMode(ScreenshotMode mode) => mode switch
    {
        ScreenshotMode.Printscreen => ScreenshotMode.Video,
        ScreenshotMode.Video => ScreenshotMode.Gif,
        ScreenshotMode.Gif => ScreenshotMode.Printscreen,
        _ => mode
    };

    /// <summary>
    /// Highlights exactly one button, the one matching _recordingZoomLevel, and resets the other
    /// three.
    /// </summary>
    private void UpdateRecordingZoomButtonStyles()
    {
        ApplyRecordingZoomButtonStyle(_recordingZoom1xButton, _recordingZoomLevel == VideoRecordingZoomLevel.Zoom1x);
        ApplyRecordingZoomButtonStyle(_recordingZoom2xButton, _recordingZoomLevel == VideoRecordingZoomLevel.Zoom2x);
        ApplyRecordingZoomButtonStyle(_recordingZoom3xButton, _recordingZoomLevel == VideoRecordingZoomLevel.Zoom3x);
        ApplyRecordingZoomButtonStyle(_recordingZoom4xButton, _recordingZoomLevel == VideoRecordingZoomLevel.Zoom4x);
    }

    /// <summary>
    /// Reuses the zoom button look. Exact float equality is used, so a speed not among the eight
    /// listed values, such as 1.5f, leaves every speed button unhighlighted.
    /// </summary>
    private void UpdateRecordingSpeedButtonStyles()
    {
        ApplyRecordingZoomButtonStyle(_recordingSpeed025xButton, _recordingSpeed == 0.25f);
        ApplyRecordingZoomButtonStyle(_recordingSpeed05xButton, _recordingSpeed == 0.5f);
        ApplyRecordingZoomButtonStyle(_recordingSpeed075xButton, _recordingSpeed == 0.75f);
        ApplyRecordingZoomButtonStyle(_recordingSpeed1xButton, _recordingSpeed == 1.0f);
        ApplyRecordingZoomButtonStyle(_recordingSpeed2xButton, _recordingSpeed == 2.0f);
        ApplyRecordingZoomButtonStyle(_recordingSpeed4xButton, _recordingSpeed == 4.0f);
        ApplyRecordingZoomButtonStyle(_recordingSpeed8xButton, _recordingSpeed == 8.0f);
        ApplyRecordingZoomButtonStyle(_recordingSpeed16xButton, _recordingSpeed == 16.0f);
    }

    /// <summary>
    /// The active look sets a blue background, white text and a light-blue border, with new brushes
    /// on every call. The inactive look uses ClearValue instead of setting brushes, which removes
    /// the local values so the style or theme defaults show again.
    /// </summary>
    private static void ApplyRecordingZoomButtonStyle(Button button, bool isActive)
    {
        if (isActive)
        {
            button.Background = new SolidColorBrush(Color.FromArgb(220, 34, 120, 220));
            button.Foreground = Brushes.White;
            button.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 160, 220, 255));
            return;
        }

        button.ClearValue(Control.BackgroundProperty);
        button.ClearValue(Control.ForegroundProperty);
        button.ClearValue(Control.BorderBrushProperty);
    }

    /// <summary>
    /// Any value other than Low or Mid, including an undefined enum value, shows HIGH.
    /// </summary>
    private static string ResolveVideoQualityLabel(VideoRecordingQuality quality) => quality switch
    {
        VideoRecordingQuality.Low => "LOW",
        VideoRecordingQuality.Mid => "MID",
        _ => "HIGH"
    };

    /// <summary>
    /// Shows as frozen only when the freeze lock is on and auto capture is not running. While auto
    /// capture runs, the button reads Freeze and stays unhighlighted even if the lock is set.
    /// </summary>
    private void UpdateRecordingFreezeToggleButton()
    {
        var isSelectionFrozen = _isScreenFreezeLocked && !_isAutoCaptureRunning;
        _recordingFreezeToggleButton.Content = isSelectionFrozen ? "Unfreeze" : "Freeze";
        ApplyRecordingZoomButtonStyle(_recordingFreezeToggleButton, isSelectionFrozen);
    }

    /// <summary>
    /// Hides the guide when there is no frame state, when the overlay is hidden or at or below 0.01
    /// opacity, or when the converted rectangle cannot be rendered. Otherwise the guide frames the
    /// camera viewport with a 6-unit margin on each side. Example: a local rect of (100, 50,
    /// 200×100) gives a guide at (94, 44), sized 212×112.
    /// </summary>
    private void UpdateRecordingZoomGuide()
    {
        if (_recordingZoomFrameState is not { } frameState)
        {
            _recordingZoomGuide.Visibility = Visibility.Collapsed;
            return;
        }

        if (!frameState.OverlayVisible || frameState.OverlayOpacity <= 0.01d)
        {
            _recordingZoomGuide.Visibility = Visibility.Collapsed;
            return;
        }

        var localRect = ToLocalRect(new Rect(
            frameState.CameraViewport.Left,
            frameState.CameraViewport.Top,
            frameState.CameraViewport.Width,
            frameState.CameraViewport.Height));
        if (!ScreenshotSelectionMath.IsRenderableSelection(localRect))
        {
            _recordingZoomGuide.Visibility = Visibility.Collapsed;
            return;
        }

        var guideRect = new Rect(
            localRect.Left - 6d,
            localRect.Top - 6d,
            localRect.Width + 12d,
            localRect.Height + 12d);
        _recordingZoomGuide.Width = Math.Max(1d, guideRect.Width);
        _recordingZoomGuide.Height = Math.Max(1d, guideRect.Height);
        Canvas.SetLeft(_recordingZoomGuide, guideRect.Left);
        Canvas.SetTop(_recordingZoomGuide, guideRect.Top);
        // The stroke color is recomputed from the frame state on every update, not fixed once.
        // Opacity follows the overlay, clamped to 0..1.
        _recordingZoomGuideStrokeBrush.Color = ResolveAdaptiveRecordingZoomGuideColor(frameState);
        _recordingZoomGuide.Opacity = Math.Clamp(frameState.OverlayOpacity, 0d, 1d);
        _recordingZoomGuide.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// True for the same three modes that the label can cycle through.
    /// </summary>
    private static bool SupportsBookmarkSlots(ScreenshotMode mode) =>
        mode is ScreenshotMode.Printscreen or ScreenshotMode.Video or ScreenshotMode.Gif;

    /// <summary>
    /// Rebuilds the list in this order: SaveNew first, then saved slots 1 to
    /// SelectionWheelMaxSavedCount in slot order, then FreeSelection, then LastSelection only when
    /// slot -1 has an entry. An out-of-range index falls back to the default item. An index still
    /// in range is kept as a position, even if the items around it moved.
    /// </summary>
    private void BuildSelectionWheelItems()
    {
        _selectionWheelItems.Clear();
        _selectionWheelItems.Add(new SelectionWheelItem(
            SelectionWheelItemKind.SaveNew,
            AppLocalization.Current.Get("screenshot.save_new_selection")));

        for (var slot = 1; slot <= SelectionWheelMaxSavedCount; slot++)
        {
            if (!TryGetSlotEntry(slot, out var entry))
            {
                continue;
            }

            // A slot whose normalized name is blank is left out of the wheel, even when the slot
            // has an entry.
            var normalized = NormalizeBookmarkName(entry.Name);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            _selectionWheelItems.Add(new SelectionWheelItem(
                SelectionWheelItemKind.Saved,
                normalized,
                slot));
        }

        _selectionWheelItems.Add(new SelectionWheelItem(
            SelectionWheelItemKind.FreeSelection,
            AppLocalization.Current.Get("screenshot.free_selection")));

        if (TryGetSlotEntry(-1, out _))
        {
            _selectionWheelItems.Add(new SelectionWheelItem(
                SelectionWheelItemKind.LastSelection,
                AppLocalization.Current.Get("screenshot.last_selection")));
        }

        if (_selectionWheelItems.Count == 0)
        {
            _selectionWheelSelectedIndex = -1;
            return;
        }

        if (_selectionWheelSelectedIndex < 0 || _selectionWheelSelectedIndex >= _selectionWheelItems.Count)
        {
            SelectSelectionWheelDefaultItem();
            return;
        }

        var current = _selectionWheelItems[_selectionWheelSelectedIndex];
        if (current.Kind == SelectionWheelItemKind.Saved &&
            current.Slot is int savedSlot &&
            !_selectionWheelItems.Any(item => item.Kind == SelectionWheelItemKind.Saved && item.Slot == savedSlot))
        {
            SelectSelectionWheelDefaultItem();
        }
    }

    /// <summary>
    /// Picks the FreeSelection row, or row 0 if it is missing, and sets _activeBookmarkSlot to 0.
    /// In this code 0 means no bookmark, -1 the last selection and a positive value a saved slot.
    /// </summary>
    private void SelectSelectionWheelDefaultItem()
    {
        var defaultIndex = _selectionWheelItems.FindIndex(item => item.Kind == SelectionWheelItemKind.FreeSelection);
        _selectionWheelSelectedIndex = defaultIndex >= 0 ? defaultIndex : 0;
        _activeBookmarkSlot = 0;
    }

    /// <summary>
    /// Returns false for an out-of-range index rather than throwing.
    /// </summary>
    private bool IsSaveNewSelectionItemActive()
    {
        if (_selectionWheelSelectedIndex < 0 || _selectionWheelSelectedIndex >= _selectionWheelItems.Count)
        {
            return false;
        }

        return _selectionWheelItems[_selectionWheelSelectedIndex].Kind == SelectionWheelItemKind.SaveNew;
    }

    /// <summary>
    /// An out-of-range index only selects the default item and applies nothing. Otherwise any
    /// pending bookmark commit is dropped first. SaveNew and FreeSelection return to suggestion
    /// mode at the last pointer with an empty name box. Saved and LastSelection set the slot and
    /// fall through to load the stored entry.
    /// </summary>
    private void ApplySelectionWheelItem()
    {
        if (_selectionWheelSelectedIndex < 0 || _selectionWheelSelectedIndex >= _selectionWheelItems.Count)
        {
            SelectSelectionWheelDefaultItem();
            return;
        }

        _pendingBookmarkCommit = null;

        var item = _selectionWheelItems[_selectionWheelSelectedIndex];
        switch (item.Kind)
        {
            case SelectionWheelItemKind.SaveNew:
            case SelectionWheelItemKind.FreeSelection:
                _activeBookmarkSlot = 0;
                ResetToSuggestionState(_lastPointerGlobal);
                _bookmarkNameTextBox.Text = string.Empty;
                return;
            case SelectionWheelItemKind.Saved:
                // A Saved item without a slot number cannot be loaded, so the wheel falls back to
                // the default item and suggestion mode.
                if (item.Slot is not int selectedSlot)
                {
                    SelectSelectionWheelDefaultItem();
                    ResetToSuggestionState(_lastPointerGlobal);
                    return;
                }

                _activeBookmarkSlot = selectedSlot;
                break;
            case SelectionWheelItemKind.LastSelection:
                _activeBookmarkSlot = -1;
                break;
            default:
                _activeBookmarkSlot = 0;
                ResetToSuggestionState(_lastPointerGlobal);
                return;
        }

        // If the entry has disappeared or its rectangle is no longer valid, the list is rebuilt so
        // the stale item goes away, the default is selected and suggestion mode resumes.
        if (!TryGetSlotEntry(_activeBookmarkSlot, out var entry))
        {
            BuildSelectionWheelItems();
            SelectSelectionWheelDefaultItem();
            ResetToSuggestionState(_lastPointerGlobal);
            return;
        }

        var bookmarkedRect = ToRect(entry.Rect);
        if (!ScreenshotSelectionMath.IsSelectionValid(bookmarkedRect))
        {
            BuildSelectionWheelItems();
            SelectSelectionWheelDefaultItem();
            ResetToSuggestionState(_lastPointerGlobal);
            return;
        }

        // All selection state is set before SelectionPendingConfirmationReached is raised, so
        // subscribers see the bookmarked rectangle, cleared suggestions and a recording state that
        // fits the current mode. A blank stored name is replaced by the placeholder text in the
        // name box.
        _selectionGlobal = bookmarkedRect;
        _suggestedGlobal = Rect.Empty;
        _activeSuggestion = null;
        _confirmedSelectionProcessName = null;
        _state = ScreenshotSessionState.PendingConfirmation;
        _isBookmarkPreviewSelection = true;
        _recordingState = IsRecordingMode(_mode) ? RecordingWorkflowState.ReadyToRecord : RecordingWorkflowState.Idle;
        _bookmarkNameTextBox.Text = string.IsNullOrWhiteSpace(entry.Name)
            ? ResolveBookmarkNamePlaceholder()
            : entry.Name;

        SelectionPendingConfirmationReached?.Invoke();
    }

    /// <summary>
    /// The panel and its item host both turn hit testing off, so the wheel never catches the mouse.
    /// The panel starts collapsed, and its corner radius follows HandleSize.
    /// </summary>
    private Border CreateSelectionWheelPanel(out StackPanel itemsHost)
    {
        var host = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(3, 3, 3, 3)
        };

        host.IsHitTestVisible = false;
        itemsHost = host;

        var panel = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x42, 0x10, 0x10, 0x10)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(HandleSize),
            Child = itemsHost,
            Padding = new Thickness(0),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };

        return panel;
    }

    /// <summary>
    /// Unlike the wheel, this prompt turns hit testing on so the text box can take focus and input.
    /// It starts collapsed, and the title and text box are handed back so the caller can update
    /// them later.
    /// </summary>
    private Border CreateSaveSelectionNamePrompt(
        out TextBlock title,
        out TextBox textBox)
    {
        title = new TextBlock
        {
            Text = AppLocalization.Current.Get("screenshot.name_selection"),
            Foreground = Brushes.White,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        };
        textBox = new TextBox
        {
            Width = 180,
            Height = 24,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 2, 6, 2),
            FontSize = 11
        };

        var panelHost = new StackPanel
        {
            Orientation = Orientation.Vertical
        };
        panelHost.IsHitTestVisible = true;
        panelHost.Children.Add(title);
        panelHost.Children.Add(textBox);

        var panel = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xD6, 0x14, 0x14, 0x14)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x68, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = panelHost,
            Padding = new Thickness(8, 6, 8, 8),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = true
        };

        return panel;
    }

    /// <summary>
    /// Builds five fixed rows. Each row scales first and then translates in its TransformGroup, so
    /// the offset is not itself scaled, and the centered origin makes the scaling grow from the
    /// middle. Rows start hidden with zero opacity. The row, text, translate and scale for each row
    /// share one index across four arrays, and each array needs at least five slots.
    /// </summary>
    private void InitializeSelectionWheelRows()
    {
        const int rowCount = 5;
        for (int i = 0; i < rowCount; i++)
        {
            var translate = new TranslateTransform();
            var scale = new ScaleTransform(1, 1);
            var transformGroup = new TransformGroup();
            transformGroup.Children.Add(scale);
            transformGroup.Children.Add(translate);

            var rowText = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            var row = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(0, 0, 0, 0),
                Child = rowText,
                Opacity = 0d,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                RenderTransform = transformGroup,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };

            _selectionWheelRows[i] = row;
            _selectionWheelRowText[i] = rowText;
            _selectionWheelRowTranslate[i] = translate;
            _selectionWheelRowScale[i] = scale;
            _selectionWheelItemsHost.Children.Add(row);
        }
    }
}
