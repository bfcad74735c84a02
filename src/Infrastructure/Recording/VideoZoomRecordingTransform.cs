/*
 * Crops the camera viewport out of a captured region frame and scales it to fill the output
 * bitmap. Apply converts the viewport to frame coordinates and checks whether it moved since the
 * previous call. That check chooses the interpolation mode, and the source rectangle is then drawn
 * over the whole output.
 */
using QuickPen.App.Domain;
using System;
using System.Drawing;

namespace QuickPen.App.Infrastructure.Recording;

public sealed class VideoZoomRecordingTransform
{
    private const double MotionEpsilonPixels = 0.75d;

    /// <summary>
    /// Viewport from the previous Apply, kept so that motion is measured from one frame to the
    /// next.
    /// </summary>
    private bool _hasLastViewport;
    private double _lastLeft;
    private double _lastTop;
    private double _lastWidth;
    private double _lastHeight;

    public void Apply(
        Bitmap sourceFrame,
        Bitmap outputFrame,
        ZoomRect recordingRegion,
        ZoomRect cameraViewport)
    {
        var sourceRect = ResolveSourceRect(sourceFrame, recordingRegion, cameraViewport);
        var viewportMoving = IsViewportMoving(cameraViewport);
        // True whenever the crop size and output size differ, in either direction.
        var isDownscaling = sourceRect.Width != outputFrame.Width || sourceRect.Height != outputFrame.Height;

        using var graphics = Graphics.FromImage(outputFrame);
        // SourceCopy overwrites the output pixels rather than blending with whatever the buffer
        // held before.
        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
        // Animated zoom: never use high-quality bicubic (causes screen_moving stair-steps).
        graphics.InterpolationMode = isDownscaling && !viewportMoving
            ? System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic
            : System.Drawing.Drawing2D.InterpolationMode.Bilinear;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        graphics.DrawImage(
            sourceFrame,
            new Rectangle(0, 0, outputFrame.Width, outputFrame.Height),
            sourceRect,
            GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Reports motion on the first call, or when any edge or size changed by more than 0.75 px
    /// since the last call. It records the new viewport in every case.
    /// </summary>
    private bool IsViewportMoving(ZoomRect cameraViewport)
    {
        var moving = !_hasLastViewport ||
                     Math.Abs(cameraViewport.Left - _lastLeft) > MotionEpsilonPixels ||
                     Math.Abs(cameraViewport.Top - _lastTop) > MotionEpsilonPixels ||
                     Math.Abs(cameraViewport.Width - _lastWidth) > MotionEpsilonPixels ||
                     Math.Abs(cameraViewport.Height - _lastHeight) > MotionEpsilonPixels;

        _hasLastViewport = true;
        _lastLeft = cameraViewport.Left;
        _lastTop = cameraViewport.Top;
        _lastWidth = cameraViewport.Width;
        _lastHeight = cameraViewport.Height;
        return moving;
    }

    private static Rectangle ResolveSourceRect(
        Bitmap sourceFrame,
        ZoomRect recordingRegion,
        ZoomRect cameraViewport)
    {
        // The viewport is in the region's global coordinates, so subtracting the region origin
        // gives pixel offsets within the captured frame.
        var left = cameraViewport.Left - recordingRegion.Left;
        var top = cameraViewport.Top - recordingRegion.Top;
        var right = left + cameraViewport.Width;
        var bottom = top + cameraViewport.Height;

        // Left and top are floored and right and bottom are ceiled, so the integer rectangle
        // covers the fractional viewport, stays inside the frame and is at least 1 px. For
        // example, left 100.4 with width 960.3 gives x 100 and width 961.
        var x = (int)Math.Floor(Math.Clamp(left, 0d, sourceFrame.Width - 1d));
        var y = (int)Math.Floor(Math.Clamp(top, 0d, sourceFrame.Height - 1d));
        var maxRight = (int)Math.Ceiling(Math.Clamp(right, x + 1d, sourceFrame.Width));
        var maxBottom = (int)Math.Ceiling(Math.Clamp(bottom, y + 1d, sourceFrame.Height));
        var width = Math.Max(1, maxRight - x);
        var height = Math.Max(1, maxBottom - y);

        return new Rectangle(x, y, width, height);
    }
}
