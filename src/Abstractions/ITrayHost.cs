/*
 * Tray icon contract covering Start, notifications with an optional click callback, and
 * overlay-hidden state.
 */
using System;

namespace QuickPen.App.Abstractions;

public interface ITrayHost : IDisposable
{
    void Start();
    void ShowNotification(string title, string message, Action? onClick = null);
    void SetOverlayHiddenState(bool hidden);
}
