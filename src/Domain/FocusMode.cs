/*
 * Focus effect kinds: blur, spotlight, mask or snapshot; Blur is the default.
 */
namespace QuickPen.App.Domain;

public enum FocusMode
{
    Blur,
    Spotlight,
    Mask,
    Snapshot
}
