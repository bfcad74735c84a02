/*
 * Screen capture contract in which each call returns success as a bool and hands back a freeze
 * capture, PNG bytes, a caller-supplied bitmap filled in place, or a sampled pixel colour.
 */
using System.Drawing;
using QuickPen.App.Domain;

namespace QuickPen.App.Abstractions;

public interface IScreenCaptureService
{
    bool TryCaptureMonitorUnderCursor(out ScreenFreezeCapture capture);
    bool TryCaptureRegion(ScreenshotRegion region, out byte[] pngBytes);
    bool TryCaptureRegionBitmap(ScreenshotRegion region, Bitmap targetBitmap);
    bool TrySamplePixelColor(int screenX, int screenY, out System.Drawing.Color color);
}
