using QuickPen.App.Domain;

namespace QuickPen.App.RadialMenu;

/// <summary>
/// The active tool and, for each parent tool, the child last chosen under it; the radial menu shows
/// and reopens that child.
/// </summary>
public sealed class ToolSelectionState
{
    private readonly Dictionary<ToolId, ToolId> _activeChildByParent = new();

    public ToolId ActiveTool { get; private set; } = ToolId.Pointer;

    public void SetActiveTool(ToolId toolId) => ActiveTool = toolId;

    /// <summary>
    /// Remembers the child under its parent and makes it the active tool.
    /// </summary>
    public void SetActiveChild(ToolId parentToolId, ToolId childToolId)
    {
        SetActiveChildWithoutActivating(parentToolId, childToolId);
        ActiveTool = childToolId;
    }

    /// <summary>
    /// Remembers the child under its parent, leaving the active tool as it is.
    /// </summary>
    public void SetActiveChildWithoutActivating(ToolId parentToolId, ToolId childToolId) =>
        _activeChildByParent[parentToolId] = childToolId;

    public bool TryGetActiveChild(ToolId parentToolId, out ToolId childToolId) =>
        _activeChildByParent.TryGetValue(parentToolId, out childToolId);
}
