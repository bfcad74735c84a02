/*
 * Reasons a license key check can fail, covering format, decoding, signature, plan, version,
 * expiry, internal key and external validation problems; None is value zero, the default.
 */
namespace QuickPen.App.Domain.Licensing;

public enum LicenseVerificationErrorCode
{
    None,
    EmptyLicenseKey,
    InvalidFormat,
    InvalidPayloadBase64,
    InvalidSignatureBase64,
    InvalidPayloadJson,
    InvalidSignature,
    MissingPlan,
    UnsupportedPlan,
    UnsupportedVersion,
    Expired,
    InvalidExpiration,
    ExternalValidationUnavailable,
    InternalKeyUnavailable,
    InternalKeyGenerationFailed,
    ExternalValidationNetworkError
}
