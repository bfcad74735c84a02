/*
 * Returns true for every tool except Pointer and Idle, marking when undo and redo history should
 * be reset.
 */
namespace QuickPen.App.Domain;

public static class PointerEscapeUndoResetPolicy
{
    public static bool ShouldResetUndoRedoHistory(DrawingTool currentTool)
    {
        return currentTool != DrawingTool.Pointer
               && currentTool != DrawingTool.Idle;
    }
}
