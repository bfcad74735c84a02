namespace QuickPen.App.Updates;

/// <summary>
/// Snapshot of update-related settings, disconnected from the concrete
/// <c>SettingsService</c> so the updater can be tested deterministically.
/// </summary>
public sealed record UpdateSettingsSnapshot(
    bool AutoUpdateOnStartup,
    bool InstallAlphaReleases,
    bool InstallBetaReleases);

/// <summary>
/// Outcome of an <see cref="IUpdateService.InstallUpdateAsync"/> attempt.
/// </summary>
public sealed record UpdateInstallResult(UpdateInstallStatus Status, string? FallbackReleaseNotesUrl = null)
{
    /// <summary>
    /// This is derived from Status alone, so it cannot disagree with it.
    /// </summary>
    public bool Succeeded => Status == UpdateInstallStatus.Succeeded;
}

/// <summary>
/// Outcome of completing a validated installer download for an update.
/// </summary>
public sealed record InstallerDownloadResult(
    bool Succeeded,
    string? InstallerPath,
    UpdateInstallStatus FailureStatus)
{
    /// <summary>
    /// Success stores Succeeded in FailureStatus, so FailureStatus carries a real failure only when
    /// Succeeded is false.
    /// </summary>
    public static InstallerDownloadResult Success(string installerPath) =>
        new(true, installerPath, UpdateInstallStatus.Succeeded);

    public static InstallerDownloadResult DownloadFailed() =>
        new(false, null, UpdateInstallStatus.DownloadFailed);

    public static InstallerDownloadResult HashMismatch() =>
        new(false, null, UpdateInstallStatus.HashMismatch);
}

public sealed record UpdateCheckResult(
    bool IsUpdateAvailable,
    UpdateManifestEntry? SelectedRelease)
{
    /// <summary>
    /// NoUpdate always pairs false with a null release, and Available always carries a non-null
    /// release, so the flag and the release agree.
    /// </summary>
    public static UpdateCheckResult NoUpdate() => new(false, null);

    public static UpdateCheckResult Available(UpdateManifestEntry release) => new(true, release);
}
