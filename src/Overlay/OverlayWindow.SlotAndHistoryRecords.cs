/*
 * Declares private immutable records that the overlay window uses for timed strokes and text,
 * per-slot runtime state and background history. SlotRuntimeState gathers each tool's history and
 * every undo/redo list into one value.
 */
using System;
using System.Collections.Generic;
using System.Windows.Ink;
using QuickPen.App.Domain;
using Window = System.Windows.Window;

namespace QuickPen.App.Overlay;

public partial class OverlayWindow : Window
{
    private sealed partial record MoveToolTimedStrokeElementState
    {
        public TimeSpan Lifetime { get; init; }

        public TimeSpan FadeDuration { get; init; }

        public bool IsExpiring { get; init; }

        public bool DirectionalWipe { get; init; }

        /// <summary>
        /// Enables positional unpacking into six values, e.g. var (strokes, committedAt, lifetime,
        /// fade, expiring, wipe) = state; the order of the out parameters fixes the order of the
        /// variables.
        /// </summary>
        public void Deconstruct(
            out IReadOnlyList<MoveToolTimedStrokeState> Strokes,
            out DateTime CommittedAtUtc,
            out TimeSpan Lifetime,
            out TimeSpan FadeDuration,
            out bool IsExpiring,
            out bool DirectionalWipe)
        {
            Strokes = this.Strokes;
            CommittedAtUtc = this.CommittedAtUtc;
            Lifetime = this.Lifetime;
            FadeDuration = this.FadeDuration;
            IsExpiring = this.IsExpiring;
            DirectionalWipe = this.DirectionalWipe;
        }
    }

    /// <summary>
    /// BaseAlpha is a byte, so it ranges from 0 to 255.
    /// </summary>
    private sealed record MoveToolTimedStrokeState(Stroke Stroke, byte BaseAlpha);

    /// <summary>
    /// Holds an absolute UTC expiry instant rather than a duration.
    /// </summary>
    private sealed record MoveToolTimedTextState(Guid ElementId, DateTime ExpiresAtUtc);

    /// <summary>
    /// Record equality compares these list members by reference, not by their contents.
    /// </summary>
    private sealed record SlotRuntimeState(
        MoveToolSnapshot Snapshot,
        StrokeHistoryController.StrokeHistoryState StrokeHistory,
        TextToolController.TextHistoryState TextHistory,
        CounterToolController.CounterHistoryState CounterHistory,
        FocusToolController.FocusHistoryState FocusHistory,
        SlotBackgroundSnapshot Background,
        IReadOnlyList<BackgroundHistoryEntry> BackgroundUndo,
        IReadOnlyList<BackgroundHistoryEntry> BackgroundRedo,
        IReadOnlyList<MoveToolHistoryEntry> MoveUndo,
        IReadOnlyList<MoveToolHistoryEntry> MoveRedo,
        IReadOnlyList<GlobalUndoOperationKind> GlobalUndo,
        IReadOnlyList<GlobalUndoOperationKind> GlobalRedo);

    /// <summary>
    /// Keeps both the earlier and the later background snapshot of a single change.
    /// </summary>
    private sealed record BackgroundHistoryEntry(
        SlotBackgroundSnapshot Before,
        SlotBackgroundSnapshot After);
}
