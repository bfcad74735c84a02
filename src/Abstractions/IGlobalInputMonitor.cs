using System.Windows.Input;
using QuickPen.App.Domain;
using Point = System.Windows.Point;

namespace QuickPen.App.Abstractions;

/// <summary>
/// System-wide keyboard and mouse hooks: the radial activation gesture, undo and redo, shortcut
/// actions and the held-key states that the overlay follows.
/// </summary>
public interface IGlobalInputMonitor : IDisposable
{
    event Action<Point>? ActivationStarted;
    event Action<Point>? ActivationUpdated;
    event Action<Point>? ActivationEnded;
    event Action? UndoRequested;
    event Action? RedoRequested;
    event Action? OpenPinnedRadialRequested;
    event Action<string>? ShortcutActionRequested;
    event Action<VideoRecordingZoomLevel>? GlobalRecordingZoomLevelRequested;
    event Action<int>? GlobalMouseWheelDetected;
    event Action<bool>? PointerSpotlightHotkeyActiveChanged;
    event Action<bool>? GlobalMiddleMouseHoldChanged;
    event Action<bool>? GlobalAltHoldChanged;
    event Action<Key, ModifierKeys>? ShortcutRecordingKeyCaptured;

    bool IsRecordingShortcut { get; set; }

    void Start();
}
