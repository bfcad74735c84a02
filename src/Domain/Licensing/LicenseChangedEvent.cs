/*
 * Immutable record that wraps one LicenseState value, compared by value.
 */
namespace QuickPen.App.Domain.Licensing;

public sealed record LicenseChangedEvent(LicenseState State);
