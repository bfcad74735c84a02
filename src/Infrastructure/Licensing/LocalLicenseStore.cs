using System.IO;
using System.Text.Json;
using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Domain.Licensing;

namespace QuickPen.App.Infrastructure.Licensing;

/// <summary>
/// Keeps the licence record as protected JSON in license.dat under the QuickPen folder in the
/// user's local application data. With no file, Load gives an empty record (no key).
/// </summary>
public sealed class LocalLicenseStore : ILocalLicenseStore
{
    private readonly IProtectedBlobStore _protector;
    private readonly string _filePath;

    public LocalLicenseStore(IProtectedBlobStore protector, string? filePath = null)
    {
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuickPen",
            "license.dat");
    }

    public LocalLicenseCacheState Load()
    {
        if (!File.Exists(_filePath))
        {
            return new LocalLicenseCacheState();
        }

        var plainBytes = _protector.Unprotect(File.ReadAllBytes(_filePath));
        return JsonSerializer.Deserialize<LocalLicenseCacheState>(plainBytes) ?? new LocalLicenseCacheState();
    }

    public void Save(LocalLicenseCacheState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllBytes(_filePath, _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(state)));
    }

    public void Clear() => File.Delete(_filePath);
}
