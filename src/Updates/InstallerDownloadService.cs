/*
 * Downloads a release installer to a uniquely named temp file and checks its SHA-256 against the
 * manifest value. It reports the outcome as a result object instead of throwing. The file is kept
 * only on success, and the caller then receives its path. Every failure path deletes whatever was
 * written.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace QuickPen.App.Updates;

public sealed class InstallerDownloadService : IInstallerDownloadService
{
    private readonly HttpClient _httpClient;

    public InstallerDownloadService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
    }

    public async Task<InstallerDownloadResult> DownloadAndValidateAsync(UpdateManifestEntry release, CancellationToken cancellationToken)
    {
        // A GUID in "N" format (32 hex digits, no dashes) keeps concurrent or repeated downloads
        // from colliding.
        var tempPath = Path.Combine(
            Path.GetTempPath(),
            $"quickpen-update-{Guid.NewGuid():N}.exe");

        try
        {
            using var response = await _httpClient.GetAsync(release.InstallerUrl, cancellationToken);
            // Nothing has been written yet at this point, so there is no file to clean up.
            if (!response.IsSuccessStatusCode)
            {
                return InstallerDownloadResult.DownloadFailed();
            }

            // The write stream is disposed before hashing so the hash reads the fully flushed
            // file.
            await using (var output = File.OpenWrite(tempPath))
            {
                await response.Content.CopyToAsync(output, cancellationToken);
            }

            // A missing or blank expected hash is reported as a mismatch, so an unverified
            // installer is never returned.
            var expectedHash = (release.InstallerSha256 ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(expectedHash))
            {
                TryDelete(tempPath);
                return InstallerDownloadResult.HashMismatch();
            }

            var actualHash = ComputeSha256(tempPath);
            if (!string.Equals(expectedHash, actualHash, StringComparison.Ordinal))
            {
                TryDelete(tempPath);
                return InstallerDownloadResult.HashMismatch();
            }

            return InstallerDownloadResult.Success(tempPath);
        }
        catch
        {
            TryDelete(tempPath);
            return InstallerDownloadResult.DownloadFailed();
        }
    }

    private static string ComputeSha256(string path)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(path);
        var hash = sha256.ComputeHash(stream);
        // The hex is uppercase so it compares ordinally with the uppercased expected hash.
        return Convert.ToHexString(hash).ToUpperInvariant();
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Ignore temp cleanup failures.
        }
    }
}
