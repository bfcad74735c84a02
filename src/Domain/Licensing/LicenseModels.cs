/*
 * Models license state and the data used to reach it. LicenseState can only be built through its
 * Free and Licensed factories: Free carries no key or payload and is never verified, while
 * Licensed takes its plan from a LicensePayload and stores a trimmed key. LicensePayload maps
 * short JSON property names onto version, type, plan, email and optional expiry.
 * LicenseVerificationResult pairs a validity flag with either a payload or an error code.
 * LocalLicenseCacheState is a mutable set of cached license fields, all settable and mostly
 * nullable.
 */
using System;
using System.Text.Json.Serialization;

namespace QuickPen.App.Domain.Licensing;

public sealed class LicenseState
{
    /// <summary>
    /// Private so that IsVerified, key, payload and error code only come in the combinations the
    /// two factories produce.
    /// </summary>
    private LicenseState(
        PlanType planType,
        bool isVerified,
        string? licenseKey,
        LicensePayload? payload,
        LicenseVerificationErrorCode errorCode,
        DateTimeOffset evaluatedAtUtc)
    {
        PlanType = planType;
        IsVerified = isVerified;
        LicenseKey = licenseKey;
        Payload = payload;
        ErrorCode = errorCode;
        EvaluatedAtUtc = evaluatedAtUtc;
    }

    public PlanType PlanType { get; }
    public bool IsVerified { get; }
    public string? LicenseKey { get; }
    public LicensePayload? Payload { get; }
    public LicenseVerificationErrorCode ErrorCode { get; }
    public DateTimeOffset EvaluatedAtUtc { get; }

    /// <summary>
    /// Derived only from PlanType, so a verified Licensed state whose payload plan is Free still
    /// reports false.
    /// </summary>
    public bool IsPro => PlanType == PlanType.Pro;

    /// <summary>
    /// errorCode lets a caller record why it fell back to Free; it defaults to None.
    /// </summary>
    public static LicenseState Free(DateTimeOffset evaluatedAtUtc, LicenseVerificationErrorCode errorCode = LicenseVerificationErrorCode.None)
    {
        return new LicenseState(PlanType.Free, false, null, null, errorCode, evaluatedAtUtc);
    }

    /// <summary>
    /// Throws ArgumentException for a null, empty or whitespace key, and reading payload.Plan
    /// throws NullReferenceException if payload is null. The stored key is trimmed, so " ABC "
    /// becomes "ABC", and the plan is copied from the payload rather than passed in.
    /// </summary>
    public static LicenseState Licensed(string licenseKey, LicensePayload payload, DateTimeOffset evaluatedAtUtc)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            throw new ArgumentException("License key is required.", nameof(licenseKey));
        }

        return new LicenseState(
            payload.Plan,
            true,
            licenseKey.Trim(),
            payload,
            LicenseVerificationErrorCode.None,
            evaluatedAtUtc);
    }
}

public sealed class LicensePayload
{
    /// <summary>
    /// Version stays 1 when "ver" is absent from deserialized JSON, because the initializer runs
    /// before any JSON value is assigned.
    /// </summary>
    [JsonPropertyName("ver")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("typ")]
    public string Type { get; init; } = string.Empty;

    [JsonPropertyName("plan")]
    public PlanType Plan { get; init; }

    [JsonPropertyName("email")]
    public string Email { get; init; } = string.Empty;

    /// <summary>
    /// Null when "exp" is absent from the JSON.
    /// </summary>
    [JsonPropertyName("exp")]
    public DateTimeOffset? ExpiresAtUtc { get; init; }
}

public sealed class LicenseVerificationResult
{
    private LicenseVerificationResult(bool isValid, LicensePayload? payload, LicenseVerificationErrorCode errorCode)
    {
        IsValid = isValid;
        Payload = payload;
        ErrorCode = errorCode;
    }

    public bool IsValid { get; }
    public LicensePayload? Payload { get; }
    public LicenseVerificationErrorCode ErrorCode { get; }

    /// <summary>
    /// Success always has ErrorCode None, and Fail always has a null Payload, so callers should
    /// check IsValid before reading Payload.
    /// </summary>
    public static LicenseVerificationResult Success(LicensePayload payload)
    {
        return new LicenseVerificationResult(true, payload, LicenseVerificationErrorCode.None);
    }

    public static LicenseVerificationResult Fail(LicenseVerificationErrorCode errorCode)
    {
        return new LicenseVerificationResult(false, null, errorCode);
    }
}

public sealed class LocalLicenseCacheState
{
    public int SchemaVersion { get; set; } = 1;

    public string LicenseKey { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the moment of construction, including construction during deserialization when
    /// the JSON has no value for it.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public string? Source { get; set; }

    public string? ExternalLicenseKey { get; set; }

    public string? ExternalLicenseKeyId { get; set; }

    public string? ExternalInstanceId { get; set; }

    public string? CustomerEmail { get; set; }

    public DateTimeOffset? ExpiresAtUtc { get; set; }

    public DateTimeOffset? NextRenewalUtc { get; set; }

    public DateTimeOffset? SubscriptionEndsAtUtc { get; set; }

    public string? SubscriptionStatus { get; set; }

    public DateTimeOffset? LastValidationUtc { get; set; }

    public DateTimeOffset? NextValidationUtc { get; set; }

    public string? ExternalStatus { get; set; }

    public string? GumroadProductId { get; set; }

    public string? GumroadProductName { get; set; }

    public string? GumroadSaleId { get; set; }

    public bool? GumroadRefunded { get; set; }

    public bool? GumroadDisputed { get; set; }

    public int? GumroadUsesCount { get; set; }
}
