using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Domain.Licensing;
using QuickPen.App.Infrastructure;

namespace QuickPen.App.Application.Licensing;

/// <summary>
/// Sets the licence state at startup from the stored record: a signed key is verified again, a
/// Gumroad activation stands until its revalidation says otherwise, and anything else is Free with
/// the reason.
/// </summary>
public sealed class LoadLicenseStateUseCase
{
    private readonly ILicenseVerifier _licenseVerifier;
    private readonly ILocalLicenseStore _localLicenseStore;
    private readonly ILicenseStateProvider _licenseStateProvider;

    public LoadLicenseStateUseCase(
        ILicenseVerifier licenseVerifier,
        ILocalLicenseStore localLicenseStore,
        ILicenseStateProvider licenseStateProvider)
    {
        _licenseVerifier = licenseVerifier ?? throw new ArgumentNullException(nameof(licenseVerifier));
        _localLicenseStore = localLicenseStore ?? throw new ArgumentNullException(nameof(localLicenseStore));
        _licenseStateProvider = licenseStateProvider ?? throw new ArgumentNullException(nameof(licenseStateProvider));
    }

    public LicenseState Execute(DateTimeOffset nowUtc)
    {
        LocalLicenseCacheState stored;
        try
        {
            stored = _localLicenseStore.Load();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to load local license cache.", ex);
            stored = new LocalLicenseCacheState();
        }

        var key = (stored.LicenseKey ?? string.Empty).Trim();
        LicenseState state;
        if (key.Length == 0)
        {
            state = LicenseState.Free(nowUtc);
        }
        else if (string.Equals(stored.Source, "Gumroad", StringComparison.Ordinal))
        {
            state = stored.GumroadRefunded == true || stored.GumroadDisputed == true
                ? LicenseState.Free(nowUtc, LicenseVerificationErrorCode.InvalidSignature)
                : LicenseState.Licensed(key, new LicensePayload { Version = 1, Email = stored.CustomerEmail ?? string.Empty, Plan = PlanType.Pro, Type = "Gumroad" }, nowUtc);
        }
        else
        {
            var verify = _licenseVerifier.Verify(key, nowUtc);
            state = verify.IsValid && verify.Payload is not null
                ? LicenseState.Licensed(key, verify.Payload, nowUtc)
                : LicenseState.Free(nowUtc, verify.ErrorCode);
        }

        _licenseStateProvider.SetState(state);
        return state;
    }
}
