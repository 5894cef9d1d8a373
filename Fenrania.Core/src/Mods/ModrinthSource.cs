using System.Text.Json;
using Fenrania.Core.Query;

namespace Fenrania.Core.Mods;

/// <summary>
/// Modrinth open-API client. Search parsing is delegated to ModrinthParser; this class only composes the
/// request path and delegates to an injectable IHttpGet, so it is testable without the network. Uses the
/// public API without a token.
/// </summary>
public sealed class ModrinthSource : IModSearchSource
{
    /// <summary>
    /// One timeout shared by every request this client makes.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private readonly IHttpGet _http;

    /// <summary>
    /// Without an injected IHttpGet, the real HttpGet is used; tests pass a fake instead.
    /// </summary>
    public ModrinthSource(IHttpGet? http = null) => _http = http ?? new HttpGet();

    public ModSourceKind Kind => ModSourceKind.Modrinth;

    public async Task<ModPage> SearchAsync(string gameRef, ModQuery query)
    {
        try
        {
            const int limit = 60; // fixed page size; paging via offset = Page*limit
            // Each inner list is its own facet group, so a category adds a second group next to
            // the project-type group instead of replacing it.
            string facets = "[[\"project_type:mod\"]]";
            if (!string.IsNullOrEmpty(query.Category))
                facets = "[[\"project_type:mod\"],[\"categories:" + query.Category + "\"]]";
            // Offset is Page*limit, so page 2 starts at offset 120; the whole facets JSON is
            // escaped once as a single query value.
            string path = $"https://api.modrinth.com/v2/search?limit={limit}&offset={query.Page * limit}" +
                          $"&index={ModrinthParser.SortParam(query.Sort)}&facets={Uri.EscapeDataString(facets)}";
            if (!string.IsNullOrEmpty(query.Text)) path += "&query=" + Uri.EscapeDataString(query.Text);

            string? json = await _http.GetAsync(path, timeout: Timeout);
            // A null body means the request produced nothing; the page is empty with hasMore false
            // so paging stops.
            if (json is null) return new ModPage(Array.Empty<ModListing>(), 0, query.Page, limit, false);

            var (items, total) = ModrinthParser.Parse(json);
            // hasMore holds only while a later page can start before total: page 0 with total 60
            // gives 60 < 60, false; total 61 gives true.
            return new ModPage(items, total, query.Page, limit, (query.Page + 1) * limit < total);
        }
        catch
        {
            // Any network/parse failure degrades to an empty page, never an exception to the UI.
            return new ModPage(Array.Empty<ModListing>(), 0, query.Page, 60, false);
        }
    }

    public async Task<string?> ResolveDownloadUrlAsync(string projectId)
    {
        try
        {
            string? json = await _http.GetAsync(
                "https://api.modrinth.com/v2/project/" + Uri.EscapeDataString(projectId) + "/version", timeout: Timeout);
            if (json is null) return null;

            using var doc = JsonDocument.Parse(json);
            // A non-array body or an empty version list both mean there is nothing to download.
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0) return null;
            // API lists versions newest-first; take the first (latest) version's primary file. Never a synthesized URL.
            var latest = doc.RootElement[0];
            if (!latest.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array) return null;

            JsonElement? chosen = null;
            foreach (var f in files.EnumerateArray())
            {
                // A primary file wins even if a non-primary file came earlier in the array,
                // because it overwrites chosen and stops the loop.
                if (f.TryGetProperty("primary", out var p) && p.ValueKind == JsonValueKind.True) { chosen = f; break; }
                // Keeps the first file seen as the fallback; later non-primary files never replace
                // it.
                chosen ??= f; // first file if none is primary
            }
            if (chosen is null || !chosen.Value.TryGetProperty("url", out var url) || url.ValueKind != JsonValueKind.String)
                return null;
            var link = url.GetString();
            // Only an https link is returned, so an empty, http or other-scheme url yields null,
            // not a link the caller would fetch.
            return !string.IsNullOrEmpty(link) && link.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? link : null;
        }
        catch { return null; } // network/parse failure -> null (never propagates)
    }

    public async Task<string?> GetLatestVersionAsync(string projectId)
    {
        try
        {
            string? json = await _http.GetAsync(
                "https://api.modrinth.com/v2/project/" + Uri.EscapeDataString(projectId) + "/version", timeout: Timeout);
            if (json is null) return null;

            using var doc = JsonDocument.Parse(json);
            // Same shape check as ResolveDownloadUrlAsync; an empty list means the project has no
            // versions.
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0) return null; // no versions
            // API lists versions newest-first; the first element is the current latest (same ordering assumption as ResolveDownloadUrlAsync).
            var latest = doc.RootElement[0];
            if (!latest.TryGetProperty("version_number", out var vn) || vn.ValueKind != JsonValueKind.String) return null;
            var v = vn.GetString();
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        catch { return null; } // network/parse failure or malformed -> null (never propagates)
    }

    public async Task<ModInfo?> GetModInfoAsync(string projectId)
    {
        try
        {
            string? projectJson = await _http.GetAsync(
                "https://api.modrinth.com/v2/project/" + Uri.EscapeDataString(projectId), timeout: Timeout);
            if (projectJson is null) return null;

            using var projectDoc = JsonDocument.Parse(projectJson);
            JsonElement root = projectDoc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // The version list is fetched only after the project parsed as an object; if either
            // request fails, null is returned and partial info never reaches the caller.
            string? versionJson = await _http.GetAsync(
                "https://api.modrinth.com/v2/project/" + Uri.EscapeDataString(projectId) + "/version", timeout: Timeout);
            if (versionJson is null) return null;

            using var versionDoc = JsonDocument.Parse(versionJson);
            if (versionDoc.RootElement.ValueKind != JsonValueKind.Array || versionDoc.RootElement.GetArrayLength() == 0) return null;

            // API lists versions newest-first; take the first (latest) version_number.
            JsonElement latest = versionDoc.RootElement[0];
            if (!latest.TryGetProperty("version_number", out var vn) || vn.ValueKind != JsonValueKind.String) return null;
            string? v = vn.GetString();
            // A blank version makes the whole ModInfo null, so Version is never empty in a
            // returned result.
            if (string.IsNullOrWhiteSpace(v)) return null;

            return new ModInfo(
                Version: v,
                Name: Str(root, "title"),
                Summary: Str(root, "description"),
                Author: Str(root, "team"),
                ImageUrl: HttpsOnly(Str(root, "icon_url")),
                SourceUrl: SlugUrl(Str(root, "slug")),
                Downloads: LongOf(root, "downloads")
            );
        }
        catch { return null; } // network/parse failure -> null (never propagates)
    }

    // Optional string property from a parsed JSON object ("" when absent/not a string).
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? "" : "";

    // Optional Int64 property from a parsed JSON object (0 when absent/not an integer).
    private static long LongOf(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.TryGetInt64(out var v) ? v : 0L;

    // https-only: "" for any non-https url (rejects http/javascript/data/file/vbscript).
    private static string HttpsOnly(string url) =>
        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url : "";

    // Project page URL derived from the slug ("" when there is no slug).
    private static string SlugUrl(string slug) => slug.Length > 0 ? "https://modrinth.com/mod/" + slug : "";
}
