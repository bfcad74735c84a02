using QuickPen.App.ViewModels;

namespace QuickPen.App.Domain;

public static class UndoRedoRoutingPolicy
{
    /// <summary>
    /// When a focus tool is active, undo and redo go to the focus history first.
    /// </summary>
    public static bool ShouldPrioritizeFocusHistory(DrawingTool activeTool) =>
        activeTool is DrawingTool.Focus
            or DrawingTool.FocusRegion
            or DrawingTool.FocusNoneRegion
            or DrawingTool.FocusBrushRegion;
}
