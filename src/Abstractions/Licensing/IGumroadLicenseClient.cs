/*
 * Verifies a license key with the remote license service asynchronously; incrementing the key's
 * use count is opt-in and off by default.
 */
using System.Threading;
using System.Threading.Tasks;
using QuickPen.App.Infrastructure.Licensing;

namespace QuickPen.App.Abstractions.Licensing;

public interface IGumroadLicenseClient
{
    Task<GumroadVerifyResult> VerifyAsync(
        string licenseKey,
        bool incrementUsesCount = false,
        CancellationToken cancellationToken = default);
}
