/*
 * Picks the window suggestion under the cursor that a capture selection should snap to. Candidates
 * whose bounds contain the cursor are kept only if they share the top-level window of the first
 * such candidate in list order. Among those, child windows win over client areas, which win over
 * any other kind, and ties go to the smallest area. Top-level windows are found through the Win32
 * GetAncestor call.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace QuickPen.App.Overlay.Recording;

internal readonly record struct SelectionSuggestion(
    nint Handle,
    Rect ScreenBounds,
    SelectionSuggestionKind Kind,
    string? ProcessName);

internal static class SelectionSuggestionResolver
{
    /// <summary>
    /// Returns false with a default suggestion when the list is empty or no candidate with a
    /// nonzero handle contains the cursor; list order matters, because the first containing
    /// candidate fixes which top-level window is eligible.
    /// </summary>
    public static bool TryResolve(Point cursorGlobalPixels, IReadOnlyList<SelectionSuggestion> suggestions, out SelectionSuggestion suggestion)
    {
        suggestion = default;
        if (suggestions.Count == 0)
        {
            return false;
        }

        var found = false;
        var score = int.MaxValue;
        double smallestArea = double.MaxValue;
        nint? rootHandle = null;

        for (var i = 0; i < suggestions.Count; i++)
        {
            SelectionSuggestion candidate = suggestions[i];
            if (candidate.ScreenBounds.IsEmpty || !candidate.ScreenBounds.Contains(cursorGlobalPixels))
            {
                continue;
            }

            nint candidateRoot = ResolveRootHandle(candidate.Handle);
            if (candidateRoot == nint.Zero)
            {
                continue;
            }

            // Only consider candidates under the same top-level window as the first match.
            if (!rootHandle.HasValue)
            {
                rootHandle = candidateRoot;
            }
            else if (candidateRoot != rootHandle.Value)
            {
                continue;
            }

            // Lower rank wins: a child window (0) beats a client area (1), which beats a frame or
            // any other kind (2).
            var kindRank = candidate.Kind switch
            {
                SelectionSuggestionKind.WindowClientArea => 1,
                SelectionSuggestionKind.ChildWindow => 0,
                _ => 2
            };

            var area = candidate.ScreenBounds.Width * candidate.ScreenBounds.Height;
            if (area <= 0)
            {
                continue;
            }

            // Example: a 200×100 child (rank 0) replaces an 800×600 client area (rank 1), and
            // between two rank-0 candidates one of area 20000 replaces one of 30000.
            if (!found || kindRank < score || (kindRank == score && area < smallestArea))
            {
                found = true;
                score = kindRank;
                smallestArea = area;
                suggestion = candidate;
            }
        }

        return found;
    }

    private static nint ResolveRootHandle(nint windowHandle)
    {
        if (windowHandle == nint.Zero)
        {
            return nint.Zero;
        }

        const uint gaRoot = 2;
        nint candidate = NativeMethods.GetAncestor(windowHandle, gaRoot);
        // Falls back to the handle itself when GetAncestor returns zero.
        return candidate != nint.Zero ? candidate : windowHandle;
    }

    private static class NativeMethods
    {
        public const uint GA_ROOT = 0x2;

        [DllImport("user32.dll")]
        public static extern nint GetAncestor(nint hWnd, uint gaFlags);
    }
}
