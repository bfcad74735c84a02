/*
 * Tests update checks, installer downloads and release-version parsing against a
 * LoopbackHttpServer. Entry builds one manifest JSON object with an empty hash and a notes URL of
 * "notes-" plus the version. RecordingLauncher records opened URLs and throws if asked to run an
 * installer. The tests expect the index file to be preferred with a fallback to the latest file,
 * alpha builds to appear only when asked for, and installers to be checked against their hash
 * before use.
 */
using QuickPen.App.Tests.Support;
using QuickPen.App.Updates;

namespace QuickPen.App.Tests;

public class UpdateTests
{
    private sealed class RecordingLauncher : IUpdateActionLauncher
    {
        public List<string> OpenedUrls { get; } = new();
        public void OpenUrl(string url) => OpenedUrls.Add(url);
        /// <summary>
        /// Throwing makes any path that tries to run an installer fail the test.
        /// </summary>
        public void ExecuteInstaller(string installerPath) => throw new InvalidOperationException();
    }

    /// <summary>
    /// Values are interpolated without escaping, so arguments must not contain quotes or
    /// backslashes.
    /// </summary>
    private static string Entry(string version, string date, string installer = "http://127.0.0.1:1/none.exe")
        => $"{{\"version\":\"{version}\",\"releaseDateUtc\":\"{date}\",\"installerUrl\":\"{installer}\",\"installerSha256\":\"\",\"releaseNotesUrl\":\"notes-{version}\"}}";

    [Fact]
    public async Task CheckPicksNewestEligibleReleaseFromTheIndex()
    {
        using var server = new LoopbackHttpServer();
        // "1.3.0a" carries a channel suffix, and "garbage" should be skipped because it does not
        // parse. The local build is 1.2.0, so a stable check should pick 1.2.5 and an
        // alpha-enabled check should pick 1.3.0a.
        server.Route("/index.json", 200, "[" + string.Join(",",
            Entry("1.2.0", "2026-01-01T00:00:00Z"),
            Entry("1.3.0a", "2026-02-01T00:00:00Z"),
            Entry("1.2.5", "2026-03-01T00:00:00Z"),
            Entry("garbage", "2026-04-01T00:00:00Z")) + "]");
        var client = new HttpUpdateManifestClient(null, server.BaseUrl + "index.json", server.BaseUrl + "latest.json");
        var service = new UpdateService(client, new InstallerDownloadService(), new LocalReleaseMetadata("1.2.0", DateTimeOffset.Parse("2026-01-01T00:00:00Z")), new RecordingLauncher());

        // Judging by the next check, the first flag lets alpha releases through.
        var stable = await service.CheckForUpdatesAsync(new UpdateChannelPreferences(false, false), CancellationToken.None);
        Assert.Equal("1.2.5", stable.SelectedRelease!.Version);

        var alpha = await service.CheckForUpdatesAsync(new UpdateChannelPreferences(true, false), CancellationToken.None);
        Assert.Equal("1.3.0a", alpha.SelectedRelease!.Version);
    }

    [Fact]
    public async Task MissingIndexFallsBackToLatestAndSameVersionNeedsLaterDate()
    {
        using var server = new LoopbackHttpServer();
        // Only the latest file is routed, so the index request gets a 404 and the client is
        // expected to fall back to a single entry.
        server.Route("/latest.json", 200, Entry("1.2.0", "2026-01-01T00:00:00Z"));
        var client = new HttpUpdateManifestClient(null, server.BaseUrl + "index.json", server.BaseUrl + "latest.json");

        Assert.Single(await client.GetReleasesAsync(CancellationToken.None));

        var sameBuild = new UpdateService(client, new InstallerDownloadService(), new LocalReleaseMetadata("1.2.0", DateTimeOffset.Parse("2026-01-01T00:00:00Z")), new RecordingLauncher());
        // Same version and same date means no update, while the same version with an older local
        // date (2025-12-01 against 2026-01-01) counts as an update.
        Assert.False((await sameBuild.CheckForUpdatesAsync(default, CancellationToken.None)).IsUpdateAvailable);

        var olderBuild = new UpdateService(client, new InstallerDownloadService(), new LocalReleaseMetadata("1.2.0", DateTimeOffset.Parse("2025-12-01T00:00:00Z")), new RecordingLauncher());
        Assert.True((await olderBuild.CheckForUpdatesAsync(default, CancellationToken.None)).IsUpdateAvailable);
    }

    [Fact]
    public async Task InstallerWithoutHashIsRefusedAndNotesOpen()
    {
        using var server = new LoopbackHttpServer();
        server.Route("/setup.exe", 200, "installer bytes");
        var launcher = new RecordingLauncher();
        var service = new UpdateService(new HttpUpdateManifestClient(), new InstallerDownloadService(), new LocalReleaseMetadata("1.0.0", DateTimeOffset.MinValue), launcher);
        // The empty hash is expected to produce HashMismatch, yet the notes URL is still opened.
        var release = new UpdateManifestEntry("2.0.0", DateTimeOffset.UtcNow, server.BaseUrl + "setup.exe", "", "notes");

        var result = await service.InstallUpdateAsync(release, CancellationToken.None);
        Assert.Equal(UpdateInstallStatus.HashMismatch, result.Status);
        Assert.Equal(new[] { "notes" }, launcher.OpenedUrls);

        // The unrouted path returns 404, which should surface as DownloadFailed.
        var missing = await service.InstallUpdateAsync(release with { InstallerUrl = server.BaseUrl + "gone.exe" }, CancellationToken.None);
        Assert.Equal(UpdateInstallStatus.DownloadFailed, missing.Status);
    }

    [Fact]
    public async Task InstallerIsKeptOnlyWhenItMatchesItsPublishedHash()
    {
        using var server = new LoopbackHttpServer();
        server.Route("/setup.exe", 200, "installer bytes");
        var downloads = new InstallerDownloadService();
        var release = new UpdateManifestEntry("2.0.0", DateTimeOffset.UtcNow, server.BaseUrl + "setup.exe", "", "notes");
        var servedHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("installer bytes"u8));
        // Counting matching temp files before the download shows whether a rejected download
        // leaves a file behind.
        var before = Directory.GetFiles(Path.GetTempPath(), "quickpen-update-*.exe").Length;

        // A hash of the correct length that does not match the served bytes should fail without
        // keeping a file.
        var tampered = await downloads.DownloadAndValidateAsync(release with { InstallerSha256 = new string('0', 64) }, CancellationToken.None);
        Assert.False(tampered.Succeeded);
        Assert.Equal(UpdateInstallStatus.HashMismatch, tampered.FailureStatus);
        Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "quickpen-update-*.exe").Length);

        // Convert.ToHexString returns uppercase, so this lowercase, space-padded hash checks that
        // the comparison trims and ignores case.
        var genuine = await downloads.DownloadAndValidateAsync(release with { InstallerSha256 = $" {servedHash.ToLowerInvariant()} " }, CancellationToken.None);
        Assert.True(genuine.Succeeded);
        Assert.True(File.Exists(genuine.InstallerPath));
        // A successful download leaves the file for the caller, so the test removes it.
        File.Delete(genuine.InstallerPath!);
    }

    /// <summary>
    /// The suffix is matched ignoring case and printed lowercase, and surrounding spaces are
    /// trimmed. A two-letter suffix, a negative part or only two parts are rejected.
    /// </summary>
    [Theory]
    [InlineData("1.2.3", "1.2.3", true)]
    [InlineData(" 1.2.3B ", "1.2.3b", true)]
    [InlineData("1.2.3ab", "", false)]
    [InlineData("1.-2.3", "", false)]
    [InlineData("1.2", "", false)]
    public void ReleaseVersionParsesAndRoundTrips(string text, string printed, bool ok)
    {
        Assert.Equal(ok, AppReleaseVersion.TryParse(text, out var version));
        if (ok)
        {
            Assert.Equal(printed, version.ToString());
        }
    }

    [Fact]
    public void ReleaseVersionOrdersNumbersThenChannel()
    {
        // Parts are compared as numbers rather than strings, so 10 ranks above 9. For equal
        // numbers, a sorts below b and b below no suffix.
        Assert.True(AppReleaseVersion.Parse("1.10.0").CompareTo(AppReleaseVersion.Parse("1.9.9")) > 0);
        Assert.True(AppReleaseVersion.Parse("1.2.0a").CompareTo(AppReleaseVersion.Parse("1.2.0b")) < 0);
        Assert.True(AppReleaseVersion.Parse("1.2.0b").CompareTo(AppReleaseVersion.Parse("1.2.0")) < 0);
        Assert.Throws<FormatException>(() => AppReleaseVersion.Parse("x"));
    }
}
