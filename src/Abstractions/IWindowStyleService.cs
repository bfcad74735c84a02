/*
 * Toggles click-through and Alt+Tab visibility for a window given by its native handle.
 */
using System;
using System.Windows;

namespace QuickPen.App.Abstractions;

public interface IWindowStyleService
{
    void SetClickThrough(IntPtr windowHandle, bool enabled);
    void SetAltTabVisibility(IntPtr windowHandle, bool visible);
}
