/*
 * Defines the activation result shared by both activation flows, and a flow that checks a key with
 * the injected verifier at the given time. A valid key is cached with its email and expiry and
 * then published as a licensed state. An empty or rejected key yields a Free state and leaves the
 * store and the provider unchanged.
 */
using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Domain.Licensing;
using QuickPen.App.Infrastructure;

namespace QuickPen.App.Application.Licensing;

/// <summary>
/// IsPersisted tells whether the local cache write succeeded. On failure, State is only returned to
/// the caller and is not pushed to the provider.
/// </summary>
public sealed record ActivateLicenseResult(
    bool IsValid,
    bool IsPersisted,
    LicenseVerificationErrorCode ErrorCode,
    LicenseState State);

public sealed class ActivateLicenseUseCase
{
    private readonly ILicenseVerifier _licenseVerifier;
    private readonly ILocalLicenseStore _localLicenseStore;
    private readonly ILicenseStateProvider _licenseStateProvider;

    public ActivateLicenseUseCase(
        ILicenseVerifier licenseVerifier,
        ILocalLicenseStore localLicenseStore,
        ILicenseStateProvider licenseStateProvider)
    {
        _licenseVerifier = licenseVerifier ?? throw new ArgumentNullException(nameof(licenseVerifier));
        _localLicenseStore = localLicenseStore ?? throw new ArgumentNullException(nameof(localLicenseStore));
        _licenseStateProvider = licenseStateProvider ?? throw new ArgumentNullException(nameof(licenseStateProvider));
    }

    public ActivateLicenseResult Execute(string licenseKey, DateTimeOffset nowUtc)
    {
        var normalized = (licenseKey ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            var emptyVerificationFailedState = LicenseState.Free(nowUtc, LicenseVerificationErrorCode.EmptyLicenseKey);
            return new ActivateLicenseResult(false, false, LicenseVerificationErrorCode.EmptyLicenseKey, emptyVerificationFailedState);
        }

        var verify = _licenseVerifier.Verify(normalized, nowUtc);
        // A valid result without a payload counts as a failure, because the payload supplies the
        // cached email, the expiry and the licensed state.
        if (!verify.IsValid || verify.Payload is null)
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
                Source = null,
                CustomerEmail = verify.Payload.Email,
                ExpiresAtUtc = verify.Payload.ExpiresAtUtc
            });
        }
        catch (Exception ex)
        {
            // Persistence failure is not fatal: the key is still published as licensed, but it is
            // not cached.
            AppLogger.Error("Failed to persist activated license.", ex);
            persisted = false;
        }

        var nextState = LicenseState.Licensed(normalized, verify.Payload, nowUtc);
        _licenseStateProvider.SetState(nextState);
        return new ActivateLicenseResult(true, persisted, LicenseVerificationErrorCode.None, nextState);
    }
}
