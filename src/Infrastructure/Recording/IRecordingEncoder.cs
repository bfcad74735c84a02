/*
 * Encoder fed frames with their durations, then completed or cancelled, that reports its output
 * path and frame count.
 */
using System;
using System.Drawing;

namespace QuickPen.App.Infrastructure.Recording;

public interface IRecordingEncoder : IDisposable
{
    void AddFrame(Bitmap frame, TimeSpan frameDuration);
    bool Complete();
    void Cancel();
    string OutputPath { get; }
    int FrameCount { get; }
}
