// Stand-in for the Modrinth, mod.io and Thunderstore web APIs. It is an IHttpGet that answers the
// URLs Fenrania's mod sources form, computing every answer from a folder of mod files:
//   {root}/modrinth/{project}/{version}.zip
//   {root}/modio/{gameRef}/{mod}/{version}.zip
//   {root}/thunderstore/{community}/{Owner-Name}/{version}.zip
// A mod folder may hold summary.txt (its description) and categories.txt (one per line). Download
// links point back at this stand-in under /files/; it counts each download it serves.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Web;
using Fenrania.Core.Mods;
using Fenrania.Core.Query;

namespace Fenrania.Stubs.ModApis;

/// <summary>Answers mod-site API requests from a folder of mod zips; unknown URLs answer null (not found).</summary>
public sealed class ModApiStandIn : IHttpGet
{
    private readonly string _root;
    private readonly ConcurrentDictionary<string, long> _downloads = new(StringComparer.OrdinalIgnoreCase);

    public ModApiStandIn(string root) => _root = Path.GetFullPath(root);

    private sealed record Mod(string Site, string Game, string Id, string Dir, List<string> Versions, string Summary,
        List<string> Categories, DateTime Updated, long Downloads)
    {
        public string Latest => Versions[0];
    }

    public Task<string?> GetAsync(string url, IReadOnlyDictionary<string, string>? auth = null, TimeSpan? timeout = null, string? bearerToken = null) =>
        Task.FromResult(Answer(new Uri(url)));

    public Task<bool> ExistsAsync(string url, TimeSpan? timeout = null) =>
        Task.FromResult(Answer(new Uri(url)) is not null || FileFor(new Uri(url)) is not null);

    public Task<byte[]?> GetBytesAsync(string url, IReadOnlyDictionary<string, string>? auth = null, TimeSpan? timeout = null)
    {
        var file = FileFor(new Uri(url));
        if (file is null) return Task.FromResult<byte[]?>(null);
        _downloads.AddOrUpdate(Path.GetDirectoryName(file)!, 1, (_, n) => n + 1);
        return Task.FromResult<byte[]?>(File.ReadAllBytes(file));
    }

    // These sites take no POSTs from the sources it stands in for.
    public Task<string?> PostAsync(string url, string json, IReadOnlyDictionary<string, string>? auth = null, TimeSpan? timeout = null) =>
        Task.FromResult<string?>(null);

    private string? FileFor(Uri uri)
    {
        if (!uri.AbsolutePath.StartsWith("/files/")) return null;
        var path = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(uri.AbsolutePath["/files/".Length..])));
        return path.StartsWith(_root + Path.DirectorySeparatorChar) && File.Exists(path) ? path : null;
    }

    private string? Answer(Uri uri)
    {
        var q = HttpUtility.ParseQueryString(uri.Query);
        var seg = uri.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        // Any non-empty api_key gets through here, whereas mod.io checks the key itself and
        // refuses one it did not issue.
        return (uri.Host, seg) switch
        {
            ("api.modrinth.com", ["v2", "search"]) => ModrinthSearch(q),
            ("api.modrinth.com", ["v2", "project", var id]) => Find("modrinth", "", id) is { } m ? ModrinthProject(m) : null,
            ("api.modrinth.com", ["v2", "project", var id, "version"]) => Find("modrinth", "", id) is { } m ? ModrinthVersions(m) : null,
            // mod.io refuses a request without its key.
            ("api.mod.io", _) when string.IsNullOrEmpty(q["api_key"]) => null,
            ("api.mod.io", ["v1", "games", var g, "mods"]) => ModioSearch(g, q),
            ("api.mod.io", ["v1", "games", var g, "mods", var id]) =>
                Mods("modio", g).FirstOrDefault(m => ModioId(m).ToString() == id) is { } m ? Json(ModioMod(m)) : null,
            ("thunderstore.io", ["c", var c, "api", "v1", "package"]) => Json(Mods("thunderstore", c).Select(ThunderstorePackage)),
            _ => null,
        };
    }

    private List<Mod> Mods(string site, string game)
    {
        var dir = Path.Combine(_root, site, game);
        if (!Directory.Exists(dir)) return [];
        return Directory.GetDirectories(dir).Order(StringComparer.Ordinal).Select(d =>
        {
            var zips = Directory.GetFiles(d, "*.zip");
            var versions = zips.Select(Path.GetFileNameWithoutExtension).Select(v => v!).ToList();
            // Newest first, as the real APIs list versions.
            versions.Sort((a, b) => ModVersion.IsNewer(a, b) ? 1 : ModVersion.IsNewer(b, a) ? -1 : 0);
            return new Mod(site, game, Path.GetFileName(d), d, versions, Text(d, "summary.txt"),
                Text(d, "categories.txt").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                zips.Length == 0 ? default : zips.Max(File.GetLastWriteTimeUtc), _downloads.GetValueOrDefault(d));
        }).Where(m => m.Versions.Count > 0).ToList();
    }

    private Mod? Find(string site, string game, string id) => Mods(site, game).FirstOrDefault(m => m.Id == id);

    private static string Text(string dir, string file) =>
        File.Exists(Path.Combine(dir, file)) ? File.ReadAllText(Path.Combine(dir, file)).Trim() : "";

    private string FileUrl(string host, Mod m, string version) =>
        $"https://{host}/files/{string.Join('/', Path.GetRelativePath(_root, Path.Combine(m.Dir, version + ".zip")).Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString))}";

    /// <summary>Text filter, category filter, sort and page, the same steps for every site.</summary>
    private static (List<Mod> Page, int Total) Select(List<Mod> mods, string? text, string? category, string sort, int offset, int limit)
    {
        IEnumerable<Mod> hits = mods;
        // The text filter is a plain case-insensitive substring test on the folder name and
        // summary, with none of the typo tolerance or relevance ranking of Modrinth's own search.
        if (!string.IsNullOrEmpty(text))
            hits = hits.Where(m => m.Id.Contains(text, StringComparison.OrdinalIgnoreCase) || m.Summary.Contains(text, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(category))
            hits = hits.Where(m => m.Categories.Contains(category, StringComparer.OrdinalIgnoreCase));
        // Only downloads and updated reorder the hits. Any other sort, including Modrinth's
        // relevance, follows and newest indexes, keeps the ordinal folder-name order, where
        // Modrinth would rank by that index.
        hits = sort switch
        {
            "downloads" => hits.OrderByDescending(m => m.Downloads),
            "updated" => hits.OrderByDescending(m => m.Updated),
            _ => hits,
        };
        var all = hits.ToList();
        return (all.Skip(offset).Take(limit).ToList(), all.Count);
    }

    private static int Int(string? s, int fallback) => int.TryParse(s, out var n) ? n : fallback;

    private static string Json(object o) => JsonSerializer.Serialize(o);

    private string ModrinthSearch(System.Collections.Specialized.NameValueCollection q)
    {
        // facets=[["project_type:mod"],["categories:x"]]: only the categories group narrows anything here.
        var category = JsonSerializer.Deserialize<string[][]>(q["facets"] ?? "[]")!.SelectMany(g => g)
            .FirstOrDefault(f => f.StartsWith("categories:"))?["categories:".Length..];
        var (page, total) = Select(Mods("modrinth", ""), q["query"], category, q["index"] ?? "relevance",
            Int(q["offset"], 0), Int(q["limit"], 10));
        return Json(new
        {
            total_hits = total,
            hits = page.Select(m => new
            {
                project_id = m.Id, slug = m.Id, title = m.Id, author = "", description = m.Summary, icon_url = "",
                latest_version = m.Latest, follows = 0, downloads = m.Downloads, date_modified = m.Updated.ToString("O"),
                categories = m.Categories,
            }),
        });
    }

    private static string ModrinthProject(Mod m) =>
        Json(new { id = m.Id, slug = m.Id, title = m.Id, description = m.Summary, team = "", icon_url = "", downloads = m.Downloads });

    private string ModrinthVersions(Mod m) =>
        Json(m.Versions.Select(v => new
        {
            version_number = v,
            files = new[] { new { url = FileUrl("cdn.modrinth.com", m, v), filename = m.Id + "-" + v + ".zip", primary = true } },
        }));

    // mod.io ids are numbers; a stable hash of the folder name serves as one.
    private static long ModioId(Mod m) => m.Id.Aggregate(17L, (h, c) => (h * 31 + c) % 1_000_000_007L);

    private string ModioSearch(string game, System.Collections.Specialized.NameValueCollection q)
    {
        var sort = q["_sort"] switch { "-downloads_total" => "downloads", "-date_updated" => "updated", _ => "popular" };
        var (page, total) = Select(Mods("modio", game), q["_q"], q["tags"], sort, Int(q["_offset"], 0), Int(q["_limit"], 100));
        return Json(new { data = page.Select(ModioMod), result_total = total });
    }

    private object ModioMod(Mod m) => new
    {
        id = ModioId(m), name = m.Id, summary = m.Summary, submitted_by = new { username = "" },
        logo = new { thumb_320x180 = "" }, profile_url = $"https://mod.io/g/{m.Game}/m/{m.Id}",
        modfile = new { version = m.Latest, download = new { binary_url = FileUrl("api.mod.io", m, m.Latest) } },
        stats = new { downloads_total = m.Downloads, ratings_weighted_aggregate = 0.0 },
        date_updated = new DateTimeOffset(m.Updated).ToUnixTimeSeconds(),
        tags = m.Categories.Select(c => new { name = c }),
    };

    private object ThunderstorePackage(Mod m)
    {
        var cut = m.Id.IndexOf('-');
        return new
        {
            name = m.Id[(cut + 1)..], full_name = m.Id, owner = cut > 0 ? m.Id[..cut] : "",
            package_url = $"https://thunderstore.io/c/{m.Game}/p/{m.Id.Replace('-', '/')}/",
            date_updated = m.Updated.ToString("O"), rating_score = 0, is_deprecated = false, has_nsfw_content = false,
            categories = m.Categories,
            versions = m.Versions.Select(v => new
            {
                name = m.Id[(cut + 1)..], full_name = m.Id + "-" + v, description = m.Summary, icon = "", version_number = v,
                download_url = FileUrl("thunderstore.io", m, v), downloads = m.Downloads, date_created = m.Updated.ToString("O"),
            }),
        };
    }
}
