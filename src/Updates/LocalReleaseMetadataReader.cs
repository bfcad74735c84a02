/*
 * Reads the local build's version and release date from release-info.json next to the executable.
 * A missing file, unreadable or invalid JSON, or a blank version all give version "0.0.0" with
 * DateTimeOffset.MinValue, so callers always get a value.
 */
using System;
using System.IO;
using System.Text.Json;

namespace QuickPen.App.Updates;

public static class LocalReleaseMetadataReader
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public static LocalReleaseMetadata ReadFromBuildOutput()
    {
        var releaseInfoPath = Path.Combine(AppContext.BaseDirectory, "release-info.json");
        if (!File.Exists(releaseInfoPath))
        {
            return new LocalReleaseMetadata("0.0.0", DateTimeOffset.MinValue);
        }

        try
        {
            var json = File.ReadAllText(releaseInfoPath);
            var parsed = JsonSerializer.Deserialize<LocalReleaseMetadataFile>(json, SerializerOptions);
            // A JSON null deserializes to null, and an explicit empty or blank version is also
            // treated as absent.
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.Version))
            {
                return new LocalReleaseMetadata("0.0.0", DateTimeOffset.MinValue);
            }

            return new LocalReleaseMetadata(parsed.Version, parsed.ReleaseDateUtc);
        }
        catch
        {
            return new LocalReleaseMetadata("0.0.0", DateTimeOffset.MinValue);
        }
    }

    /// <summary>
    /// Mutable DTO whose defaults apply when the JSON omits a property, so a file without a date
    /// still yields MinValue.
    /// </summary>
    private sealed class LocalReleaseMetadataFile
    {
        public string Version { get; set; } = "0.0.0";
        public DateTimeOffset ReleaseDateUtc { get; set; } = DateTimeOffset.MinValue;
    }
}
