/*
 * Returns true only for the four focus tools, so undo and redo go to focus history first.
 */
namespace QuickPen.App.Domain;

public static class UndoRedoRoutingPolicy
{
    public static bool ShouldPrioritizeFocusHistory(DrawingTool activeTool) =>
        activeTool is DrawingTool.FocusBlur
            or DrawingTool.FocusSpotlight
            or DrawingTool.FocusMask
            or DrawingTool.FocusSnapshot;
}
