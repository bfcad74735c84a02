using System.Runtime.InteropServices;
using QuickPen.App.Abstractions;

namespace QuickPen.App.Infrastructure;

/// <summary>
/// Changes a window's extended styles: WS_EX_TRANSPARENT lets mouse input pass through to the
/// windows below, and WS_EX_TOOLWINDOW keeps the window out of Alt+Tab.
/// </summary>
public sealed class WindowStyleService : IWindowStyleService
{
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x00000020;
    private const long WsExToolWindow = 0x00000080;
    private const long WsExAppWindow = 0x00040000;

    public void SetClickThrough(IntPtr windowHandle, bool enabled)
    {
        var style = (long)GetWindowLongPtr(windowHandle, GwlExStyle);
        style = enabled ? style | WsExTransparent : style & ~WsExTransparent;
        SetWindowLongPtr(windowHandle, GwlExStyle, (nint)style);
    }

    public void SetAltTabVisibility(IntPtr windowHandle, bool visible)
    {
        var style = (long)GetWindowLongPtr(windowHandle, GwlExStyle);
        style = visible
            ? (style & ~WsExToolWindow) | WsExAppWindow
            : (style | WsExToolWindow) & ~WsExAppWindow;
        SetWindowLongPtr(windowHandle, GwlExStyle, (nint)style);
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(IntPtr windowHandle, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(IntPtr windowHandle, int index, nint value);
}
