/*
 * Decides from the current tool and UI state flags whether local shortcuts are captured globally.
 */
namespace QuickPen.App.Domain;

public static class ShortcutCapturePolicy
{
    public static bool ShouldCaptureLocalShortcutsGlobally(
        DrawingTool currentTool,
        bool isRadialSessionVisible,
        bool isScreenshotModeActive,
        bool isAnyTextEditingActive,
        bool isRecordingInProgress)
    {
        // Active text editing overrides every other flag and returns false.
        if (isAnyTextEditingActive)
        {
            return false;
        }

        var hasVisualToolActive = currentTool is not DrawingTool.Pointer and not DrawingTool.Idle;
        // While recording, screenshot mode alone no longer enables capture; only a tool other than
        // Pointer or Idle, or a visible radial session, does.
        if (isRecordingInProgress)
        {
            return hasVisualToolActive || isRadialSessionVisible;
        }

        return hasVisualToolActive || isRadialSessionVisible || isScreenshotModeActive;
    }
}
