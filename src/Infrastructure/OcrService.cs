/*
 * Turns PNG screenshot bytes into text with the Windows OCR engine. TryExtractText first runs
 * PreprocessForOcr, which pads captures smaller than 64 px on a side and upscales by a size-based
 * factor from ComputeUpscaleFactor. It then runs RecognizeAsync on a pool thread and blocks for at
 * most 15 seconds. A timeout, an exception or blank text yields false with empty text, while a
 * preprocessing error only falls back to the original bytes.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace QuickPen.App.Infrastructure;

public sealed class OcrService
{
    private const int OcrTimeoutMilliseconds = 15000;
    /// <summary>
    /// Cap on the long edge after upscaling; ComputeUpscaleFactor lowers the factor whenever
    /// maxSide times the factor would pass it.
    /// </summary>
    private const int MaxOcrDimension = 5000;
    /// <summary>
    /// Captures narrower or shorter than this are padded onto a larger canvas before scaling.
    /// </summary>
    private const int MinOcrSide = 64;

    public bool TryExtractText(byte[] imagePngBytes, out string text)
    {
        text = string.Empty;
        if (imagePngBytes.Length == 0)
        {
            return false;
        }

        try
        {
            var preprocessed = PreprocessForOcr(imagePngBytes);
            // Task.Run keeps the awaits inside RecognizeAsync off the caller's synchronization
            // context, so the blocking Wait below cannot stall a UI thread waiting on itself.
            var task = Task.Run(() => RecognizeAsync(preprocessed));
            // On timeout nothing cancels the task; recognition continues in the background and its
            // result is dropped.
            if (!task.Wait(OcrTimeoutMilliseconds))
            {
                AppLogger.Info("OCR operation timed out.");
                return false;
            }

            // A fault inside RecognizeAsync surfaces here as an exception and is handled by the
            // catch below.
            var result = task.Result;
            if (string.IsNullOrWhiteSpace(result))
            {
                return false;
            }

            text = result;
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("OCR extraction failed.", ex);
            text = string.Empty;
            return false;
        }
    }

    private static async Task<string> RecognizeAsync(byte[] pngBytes)
    {
        // BitmapDecoder reads from a WinRT random-access stream, so the PNG bytes are copied into
        // an in-memory one first.
        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream))
        {
            writer.WriteBytes(pngBytes);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching before the writer is disposed keeps the stream open for the decoder.
            writer.DetachStream();
        }

        // Writing leaves the position at the end; the decoder needs it back at the start.
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied);

        try
        {
            // Prefers the user's profile languages; failing that, takes the first installed
            // recognizer language that yields an engine.
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine is null)
            {
                foreach (var language in OcrEngine.AvailableRecognizerLanguages)
                {
                    engine = OcrEngine.TryCreateFromLanguage(language);
                    if (engine is not null)
                    {
                        break;
                    }
                }
            }

            if (engine is null)
            {
                AppLogger.Info("OCR skipped: no recognizer language available.");
                return string.Empty;
            }

            var result = await engine.RecognizeAsync(bitmap);
            if (result is null || string.IsNullOrWhiteSpace(result.Text))
            {
                return string.Empty;
            }

            // Rebuilds the text from OcrLine entries so each recognized line ends up on its own
            // line.
            var builder = new System.Text.StringBuilder();
            foreach (var line in result.Lines)
            {
                builder.AppendLine(line.Text);
            }

            var layout = builder.ToString().TrimEnd();
            // Falls back to result.Text when the joined lines are only whitespace.
            return string.IsNullOrWhiteSpace(layout) ? result.Text : layout;
        }
        finally
        {
            // Runs on every path, including the no-engine return and a throwing RecognizeAsync.
            bitmap.Dispose();
        }
    }

    // WinRT OCR bottoms out around 50% confidence on very small captures
    // because the text glyphs are below its effective DPI. Upscale tiny
    // inputs and pad them so OCR can find its own preferred margins.
    private static byte[] PreprocessForOcr(byte[] imagePngBytes)
    {
        try
        {
            using var sourceStream = new MemoryStream(imagePngBytes);
            // The stream stays open for the bitmap's lifetime; both are disposed when the method
            // returns.
            using var sourceImage = new Bitmap(sourceStream);

            // processedImage aliases sourceImage unless padding happens, so only padded is
            // disposed by hand.
            Bitmap processedImage = sourceImage;
            Bitmap? padded = null;

            // Ensure a generous minimum canvas: OCR also benefits from
            // uniform whitespace around the selection.
            if (sourceImage.Width < MinOcrSide || sourceImage.Height < MinOcrSide)
            {
                // Example: a 40×30 capture gets an 80×80 canvas; a 100×50 capture gets 116×80,
                // since the padded side is the source plus 16 with a floor of 80.
                var paddedWidth = Math.Max(sourceImage.Width + 16, 80);
                var paddedHeight = Math.Max(sourceImage.Height + 16, 80);
                padded = new Bitmap(paddedWidth, paddedHeight, PixelFormat.Format32bppArgb);
                using (var paddedGraphics = Graphics.FromImage(padded))
                {
                    // Fills the margin with the top-left pixel's color, so the border matches the
                    // capture's corner.
                    paddedGraphics.Clear(sourceImage.GetPixel(0, 0));
                    paddedGraphics.DrawImageUnscaled(sourceImage, 8, 8);
                }

                processedImage = padded;
            }

            var scale = ComputeUpscaleFactor(processedImage.Width, processedImage.Height);
            if (scale <= 1.0)
            {
                // With no padding and no scaling the input bytes are returned untouched, with no
                // re-encode.
                var encoded = padded is null ? imagePngBytes : EncodePng(processedImage);
                padded?.Dispose();
                return encoded;
            }

            // Example: an 80×80 padded canvas has maxSide 80, so the factor is 3.0 and the result
            // is 240×240.
            var targetWidth = (int)Math.Round(processedImage.Width * scale);
            var targetHeight = (int)Math.Round(processedImage.Height * scale);
            using var scaled = new Bitmap(targetWidth, targetHeight, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(scaled))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.DrawImage(processedImage, 0, 0, targetWidth, targetHeight);
            }

            var result = EncodePng(scaled);
            padded?.Dispose();
            return result;
        }
        catch (Exception ex)
        {
            // Any decode or GDI+ error here leaves OCR running on the unprocessed image.
            AppLogger.Info($"OCR preprocessing skipped (using original image): {ex.Message}");
            return imagePngBytes;
        }
    }

    /// <summary>
    /// Picks the factor by long-edge band: 500 px gives 3.0 (1500), 1000 gives 2.0 (2000), 2000
    /// gives 1.5 (3000) and 4000 gives 1.0. For 6000 the clamp gives 5000/6000, about 0.83, and the
    /// last line raises it back to 1.0, so images are never shrunk.
    /// </summary>
    private static double ComputeUpscaleFactor(int width, int height)
    {
        var maxSide = Math.Max(width, height);
        // A zero or negative size means no scaling.
        if (maxSide <= 0)
        {
            return 1.0;
        }

        // Aim for at least 1200 px on the long edge — that's empirically
        // where WinRT OCR reaches its usable corner (≥85% confidence).
        double factor;
        if (maxSide < 600)
        {
            factor = 3.0;
        }
        else if (maxSide < 1200)
        {
            factor = 2.0;
        }
        else if (maxSide < 2400)
        {
            factor = 1.5;
        }
        else
        {
            factor = 1.0;
        }

        // Never exceed the WinRT maximum — fall back to a tighter factor.
        if (maxSide * factor > MaxOcrDimension)
        {
            factor = (double)MaxOcrDimension / maxSide;
        }

        return factor < 1.0 ? 1.0 : factor;
    }

    /// <summary>
    /// Re-encodes a GDI+ bitmap to PNG bytes for the WinRT decoder.
    /// </summary>
    private static byte[] EncodePng(Bitmap bitmap)
    {
        using var output = new MemoryStream();
        bitmap.Save(output, ImageFormat.Png);
        return output.ToArray();
    }
}
