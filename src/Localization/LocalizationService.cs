using System.Globalization;
using System.IO;
using System.Text.Json;

namespace QuickPen.App.Localization;

/// <summary>
/// An entry of <see cref="ILocalizationService.SupportedLanguages"/>: the language, its code and the
/// name shown in the language picker.
/// </summary>
public sealed record LocalizationLanguageOption(SupportedLanguage Language, string Code, string DisplayName);

/// <summary>
/// Reads translations.json, an object holding one key-to-text object per language code ("en",
/// "pt", "es"). A key missing in the current language falls back to English; a key missing there
/// too gives "[missing:key]", which callers check for.
/// </summary>
public sealed class LocalizationService : ILocalizationService
{
    private static readonly IReadOnlyList<LocalizationLanguageOption> Languages =
    [
        new(SupportedLanguage.English, "en", "English"),
        new(SupportedLanguage.Portuguese, "pt", "Português"),
        new(SupportedLanguage.Spanish, "es", "Español"),
    ];

    private readonly Dictionary<string, Dictionary<string, string>> _textsByCode = new(StringComparer.OrdinalIgnoreCase);

    public LocalizationService(string path)
    {
        if (File.Exists(path))
        {
            _textsByCode = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path))
                ?.ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.OrdinalIgnoreCase)
                ?? _textsByCode;
        }
    }

    public event EventHandler? LanguageChanged;

    public SupportedLanguage CurrentLanguage { get; private set; } = SupportedLanguage.English;

    public IReadOnlyList<LocalizationLanguageOption> SupportedLanguages => Languages;

    public static string ToCode(SupportedLanguage language) =>
        Languages.FirstOrDefault(option => option.Language == language)?.Code ?? "en";

    public bool TrySetLanguageByCode(string? code)
    {
        var option = Languages.FirstOrDefault(candidate => string.Equals(candidate.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (option is null)
        {
            return false;
        }

        if (option.Language != CurrentLanguage)
        {
            CurrentLanguage = option.Language;
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        return true;
    }

    public string Get(string key) => TryGet(key, out var value) ? value : $"[missing:{key}]";

    public bool TryGet(string key, out string value)
    {
        value = string.Empty;
        return (_textsByCode.TryGetValue(ToCode(CurrentLanguage), out var texts) && texts.TryGetValue(key, out value!))
            || (_textsByCode.TryGetValue("en", out var english) && english.TryGetValue(key, out value!));
    }

    public string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);
}

/// <summary>
/// The localization service that the whole program reads; App sets it before anything else is built.
/// </summary>
public static class AppLocalization
{
    public static ILocalizationService Current { get; set; } = null!;
}
