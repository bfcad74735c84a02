/*
 * Loads SVG assets from paths relative to the application directory into frozen WPF images,
 * caching each result by path. Load resolves and checks the file, then LoadSvg converts it.
 * Missing files, other extensions and conversion failures all cache null, so a bad path is checked
 * and logged only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using QuickPen.App.Infrastructure;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace QuickPen.App.RadialMenu;

public sealed class RadialMenuImageLoader
{
    /// <summary>
    /// Keys compare case-insensitively. Paths that differ only in slash style are still separate
    /// entries, because the raw argument is the key.
    /// </summary>
    private readonly Dictionary<string, ImageSource?> _cache = new(StringComparer.OrdinalIgnoreCase);

    public ImageSource? Load(string relativePath)
    {
        if (_cache.TryGetValue(relativePath, out var cached))
        {
            return cached;
        }

        var fullPath = Path.Combine(
            AppContext.BaseDirectory,
            relativePath.Replace('/', Path.DirectorySeparatorChar));

        if (!File.Exists(fullPath))
        {
            AppLogger.Info($"Asset missing: {relativePath}");
            _cache[relativePath] = null;
            return null;
        }

        if (!Path.GetExtension(fullPath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
        {
            AppLogger.Info($"Unsupported radial asset extension: {relativePath}");
            _cache[relativePath] = null;
            return null;
        }

        var image = LoadSvg(fullPath);
        _cache[relativePath] = image;
        AppLogger.Info(image is null ? $"Asset failed to load: {relativePath}" : $"Asset loaded: {relativePath}");
        return image;
    }

    private static ImageSource? LoadSvg(string fullPath)
    {
        try
        {
            var reader = new FileSvgReader(new WpfDrawingSettings
            {
                IncludeRuntime = false
            }, false);
            var drawing = reader.Read(fullPath);
            if (drawing is null)
            {
                return null;
            }

            var image = new DrawingImage(drawing);
            // Freezing makes the image immutable, so one cached instance can be shared by every
            // caller and across threads.
            image.Freeze();
            return image;
        }
        catch
        {
            // Any exception while reading is swallowed, and Load then logs it as a failed load.
            return null;
        }
    }
}
