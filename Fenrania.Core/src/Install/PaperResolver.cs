using System.Text.Json;
using Fenrania.Core.Query;

namespace Fenrania.Core.Install;

/// <summary>Resolves a Paper download URL from the official PaperMC REST API (<c>fill.papermc.io</c>), which embeds the tokenized download URL
/// in its responses. We hit it on every install so new Paper releases are found without baking any one version into the catalog.</summary>
public class PaperResolver
{
    private const string ApiBase = "https://fill.papermc.io/v3/projects/paper";

    /// <summary>Pinned release used when the API is unreachable or its payload is unexpected. Keep this in sync with the tested Paper release —
    /// if it ever gets stale, the next automatic resolve tends to override it; this URL only matters when the user is entirely offline or
    /// there's a transient API change we haven't seen.</summary>
    public const string PinnedFallbackUrl = "https://fill-data.papermc.io/v1/objects/5ffef465eeeb5f2a3c23a24419d97c51afd7dbb4923ff42df9a3f58bba1ccfba/paper-1.21.11-132.jar";

    /// <summary>The Java major version the most recently resolved Paper version requires (from the API's version response), so a server's
    /// Java can be planned to match. Null until a resolve has succeeded.</summary>
    public int? LastResolvedJavaMajor { get; private set; }

    private readonly IHttpGet _http;
    public PaperResolver(IHttpGet? http = null) => _http = http ?? new HttpGet();

    /// <summary>
    /// Applies per request. Up to three requests run in sequence, so the worst case is about 6
    /// minutes before the fallback is returned.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

    /// <summary>Returns a download URL for the latest stable Paper server jar. When the API can't be reached (offline, throttled,
    /// payload shape changed), it falls back to <see cref="PinnedFallbackUrl"/> so installs still work. <paramref name="status"/> receives a
    /// one-line human-readable message describing what happened, so the UI can surface it.</summary>
    public async Task<string> ResolveDownloadUrlAsync(Action<string>? status = null)
    {
        try
        {
            // Three calls in sequence: the version list, then that version's details (Java line
            // and builds), then the chosen build's download. A null body at any step means the
            // pinned jar.
            var versionsResponse = await _http.GetAsync(ApiBase, null, Timeout);
            if (versionsResponse is null)
            {
                status?.Invoke("Paper resolver couldn't reach papermc.io — using the pinned fallback jar.");
                return PinnedFallbackUrl;
            }

            var version = PaperResolverParser.ParseLatestVersion(versionsResponse);
            if (version is null)
            {
                status?.Invoke("Paper resolver: couldn't find a version — using the pinned fallback jar.");
                return PinnedFallbackUrl;
            }

            // Each later URL is built from values parsed out of the previous response, so the
            // steps cannot run in parallel.
            var versionResponse = await _http.GetAsync($"{ApiBase}/versions/{version}", null, Timeout);
            if (versionResponse is null)
            {
                status?.Invoke("Paper resolver couldn't reach papermc.io — using the pinned fallback jar.");
                return PinnedFallbackUrl;
            }

            // The version response carries the Java requirement, so a Paper install needs exactly this Java line.
            LastResolvedJavaMajor = PaperResolverParser.ParseJavaMajor(versionResponse);

            // LastResolvedJavaMajor is already updated here. If a later step falls back to the
            // pinned jar, it still describes this resolved version. If an earlier step fails, it
            // keeps the previous resolve's value.
            var build = PaperResolverParser.ParseLatestBuild(versionResponse);
            if (build is null)
            {
                status?.Invoke($"Paper resolver: no builds found for {version} — using the pinned fallback jar.");
                return PinnedFallbackUrl;
            }

            var buildResponse = await _http.GetAsync($"{ApiBase}/versions/{version}/builds/{build}", null, Timeout);
            if (buildResponse is null)
            {
                status?.Invoke("Paper resolver couldn't reach papermc.io — using the pinned fallback jar.");
                return PinnedFallbackUrl;
            }

            var download = PaperResolverParser.ParseDownload(buildResponse);
            if (download is null)
            {
                status?.Invoke($"Paper resolver: build {build} has no server download — using the pinned fallback jar.");
                return PinnedFallbackUrl;
            }

            status?.Invoke($"Paper resolver: latest is {version} build {build} ({download.Name}).");
            // Only the URL is returned; the download's Name is used just for the status line.
            return download.Url;
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or a parse error, ends here, so the method
            // returns a URL instead of throwing.
            status?.Invoke($"Paper resolver couldn't reach papermc.io ({ex.Message}) — using the pinned fallback jar.");
            return PinnedFallbackUrl;
        }
    }
}
