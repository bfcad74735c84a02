/*
 * Holds the outcome of a license check: validity, error code, buyer and sale details, and refund
 * and chargeback flags.
 */
using QuickPen.App.Domain.Licensing;

namespace QuickPen.App.Infrastructure.Licensing;

public sealed record GumroadVerifyResult(
    bool IsValid,
    LicenseVerificationErrorCode ErrorCode,
    string? Email,
    string? ProductName,
    string? SaleId,
    bool Refunded,
    bool Chargebacked);
