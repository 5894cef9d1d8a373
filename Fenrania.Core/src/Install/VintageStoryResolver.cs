using Fenrania.Core.Query;

namespace Fenrania.Core.Install;

/// <summary>
/// Finds the current stable Vintage Story server ZIP for the first-run
/// fetch: reads the public game-versions list, builds the CDN URL for the
/// newest stable entry and checks it exists. The pinned URL is the fallback
/// for any failure — offline machine, API schema drift, or a build whose CDN
/// copy has not landed yet; status goes through the callback.
/// </summary>
public class VintageStoryResolver
{
    /// <summary>
    /// Returns { "gameversions": [{ "name": ..., ... }] }.
    /// </summary>
    private const string GameVersionsUrl = "https://mods.vintagestory.at/api/gameversions";

    /// <summary>
    /// The CDN location of a stable server ZIP; {0} is the version id.
    /// </summary>
    private const string CdnUrlTemplate = "https://cdn.vintagestory.at/gamefiles/stable/vs_server_win-x64_{0}.zip";

    /// <summary>
    /// The fallback when offline, when no version can be found, or when the
    /// CDN copy hasn't landed yet.
    /// </summary>
    public const string PinnedFallbackUrl = "https://cdn.vintagestory.at/gamefiles/stable/vs_server_win-x64_1.22.3.zip";

    /// <summary>
    /// Each request gets two minutes, so a slow host can delay the fallback by up to four.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);
    private readonly IHttpGet _http;

    public VintageStoryResolver(IHttpGet? http = null)
    {
        _http = http ?? new HttpGet();
    }

    /// <summary>
    /// Returns the current stable server ZIP URL. status receives one
    /// human-readable line telling the player which version was chosen.
    /// </summary>
    public async Task<string> ResolveDownloadUrlAsync(Action<string>? status = null)
    {
        try
        {
            // A null response is the HTTP helper's reach failure; thrown errors go to the catch
            // below.
            var response = await _http.GetAsync(GameVersionsUrl, null, Timeout);
            if (response is null)
            {
                status?.Invoke("Vintage Story resolver couldn't reach vintagestory.at — using the pinned fallback build.");
                return PinnedFallbackUrl;
            }

            var version = VintageStoryResolverParser.ParseLatestStableVersion(response);
            if (version is null)
            {
                status?.Invoke("Vintage Story resolver: couldn't find a version — using the pinned fallback build.");
                return PinnedFallbackUrl;
            }

            // The version id goes straight into the file name; "1.22.3" gives
            // vs_server_win-x64_1.22.3.zip.
            var url = string.Format(CdnUrlTemplate, version);

            // Never trust the metadata alone: a listed build may not be on
            // the CDN yet, so such builds get the pinned fallback instead.
            if (!await _http.ExistsAsync(url, Timeout))
            {
                status?.Invoke($"Vintage Story resolver: {version} isn't on the CDN yet — using the pinned fallback build.");
                return PinnedFallbackUrl;
            }

            status?.Invoke($"Vintage Story resolver: latest stable is {version}.");
            return url;
        }
        catch (Exception ex)
        {
            // Any exception, including malformed JSON from the parser, still returns a URL; this
            // method does not throw.
            status?.Invoke($"Vintage Story resolver couldn't reach vintagestory.at ({ex.Message}) — using the pinned fallback build.");
            return PinnedFallbackUrl;
        }
    }
}
