using System.Windows;
using QuickPen.App.Abstractions;
using QuickPen.App.Domain;
using QuickPen.App.Domain.Licensing;
using QuickPen.App.Infrastructure;
using QuickPen.App.RadialMenu;

namespace QuickPen.App;

/// <summary>
/// The radial gesture from the global input monitor (start, move, release), the undo/redo and
/// pinned-radial hotkeys, and the licence and overlay notifications that App subscribes to.
/// </summary>
public partial class App
{
    /// <summary>
    /// The activation gesture opens the radial menu at the cursor (global pixels); a pinned menu
    /// already on screen keeps the input instead.
    /// </summary>
    private void StartRadialActivation(Point cursor)
    {
        if (_overlayHost is not { } overlayHost || _isPinnedRadialVisible)
        {
            return;
        }

        _radialActivationToken++;
        // A release ignored after an Escape or a Ctrl-held click belongs to the gesture before.
        _ignoreNextActivationEnded = false;
        RestoreLastToolForRadialOpenIfNeeded();
        _isRadialGestureActive = true;
        _fontStyleSubmenuActive = false;
        _radialOrigin = cursor;
        _lastCursorPoint = cursor;
        _currentSelection = new RadialSelectionResult { IsInDeadZone = true };
        UpdateSelectionState(_currentSelection);
        SetOverlayClickThrough(false, "RadialGestureStart");
        ApplyCurrentToolLayoutOrder(overlayHost);
        overlayHost.ShowRadialMenu(cursor);
        ApplyZoomMainIconForPoint(overlayHost, cursor);
        overlayHost.HighlightSelection(null, null);
    }

    private void UpdateRadialActivation(Point cursor)
    {
        if (_overlayHost is not { } overlayHost || !_isRadialGestureActive)
        {
            return;
        }

        UpdateRadialHoverState(cursor, overlayHost);
    }

    /// <summary>
    /// Releasing the gesture runs the item under the cursor and closes the menu, unless the action
    /// asked to keep it open (then it stays pinned) or Ctrl was held on a click inside the menu.
    /// </summary>
    private void EndRadialActivation(Point cursor)
    {
        if (_ignoreNextActivationEnded)
        {
            _ignoreNextActivationEnded = false;
            return;
        }

        if (_overlayHost is not { } overlayHost || !_isRadialGestureActive)
        {
            return;
        }

        UpdateRadialHoverState(cursor, overlayHost);
        var token = _radialActivationToken;
        ExecuteSelectedAction(_currentSelection, overlayHost);
        if (token != _radialActivationToken || !_isRadialGestureActive)
        {
            return;
        }

        if (_keepRadialOpenAfterAction)
        {
            ConvertGestureToPinnedRadial(overlayHost);
            return;
        }

        ResetRadialUiState(overlayHost);
        ApplyPointerMode();
    }

    /// <summary>
    /// The global undo and redo hotkeys act on the ink only while the overlay allows it (shown with
    /// a drawing tool); in pointer or idle mode the key passes without changing the canvas.
    /// </summary>
    private void DispatchInkUndo(IOverlayHost overlayHost)
    {
        if (_overlayHost.AllowsInkUndoHotkeyFromOtherApps)
        {
            overlayHost.UndoDrawings();
        }
    }

    private void DispatchInkRedo(IOverlayHost overlayHost)
    {
        if (_overlayHost.AllowsInkRedoHotkeyFromOtherApps)
        {
            overlayHost.RedoDrawings();
        }
    }

    private void OnOpenPinnedRadialRequested(IOverlayHost overlayHost) => ShowPinnedRadialMenu(overlayHost);

    /// <summary>
    /// The Shift double-tap hotkey lights the pointer spotlight only while the spotlight is on.
    /// </summary>
    private void OnPointerSpotlightHotkeyActiveChanged(bool active, IOverlayHost overlayHost)
    {
        _isPointerSpotlightHotkeyActive = active;
        overlayHost.SetPointerSpotlightActive(active && _appModeStore.State.PointerSpotlightEnabled);
    }

    private void OnSavedSelectionLimitReached() => _upgradePromptService.Show(Feature.UnlimitedSavedSelections);

    private void OnAutoCaptureBlocked() => _upgradePromptService.Show(Feature.AutoCapture);

    /// <summary>
    /// A licence change (activation, removal or revalidation) updates the overlay's locks and the
    /// settings window; it may come from a background thread.
    /// </summary>
    private void OnLicenseStateChanged(LicenseChangedEvent change)
    {
        Dispatcher.BeginInvoke(() =>
        {
            ApplyLicenseToOverlay();
            if (System.Windows.Application.Current?.MainWindow is MainWindow window)
            {
                PushLicenseStatusToWindow(window);
            }
        });
    }

    /// <summary>
    /// Clicking a saved-capture notification opens the file only when no capture workflow is
    /// running that the click would interrupt.
    /// </summary>
    private bool CanOpenScreenshotPathInteraction() => !_isScreenshotModeActive && !IsRecordingInProgress();

    private static void EmitDiagnosticEvent(string name, IReadOnlyDictionary<string, string?> fields) =>
        AppLogger.Info($"[Diagnostic] {name} {string.Join(" ", fields.Select(field => $"{field.Key}={field.Value}"))}");
}
