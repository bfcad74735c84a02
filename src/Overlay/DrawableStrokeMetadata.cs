/*
 * Stores and reads per-stroke drawing metadata in the WPF ink stroke's extended property data,
 * with each value keyed by one of the fixed GUIDs below. Every setter goes through SetProperty,
 * which removes any existing entry before adding, so setting a value again replaces it. Getters
 * check ContainsPropertyData first and return a default or false when the entry is absent or holds
 * an unexpected type. Point lists and corner radii are stored as invariant-culture strings, and
 * the two path resolvers fall back to the stroke's stylus points when the stored path is missing
 * or cannot be parsed. CopyStyleMetadata chains these getters and setters to carry style data from
 * one stroke to another.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Ink;
using QuickPen.App.Domain;

namespace QuickPen.App.Overlay;

internal static class DrawableStrokeMetadata
{
    /// <summary>
    /// Property keys for the stroke's property data; if a key value is changed, getters look under
    /// the new key and report data written under the old one as unset.
    /// </summary>
    private static readonly Guid FamilyPropertyId = new("A7C11170-5D9B-4AAE-B1D8-5D52E4A8A0A1");
    private static readonly Guid ElementIdPropertyId = new("26A46E66-C061-4D5D-8424-B32E838F3D51");
    private static readonly Guid DashedPropertyId = new("3C4C6B91-92C8-4AF8-B6F8-40C01D45A2D9");
    private static readonly Guid DashEligiblePropertyId = new("D7B61E36-9D27-42B4-BBB3-75B452BBCC0C");
    private static readonly Guid SourcePathPropertyId = new("1C7DE58B-2C0E-4A74-8E88-783A4EE26A3D");
    private static readonly Guid ToolPropertyId = new("53D85818-E546-44D7-A4F5-EAEB31A7C534");
    private static readonly Guid ShapeTextPropertyId = new("C853BC3D-9FEA-4D9A-8DF6-BC2E7E34CD4B");
    private static readonly Guid ShapeTextFontSizePropertyId = new("5D274F44-6FE5-4C58-A4DA-4473896AD6C2");
    private static readonly Guid ShapeTextColorModePropertyId = new("5B883242-1CBF-48A2-AFEB-B40271441410");
    private static readonly Guid ShapeTextColorArgbPropertyId = new("2F9A1C7E-3D54-4B8A-9E21-7C6B0D5F3A88");
    private static readonly Guid ShapeTextFontIdPropertyId = new("F1A6C2E0-7B43-4D1E-9C5A-2E8D6B0F4A11");
    private static readonly Guid RotationAngleDegreesPropertyId = new("A1EE76A1-A31D-471C-8CFB-8D44BBA2967D");
    private static readonly Guid BasePathPropertyId = new("A66EBBFD-1A84-46F8-9AF4-A220F06CC3DD");
    private static readonly Guid CurveControlPointPropertyId = new("D6D505B0-5A99-421B-90B4-E7E4D19EF8D2");
    private static readonly Guid SolidFillPropertyId = new("6E3D648D-7341-42C2-BB81-1F213077A975");
    private static readonly Guid SolidFillProxyPropertyId = new("5AEF407B-4F34-4D45-8950-C0334F851A2D");
    private static readonly Guid CornerRadiiPropertyId = new("9F3A1E2C-4B57-4E2A-8C90-1F2D6A4E9B11");

    public static void SetMetadata(Stroke stroke, DrawableToolFamily family, Guid elementId)
    {
        // The family is stored as its int value and the id as a "D"-format string; TryGetFamily
        // and TryGetElementId reverse both encodings.
        SetProperty(stroke, FamilyPropertyId, (int)family);
        SetProperty(stroke, ElementIdPropertyId, elementId.ToString("D"));
    }

    public static void SetTool(Stroke stroke, DrawingTool tool)
    {
        SetProperty(stroke, ToolPropertyId, (int)tool);
    }

    public static bool TryGetTool(Stroke stroke, out DrawingTool tool)
    {
        // Pointer is the out value on every false return. A stored int outside the defined
        // DrawingTool values also returns false, so an unknown number is never cast to the enum.
        tool = DrawingTool.Pointer;
        if (!stroke.ContainsPropertyData(ToolPropertyId))
        {
            return false;
        }

        var value = stroke.GetPropertyData(ToolPropertyId);
        if (value is int raw && Enum.IsDefined(typeof(DrawingTool), raw))
        {
            tool = (DrawingTool)raw;
            return true;
        }

        return false;
    }

    public static void SetShapeText(Stroke stroke, string? text)
    {
        // Null is stored as an empty string, so GetShapeText returns the same empty string for
        // null text and for text never set.
        SetProperty(stroke, ShapeTextPropertyId, text ?? string.Empty);
    }

    public static string GetShapeText(Stroke stroke)
    {
        if (!stroke.ContainsPropertyData(ShapeTextPropertyId))
        {
            return string.Empty;
        }

        return stroke.GetPropertyData(ShapeTextPropertyId) as string ?? string.Empty;
    }

    public static void SetShapeTextFontSize(Stroke stroke, double fontSize)
    {
        SetProperty(stroke, ShapeTextFontSizePropertyId, fontSize);
    }

    public static double GetShapeTextFontSize(Stroke stroke)
    {
        if (!stroke.ContainsPropertyData(ShapeTextFontSizePropertyId))
        {
            // Zero means no size is stored; CopyStyleMetadata copies only sizes above zero.
            return 0;
        }

        return stroke.GetPropertyData(ShapeTextFontSizePropertyId) is double v ? v : 0;
    }

    public static void SetShapeTextFontId(Stroke stroke, int fontId)
    {
        SetProperty(stroke, ShapeTextFontIdPropertyId, fontId);
    }

    public static int GetShapeTextFontId(Stroke stroke)
    {
        if (!stroke.ContainsPropertyData(ShapeTextFontIdPropertyId))
        {
            // -1 marks an absent or non-int id; CopyStyleMetadata copies only ids of zero or more.
            return -1;
        }

        return stroke.GetPropertyData(ShapeTextFontIdPropertyId) is int id ? id : -1;
    }

    public static void SetShapeTextColorMode(Stroke stroke, int mode)
    {
        SetProperty(stroke, ShapeTextColorModePropertyId, mode);
    }

    public static int GetShapeTextColorMode(Stroke stroke)
    {
        if (!stroke.ContainsPropertyData(ShapeTextColorModePropertyId))
        {
            return 0;
        }

        return stroke.GetPropertyData(ShapeTextColorModePropertyId) is int v ? v : 0;
    }

    public static void SetShapeTextColorArgb(Stroke stroke, int argb)
    {
        SetProperty(stroke, ShapeTextColorArgbPropertyId, argb);
    }

    public static bool TryGetShapeTextColorArgb(Stroke stroke, out int argb)
    {
        // Zero is the out value whenever false is returned, so callers must check the result
        // rather than treat 0 as a color.
        argb = 0;
        if (!stroke.ContainsPropertyData(ShapeTextColorArgbPropertyId))
        {
            return false;
        }

        if (stroke.GetPropertyData(ShapeTextColorArgbPropertyId) is int v)
        {
            argb = v;
            return true;
        }

        return false;
    }

    public static void ClearShapeTextColor(Stroke stroke)
    {
        // Only the ARGB entry is removed and the color mode stays, because CopyStyleMetadata sets
        // the mode and the ARGB value separately.
        if (stroke.ContainsPropertyData(ShapeTextColorArgbPropertyId))
        {
            stroke.RemovePropertyData(ShapeTextColorArgbPropertyId);
        }
    }

    public static bool TryGetFamily(Stroke stroke, out DrawableToolFamily family)
    {
        family = DrawableToolFamily.None;
        if (!stroke.ContainsPropertyData(FamilyPropertyId))
        {
            return false;
        }

        var value = stroke.GetPropertyData(FamilyPropertyId);
        // Same check as TryGetTool: an int not defined in DrawableToolFamily returns false and
        // leaves family as None.
        if (value is int raw && Enum.IsDefined(typeof(DrawableToolFamily), raw))
        {
            family = (DrawableToolFamily)raw;
            return true;
        }

        return false;
    }

    public static bool TryGetElementId(Stroke stroke, out Guid elementId)
    {
        elementId = Guid.Empty;
        if (!stroke.ContainsPropertyData(ElementIdPropertyId))
        {
            return false;
        }

        // SetMetadata writes the id as a string, so a non-string or unparsable value returns
        // false; Guid.TryParse leaves elementId as Guid.Empty when it fails.
        var raw = stroke.GetPropertyData(ElementIdPropertyId) as string;
        if (raw is not null && Guid.TryParse(raw, out elementId))
        {
            return true;
        }

        return false;
    }

    public static void SetStrokeStyle(
        Stroke stroke,
        bool isDashed,
        bool dashEligible,
        IReadOnlyList<Point> sourcePath)
    {
        SetProperty(stroke, DashedPropertyId, isDashed);
        SetProperty(stroke, DashEligiblePropertyId, dashEligible);
        // An empty list serializes to an empty string, which ResolveSourcePath treats as missing
        // and replaces with the stylus points.
        SetProperty(stroke, SourcePathPropertyId, SerializePath(sourcePath));
    }

    public static bool IsDashed(Stroke stroke)
    {
        return stroke.ContainsPropertyData(DashedPropertyId) &&
               stroke.GetPropertyData(DashedPropertyId) is bool value &&
               value;
    }

    public static bool IsDashEligible(Stroke stroke)
    {
        // Absent means eligible, unlike IsDashed and the solid-fill flags, which default to false;
        // a present value that is not a bool still gives false.
        if (!stroke.ContainsPropertyData(DashEligiblePropertyId))
        {
            return true;
        }

        return stroke.GetPropertyData(DashEligiblePropertyId) is bool value && value;
    }

    public static IReadOnlyList<Point> ResolveSourcePath(Stroke stroke)
    {
        if (stroke.ContainsPropertyData(SourcePathPropertyId))
        {
            var serialized = stroke.GetPropertyData(SourcePathPropertyId) as string;
            // TryDeserializePath needs at least two points, so a stored one-point path also drops
            // to the stylus-point copy below.
            if (serialized is not null && TryDeserializePath(serialized, out var points))
            {
                return points;
            }
        }

        // The fallback copies X and Y only, so stylus pressure is not part of the returned path.
        var fallback = new List<Point>(stroke.StylusPoints.Count);
        foreach (var point in stroke.StylusPoints)
        {
            fallback.Add(new Point(point.X, point.Y));
        }

        return fallback;
    }

    public static void CopyStyleMetadata(Stroke from, Stroke to)
    {
        // The source path is always written to the target, even when the source had none stored
        // and the stylus-point fallback supplied it.
        SetStrokeStyle(to, IsDashed(from), IsDashEligible(from), ResolveSourcePath(from));
        if (TryGetTool(from, out var tool))
        {
            SetTool(to, tool);
        }
        SetShapeText(to, GetShapeText(from));
        var fontSize = GetShapeTextFontSize(from);
        // An unset font size (0) or font id (-1) is skipped, which leaves any value the target
        // already had in place.
        if (fontSize > 0)
        {
            SetShapeTextFontSize(to, fontSize);
        }

        var fontId = GetShapeTextFontId(from);
        if (fontId >= 0)
        {
            SetShapeTextFontId(to, fontId);
        }

        SetShapeTextColorMode(to, GetShapeTextColorMode(from));
        // The target's ARGB entry is cleared when the source has none, so an old target color does
        // not survive the copy.
        if (TryGetShapeTextColorArgb(from, out var argb))
        {
            SetShapeTextColorArgb(to, argb);
        }
        else
        {
            ClearShapeTextColor(to);
        }
        // Rotation is always written, and it is 0 when the source has none.
        SetRotationAngleDegrees(to, GetRotationAngleDegrees(from));
        SetSolidFill(to, HasSolidFill(from), IsSolidFillProxy(from));
        // ResolveBasePath falls back to the source's stylus points, so the target gets a base path
        // whenever the source has stylus points, even if no base path was stored on it.
        var basePath = ResolveBasePath(from);
        if (basePath.Count > 0)
        {
            SetBasePath(to, basePath);
        }
        // A null control point removes the target's entry instead of keeping the old one.
        SetCurveControlPoint(to, GetCurveControlPoint(from));
        if (TryGetCornerRadii(
                from,
                out var tl,
                out var tr,
                out var br,
                out var bl))
        {
            SetCornerRadii(to, tl, tr, br, bl);
        }
        else
        {
            // Missing or malformed radii on the source clear the target's radii.
            ClearCornerRadii(to);
        }
    }

    public static void SetRotationAngleDegrees(Stroke stroke, double angleDegrees)
    {
        SetProperty(stroke, RotationAngleDegreesPropertyId, angleDegrees);
    }

    public static double GetRotationAngleDegrees(Stroke stroke)
    {
        if (!stroke.ContainsPropertyData(RotationAngleDegreesPropertyId))
        {
            return 0;
        }

        // A stored value that is not a double reads as 0 degrees.
        return stroke.GetPropertyData(RotationAngleDegreesPropertyId) is double value
            ? value
            : 0;
    }

    public static bool HasBasePath(Stroke stroke)
    {
        // Reports only that the entry exists; ResolveBasePath may still fall back if the stored
        // string does not parse.
        return stroke.ContainsPropertyData(BasePathPropertyId);
    }

    public static IReadOnlyList<Point> ResolveBasePath(Stroke stroke)
    {
        if (stroke.ContainsPropertyData(BasePathPropertyId))
        {
            var serialized = stroke.GetPropertyData(BasePathPropertyId) as string;
            if (serialized is not null && TryDeserializePath(serialized, out var points))
            {
                return points;
            }
        }

        var fallback = new List<Point>(stroke.StylusPoints.Count);
        foreach (var point in stroke.StylusPoints)
        {
            fallback.Add(new Point(point.X, point.Y));
        }

        return fallback;
    }

    public static void SetBasePath(Stroke stroke, IReadOnlyList<Point> path)
    {
        SetProperty(stroke, BasePathPropertyId, SerializePath(path));
    }

    public static void SetCurveControlPoint(Stroke stroke, Point? point)
    {
        if (point is null)
        {
            if (stroke.ContainsPropertyData(CurveControlPointPropertyId))
            {
                stroke.RemovePropertyData(CurveControlPointPropertyId);
            }

            return;
        }

        // The point is written twice because TryDeserializePath rejects fewer than two points, and
        // GetCurveControlPoint reads back only the first. For (5, 7) the stored string is
        // "5,7;5,7".
        SetProperty(
            stroke,
            CurveControlPointPropertyId,
            SerializePath(new[] { point.Value, point.Value }));
    }

    public static Point? GetCurveControlPoint(Stroke stroke)
    {
        if (!stroke.ContainsPropertyData(CurveControlPointPropertyId))
        {
            return null;
        }

        if (stroke.GetPropertyData(CurveControlPointPropertyId) is string serialized &&
            TryDeserializePath(serialized, out var points) &&
            points.Count > 0)
        {
            return points[0];
        }

        return null;
    }

    public static void SetSolidFill(Stroke stroke, bool enabled, bool isProxy)
    {
        // Both flags are always written together; each getter reads its own flag and defaults to
        // false.
        SetProperty(stroke, SolidFillPropertyId, enabled);
        SetProperty(stroke, SolidFillProxyPropertyId, isProxy);
    }

    public static bool HasSolidFill(Stroke stroke)
    {
        return stroke.ContainsPropertyData(SolidFillPropertyId) &&
               stroke.GetPropertyData(SolidFillPropertyId) is bool value &&
               value;
    }

    public static bool IsSolidFillProxy(Stroke stroke)
    {
        return stroke.ContainsPropertyData(SolidFillProxyPropertyId) &&
               stroke.GetPropertyData(SolidFillProxyPropertyId) is bool value &&
               value;
    }

    public static void SetCornerRadii(
        Stroke stroke,
        double topLeft,
        double topRight,
        double bottomRight,
        double bottomLeft)
    {
        // The R format with the invariant culture round-trips each double exactly and keeps '.' as
        // the decimal mark, so '|' is the only separator. Radii 4, 4, 0, 0.5 become "4|4|0|0.5".
        var serialized = string.Create(
            CultureInfo.InvariantCulture,
            $"{topLeft:R}|{topRight:R}|{bottomRight:R}|{bottomLeft:R}");
        SetProperty(stroke, CornerRadiiPropertyId, serialized);
    }

    public static void ClearCornerRadii(Stroke stroke)
    {
        if (stroke.ContainsPropertyData(CornerRadiiPropertyId))
        {
            stroke.RemovePropertyData(CornerRadiiPropertyId);
        }
    }

    public static bool TryGetCornerRadii(
        Stroke stroke,
        out double topLeft,
        out double topRight,
        out double bottomRight,
        out double bottomLeft)
    {
        topLeft = topRight = bottomRight = bottomLeft = 0;
        if (!stroke.ContainsPropertyData(CornerRadiiPropertyId))
        {
            return false;
        }

        var serialized = stroke.GetPropertyData(CornerRadiiPropertyId) as string;
        if (string.IsNullOrWhiteSpace(serialized))
        {
            return false;
        }

        // With RemoveEmptyEntries, "4||0|0|0" still yields four parts; any other count fails.
        var parts = serialized.Split('|', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4)
        {
            return false;
        }

        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out topLeft) ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out topRight) ||
            !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out bottomRight) ||
            !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out bottomLeft))
        {
            // Reset because the earlier TryParse calls may already have filled some outputs before
            // a later one failed.
            topLeft = topRight = bottomRight = bottomLeft = 0;
            return false;
        }

        return true;
    }

    private static string SerializePath(IReadOnlyList<Point> path)
    {
        // An empty path gives an empty string, which TryDeserializePath rejects.
        if (path.Count == 0)
        {
            return string.Empty;
        }

        // The capacity assumes about 18 characters per point; it only presizes the builder.
        var builder = new StringBuilder(path.Count * 18);
        for (var i = 0; i < path.Count; i++)
        {
            if (i > 0)
            {
                builder.Append(';');
            }

            // Points are written as "x,y" and joined by ';' in invariant R format, so (1.5, 2) and
            // (3, -4) become "1.5,2;3,-4".
            builder.Append(path[i].X.ToString("R", CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(path[i].Y.ToString("R", CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    private static bool TryDeserializePath(string serialized, out List<Point> points)
    {
        points = new List<Point>();
        if (string.IsNullOrWhiteSpace(serialized))
        {
            return false;
        }

        var rawPoints = serialized.Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var rawPoint in rawPoints)
        {
            // Each pair must split into exactly two numbers; one bad pair fails the whole path,
            // and callers ignore the partial list that comes with a false result.
            var parts = rawPoint.Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                return false;
            }

            if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                return false;
            }

            points.Add(new Point(x, y));
        }

        // A single parsed point counts as failure, so callers use their fallback.
        return points.Count > 1;
    }

    private static void SetProperty(Stroke stroke, Guid propertyId, object value)
    {
        // Removing first makes every setter replace the value rather than add a second entry under
        // an existing key.
        if (stroke.ContainsPropertyData(propertyId))
        {
            stroke.RemovePropertyData(propertyId);
        }

        stroke.AddPropertyData(propertyId, value);
    }
}
