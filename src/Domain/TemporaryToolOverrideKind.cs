/*
 * Temporary tool swaps passed to SetTemporaryToolOverride together with an active flag.
 */
namespace QuickPen.App.Domain;

public enum TemporaryToolOverrideKind
{
    MiddleMove,
    AltEraser
}
