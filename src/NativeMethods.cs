using System.Runtime.InteropServices;
using Point = System.Windows.Point;

namespace QuickPen.App;

/// <summary>
/// Win32 declarations shared by the classes that have no NativeMethods of their own.
/// </summary>
internal static class NativeMethods
{
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetProcessDpiAwarenessContext(nint value);

    /// <summary>
    /// The cursor position in physical screen pixels; false when it cannot be read.
    /// </summary>
    public static bool TryGetCursorPosition(out Point position)
    {
        var ok = GetCursorPos(out var point);
        position = ok ? new Point(point.X, point.Y) : default;
        return ok;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out CursorPoint point);

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorPoint
    {
        public int X;
        public int Y;
    }
}
