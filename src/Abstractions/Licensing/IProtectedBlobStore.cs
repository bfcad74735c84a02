/*
 * Turns plain bytes into protected bytes and back as a matched pair.
 */
namespace QuickPen.App.Abstractions.Licensing;

public interface IProtectedBlobStore
{
    byte[] Protect(byte[] plainBytes);
    byte[] Unprotect(byte[] protectedBytes);
}
