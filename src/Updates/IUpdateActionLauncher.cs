/*
 * Opens a URL, or runs an installer from a file path.
 */
namespace QuickPen.App.Updates;

public interface IUpdateActionLauncher
{
    void OpenUrl(string url);
    void ExecuteInstaller(string installerPath);
}
