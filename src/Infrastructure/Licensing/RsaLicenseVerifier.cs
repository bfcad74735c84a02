using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Domain.Licensing;

namespace QuickPen.App.Infrastructure.Licensing;

/// <summary>
/// Checks signed offline licence keys of the form "payload.signature": both parts Base64 (standard
/// or URL-safe), the payload the LicensePayload JSON and the signature RSA SHA-256 (PKCS #1 v1.5)
/// over the payload bytes, made with the private half of the given public key.
/// </summary>
public sealed class RsaLicenseVerifier : ILicenseVerifier
{
    private const int SupportedPayloadVersion = 1;
    private static readonly JsonSerializerOptions PayloadOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly RSA _publicKey;

    public RsaLicenseVerifier(string publicKeyPem)
    {
        _publicKey = RSA.Create();
        _publicKey.ImportFromPem(publicKeyPem);
    }

    public LicenseVerificationResult Verify(string? licenseKey, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return LicenseVerificationResult.Fail(LicenseVerificationErrorCode.EmptyLicenseKey);
        }

        var parts = licenseKey.Trim().Split('.');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
        {
            return LicenseVerificationResult.Fail(LicenseVerificationErrorCode.InvalidFormat);
        }

        if (!TryDecodeBase64(parts[0], out var payloadBytes))
        {
            return LicenseVerificationResult.Fail(LicenseVerificationErrorCode.InvalidPayloadBase64);
        }

        if (!TryDecodeBase64(parts[1], out var signature))
        {
            return LicenseVerificationResult.Fail(LicenseVerificationErrorCode.InvalidSignatureBase64);
        }

        if (!_publicKey.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            return LicenseVerificationResult.Fail(LicenseVerificationErrorCode.InvalidSignature);
        }

        LicensePayload? payload;
        JsonElement root;
        try
        {
            root = JsonDocument.Parse(payloadBytes).RootElement.Clone();
            payload = root.Deserialize<LicensePayload>(PayloadOptions);
        }
        catch (JsonException)
        {
            return LicenseVerificationResult.Fail(LicenseVerificationErrorCode.InvalidPayloadJson);
        }

        if (payload is null)
        {
            return LicenseVerificationResult.Fail(LicenseVerificationErrorCode.InvalidPayloadJson);
        }

        if (payload.Version != SupportedPayloadVersion)
        {
            return LicenseVerificationResult.Fail(LicenseVerificationErrorCode.UnsupportedVersion);
        }

        if (!root.TryGetProperty("plan", out _))
        {
            return LicenseVerificationResult.Fail(LicenseVerificationErrorCode.MissingPlan);
        }

        if (!Enum.IsDefined(payload.Plan))
        {
            return LicenseVerificationResult.Fail(LicenseVerificationErrorCode.UnsupportedPlan);
        }

        if (payload.ExpiresAtUtc is { } expires)
        {
            if (expires == DateTimeOffset.MinValue)
            {
                return LicenseVerificationResult.Fail(LicenseVerificationErrorCode.InvalidExpiration);
            }

            if (expires <= nowUtc)
            {
                return LicenseVerificationResult.Fail(LicenseVerificationErrorCode.Expired);
            }
        }

        return LicenseVerificationResult.Success(payload);
    }

    private static bool TryDecodeBase64(string text, out byte[] bytes)
    {
        var standard = text.Replace('-', '+').Replace('_', '/');
        standard = standard.PadRight(standard.Length + ((4 - (standard.Length % 4)) % 4), '=');
        bytes = new byte[standard.Length];
        if (Convert.TryFromBase64String(standard, bytes, out var written))
        {
            bytes = bytes[..written];
            return true;
        }

        bytes = [];
        return false;
    }
}

/// <summary>
/// The verifier used when no public key is available: it refuses every key, so only the free plan
/// can be had.
/// </summary>
public sealed class NullLicenseVerifier : ILicenseVerifier
{
    public LicenseVerificationResult Verify(string? licenseKey, DateTimeOffset nowUtc) =>
        LicenseVerificationResult.Fail(string.IsNullOrWhiteSpace(licenseKey)
            ? LicenseVerificationErrorCode.EmptyLicenseKey
            : LicenseVerificationErrorCode.InternalKeyUnavailable);
}

/// <summary>
/// The public key for signed licences, built into the program as the resource
/// Licensing/license-public-key.pem. This repository ships none, so Resolve fails and the program
/// runs free-only.
/// </summary>
public static class LicensePublicKeySource
{
    public const string ResourceName = "QuickPen.App.Licensing.license-public-key.pem";

    public static string Resolve()
    {
        using var stream = typeof(LicensePublicKeySource).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"The licence public key resource '{ResourceName}' is not built in.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
