/*
 * Fetches the list of available release entries from the update manifest, with support for
 * cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuickPen.App.Updates;

public interface IUpdateManifestClient
{
    Task<IReadOnlyList<UpdateManifestEntry>> GetReleasesAsync(CancellationToken cancellationToken);
}
