/*
 * Activates a license key by checking it with the Gumroad client, caching the sale details locally
 * and publishing a licensed Pro state. An empty key or a failed check returns a Free state
 * carrying the error code, without touching the store or the state provider. A failed save is
 * logged and reported through IsPersisted, but activation still goes ahead for the running app.
 */
using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Domain.Licensing;
using QuickPen.App.Infrastructure;
using QuickPen.App.Infrastructure.Licensing;

namespace QuickPen.App.Application.Licensing;

public sealed class ActivateGumroadLicenseUseCase
{
    /// <summary>
    /// The next check is scheduled seven days after activation: a key activated at noon on day 1 is
    /// due at noon on day 8.
    /// </summary>
    private static readonly TimeSpan RevalidationInterval = TimeSpan.FromDays(7);
    private readonly IGumroadLicenseClient _client;
    private readonly ILocalLicenseStore _localLicenseStore;
    private readonly ILicenseStateProvider _licenseStateProvider;

    public ActivateGumroadLicenseUseCase(
        IGumroadLicenseClient client,
        ILocalLicenseStore localLicenseStore,
        ILicenseStateProvider licenseStateProvider)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _localLicenseStore = localLicenseStore ?? throw new ArgumentNullException(nameof(localLicenseStore));
        _licenseStateProvider = licenseStateProvider ?? throw new ArgumentNullException(nameof(licenseStateProvider));
    }

    public async Task<ActivateLicenseResult> ExecuteAsync(
        string licenseKey,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // A null key counts as empty. Trimming first means a padded key is verified and stored
        // without its surrounding spaces.
        var normalized = (licenseKey ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            var emptyVerificationFailedState = LicenseState.Free(nowUtc, LicenseVerificationErrorCode.EmptyLicenseKey);
            return new ActivateLicenseResult(false, false, LicenseVerificationErrorCode.EmptyLicenseKey, emptyVerificationFailedState);
        }

        var verify = await _client.VerifyAsync(normalized, false, cancellationToken).ConfigureAwait(false);
        if (!verify.IsValid)
        {
            var verificationFailedState = LicenseState.Free(nowUtc, verify.ErrorCode);
            return new ActivateLicenseResult(false, false, verify.ErrorCode, verificationFailedState);
        }

        var persisted = true;
        try
        {
            _localLicenseStore.Save(new LocalLicenseCacheState
            {
                SchemaVersion = 1,
                LicenseKey = normalized,
                UpdatedAtUtc = nowUtc,
                Source = "Gumroad",
                ExternalLicenseKey = normalized,
                CustomerEmail = verify.Email,
                GumroadProductId = "YOUR_GUMROAD_PRODUCT_ID",
                GumroadProductName = verify.ProductName,
                GumroadSaleId = verify.SaleId,
                GumroadRefunded = false,
                LastValidationUtc = nowUtc,
                NextValidationUtc = nowUtc.Add(RevalidationInterval)
            });
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to persist activated Gumroad license.", ex);
            persisted = false;
        }

        // The plan is always Pro here, and the email becomes empty when Gumroad returned none.
        var payload = new LicensePayload
        {
            Version = 1,
            Email = verify.Email ?? string.Empty,
            Plan = PlanType.Pro,
            Type = "Gumroad"
        };
        var nextState = LicenseState.Licensed(normalized, payload, nowUtc);
        // The state is set after the save attempt, so it shows the activation even when persisting
        // failed.
        _licenseStateProvider.SetState(nextState);
        return new ActivateLicenseResult(true, persisted, LicenseVerificationErrorCode.None, nextState);
    }
}
