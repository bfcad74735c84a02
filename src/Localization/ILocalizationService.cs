/*
 * Looks up localized strings by key for the current language. TrySetLanguageByCode switches
 * language and reports success, and LanguageChanged announces the switch. TryGet avoids failure on
 * unknown keys, and Format takes arguments for a keyed string.
 */
using System;
using System.Collections.Generic;

namespace QuickPen.App.Localization;

public interface ILocalizationService
{
    event EventHandler? LanguageChanged;

    SupportedLanguage CurrentLanguage { get; }

    IReadOnlyList<LocalizationLanguageOption> SupportedLanguages { get; }

    bool TrySetLanguageByCode(string? code);

    string Get(string key);

    bool TryGet(string key, out string value);

    string Format(string key, params object[] args);
}
