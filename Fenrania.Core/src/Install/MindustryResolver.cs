using System.Text.Json;
using Fenrania.Core.Query;

namespace Fenrania.Core.Install;

/// <summary>Resolves a Mindustry server jar download URL from the GitHub Releases repo (<c>Anuken/Mindustry</c>). The release
/// ships the jar as an asset named <c>server-release.jar</c>; the asset's <c>browser_download_url</c> is what we fetch. Resolving
/// on each install picks up patches without baking a version into the catalog.
/// </summary>
/// <remarks>
/// Companion to <see cref="PaperResolver"/>: same shape (resolve the canonical download URL on every install, fall back to a pinned URL
/// if the network is unreachable or the API payload has no matching asset), but only one HTTP call — the asset name is fixed so we can
/// match it from the first response.
/// </remarks>
public class MindustryResolver
{
    private const string ReleasesUrl = "https://api.github.com/repos/Anuken/Mindustry/releases/latest";

    /// <summary>Pinned fallback used when the API is unreachable. Keep this in sync with the tested Mindustry release. If it
    /// gets stale, the next online resolve overrides it; this URL only matters when the user is offline at the moment of
    /// install.</summary>
    public const string PinnedFallbackUrl = "https://github.com/Anuken/Mindustry/releases/download/v159.6/server-release.jar";

    private readonly IHttpGet _http;
    /// <summary>
    /// A null client means the default HttpGet; tests pass their own IHttpGet.
    /// </summary>
    public MindustryResolver(IHttpGet? http = null) => _http = http ?? new HttpGet();

    /// <summary>
    /// Applies to the single request, so an unresponsive API delays install by up to 2 minutes
    /// before the fallback.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);


    /// <summary>Returns a browser download URL for the latest Mindustry server jar, or <see cref="PinnedFallbackUrl"/> when
    /// the GitHub API fails. <paramref name="status"/> receives a one-line message describing what happened (used by the
    /// catalog applier to surface progress).</summary>
    public async Task<string> ResolveDownloadUrlAsync(Action<string>? status = null)
    {
        try
        {
            // A null body is treated as "unreachable" rather than as an error.
            var json = await _http.GetAsync(ReleasesUrl, null, Timeout);
            if (json is null)
            {
                status?.Invoke("Mindustry resolver couldn't reach api.github.com — using the pinned fallback jar.");
                return PinnedFallbackUrl;
            }

            // Malformed JSON throws inside the parser and ends in the catch below, so every
            // failure path returns the pinned URL.
            var url = MindustryResolverParser.ParseServerJarUrl(json);
            if (url is null)
            {
                status?.Invoke("Mindustry resolver: couldn't find the server-release.jar asset — using the pinned fallback jar.");
                return PinnedFallbackUrl;
            }

            status?.Invoke("Mindustry resolver: found the latest server-release.jar.");
            return url;
        }
        catch (Exception ex)
        {
            // Catches everything, including timeouts, and puts the exception message into the
            // status line.
            status?.Invoke($"Mindustry resolver couldn't reach api.github.com ({ex.Message}) — using the pinned fallback jar.");
            return PinnedFallbackUrl;
        }
    }
}

/// <summary>Parsing for the GitHub Releases API response for <c>Anuken/Mindustry</c>.</summary>
public static class MindustryResolverParser
{
    private const string ServerAssetName = "server-release.jar";

    /// <summary>Returns the <c>browser_download_url</c> for the asset named <c>server-release.jar</c>, or null if the response
    /// has no such asset (the release was yanked, the asset was renamed, or the response shape changed).</summary>
    public static string? ParseServerJarUrl(string releaseJson)
    {
        // Throws on invalid JSON; the resolver catches it. The returned URL string remains valid
        // after the document is disposed.
        using var doc = JsonDocument.Parse(releaseJson);
        if (!doc.RootElement.TryGetProperty("assets", out var assets) || assets.ValueKind != JsonValueKind.Array) return null;

        // The first asset whose name matches exactly (case-sensitive) decides the result. If it
        // has no URL, the result is null and later assets are not tried.
        foreach (var asset in assets.EnumerateArray())
        {
            if (asset.ValueKind != JsonValueKind.Object) continue;
            // A name that is neither a string nor null makes GetString throw, which the resolver
            // turns into the fallback.
            if (!asset.TryGetProperty("name", out var nameEl) || nameEl.GetString() != ServerAssetName) continue;
            return asset.TryGetProperty("browser_download_url", out var urlEl) ? urlEl.GetString() : null;
        }
        return null;
    }
}
