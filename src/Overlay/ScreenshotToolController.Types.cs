/*
 * Holds the nested private value types and enums that the partial screenshot tool controller uses
 * to describe selection wheel entries, bookmark saves awaiting commit, auto-capture timing, which
 * recording panel is shown, the current step of a capture session, and how target suggestions are
 * scoped. Because these are readonly record structs and enums, they behave as immutable values
 * compared by content rather than by reference.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Ink;
using System.Windows.Interop;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;
using QuickPen.App.Domain;
using Cursors = System.Windows.Input.Cursors;
using Cursor = System.Windows.Input.Cursor;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Grid = System.Windows.Controls.Grid;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace QuickPen.App.Overlay;

internal sealed partial class ScreenshotToolController
{
    private readonly partial record struct CaptureBookmarkEntry;

    /// <summary>
    /// Slot is optional and defaults to null, so an item can be built from only a kind and a label;
    /// value equality means two items with the same kind, label and slot compare equal.
    /// </summary>
    private readonly record struct SelectionWheelItem(
        SelectionWheelItemKind Kind,
        string Label,
        int? Slot = null);

    /// <summary>
    /// Keeps the slot, the captured region and the chosen name together as one immutable value, so
    /// a single field can hold them until they are committed.
    /// </summary>
    private readonly record struct PendingBookmarkCommit(
        int Slot,
        ScreenshotRegion Region,
        string Name);

    private enum AutoCaptureIntervalUnit
    {
        Seconds,
        Minutes
    }

    private enum RecordingControlsPanelKind
    {
        Screenshot,
        VideoIdle,
        VideoRecording
    }

    private enum ScreenshotSessionState
    {
        Idle,
        SuggestingTarget,
        DraggingSelection,
        PendingConfirmation,
        NamingSelection,
        ResizingSelection,
        MovingSelection,
        Processing,
        Cancelled
    }

    private enum SelectionWheelItemKind
    {
        SaveNew,
        Saved,
        FreeSelection,
        LastSelection
    }

    private enum SuggestionGranularity
    {
        Base,
        WithChildWindows
    }
}
