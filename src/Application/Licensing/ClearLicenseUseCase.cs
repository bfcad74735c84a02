/*
 * Removes the cached license and switches the app to a Free state with no error code. A failure to
 * clear the store is only logged, so the in-memory state still becomes Free even though the cached
 * license may remain in the store.
 */
using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Domain.Licensing;
using QuickPen.App.Infrastructure;

namespace QuickPen.App.Application.Licensing;

public sealed class ClearLicenseUseCase
{
    private readonly ILocalLicenseStore _localLicenseStore;
    private readonly ILicenseStateProvider _licenseStateProvider;

    public ClearLicenseUseCase(ILocalLicenseStore localLicenseStore, ILicenseStateProvider licenseStateProvider)
    {
        _localLicenseStore = localLicenseStore ?? throw new ArgumentNullException(nameof(localLicenseStore));
        _licenseStateProvider = licenseStateProvider ?? throw new ArgumentNullException(nameof(licenseStateProvider));
    }

    public LicenseState Execute(DateTimeOffset nowUtc)
    {
        try
        {
            _localLicenseStore.Clear();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to clear local license cache.", ex);
        }

        var freeState = LicenseState.Free(nowUtc, LicenseVerificationErrorCode.None);
        _licenseStateProvider.SetState(freeState);
        return freeState;
    }
}
