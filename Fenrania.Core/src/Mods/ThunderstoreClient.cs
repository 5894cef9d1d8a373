/*
 * Fetches a community's package index as one JSON array and builds a ModListing for each package
 * that has at least one version. Each listing combines the package's fields with those of its
 * first version. Downloads are summed across all of the package's versions. Str and Https read
 * fields defensively, so a missing or unusable value becomes an empty string. If fetching or
 * parsing throws, the catch returns whatever listings were added before the exception.
 */
using System.Globalization;
using System.Text.Json;
using Fenrania.Core.Query;

namespace Fenrania.Core.Mods;

/// <summary>Reads a Thunderstore community's package index (one request lists every package with
/// its versions, newest first) into listings keyed by the package's "Owner-Name".</summary>
public sealed class ThunderstoreClient
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private readonly IHttpGet _http;
    private readonly string _baseUrl;

    public ThunderstoreClient(IHttpGet? http = null, string? baseUrl = null)
    {
        _http = http ?? new HttpGet();
        // Trailing slashes are trimmed so the request URL has exactly one slash before "/c/".
        _baseUrl = (baseUrl ?? "https://thunderstore.io").TrimEnd('/');
    }

    /// <summary>Every package of the community; empty when the request or parse fails.</summary>
    public async Task<IReadOnlyList<ModListing>> GetIndexAsync(string community)
    {
        var listings = new List<ModListing>();
        try
        {
            // The community is escaped so its characters stay within one path segment.
            var json = await _http.GetAsync($"{_baseUrl}/c/{Uri.EscapeDataString(community)}/api/v1/package/", null, Timeout).ConfigureAwait(false);
            // A null body returns the empty list without parsing.
            if (json is null) return listings;
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return listings;
            foreach (var package in doc.RootElement.EnumerateArray())
            {
                // A package with no versions has nothing to download and is left out.
                if (!package.TryGetProperty("versions", out var versions) || versions.ValueKind != JsonValueKind.Array || versions.GetArrayLength() == 0)
                    continue;
                // The first version is treated as the latest, relying on the index listing
                // versions newest first.
                var latest = versions[0];
                long downloads = 0;
                // For example, versions reporting 100 and 40 downloads give 140. A version without
                // an integer count adds nothing.
                foreach (var v in versions.EnumerateArray())
                    if (v.TryGetProperty("downloads", out var d) && d.TryGetInt64(out var n)) downloads += n;
                // An unusable rating gives 0, an unparseable date gives default(DateTime), and
                // non-string category entries are dropped.
                listings.Add(new ModListing(Str(package, "full_name"), Str(package, "name"), Str(package, "owner"), Str(latest, "description"),
                    Https(Str(latest, "icon")), Https(Str(package, "package_url")), Https(Str(latest, "download_url")),
                    Str(latest, "version_number"),
                    package.TryGetProperty("rating_score", out var rating) && rating.TryGetInt32(out var score) ? score : 0,
                    downloads,
                    DateTime.TryParse(Str(package, "date_updated"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at) ? at : default,
                    package.TryGetProperty("has_nsfw_content", out var nsfw) && nsfw.ValueKind == JsonValueKind.True,
                    package.TryGetProperty("categories", out var cats) && cats.ValueKind == JsonValueKind.Array
                        ? cats.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.String).Select(c => c.GetString()!).ToList()
                        : Array.Empty<string>(),
                    Array.Empty<string>(), ModSourceKind.Thunderstore));
            }
        }
        catch
        {
            // A failed index reads as empty, the same as the other sources' failed searches.
        }
        return listings;
    }

    /// <summary>
    /// Returns "" when the element is not an object or the property is absent or not a string.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static string Https(string url) => url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url : "";
}
