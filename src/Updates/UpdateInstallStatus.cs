/*
 * Install outcomes: success, or failure at download, hash check or launch.
 */
namespace QuickPen.App.Updates;

public enum UpdateInstallStatus
{
    Succeeded,
    DownloadFailed,
    HashMismatch,
    LaunchFailed
}
