using System.IO;
using System.Text.Json;
using QuickPen.App.Domain;

namespace QuickPen.App.Infrastructure;

/// <summary>
/// Persists the slots as indented JSON beside the preferences. A missing or unreadable file loads
/// as empty slots; I/O failures are logged and swallowed.
/// </summary>
public sealed class SlotsRepository
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    private readonly string _filePath;

    public SlotsRepository(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuickPen",
            "slots.json");
    }

    public SlotsState Load()
    {
        var state = new SlotsState();
        try
        {
            if (File.Exists(_filePath))
            {
                state = JsonSerializer.Deserialize<SlotsState>(File.ReadAllText(_filePath), SerializerOptions) ?? state;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to load slots file '{_filePath}'.", ex);
        }

        state.Normalize();
        return state;
    }

    public void Save(SlotsState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(state, SerializerOptions));
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to save slots file '{_filePath}'.", ex);
        }
    }
}
