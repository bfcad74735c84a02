/*
 * Encrypts and decrypts byte blobs with Windows DPAPI in the current-user scope, so protected
 * bytes can be unprotected only under the same Windows user account. No extra entropy is used, and
 * null input throws ArgumentNullException.
 */
using System.Security.Cryptography;
using QuickPen.App.Abstractions.Licensing;

namespace QuickPen.App.Infrastructure.Licensing;

public sealed class DpapiProtectedBlobStore : IProtectedBlobStore
{
    public byte[] Protect(byte[] plainBytes)
    {
        return plainBytes is null
            ? throw new ArgumentNullException(nameof(plainBytes))
            : ProtectedData.Protect(plainBytes, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] protectedBytes)
    {
        return protectedBytes is null
            ? throw new ArgumentNullException(nameof(protectedBytes))
            : ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
    }
}
