/*
 * Checks for updates under the given channel preferences and installs a chosen release; both calls
 * are async, and cancellation defaults to none.
 */
using System.Threading;
using System.Threading.Tasks;

namespace QuickPen.App.Updates;

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckForUpdatesAsync(UpdateChannelPreferences preferences, CancellationToken cancellationToken = default);

    Task<UpdateInstallResult> InstallUpdateAsync(UpdateManifestEntry release, CancellationToken cancellationToken = default);
}
