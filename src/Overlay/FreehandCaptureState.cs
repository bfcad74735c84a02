/*
 * Holds a one-shot flag so the next native stroke-collected event is skipped exactly once; a tool
 * switch clears any pending skip.
 */
namespace QuickPen.App.Overlay;

internal sealed class FreehandCaptureState
{
    private bool _ignoreNextNativeStrokeCollected;

    public void IgnoreNextNativeStrokeCollected() => _ignoreNextNativeStrokeCollected = true;

    public bool ConsumeIgnoredNativeStrokeCollected()
    {
        if (!_ignoreNextNativeStrokeCollected)
        {
            return false;
        }

        _ignoreNextNativeStrokeCollected = false;
        return true;
    }

    public void ResetForToolSwitch() => _ignoreNextNativeStrokeCollected = false;
}
