/*
 * Hands URLs and installer paths to the operating system shell, so the default browser or handler
 * opens them and the installer runs as a separate process.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace QuickPen.App.Updates;

public sealed class ProcessUpdateActionLauncher : IUpdateActionLauncher
{
    public void OpenUrl(string url)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true,
        });
    }

    public void ExecuteInstaller(string installerPath)
    {
        // The working directory is the installer's folder, or the app base directory when no
        // folder can be taken from the path.
        Process.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(installerPath) ?? AppContext.BaseDirectory,
        });
    }
}
