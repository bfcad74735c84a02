/*
 * Kinds of suggested capture selection: window frame, client area, or child window.
 */
namespace QuickPen.App.Overlay.Recording;

internal enum SelectionSuggestionKind
{
    WindowFrame,
    WindowClientArea,
    ChildWindow
}
