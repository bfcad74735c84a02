/*
 * Immutable record holding the general settings: startup launch, overlay icon visibility and
 * language code.
 */
namespace QuickPen.App;

public sealed record GeneralSettingsSnapshot(
    bool StartWithWindows,
    bool ShowOverlayIcon,
    string LanguageCode);
