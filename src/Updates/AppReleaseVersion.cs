/*
 * Parses, orders and formats release versions written as three numbers and an optional channel
 * letter, such as "1.4.2" or "1.4.2b". TryParse does the parsing without throwing, and Parse wraps
 * it to throw FormatException on bad input. CompareTo orders versions by number first and channel
 * last. ToString writes the same text form that TryParse reads.
 */
using System;

namespace QuickPen.App.Updates;

public readonly record struct AppReleaseVersion(
    int Major,
    int Minor,
    int Patch,
    UpdateChannel Channel) : IComparable<AppReleaseVersion>
{
    public static AppReleaseVersion Parse(string value)
    {
        if (!TryParse(value, out var parsed))
        {
            throw new FormatException($"Invalid release version format: '{value}'.");
        }

        return parsed;
    }

    /// <summary>
    /// Returns false with parsed left at default for null, blank or malformed text; only the first
    /// failing check is reached.
    /// </summary>
    public static bool TryParse(string? value, out AppReleaseVersion parsed)
    {
        parsed = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        var channel = UpdateChannel.Stable;
        // Only one trailing letter is removed, so "1.2.3ab" keeps "1.2.3a" and then fails the
        // number parse on "3a"; "1.2.3A" is accepted as Alpha.
        if (normalized.EndsWith("a", StringComparison.OrdinalIgnoreCase))
        {
            channel = UpdateChannel.Alpha;
            normalized = normalized[..^1];
        }
        else if (normalized.EndsWith("b", StringComparison.OrdinalIgnoreCase))
        {
            channel = UpdateChannel.Beta;
            normalized = normalized[..^1];
        }

        var parts = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 3)
        {
            return false;
        }

        if (!int.TryParse(parts[0], out var major) ||
            !int.TryParse(parts[1], out var minor) ||
            !int.TryParse(parts[2], out var patch))
        {
            return false;
        }

        // int.TryParse accepts a leading minus sign, so negative parts must be rejected here.
        if (major < 0 || minor < 0 || patch < 0)
        {
            return false;
        }

        parsed = new AppReleaseVersion(major, minor, patch, channel);
        return true;
    }

    public int CompareTo(AppReleaseVersion other)
    {
        var majorComparison = Major.CompareTo(other.Major);
        if (majorComparison != 0)
        {
            return majorComparison;
        }

        var minorComparison = Minor.CompareTo(other.Minor);
        if (minorComparison != 0)
        {
            return minorComparison;
        }

        var patchComparison = Patch.CompareTo(other.Patch);
        if (patchComparison != 0)
        {
            return patchComparison;
        }

        // When the numbers are equal, the order comes from the declared member order of
        // UpdateChannel, so 1.2.3a and 1.2.3 compare by enum value alone.
        return Channel.CompareTo(other.Channel);
    }

    public override string ToString()
    {
        // Stable and any other channel get no suffix, so "1.2.3A" parsed and printed comes back as
        // "1.2.3a".
        var suffix = Channel switch
        {
            UpdateChannel.Alpha => "a",
            UpdateChannel.Beta => "b",
            _ => string.Empty,
        };
        return $"{Major}.{Minor}.{Patch}{suffix}";
    }
}
