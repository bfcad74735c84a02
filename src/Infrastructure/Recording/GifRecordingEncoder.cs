/*
 * Records frames into an animated GIF held in memory until completion. Each incoming bitmap is
 * scaled down by a divisor from GifDownscalePolicy and hashed. It is then stored as a new frame,
 * or merged into the previous one by adding its delay when the hashes match. Complete encodes each
 * stored frame alone with the WPF GIF encoder, then splices the pieces into one file with a shared
 * header, a per-frame delay block and a per-frame color table. Complete, Cancel and Dispose all
 * free the stored bitmaps, after which added frames are ignored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using QuickPen.App.Domain;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace QuickPen.App.Infrastructure.Recording;

public sealed class GifRecordingEncoder : IRecordingEncoder, IDisposable
{
    private readonly string _outputPath;
    private readonly int _width;
    private readonly int _height;
    private readonly int _scaleDivisor;
    private readonly List<GifFrame> _frames = new();
    /// <summary>
    /// Hash of the most recently stored frame; _hasLastHash tells whether it has been set.
    /// </summary>
    private ulong _lastHash;
    private bool _hasLastHash;
    private bool _disposed;

    public GifRecordingEncoder(string outputPath, int width, int height)
    {
        _outputPath = outputPath;
        // Width and height are divided by the policy's divisor and floored, never below 1; e.g. a
        // divisor of 2 turns 1920x1080 into 960x540.
        _scaleDivisor = GifDownscalePolicy.ResolveDivisor(width, height);
        _width = Math.Max(1, width / _scaleDivisor);
        _height = Math.Max(1, height / _scaleDivisor);
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? string.Empty);
    }

    public string OutputPath => _outputPath;
    /// <summary>
    /// Counts stored frames only, not duplicates merged into a previous frame.
    /// </summary>
    public int FrameCount { get; private set; }

    public void AddFrame(Bitmap frame, TimeSpan frameDuration)
    {
        if (_disposed)
        {
            return;
        }

        // The scaled copy is disposed on return; only a clone of it is kept.
        using var scaled = ScaleFrame(frame, _width, _height);
        var hash = ComputeHash(scaled);
        // Delay is in hundredths of a second, rounded and at least 1: 33 ms gives 3, and 4 ms
        // gives 1.
        var delay = Math.Max(1, (int)Math.Round(frameDuration.TotalMilliseconds / 10d));

        // A frame whose hash matches the last stored one only lengthens that frame's delay, so an
        // unchanged screen adds no new frames.
        if (_hasLastHash && hash == _lastHash && _frames.Count > 0)
        {
            var last = _frames[^1];
            _frames[^1] = last with { DelayCentiseconds = last.DelayCentiseconds + delay };
            return;
        }

        _lastHash = hash;
        _hasLastHash = true;
        _frames.Add(new GifFrame(CloneBitmap(scaled), delay));
        FrameCount++;
    }

    public bool Complete()
    {
        // With no frames nothing is written and false is returned.
        if (_frames.Count == 0)
        {
            Dispose();
            return false;
        }

        try
        {
            using (var stream = File.Create(_outputPath))
            {
                WriteAnimatedGif(stream, _frames);
            }

            // Success means a non-empty file exists; any exception is logged and reported as
            // false. The finally block frees the frames either way, so a second call returns
            // false.
            return File.Exists(_outputPath) && new FileInfo(_outputPath).Length > 0;
        }
        catch (Exception ex)
        {
            AppLogger.Error("GIF finalize failed.", ex);
            return false;
        }
        finally
        {
            Dispose();
        }
    }

    /// <summary>
    /// Frames are freed first, then any existing output file is removed; a delete failure is only
    /// logged.
    /// </summary>
    public void Cancel()
    {
        Dispose();
        try
        {
            if (File.Exists(_outputPath))
            {
                File.Delete(_outputPath);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to delete canceled GIF file.", ex);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (var frame in _frames)
        {
            frame.Bitmap.Dispose();
        }

        _frames.Clear();
    }

    private static void WriteAnimatedGif(Stream output, List<GifFrame> frames)
    {
        // Each frame becomes its own single-image GIF, so its color table and compressed data can
        // be lifted out.
        var frameBytes = new List<byte[]>(frames.Count);
        foreach (var frame in frames)
        {
            using var temp = new MemoryStream();
            var encoder = new GifBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(ToBitmapSource(frame.Bitmap)));
            encoder.Save(temp);
            frameBytes.Add(temp.ToArray());
        }

        var first = frameBytes[0];
        // The 13-byte header and logical screen descriptor come from the first frame, so its size
        // sets the canvas. The global table flag is cleared and the background and aspect bytes
        // are zeroed, because no global table is written and every frame carries a local one
        // instead.
        var header = new byte[13];
        Array.Copy(first, 0, header, 0, 13);
        header[10] = (byte)(header[10] & ~0x80);
        header[11] = 0;
        header[12] = 0;
        output.Write(header, 0, header.Length);

        var netscape = new byte[]
        {
            0x21, 0xFF, 0x0B, 0x4E, 0x45, 0x54, 0x53, 0x43, 0x41, 0x50, 0x45, 0x32, 0x2E, 0x30,
            0x03, 0x01, 0x00, 0x00, 0x00
        };
        // The fixed netscape block is written once, after the header and before any frame.
        output.Write(netscape, 0, netscape.Length);

        for (var index = 0; index < frames.Count; index++)
        {
            var bytes = frameBytes[index];
            // Delay is clamped into an unsigned 16-bit range and later written low byte first.
            var delay = (ushort)Math.Clamp(frames[index].DelayCentiseconds, 1, 65535);
            var logicalDescriptorPacked = bytes[10];
            var hasGlobalColorTable = (logicalDescriptorPacked & 0x80) != 0;
            // Table size is 3 × 2^(n+1) bytes for the low three bits n, e.g. n = 7 gives 256
            // entries and 768 bytes; the frame's content starts after it, at 13 plus that size.
            var globalColorTableSize = hasGlobalColorTable ? (1 << ((logicalDescriptorPacked & 0x07) + 1)) * 3 : 0;
            var offset = 13 + globalColorTableSize;

            // Skip any extensions until image descriptor.
            while (offset < bytes.Length && bytes[offset] == 0x21)
            {
                // Each extension is skipped by stepping over its two leading bytes, then over
                // length-prefixed sub-blocks up to the zero terminator; the encoder's own
                // extensions are not copied.
                offset += 2;
                while (offset < bytes.Length && bytes[offset] != 0)
                {
                    offset += 1 + bytes[offset];
                }

                offset++;
            }

            // A frame with no image descriptor at this point, or no color table below, is left out
            // along with its delay.
            if (offset >= bytes.Length || bytes[offset] != 0x2C)
            {
                continue;
            }

            var descriptor = new byte[10];
            Array.Copy(bytes, offset, descriptor, 0, 10);
            offset += 10;

            var descriptorPacked = descriptor[9];
            var hasLocalColorTable = (descriptorPacked & 0x80) != 0;
            var localColorTableSize = hasLocalColorTable ? (1 << ((descriptorPacked & 0x07) + 1)) * 3 : 0;
            byte[] colorTable;
            byte localSizeExponent;
            if (hasLocalColorTable)
            {
                colorTable = new byte[localColorTableSize];
                Array.Copy(bytes, offset, colorTable, 0, localColorTableSize);
                offset += localColorTableSize;
                localSizeExponent = (byte)(descriptorPacked & 0x07);
            }
            else if (hasGlobalColorTable)
            {
                // Without a local table, the frame's global table is copied and marked as local,
                // keeping its size exponent.
                colorTable = new byte[globalColorTableSize];
                Array.Copy(bytes, 13, colorTable, 0, globalColorTableSize);
                localSizeExponent = (byte)(logicalDescriptorPacked & 0x07);
            }
            else
            {
                continue;
            }

            // Graphic control extension for per-frame delay.
            output.WriteByte(0x21);
            output.WriteByte(0xF9);
            output.WriteByte(0x04);
            output.WriteByte(0x08); // restore to background
            output.WriteByte((byte)(delay & 0xFF));
            output.WriteByte((byte)((delay >> 8) & 0xFF));
            output.WriteByte(0x00); // transparent color index
            output.WriteByte(0x00);

            // The packed byte keeps its other bits, sets the local table flag and puts the size
            // exponent in the low three bits.
            descriptor[9] = (byte)((descriptorPacked & ~0x87) | 0x80 | localSizeExponent);
            output.Write(descriptor, 0, descriptor.Length);
            output.Write(colorTable, 0, colorTable.Length);

            // LZW min code size.
            if (offset < bytes.Length)
            {
                // The LZW minimum code size byte is copied, then each length-prefixed data block,
                // including the zero-length terminator.
                output.WriteByte(bytes[offset]);
                offset++;
                while (offset < bytes.Length)
                {
                    var blockSize = bytes[offset];
                    output.WriteByte(blockSize);
                    offset++;
                    if (blockSize == 0)
                    {
                        break;
                    }

                    output.Write(bytes, offset, blockSize);
                    offset += blockSize;
                }
            }
        }

        // A single trailer byte closes the file after all frames.
        output.WriteByte(0x3B);
    }

    private static Bitmap ScaleFrame(Bitmap source, int width, int height)
    {
        // Same-size input still returns a clone, so the caller can always dispose the result.
        if (source.Width == width && source.Height == height)
        {
            return CloneBitmap(source);
        }

        var target = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(target);
        // SourceCopy writes pixels, alpha included, instead of blending them onto the blank
        // target.
        graphics.CompositingMode = CompositingMode.SourceCopy;
        graphics.CompositingQuality = CompositingQuality.HighSpeed;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.SmoothingMode = SmoothingMode.None;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.DrawImage(source, 0, 0, width, height);
        return target;
    }

    private static Bitmap CloneBitmap(Bitmap source)
    {
        return source.Clone(new Rectangle(0, 0, source.Width, source.Height), PixelFormat.Format32bppPArgb);
    }

    private static ulong ComputeHash(Bitmap bitmap)
    {
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            // The whole locked buffer is hashed, four bytes per pixel; 32-bit rows need no
            // padding, so it holds exactly width × height × 4 bytes.
            var bytes = Math.Abs(data.Stride) * data.Height;
            var buffer = new byte[bytes];
            Marshal.Copy(data.Scan0, buffer, 0, bytes);

            const ulong offset = 1469598103934665603;
            const ulong prime = 1099511628211;
            // Each byte is xored into the running 64-bit value, which is then multiplied by the
            // prime with wrapping overflow, so any one changed byte changes the result.
            var hash = offset;
            for (var index = 0; index < buffer.Length; index += 4)
            {
                hash ^= buffer[index];
                hash *= prime;
                hash ^= buffer[index + 1];
                hash *= prime;
                hash ^= buffer[index + 2];
                hash *= prime;
                hash ^= buffer[index + 3];
                hash *= prime;
            }

            return hash;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(Bitmap bitmap)
    {
        // GetHbitmap creates a GDI handle that must be freed with DeleteObject, so the finally
        // block frees it once the source exists; Freeze makes the source usable from any thread.
        var hBitmap = bitmap.GetHbitmap();
        try
        {
            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                hBitmap,
                IntPtr.Zero,
                System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        finally
        {
            DeleteObject(hBitmap);
        }
    }

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// The bitmap is owned by the encoder and freed in Dispose; the delay is in hundredths of a
    /// second.
    /// </summary>
    private readonly record struct GifFrame(Bitmap Bitmap, int DelayCentiseconds);
}
