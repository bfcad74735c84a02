/*
 * Picks the newest eligible release from a manifest and installs it on request.
 * CheckForUpdatesAsync parses the local version, fetches the manifest entries and keeps those
 * whose version parses, whose channel the preferences allow, and that are newer than the local
 * build; it then returns the highest of them. InstallUpdateAsync downloads and validates the
 * installer through the download service and hands its path to the action launcher. On either
 * failure path it tries to open the release notes and returns a status that carries the notes URL
 * as a fallback.
 */
using System.Linq;

namespace QuickPen.App.Updates;

/// <summary>
/// Coordinates manifest loading, channel/version filtering, installer download, and the
/// user-confirmed installer handoff.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private readonly IUpdateManifestClient _manifestClient;
    private readonly IInstallerDownloadService _installerDownloadService;
    private readonly IUpdateActionLauncher _actionLauncher;
    private readonly LocalReleaseMetadata _localRelease;

    public UpdateService(
        IUpdateManifestClient manifestClient,
        IInstallerDownloadService installerDownloadService,
        LocalReleaseMetadata localRelease,
        IUpdateActionLauncher? actionLauncher = null)
    {
        _manifestClient = manifestClient;
        _installerDownloadService = installerDownloadService;
        _localRelease = localRelease;
        // When no launcher is passed in, the process-based launcher is used.
        _actionLauncher = actionLauncher ?? new ProcessUpdateActionLauncher();
    }

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(
        UpdateChannelPreferences preferences,
        CancellationToken cancellationToken)
    {
        // The local version is parsed with Parse before the manifest client is called, so an
        // exception from Parse surfaces before any releases are fetched.
        var localVersion = AppReleaseVersion.Parse(_localRelease.Version);
        var releases = await _manifestClient.GetReleasesAsync(cancellationToken);

        // The Where clauses run in order for each entry, so the TryParse filter removes
        // unparseable versions before the later Parse calls see them. Example: local 2.0.0, with
        // entries 2.0.0 carrying a later date, 2.1.0 on the beta channel while InstallBeta is off,
        // and 2.0.1; the 2.1.0 entry is dropped and 2.0.1 wins on version.
        var selectedRelease = releases
            .Where(entry => AppReleaseVersion.TryParse(entry.Version, out _))
            .Where(entry => IsEligibleChannel(AppReleaseVersion.Parse(entry.Version), preferences))
            .Where(entry => IsNewerThanLocal(entry, localVersion))
            .OrderByDescending(entry => AppReleaseVersion.Parse(entry.Version))
            .ThenByDescending(entry => entry.ReleaseDateUtc)
            .FirstOrDefault();

        // FirstOrDefault yields null when no entry survives the filters, and that null becomes
        // NoUpdate.
        return selectedRelease is null
            ? UpdateCheckResult.NoUpdate()
            : UpdateCheckResult.Available(selectedRelease);
    }

    public async Task<UpdateInstallResult> InstallUpdateAsync(
        UpdateManifestEntry release,
        CancellationToken cancellationToken)
    {
        var installerResult = await _installerDownloadService.DownloadAndValidateAsync(release, cancellationToken);
        // A blank installer path is treated like a failed download, so ExecuteInstaller is reached
        // only with a non-blank path; the download result's FailureStatus is passed through
        // unchanged.
        if (!installerResult.Succeeded || string.IsNullOrWhiteSpace(installerResult.InstallerPath))
        {
            TryOpenReleaseNotes(release.ReleaseNotesUrl);
            return new UpdateInstallResult(
                installerResult.FailureStatus,
                release.ReleaseNotesUrl);
        }

        try
        {
            _actionLauncher.ExecuteInstaller(installerResult.InstallerPath!);
            // Succeeded means the launcher returned without throwing, not that the installation
            // has completed.
            return new UpdateInstallResult(UpdateInstallStatus.Succeeded);
        }
        catch
        {
            // Any exception from launching becomes LaunchFailed, with the release notes opened as
            // a fallback.
            TryOpenReleaseNotes(release.ReleaseNotesUrl);
            return new UpdateInstallResult(
                UpdateInstallStatus.LaunchFailed,
                release.ReleaseNotesUrl);
        }
    }

    private bool IsNewerThanLocal(UpdateManifestEntry remote, AppReleaseVersion localVersion)
    {
        var remoteVersion = AppReleaseVersion.Parse(remote.Version);
        var comparison = remoteVersion.CompareTo(localVersion);
        if (comparison > 0)
        {
            return true;
        }

        // An equal version still counts as newer when its release date is later than the local
        // build's, for example 1.4.0 republished after the installed 1.4.0.
        return comparison == 0
            && remote.ReleaseDateUtc > _localRelease.ReleaseDateUtc;
    }

    private static bool IsEligibleChannel(AppReleaseVersion version, UpdateChannelPreferences preferences)
    {
        // Alpha and Beta entries depend on their preference flags; any other channel value is
        // always eligible.
        return version.Channel switch
        {
            UpdateChannel.Alpha => preferences.InstallAlpha,
            UpdateChannel.Beta => preferences.InstallBeta,
            _ => true
        };
    }

    /// <summary>
    /// Called on both failure paths; the URL is passed on even when it is null, so handling a
    /// missing URL is left to the launcher.
    /// </summary>
    private void TryOpenReleaseNotes(string? releaseNotesUrl)
    {
        try
        {
            _actionLauncher.OpenUrl(releaseNotesUrl);
        }
        catch
        {
            // Opening the release notes is best-effort; never let it mask the real update failure.
        }
    }
}
