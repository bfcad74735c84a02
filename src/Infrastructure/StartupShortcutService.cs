using System.IO;

namespace QuickPen.App.Infrastructure;

/// <summary>
/// "Start with Windows": a QuickPen shortcut in the user's Startup folder, which Windows runs at
/// sign-in.
/// </summary>
public static class StartupShortcutService
{
    private static string ShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Startup),
        "QuickPen.lnk");

    public static bool IsEnabled() => File.Exists(ShortcutPath);

    public static void SetEnabled(bool enabled)
    {
        if (!enabled)
        {
            File.Delete(ShortcutPath);
            return;
        }

        // The shell's own link writer (WScript.Shell) creates the .lnk file.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell is not available.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(ShortcutPath);
        shortcut.TargetPath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "QuickPen.App.exe");
        shortcut.WorkingDirectory = AppContext.BaseDirectory;
        shortcut.Save();
    }
}
