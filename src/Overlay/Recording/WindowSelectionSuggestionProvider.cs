/*
 * Builds the rectangles a capture selection can snap to by walking every top-level window through
 * Win32 enumeration. Each visible window outside the ignored process and the listed processes
 * contributes its frame and its client area in screen coordinates. When requested, visible
 * descendants are also added, clipped to the parent frame and dropped below 40×24. A shared
 * seen-set and a per-call process-name cache are passed through the helpers, so duplicates are
 * dropped and each process id is looked up once per call.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace QuickPen.App.Overlay.Recording;

internal sealed class WindowSelectionSuggestionProvider
{
    /// <summary>
    /// A child whose frame is narrower or shorter than these after clipping to the parent frame is
    /// not offered.
    /// </summary>
    private const double MinimumChildWidth = 40;
    private const double MinimumChildHeight = 24;

    // Processes whose windows are never offered as capture suggestions.
    private static readonly HashSet<string> IgnoredSuggestionProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft.CmdPal.UI",
        "PowerToys.QuickAccess"
    };

    /// <summary>
    /// Windows of ignoredProcessId are skipped at both levels; results keep enumeration order, with
    /// each window's frame ahead of its client area and its children.
    /// </summary>
    public IReadOnlyList<SelectionSuggestion> CaptureSuggestions(int ignoredProcessId, bool includeChildWindows = false)
    {
        var handles = new List<nint>(256);
        // The callback only appends and returns true, so every top-level window is listed before
        // any filtering runs.
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            handles.Add(hwnd);
            return true;
        }, nint.Zero);

        var suggestions = new List<SelectionSuggestion>(handles.Count * 2);
        // Keyed by handle, rounded position and size, and kind, so an identical rounded rectangle
        // of the same kind for a window is added only once, while the same rectangle under another
        // kind is kept.
        var seen = new HashSet<(nint Handle, int X, int Y, int Width, int Height, SelectionSuggestionKind Kind)>();
        // Also caches null results, so a process whose name failed to resolve is not queried
        // again.
        var processNameByPid = new Dictionary<int, string?>();

        foreach (nint handle in handles)
        {
            if (!NativeMethods.IsWindowVisible(handle))
            {
                continue;
            }

            NativeMethods.GetWindowThreadProcessId(handle, out int processId);
            if (processId == ignoredProcessId)
            {
                continue;
            }

            if (!processNameByPid.TryGetValue(processId, out string? processName))
            {
                processName = TryResolveProcessName(processId);
                processNameByPid[processId] = processName;
            }

            // Windows whose process name could not be resolved are not filtered by name.
            if (!string.IsNullOrWhiteSpace(processName) && IgnoredSuggestionProcessNames.Contains(processName))
            {
                continue;
            }

            bool hasFrame = TryGetFrameBounds(handle, out Rect frameBounds);
            if (hasFrame)
            {
                AddSuggestion(handle, frameBounds, SelectionSuggestionKind.WindowFrame, processName, suggestions, seen);
            }

            if (TryGetClientBounds(handle, out Rect clientBounds))
            {
                AddSuggestion(handle, clientBounds, SelectionSuggestionKind.WindowClientArea, processName, suggestions, seen);
            }

            // Children are gathered only when the parent frame is valid, because that frame is the
            // clipping rectangle.
            if (includeChildWindows && hasFrame)
            {
                CaptureChildWindowSuggestions(handle, frameBounds, ignoredProcessId, processNameByPid, suggestions, seen);
            }
        }

        return suggestions;
    }

    private static void AddSuggestion(
        nint handle,
        Rect bounds,
        SelectionSuggestionKind kind,
        string? processName,
        List<SelectionSuggestion> suggestions,
        HashSet<(nint Handle, int X, int Y, int Width, int Height, SelectionSuggestionKind Kind)> seen)
    {
        if (!IsValidBounds(bounds))
        {
            return;
        }

        Rect normalized = NormalizeRect(bounds);
        if (!IsValidBounds(normalized))
        {
            return;
        }

        // Example: bounds (10.4, 20.6, 100.5, 50) give the key (10, 21, 100, 50), since Math.Round
        // rounds halves to even.
        var key = (
            handle,
            (int)Math.Round(normalized.Left),
            (int)Math.Round(normalized.Top),
            Math.Max(1, (int)Math.Round(normalized.Width)),
            Math.Max(1, (int)Math.Round(normalized.Height)),
            kind);

        if (!seen.Add(key))
        {
            return;
        }

        suggestions.Add(new SelectionSuggestion(handle, normalized, kind, processName));
    }

    /// <summary>
    /// Returns null for a non-positive id or a blank name, and when looking up the process throws,
    /// for instance because it has exited.
    /// </summary>
    private static string? TryResolveProcessName(int processId)
    {
        if (processId <= 0)
        {
            return null;
        }

        try
        {
            using Process process = Process.GetProcessById(processId);
            return string.IsNullOrWhiteSpace(process.ProcessName) ? null : process.ProcessName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// EnumChildWindows visits all descendants, not only direct children; every path returns true,
    /// so enumeration continues past a skipped child.
    /// </summary>
    private static void CaptureChildWindowSuggestions(
        nint parentHandle,
        Rect parentFrameBounds,
        int ignoredProcessId,
        Dictionary<int, string?> processNameByPid,
        List<SelectionSuggestion> suggestions,
        HashSet<(nint Handle, int X, int Y, int Width, int Height, SelectionSuggestionKind Kind)> seen)
    {
        NativeMethods.EnumChildWindows(parentHandle, (childHandle, _) =>
        {
            if (!NativeMethods.IsWindowVisible(childHandle))
            {
                return true;
            }

            NativeMethods.GetWindowThreadProcessId(childHandle, out int processId);
            if (processId == ignoredProcessId)
            {
                return true;
            }

            if (!processNameByPid.TryGetValue(processId, out string? processName))
            {
                processName = TryResolveProcessName(processId);
                processNameByPid[processId] = processName;
            }

            if (!string.IsNullOrWhiteSpace(processName) && IgnoredSuggestionProcessNames.Contains(processName))
            {
                return true;
            }

            if (!TryGetFrameBounds(childHandle, out Rect childFrameBounds))
            {
                return true;
            }

            // Example: parent (0,0,800,600) and child (700,500,300,200) give (700,500,100,100),
            // which passes 40×24; a child fully outside gives Rect.Empty and is rejected.
            Rect constrained = Rect.Intersect(parentFrameBounds, childFrameBounds);
            if (!IsValidBounds(constrained) || constrained.Width < MinimumChildWidth || constrained.Height < MinimumChildHeight)
            {
                return true;
            }

            AddSuggestion(childHandle, constrained, SelectionSuggestionKind.ChildWindow, processName, suggestions, seen);
            return true;
        }, nint.Zero);
    }

    /// <summary>
    /// Converts GetWindowRect's screen edges into a Rect and clamps negative extents to zero,
    /// because a WPF Rect cannot have a negative size; fails when the call fails or the result is
    /// under 1×1.
    /// </summary>
    private static bool TryGetFrameBounds(nint handle, out Rect bounds)
    {
        bounds = Rect.Empty;
        if (!NativeMethods.GetWindowRect(handle, out NativeRect native))
        {
            return false;
        }

        bounds = new Rect(native.Left, native.Top, Math.Max(0, native.Right - native.Left), Math.Max(0, native.Bottom - native.Top));
        return IsValidBounds(bounds);
    }

    /// <summary>
    /// GetClientRect gives client-relative corners, so both are mapped through ClientToScreen; e.g.
    /// client 0,0–640,480 at screen origin 100,50 becomes (100,50,640,480).
    /// </summary>
    private static bool TryGetClientBounds(nint handle, out Rect bounds)
    {
        bounds = Rect.Empty;
        if (!NativeMethods.GetClientRect(handle, out NativeRect native))
        {
            return false;
        }

        var topLeft = new NativePoint(native.Left, native.Top);
        var bottomRight = new NativePoint(native.Right, native.Bottom);
        if (!NativeMethods.ClientToScreen(handle, ref topLeft) || !NativeMethods.ClientToScreen(handle, ref bottomRight))
        {
            return false;
        }

        bounds = new Rect(topLeft.X, topLeft.Y, Math.Max(0, bottomRight.X - topLeft.X), Math.Max(0, bottomRight.Y - topLeft.Y));
        return IsValidBounds(bounds);
    }

    /// <summary>
    /// Rejects Rect.Empty and anything under one unit wide or tall.
    /// </summary>
    private static bool IsValidBounds(Rect bounds) => !bounds.IsEmpty && bounds.Width >= 1 && bounds.Height >= 1;

    private static Rect NormalizeRect(Rect rect)
    {
        double left = Math.Min(rect.Left, rect.Right);
        double top = Math.Min(rect.Top, rect.Bottom);
        double width = Math.Abs(rect.Width);
        double height = Math.Abs(rect.Height);
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Laid out like the Win32 POINT, two 32-bit ints in order, and passed by ref.
    /// </summary>
    private struct NativePoint
    {
        public int X;
        public int Y;

        public NativePoint(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    private static class NativeMethods
    {
        public delegate bool EnumWindowsProc(nint hwnd, nint lparam);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumChildWindows(nint hWndParent, EnumWindowsProc lpEnumFunc, nint lParam);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(nint hWnd);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(nint hWnd, out NativeRect lpRect);

        [DllImport("user32.dll")]
        public static extern bool GetClientRect(nint hWnd, out NativeRect lpRect);

        [DllImport("user32.dll")]
        public static extern bool ClientToScreen(nint hWnd, ref NativePoint point);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(nint hWnd, out int lpdwProcessId);
    }

    /// <summary>
    /// Field order matches the Win32 RECT that GetWindowRect and GetClientRect fill.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
