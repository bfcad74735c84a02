/*
 * Decides whether an update check runs at startup, directly from the setting.
 */
namespace QuickPen.App.Updates;

public static class StartupUpdatePolicy
{
    public static bool ShouldCheckOnStartup(bool autoUpdateOnStartup) => autoUpdateOnStartup;
}
