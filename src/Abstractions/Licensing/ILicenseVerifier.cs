/*
 * Checks a possibly null license key against a caller-supplied current UTC time.
 */
using System;
using QuickPen.App.Domain.Licensing;

namespace QuickPen.App.Abstractions.Licensing;

public interface ILicenseVerifier
{
    LicenseVerificationResult Verify(string? licenseKey, DateTimeOffset nowUtc);
}
