/*
 * Fetches the list of available releases over HTTP. It tries a JSON array at the index URL first
 * and falls back to a single-entry JSON document at the latest URL. It uses one shared HttpClient
 * and fixed URLs chosen at construction.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuickPen.App.Updates;

public sealed class HttpUpdateManifestClient : IUpdateManifestClient
{
    public const string DefaultIndexUrl = "https://raw.githubusercontent.com/example-owner/quick-pen-releases/main/releases-index.json";
    public const string DefaultLatestUrl = "https://raw.githubusercontent.com/example-owner/quick-pen-releases/main/latest.json";

    /// <summary>
    /// JSON property names match the record parameters regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _httpClient;
    private readonly string _indexUrl;
    private readonly string _latestUrl;

    /// <summary>
    /// A null HttpClient gets a new private instance, and null or blank URLs fall back to the
    /// default constants.
    /// </summary>
    public HttpUpdateManifestClient(
        HttpClient? httpClient = null,
        string? indexUrl = null,
        string? latestUrl = null)
    {
        _httpClient = httpClient ?? new HttpClient();
        _indexUrl = string.IsNullOrWhiteSpace(indexUrl) ? DefaultIndexUrl : indexUrl;
        _latestUrl = string.IsNullOrWhiteSpace(latestUrl) ? DefaultLatestUrl : latestUrl;
    }

    /// <summary>
    /// A failed index download, invalid JSON, a null result or an empty array all lead to the
    /// fallback. Errors from the fallback request are not caught and reach the caller.
    /// </summary>
    public async Task<IReadOnlyList<UpdateManifestEntry>> GetReleasesAsync(CancellationToken cancellationToken)
    {
        try
        {
            var indexJson = await _httpClient.GetStringAsync(_indexUrl, cancellationToken);
            var index = JsonSerializer.Deserialize<List<UpdateManifestEntry>>(indexJson, SerializerOptions);
            // An empty array counts as unavailable rather than as "no releases".
            if (index is not null && index.Count > 0)
            {
                return index;
            }
        }
        catch
        {
            // Fallback to legacy latest.json when index is unavailable.
        }

        var latestJson = await _httpClient.GetStringAsync(_latestUrl, cancellationToken);
        var latest = JsonSerializer.Deserialize<UpdateManifestEntry>(latestJson, SerializerOptions);

        // A JSON null at the latest URL gives an empty list instead of a list holding null.
        return latest is null
            ? Array.Empty<UpdateManifestEntry>()
            : new[] { latest };
    }
}
