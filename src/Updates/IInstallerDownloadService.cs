/*
 * Downloads an installer for a release and validates it, with support for cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace QuickPen.App.Updates;

public interface IInstallerDownloadService
{
    Task<InstallerDownloadResult> DownloadAndValidateAsync(UpdateManifestEntry release, CancellationToken cancellationToken);
}
