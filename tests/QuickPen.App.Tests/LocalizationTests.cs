/*
 * Tests LocalizationService against the translations.json copied to the test output folder. They
 * cover language switching by code, the LanguageChanged event, formatting and missing-key markers.
 * One test scans every .cs file under src with a regex, collecting literal keys passed to Get,
 * Format, localize or RegisterSubmenu. It then asserts that each supported language's JSON object
 * defines all of them.
 */
using System.Text.RegularExpressions;
using QuickPen.App.Localization;

namespace QuickPen.App.Tests;

public class LocalizationTests
{
    private static readonly string TranslationsPath = Path.Combine(AppContext.BaseDirectory, "Localization", "translations.json");

    [Fact]
    public void SwitchingLanguageByCodeChangesTextsAndRaisesTheEventOnce()
    {
        var service = new LocalizationService(TranslationsPath);
        var raised = 0;
        service.LanguageChanged += (_, _) => raised++;

        Assert.Equal("Exit", service.Get("tray.exit"));
        // The code is trimmed and matched without regard to case, so " PT " selects Portuguese.
        Assert.True(service.TrySetLanguageByCode(" PT "));
        // Re-selecting the current language still returns true, but LanguageChanged is not raised
        // again, so the counter stays at 1.
        Assert.True(service.TrySetLanguageByCode("pt"));
        Assert.Equal(SupportedLanguage.Portuguese, service.CurrentLanguage);
        Assert.Equal("Sair", service.Get("tray.exit"));
        Assert.Equal(1, raised);
        Assert.Equal("pt", LocalizationService.ToCode(service.CurrentLanguage));

        // An unsupported code or null returns false and keeps the current language.
        Assert.False(service.TrySetLanguageByCode("de"));
        Assert.False(service.TrySetLanguageByCode(null));
        Assert.Equal(SupportedLanguage.Portuguese, service.CurrentLanguage);
    }

    [Fact]
    public void FormatFillsArgumentsAndUnknownKeysAreMarkedMissing()
    {
        var service = new LocalizationService(TranslationsPath);
        service.TrySetLanguageByCode("es");

        Assert.Equal("Actualizar a 1.4.0", service.Format("update.button.update_to", "1.4.0"));
        Assert.Equal("[missing:no.such.key]", service.Get("no.such.key"));
        Assert.False(service.TryGet("no.such.key", out _));
        // A missing translations file does not throw; every lookup falls back to the missing
        // marker.
        Assert.Equal("[missing:tray.exit]", new LocalizationService(Path.Combine(Path.GetTempPath(), "absent.json")).Get("tray.exit"));
    }

    [Fact]
    public void EveryKeyTheCodeAsksForIsTranslatedInEveryLanguage()
    {
        // Goes five folders up from the test output folder to reach the repository's src folder.
        var sourceRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src"));
        // The radial and the settings window also ask for the label key of each layout sub-option.
        var keyPattern = new Regex("(?:(?:Get|Format|localize)\\(|RegisterSubmenu\\(RadialMenuSector\\.\\w+, \"\\w+\", )\"([a-z][A-Za-z_]*(?:\\.[A-Za-z_0-9]+)+)\"");
        var keys = Directory.EnumerateFiles(sourceRoot, "*.cs", SearchOption.AllDirectories)
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(path => keyPattern.Matches(File.ReadAllText(path)).Select(match => match.Groups[1].Value))
            .Distinct()
            .ToList();
        // Guards against the regex or source path matching nothing, which would make the
        // per-language check pass trivially.
        Assert.True(keys.Count > 80);

        var service = new LocalizationService(TranslationsPath);
        foreach (var option in service.SupportedLanguages)
        {
            Assert.True(service.TrySetLanguageByCode(option.Code));
            // Reads the language's raw JSON object, so a key counts only if that language itself
            // defines it.
            var raw = System.Text.Json.JsonDocument.Parse(File.ReadAllText(TranslationsPath)).RootElement.GetProperty(option.Code);
            Assert.Empty(keys.Where(key => !raw.TryGetProperty(key, out _)));
        }
    }
}
