/*
 * Records each change to an InkCanvas's stroke collection as a delta of added and removed strokes,
 * by subscribing to the collection's change event in the constructor. Undo applies a delta in
 * reverse and Redo applies it forward, both through ApplyDelta, which raises the suppression flag
 * so its own canvas edits are not recorded again. A newly recorded change empties the redo stack
 * and raises OperationRecorded. CaptureState and RestoreState copy the stacks to lists and back in
 * the same order, sharing the same delta objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Ink;

namespace QuickPen.App.Overlay;

/// <summary>
/// Tracks ink annotation strokes.
/// Each operation stores the exact added and removed stroke references, with a
/// fixed-size undo/redo capacity of 30 operations.
/// </summary>
internal sealed class StrokeHistoryController
{
    private const int MaxOperations = 30;
    private readonly InkCanvas _canvas;
    /// <summary>
    /// The newest operation is at the end of each list, so trimming removes the oldest from the
    /// front.
    /// </summary>
    private readonly LinkedList<StrokeDelta> _undoStack = new();
    private readonly LinkedList<StrokeDelta> _redoStack = new();
    private bool _suppressRecording;

    public event Action? OperationRecorded;

    public StrokeHistoryController(InkCanvas canvas)
    {
        _canvas = canvas;
        _canvas.Strokes.StrokesChanged += OnStrokesChanged;
    }

    public void Undo()
    {
        if (_undoStack.Last is not { } node)
        {
            return;
        }

        var operation = node.Value;
        _undoStack.RemoveLast();
        // The arguments are swapped to invert the delta: strokes it added are removed and strokes
        // it removed are put back.
        ApplyDelta(operation.Removed, operation.Added);
        PushWithCapacity(_redoStack, operation);
    }

    public void Redo()
    {
        if (_redoStack.Last is not { } node)
        {
            return;
        }

        var operation = node.Value;
        _redoStack.RemoveLast();
        ApplyDelta(operation.Added, operation.Removed);
        PushWithCapacity(_undoStack, operation);
    }

    /// <summary>
    /// Changes made inside the action are neither recorded nor allowed to clear the redo stack; the
    /// flag is reset even if the action throws.
    /// </summary>
    public void RunWithoutRecording(Action action)
    {
        _suppressRecording = true;
        try
        {
            action();
        }
        finally
        {
            _suppressRecording = false;
        }
    }

    /// <summary>
    /// Only the history is dropped; strokes on the canvas are left unchanged.
    /// </summary>
    public void ClearHistory()
    {
        _undoStack.Clear();
        _redoStack.Clear();
    }

    public bool CanUndo() => _undoStack.Last is not null;
    public bool CanRedo() => _redoStack.Last is not null;

    /// <summary>
    /// The lists keep oldest-to-newest order, which RestoreState re-adds in sequence.
    /// </summary>
    public StrokeHistoryState CaptureState()
        => new(_undoStack.ToList(), _redoStack.ToList());

    /// <summary>
    /// Entries are restored as given, without applying the 30-operation trim.
    /// </summary>
    public void RestoreState(StrokeHistoryState state)
    {
        _undoStack.Clear();
        _redoStack.Clear();
        foreach (var operation in state.UndoStack)
        {
            _undoStack.AddLast(operation);
        }

        foreach (var operation in state.RedoStack)
        {
            _redoStack.AddLast(operation);
        }
    }

    private void OnStrokesChanged(object sender, StrokeCollectionChangedEventArgs e)
    {
        if (_suppressRecording)
        {
            return;
        }

        // The event's collections are copied into lists so the delta holds its own stroke
        // references.
        var added = e.Added.Cast<Stroke>().ToList();
        var removed = e.Removed.Cast<Stroke>().ToList();
        // Empty notifications are ignored so they neither add an entry nor clear the redo stack.
        if (added.Count == 0 && removed.Count == 0)
        {
            return;
        }

        PushWithCapacity(_undoStack, new StrokeDelta(added, removed));
        // A fresh edit makes the redo entries no longer follow from the current strokes, so they
        // are discarded.
        _redoStack.Clear();
        OperationRecorded?.Invoke();
    }

    private void ApplyDelta(IReadOnlyList<Stroke> added, IReadOnlyList<Stroke> removed)
    {
        _suppressRecording = true;
        try
        {
            foreach (var stroke in removed)
            {
                _canvas.Strokes.Remove(stroke);
            }

            // Removals run before additions, and the Contains check keeps a stroke from being
            // added twice.
            foreach (var stroke in added)
            {
                if (!_canvas.Strokes.Contains(stroke))
                {
                    _canvas.Strokes.Add(stroke);
                }
            }
        }
        finally
        {
            _suppressRecording = false;
        }
    }

    private static void PushWithCapacity(LinkedList<StrokeDelta> stack, StrokeDelta operation)
    {
        stack.AddLast(operation);
        // Example: pushing a 31st operation leaves 31 entries, so one removal from the front
        // brings the stack back to 30.
        while (stack.Count > MaxOperations)
        {
            stack.RemoveFirst();
        }
    }

    public sealed record StrokeHistoryState(
        IReadOnlyList<StrokeDelta> UndoStack,
        IReadOnlyList<StrokeDelta> RedoStack);

    public sealed record StrokeDelta(
        IReadOnlyList<Stroke> Added,
        IReadOnlyList<Stroke> Removed);
}
