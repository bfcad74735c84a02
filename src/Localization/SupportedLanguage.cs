/*
 * Languages the app can show: English, Portuguese or Spanish; English is the default.
 */
namespace QuickPen.App.Localization;

public enum SupportedLanguage
{
    English,
    Portuguese,
    Spanish
}
