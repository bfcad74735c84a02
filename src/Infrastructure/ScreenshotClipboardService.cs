/*
 * Puts screenshots, text or file references on the WPF clipboard. An image copy decodes the PNG
 * once and builds a CF_DIB payload. It then publishes a DataObject carrying the WPF image, Bitmap,
 * DIB and raw "PNG" formats. If a saved file exists, a second DataObject with the same formats
 * plus a file-drop list replaces it after a 250 ms dispatcher timer, or right away when no running
 * dispatcher is available. Failures are logged and returned as false.
 */
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace QuickPen.App.Infrastructure;

public sealed class ScreenshotClipboardService
{
    /// <summary>
    /// Delay before the second publish that adds the file-drop entry and replaces the first
    /// clipboard contents.
    /// </summary>
    private const int ClipboardHistoryCaptureDelayMilliseconds = 250;

    public bool TryCopyImageBytes(byte[] pngBytes, string? filePath = null)
    {
        if (pngBytes.Length == 0)
        {
            return false;
        }

        try
        {
            var bitmap = DecodeBitmap(pngBytes);
            var dibBytes = BuildDibBytes(bitmap);
            // The file is checked here and again just before the delayed publish.
            var hasFileReference = !string.IsNullOrWhiteSpace(filePath)
                && File.Exists(filePath);
            // The first publish carries no file path, so the image formats are on the clipboard at
            // once; copy: true asks for the data to stay after the application exits.
            System.Windows.Clipboard.SetDataObject(
                BuildDataObject(pngBytes, bitmap, dibBytes, null),
                copy: true);

            if (hasFileReference)
            {
                ScheduleFileReferenceEnrichment(pngBytes, bitmap, dibBytes, filePath!);
            }

            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to copy image to clipboard.", ex);
            return false;
        }
    }

    public bool TryCopyText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        try
        {
            System.Windows.Clipboard.SetText(text);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to copy text to clipboard.", ex);
            return false;
        }
    }

    // Returns the same composite DataObject the clipboard path uses so tests can
    // assert CF_DIB + PNG + (optional) file-drop payloads from a single source.
    internal static DataObject CreateImageDataObject(byte[] pngBytes, string? filePath)
    {
        var bitmap = DecodeBitmap(pngBytes);
        var dibBytes = BuildDibBytes(bitmap);
        return BuildDataObject(pngBytes, bitmap, dibBytes, filePath);
    }

    private void ScheduleFileReferenceEnrichment(
        byte[] pngBytes,
        BitmapSource bitmap,
        byte[] dibBytes,
        string filePath)
    {
        // With no Application, or a dispatcher that is shutting down, the enriched object is
        // published synchronously with no delay.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            PublishFileReference(pngBytes, bitmap, dibBytes, filePath);
            return;
        }

        // Declared before assignment so the callback can stop its own timer, making it fire once;
        // this constructor starts the timer immediately.
        DispatcherTimer? timer = null;
        timer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(ClipboardHistoryCaptureDelayMilliseconds),
            DispatcherPriority.Background,
            (_, _) =>
            {
                timer!.Stop();
                PublishFileReference(pngBytes, bitmap, dibBytes, filePath);
            },
            dispatcher);
    }

    private static void PublishFileReference(
        byte[] pngBytes,
        BitmapSource bitmap,
        byte[] dibBytes,
        string filePath)
    {
        try
        {
            // The file may have been removed during the delay; then the first clipboard contents
            // are left as they are.
            if (!File.Exists(filePath))
            {
                return;
            }

            System.Windows.Clipboard.SetDataObject(
                BuildDataObject(pngBytes, bitmap, dibBytes, filePath),
                copy: true);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to enrich clipboard with saved-file reference.", ex);
        }
    }

    // Builds a BitmapSource once so all clipboard formats point at the same pixels.
    private static BitmapSource DecodeBitmap(byte[] pngBytes)
    {
        using var stream = new MemoryStream(pngBytes);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads all pixels during EndInit, so the stream can be disposed on return; Freeze
        // makes the image immutable and usable from other threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private static DataObject BuildDataObject(
        byte[] pngBytes,
        BitmapSource bitmap,
        byte[] dibBytes,
        string? filePath)
    {
        var dataObject = new DataObject();
        dataObject.SetImage(bitmap);
        dataObject.SetData(System.Windows.DataFormats.Bitmap, bitmap);
        // autoConvert false offers the stream only under this exact format name.
        dataObject.SetData(System.Windows.DataFormats.Dib, new MemoryStream(dibBytes), autoConvert: false);
        dataObject.SetData("PNG", new MemoryStream(pngBytes), autoConvert: false);

        if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
        {
            dataObject.SetFileDropList(new StringCollection { filePath });
        }

        return dataObject;
    }

    // CF_DIB requires a full BITMAPINFOHEADER + pixel stream. WPF's clipboard
    // assembly does not synthesize CF_DIB from PNG automatically, and apps like
    // Paint and Word's older paste path only recognize the CF_BITMAP / CF_DIB
    // family, so we synthesize the header ourselves.
    private static byte[] BuildDibBytes(BitmapSource bitmap)
    {
        var converted = bitmap.Format == System.Windows.Media.PixelFormats.Bgra32
            ? bitmap
            : new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);

        // For Bgra32 this is width times 4, for example 400 bytes per row at 100 px; 32-bit rows
        // are always 4-byte aligned, as DIB rows must be.
        var stride = (converted.PixelWidth * converted.Format.BitsPerPixel + 7) / 8;
        var pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);

        using var output = new MemoryStream();
        using (var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // Writes BITMAPINFOHEADER: size 40, width, negative height for top-down rows matching
            // CopyPixels order, 1 plane, 32 bits, compression 0 (BI_RGB), image size, then zero
            // resolution and palette fields, followed by the pixels.
            writer.Write(40);
            writer.Write(converted.PixelWidth);
            writer.Write(-converted.PixelHeight);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(0);
            writer.Write(pixels.Length);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(pixels);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Replaces the clipboard with only a file-drop list, with no image formats, and only for a
    /// file that exists.
    /// </summary>
    public bool TryCopyFileReference(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        try
        {
            var files = new StringCollection { filePath };
            var dataObject = new DataObject();
            dataObject.SetFileDropList(files);
            System.Windows.Clipboard.SetDataObject(dataObject, copy: true);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to copy file reference to clipboard.", ex);
            return false;
        }
    }
}
