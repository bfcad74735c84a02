/*
 * Maps each drawing font id to a display name and to WPF font families loaded from TTF files in
 * the app's assets/fonts folder. GetVariants loads the regular, bold, italic and bold-italic faces
 * once per id and caches them. If a font cannot load, it falls back to Inter and then to Segoe UI.
 * Resolve picks the closest real face for a bold or italic request and reports the weight and
 * style WPF must still synthesize.
 */
using System;

using System.IO;

using System.Collections.Generic;

using System.Windows;

using System.Windows.Media;

using Path = System.IO.Path;



using QuickPen.App.Domain;

using QuickPen.App.Infrastructure;



namespace QuickPen.App.Application;



public static class FontCatalog

{

    /// <summary>
    /// Stores whatever GetVariants settles on for an id, fallbacks included, so a font whose files
    /// failed to load is not retried.
    /// </summary>
    private static readonly Dictionary<DrawingFontId, FontVariants> _cache = new();



    /// <summary>
    /// Regular is always present. A null variant means the font has no file for that face or the
    /// file failed to load.
    /// </summary>
    public sealed record FontVariants(

        FontFamily Regular,

        FontFamily? Bold,

        FontFamily? Italic,

        FontFamily? BoldItalic);



    public static string DisplayName(DrawingFontId id) => id switch

    {

        DrawingFontId.Inter => "Inter",

        DrawingFontId.PatrickHand => "Patrick Hand",

        DrawingFontId.ArchitectsDaughter => "Architects Daughter",

        DrawingFontId.ComicNeue => "Comic Neue",

        DrawingFontId.CascadiaCode => "Cascadia Code",

        _ => "Inter"

    };



    public static FontVariants GetVariants(DrawingFontId id)

    {

        if (_cache.TryGetValue(id, out var cached))

            return cached;



        // An unknown id or a missing regular file makes LoadVariants return null, so the id gets
        // Inter's variants. If Inter also fails, it gets Segoe UI with no variants.
        var v = LoadVariants(id) ?? LoadVariants(DrawingFontId.Inter) ?? new FontVariants(

            new FontFamily("Segoe UI"),

            null, null, null);



        _cache[id] = v;

        return v;

    }



    /// <summary>
    /// Starts with synthetic weight and style matching the request, then clears whatever a
    /// dedicated face already provides. Bold plus italic on Patrick Hand, which ships no variant
    /// files, returns Regular with synthetic Bold and Italic. The same request on Inter returns
    /// BoldItalic with Normal weight and style.
    /// </summary>
    public static FontFamily Resolve(DrawingFontId id, bool bold, bool italic, out FontWeight syntheticWeight, out FontStyle syntheticStyle)

    {

        var v = GetVariants(id);

        syntheticWeight = bold ? FontWeights.Bold : FontWeights.Normal;

        syntheticStyle = italic ? FontStyles.Italic : FontStyles.Normal;



        if (bold && italic && v.BoldItalic is not null)

        {

            syntheticWeight = FontWeights.Normal;

            syntheticStyle = FontStyles.Normal;

            return v.BoldItalic;

        }

        if (bold && !italic && v.Bold is not null)

        {

            syntheticWeight = FontWeights.Normal;

            return v.Bold;

        }

        if (!bold && italic && v.Italic is not null)

        {

            syntheticStyle = FontStyles.Normal;

            return v.Italic;

        }



        return v.Regular;

    }



    private static FontVariants? LoadVariants(DrawingFontId id)

    {

        // Each arm lists four file names and then four family names, which are used after '#' in
        // the font URI. A null file name marks a face the font does not ship.
        var (

            regularFile,

            boldFile,

            italicFile,

            boldItalicFile,

            regularFamily,

            boldFamily,

            italicFamily,

            boldItalicFamily) = id switch

        {

            DrawingFontId.Inter => ("Inter-Regular.ttf", "Inter-Bold.ttf", "Inter-Italic.ttf", "Inter-BoldItalic.ttf", "Inter", "Inter", "Inter", ("Inter")),

            DrawingFontId.PatrickHand => ("PatrickHand-Regular.ttf", (string?)null, (string?)null, (string?)null, "Patrick Hand", "Patrick Hand", "Patrick Hand", ("Patrick Hand")),

            DrawingFontId.ArchitectsDaughter => ("ArchitectsDaughter-Regular.ttf", (string?)null, (string?)null, (string?)null, "Architects Daughter", "Architects Daughter", "Architects Daughter", ("Architects Daughter")),

            DrawingFontId.ComicNeue => ("ComicNeue-Regular.ttf", "ComicNeue-Bold.ttf", "ComicNeue-Italic.ttf", "ComicNeue-BoldItalic.ttf", "Comic Neue", "Comic Neue", "Comic Neue", ("Comic Neue")),

            DrawingFontId.CascadiaCode => ("CascadiaCode-Regular.ttf", "CascadiaCode-Bold.ttf", "CascadiaCode-Italic.ttf", "CascadiaCode-BoldItalic.ttf", "Cascadia Code", "Cascadia Code", "Cascadia Code", ("Cascadia Code")),

            _ => (null, null, null, null, null, null, null, (null))

        };



        if (regularFile is null)

            return null;



        // Without a regular face the whole font counts as unavailable, which lets GetVariants fall
        // back.
        var regular = TryCreateFontFamily(regularFile, regularFamily!);

        if (regular is null)

            return null;



        return new FontVariants(

            regular,

            boldFile is null ? null : TryCreateFontFamily(boldFile, boldFamily!),

            italicFile is null ? null : TryCreateFontFamily(italicFile, italicFamily!),

            boldItalicFile is null ? null : TryCreateFontFamily(boldItalicFile, boldItalicFamily!));

    }



    /// <summary>
    /// A missing file returns null without logging, and an exception is logged and also returns
    /// null. The base URI ends with a separator so that './file#Face' resolves inside the fonts
    /// folder.
    /// </summary>
    private static FontFamily? TryCreateFontFamily(string fileName, string face)

    {

        try

        {

            var baseDir = Path.Combine(

                AppContext.BaseDirectory,

                "assets",

                "fonts");

            if (!File.Exists(Path.Combine(baseDir, fileName)))
                return null;
            return new FontFamily(new Uri($"{baseDir}{Path.DirectorySeparatorChar}", UriKind.Absolute), "./" + fileName + "#" + face);

        }

        catch (Exception ex)

        {

            AppLogger.Error($"Failed to load font '{fileName}'.", ex);

            return null;

        }

    }

}
