/*
 * Runs one mod site's search as a single GraphQL POST per page and answers version, info and
 * download-link lookups with REST GETs that carry the API key. Search turns a ModQuery into
 * filter, sort, count and offset variables, and any failure yields an empty page. Every keyed
 * lookup goes through GetKeyedAsync, which returns null when there is no key, no reply,
 * unparseable JSON or any exception, and each caller turns that null into its own null. Resolving
 * a download takes two keyed calls: list the main files, then ask for the newest one's link.
 */
using System.Text.Json;
using Fenrania.Core.Query;
using Fenrania.Core.Storage;
// The REST replies are read with the same field helpers the search parser uses.
using static Fenrania.Core.Mods.NexusParser;

namespace Fenrania.Core.Mods;

/// <summary>
/// Nexus Mods: search through the public GraphQL API (a POST) (parsed by <see cref="NexusParser"/>); a mod's
/// version, info and download link through the keyed REST API. The key is the override when given,
/// else the "nexus.key" file; without a key the keyed calls return null.
/// </summary>
public sealed class NexusSource : IModSearchSource
{
    private const int PageSize = 60;
    private const string Api = "https://api.nexusmods.com";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private readonly IHttpGet _http;
    /// <summary>
    /// Lazy defers reading the key file to the first keyed call, so search never touches it, and it
    /// caches the result, including a null, for this instance's lifetime.
    /// </summary>
    private readonly Lazy<string?> _apiKey;

    public NexusSource(IHttpGet? http = null, string? apiKeyOverride = null)
    {
        _http = http ?? new HttpGet();
        _apiKey = new Lazy<string?>(() => apiKeyOverride ?? ApiKeyStore.Read("nexus.key"));
    }

    public ModSourceKind Kind => ModSourceKind.NexusMods;

    public async Task<ModPage> SearchAsync(string gameRef, ModQuery query)
    {
        // Echoing the requested page with HasMore false means a failed fetch ends paging rather
        // than throwing.
        var empty = new ModPage(Array.Empty<ModListing>(), 0, query.Page, PageSize, false);
        try
        {
            const string gql = "query($filter: ModsFilter, $sort: [ModsSort!], $count: Int, $offset: Int) { mods(filter: $filter, sort: $sort, count: $count, offset: $offset) "
                + "{ totalCount nodes { modId name summary version downloads endorsements updatedAt thumbnailUrl pictureUrl uploader { name } game { domainName } modCategory { name } } } }";
            // Each filter field is a list of value/op conditions. The game domain is always set;
            // name (wildcard) and category are added only when the query carries them.
            var filter = new Dictionary<string, object> { ["gameDomainName"] = new[] { new { value = gameRef, op = "EQUALS" } } };
            if (!string.IsNullOrEmpty(query.Text)) filter["name"] = new[] { new { value = query.Text, op = "WILDCARD" } };
            if (!string.IsNullOrEmpty(query.Category)) filter["categoryName"] = new[] { new { value = query.Category, op = "EQUALS" } };
            // Popularity and Rating have no field of their own here, so both sort by endorsements.
            var sortField = query.Sort switch
            {
                ModSortKey.Downloads => "downloads",
                ModSortKey.Updated => "updatedAt",
                _ => "endorsements",
            };
            // Paging is by offset: Page 2 with 60 per page sends offset 120.
            var body = JsonSerializer.Serialize(new
            {
                query = gql,
                variables = new Dictionary<string, object>
                {
                    ["filter"] = filter,
                    ["sort"] = new[] { new Dictionary<string, object> { [sortField] = new { direction = "DESC" } } },
                    ["count"] = PageSize,
                    ["offset"] = query.Page * PageSize,
                },
            });
            var json = await _http.PostAsync(Api + "/v2/graphql", body, null, Timeout).ConfigureAwait(false);
            if (json is null) return empty;
            var (items, total) = NexusParser.Parse(json, gameRef);
            // HasMore checks whether the next page would start before the total. With total 150,
            // page 1 gives 120 < 150, so true; page 2 gives 180 < 150, so false.
            return new ModPage(items, total, query.Page, PageSize, (query.Page + 1) * PageSize < total);
        }
        catch { return empty; }
    }

    public async Task<string?> GetLatestVersionAsync(string domain, string modId)
    {
        using var doc = await GetKeyedAsync($"/v1/games/{domain}/mods/{modId}.json").ConfigureAwait(false);
        // A missing or blank version counts as no answer.
        var v = doc is null ? "" : Str(doc.RootElement, "version");
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    public async Task<ModInfo?> GetModInfoAsync(string domain, string modId)
    {
        using var doc = await GetKeyedAsync($"/v1/games/{domain}/mods/{modId}.json").ConfigureAwait(false);
        if (doc is null) return null;
        var root = doc.RootElement;
        var version = Str(root, "version");
        // Without a version the whole info is treated as unavailable, even if other fields came
        // back.
        if (string.IsNullOrWhiteSpace(version)) return null;
        return new ModInfo(version, Str(root, "name"), Str(root, "summary"), Str(root, "author"), Https(Str(root, "picture_url")),
            $"https://www.nexusmods.com/{domain}/mods/{modId}", Long(root, "mod_downloads"), (int)Long(root, "endorsement_count"));
    }

    /// <summary>Link to the mod's newest main file; null without a key or when Nexus gives none
    /// (it hands API download links to premium accounts only).</summary>
    public async Task<string?> ResolveDownloadUrlAsync(string domain, string modId)
    {
        using var files = await GetKeyedAsync($"/v1/games/{domain}/mods/{modId}/files.json?category=main").ConfigureAwait(false);
        if (files is null || !files.RootElement.TryGetProperty("files", out var arr) || arr.ValueKind != JsonValueKind.Array) return null;
        // Files are ordered newest first by upload timestamp. An empty array leaves FirstOrDefault
        // at 0, which the next check rejects.
        var newest = arr.EnumerateArray().OrderByDescending(f => Long(f, "uploaded_timestamp")).Select(f => Long(f, "file_id")).FirstOrDefault();
        if (newest == 0) return null;
        using var links = await GetKeyedAsync($"/v1/games/{domain}/mods/{modId}/files/{newest}/download_link.json").ConfigureAwait(false);
        // The link reply must be a non-empty array, and only its first entry's URI is used.
        if (links is null || links.RootElement.ValueKind != JsonValueKind.Array || links.RootElement.GetArrayLength() == 0) return null;
        var uri = Https(Str(links.RootElement[0], "URI"));
        return uri.Length == 0 ? null : uri;
    }

    private async Task<JsonDocument?> GetKeyedAsync(string path)
    {
        var key = _apiKey.Value;
        if (string.IsNullOrEmpty(key)) return null;
        try
        {
            // The key goes in an "apikey" request header on every keyed call.
            var json = await _http.GetAsync(Api + path, new Dictionary<string, string> { ["apikey"] = key }, Timeout).ConfigureAwait(false);
            // Parse errors fall to the catch below, so malformed JSON also comes back as null.
            return json is null ? null : JsonDocument.Parse(json);
        }
        catch { return null; }
    }
}
