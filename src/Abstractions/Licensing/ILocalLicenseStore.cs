/*
 * Loads, saves and clears the locally cached license state.
 */
using QuickPen.App.Domain.Licensing;

namespace QuickPen.App.Abstractions.Licensing;

public interface ILocalLicenseStore
{
    LocalLicenseCacheState Load();
    void Save(LocalLicenseCacheState state);
    void Clear();
}
