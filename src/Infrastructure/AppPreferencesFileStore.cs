/*
 * Stores preference snapshots as indented JSON in a single file. The default location is
 * preferences.json under the user's local application data folder. Loading and saving catch every
 * exception and log it, so callers only see a false result or a skipped write.
 */
using System;
using System.IO;
using System.Text.Json;
using QuickPen.App.Domain;

namespace QuickPen.App.Infrastructure;

public sealed class AppPreferencesFileStore
{
    private readonly string _filePath;
    /// <summary>
    /// AllowNamedFloatingPointLiterals lets NaN and Infinity round-trip as JSON strings, so
    /// serializing them does not throw.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public AppPreferencesFileStore(string? filePath = null)
    {
        _filePath = filePath ?? ResolveDefaultPath();
    }

    /// <summary>
    /// Returns true only when the file exists, contains non-whitespace text and deserializes to a
    /// non-null snapshot. A missing or blank file counts as no preferences and is not logged.
    /// </summary>
    public bool TryLoad(out AppPreferencesSnapshot? snapshot)
    {
        snapshot = null;
        try
        {
            if (!File.Exists(_filePath))
            {
                return false;
            }

            var json = File.ReadAllText(_filePath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            snapshot = JsonSerializer.Deserialize<AppPreferencesSnapshot>(json, SerializerOptions);
            return snapshot is not null;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to load preferences file '{_filePath}'.", ex);
            return false;
        }
    }

    public void Save(AppPreferencesSnapshot snapshot)
    {
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // Creates any missing parent folders so the first save can succeed. A bare file
                // name has no directory part and skips this step.
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(snapshot, SerializerOptions);
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to save preferences file '{_filePath}'.", ex);
        }
    }

    private static string ResolveDefaultPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appDir = System.IO.Path.Combine(appData, "QuickPen");
        return System.IO.Path.Combine(appDir, "preferences.json");
    }
}
