using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Domain.Licensing;
using QuickPen.App.Infrastructure;

namespace QuickPen.App.Application.Licensing;

/// <summary>
/// Re-checks a stored Gumroad activation with the licence server once its NextValidationUtc has
/// passed. A refused, refunded or charged-back key is cleared and the plan drops to Free; when the
/// server cannot be reached the activation stands and the check runs again at the next start.
/// </summary>
public sealed class GumroadRevalidationService
{
    private static readonly TimeSpan RevalidationInterval = TimeSpan.FromDays(7);
    private readonly IGumroadLicenseClient _client;
    private readonly ILocalLicenseStore _localLicenseStore;
    private readonly ILicenseStateProvider _licenseStateProvider;

    public GumroadRevalidationService(
        IGumroadLicenseClient client,
        ILocalLicenseStore localLicenseStore,
        ILicenseStateProvider licenseStateProvider)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _localLicenseStore = localLicenseStore ?? throw new ArgumentNullException(nameof(localLicenseStore));
        _licenseStateProvider = licenseStateProvider ?? throw new ArgumentNullException(nameof(licenseStateProvider));
    }

    /// <summary>
    /// Returns true when a check was due and the server answered.
    /// </summary>
    public async Task<bool> RevalidateIfDueAsync(DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        var stored = _localLicenseStore.Load();
        if (!string.Equals(stored.Source, "Gumroad", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(stored.LicenseKey) ||
            stored.NextValidationUtc > nowUtc)
        {
            return false;
        }

        var verify = await _client.VerifyAsync(stored.LicenseKey, false, cancellationToken).ConfigureAwait(false);
        if (verify.ErrorCode is LicenseVerificationErrorCode.ExternalValidationNetworkError or LicenseVerificationErrorCode.ExternalValidationUnavailable)
        {
            AppLogger.Info($"Gumroad revalidation deferred: {verify.ErrorCode}.");
            return false;
        }

        if (!verify.IsValid)
        {
            _localLicenseStore.Clear();
            _licenseStateProvider.SetState(LicenseState.Free(nowUtc, verify.ErrorCode));
            return true;
        }

        stored.LastValidationUtc = nowUtc;
        stored.NextValidationUtc = nowUtc.Add(RevalidationInterval);
        stored.CustomerEmail = verify.Email ?? stored.CustomerEmail;
        stored.GumroadRefunded = verify.Refunded;
        stored.GumroadDisputed = verify.Chargebacked;
        _localLicenseStore.Save(stored);
        return true;
    }
}
