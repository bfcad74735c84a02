namespace QuickPen.App.Domain;

/// <summary>
/// Which history an entry of the overlay's shared undo/redo order belongs to.
/// </summary>
public enum GlobalUndoOperationKind
{
    Stroke,
    Text,
    Counter,
    Focus,
    Move,
    Background
}
