using System.Text.Json;
using System.Threading.Tasks;
using Fenrania.Core.Query;
using Fenrania.Core.Storage;

namespace Fenrania.Core.Mods;

/// <summary>
/// mod.io as an <see cref="IModSearchSource"/>: searches mods for a game by its mod.io id over
/// the keyed REST API, and reads a mod's detail endpoint for its current version, download URL
/// and info.
///
/// The API key is resolved <b>lazily</b>: <see cref="ApiKeyStore.Read"/> is called on first use
/// rather than when this source is constructed.
/// </summary>
public sealed class ModioSource : IModSearchSource
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private const int PageSize = 60;

    private readonly IHttpGet _http;
    private readonly Lazy<string> _apiKey = new(ReadApiKey);

    public ModioSource(IHttpGet? http = null)
    {
        _http = http ?? new HttpGet();
    }

    public ModSourceKind Kind => ModSourceKind.Modio;

    private static string ReadApiKey()
    {
        return ApiKeyStore.Read("modio.key");
    }

    public async Task<ModPage> SearchAsync(string gameRef, ModQuery query)
    {
        string key = _apiKey.Value;
        if (string.IsNullOrEmpty(key))
            return new ModPage(System.Array.Empty<ModListing>(), 0, query.Page, PageSize, false);

        try
        {
            string url = $"https://api.mod.io/v1/games/{gameRef}/mods?" +
                         $"api_key={key}&_limit={PageSize}&_offset={query.Page * PageSize}&" +
                         $"_sort={ModioParser.SortParam(query.Sort)}";

            if (!string.IsNullOrEmpty(query.Text))
                url += "&_q=" + System.Uri.EscapeDataString(query.Text);
            if (!string.IsNullOrEmpty(query.Category))
                url += "&tags=" + System.Uri.EscapeDataString(query.Category);

            string? json = await _http.GetAsync(url, null, Timeout);
            if (json == null)
                return new ModPage(System.Array.Empty<ModListing>(), 0, query.Page, PageSize, false);

            var (items, total) = ModioParser.Parse(json);
            return new ModPage(items, total, query.Page, PageSize,
                (query.Page + 1) * PageSize < total);
        }
        catch
        {
            return new ModPage(System.Array.Empty<ModListing>(), 0, query.Page, PageSize, false);
        }
    }

    /// <summary>Latest mod.io version via the mod detail endpoint; null = unavailable.</summary>
    public async Task<string?> GetLatestVersionAsync(string gameId, string modId)
    {
        string key = _apiKey.Value;
        if (string.IsNullOrEmpty(key)) return null; // a keyless detail fetch can't authenticate
        if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(modId)) return null;

        try
        {
            string url = $"https://api.mod.io/v1/games/{gameId}/mods/{modId}?api_key={key}";
            string? json = await _http.GetAsync(url, null, Timeout);
            if (json == null) return null;

            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("modfile", out var file) ||
                !file.TryGetProperty("version", out var v) ||
                v.ValueKind != JsonValueKind.String)
                return null;
            string? version = v.GetString();
            return string.IsNullOrWhiteSpace(version) ? null : version;
        }
        catch
        {
            return null; // any HTTP/parse failure just means "latest unknown"
        }
    }

    /// <summary>The mod's primary file URL from its detail endpoint; null = unavailable.</summary>
    public async Task<string?> ResolveDownloadUrlAsync(string gameId, string modId)
    {
        string key = _apiKey.Value;
        if (string.IsNullOrEmpty(key)) return null;
        if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(modId)) return null;

        try
        {
            string url = $"https://api.mod.io/v1/games/{gameId}/mods/{modId}?api_key={key}";
            string? json = await _http.GetAsync(url, null, Timeout);
            if (json == null) return null;

            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("modfile", out var file) ||
                !file.TryGetProperty("download", out var dl) ||
                !dl.TryGetProperty("binary_url", out var b) ||
                b.ValueKind != JsonValueKind.String)
                return null;
            string? binary = b.GetString();
            return !string.IsNullOrWhiteSpace(binary) &&
                   binary.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)
                ? binary
                : null;
        }
        catch
        {
            return null; // any HTTP/parse failure just means "URL unknown"
        }
    }

    /// <summary>
    /// mod.io's mod-detail endpoint. Tolerant extraction (same posture as
    /// <see cref="ModioParser"/>): a failed request or a mod with no file version returns null;
    /// missing text fields default to "" and missing numbers to 0. mod.io's
    /// <c>stats.ratings_weighted_aggregate</c> is 0..1, so rating is returned as 0..100.
    /// </summary>
    public async Task<ModInfo?> GetModInfoAsync(string gameId, string modId)
    {
        string key = _apiKey.Value;
        if (string.IsNullOrEmpty(key)) return null;
        if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(modId)) return null;

        try
        {
            string url = $"https://api.mod.io/v1/games/{gameId}/mods/{modId}?api_key={key}";
            string? json = await _http.GetAsync(url, null, Timeout);
            if (json == null) return null;

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("modfile", out var file) ||
                !file.TryGetProperty("version", out var v) ||
                v.ValueKind != JsonValueKind.String)
                return null;

            string? version = v.GetString();
            if (string.IsNullOrWhiteSpace(version)) return null;

            return new ModInfo(
                Version: version,
                Name: Str(root, "name"),
                Summary: Str(root, "summary"),
                Author: NestedStr(root, "submitted_by", "username"),
                ImageUrl: HttpsOnly(NestedStr(root, "logo", "thumb_320x180")),
                SourceUrl: HttpsOnly(Str(root, "profile_url")),
                Downloads: NestedLong(root, "stats", "downloads_total"),
                Rating: (int)System.Math.Round(NestedDouble(root, "stats", "ratings_weighted_aggregate") *
                                               100.0));
        }
        catch
        {
            return null; // any HTTP/parse failure just means "no update info"
        }
    }

    private static string Str(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) ||
            v.ValueKind != JsonValueKind.String)
            return "";
        return v.GetString() ?? "";
    }

    private static string NestedStr(JsonElement e, string parent, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(parent, out var child)) return "";
        return Str(child, name);
    }

    private static long NestedLong(JsonElement e, string parent, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(parent, out var child) ||
            !child.TryGetProperty(name, out var v) || !v.TryGetInt64(out var n))
        {
            return 0;
        }

        return n;
    }

    private static double NestedDouble(JsonElement e, string parent, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(parent, out var child) ||
            !child.TryGetProperty(name, out var v) || !v.TryGetDouble(out var d))
        {
            return 0;
        }

        return d;
    }

    /// <summary>Only https URLs pass through.</summary>
    private static string HttpsOnly(string url) =>
        url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) ? url : "";
}
