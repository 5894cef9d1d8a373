using Fenrania.Core.Query;

namespace Fenrania.Core.Mods;

/// <summary>Thunderstore as an <see cref="IModSearchSource"/>. Thunderstore serves a community's whole
/// index at once, so text, category, sort and paging are applied here over that index.</summary>
public sealed class ThunderstoreModSource : IModSearchSource
{
    private const int PageSize = 60;
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);
    private readonly IHttpGet _http;
    private readonly ThunderstoreClient _client;

    public ThunderstoreModSource(IHttpGet? http = null)
    {
        _http = http ?? new HttpGet();
        _client = new ThunderstoreClient(_http);
    }

    public ModSourceKind Kind => ModSourceKind.Thunderstore;

    public Task<IReadOnlyList<ModListing>> GetIndexAsync(string community) => _client.GetIndexAsync(community);

    public async Task<ModPage> SearchAsync(string gameRef, ModQuery query)
    {
        IEnumerable<ModListing> hits = await GetIndexAsync(gameRef).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(query.Text))
            hits = hits.Where(m => m.Name.Contains(query.Text, StringComparison.OrdinalIgnoreCase)
                                   || m.Summary.Contains(query.Text, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(query.Category))
            hits = hits.Where(m => m.CategoryTags.Contains(query.Category, StringComparer.OrdinalIgnoreCase));
        // Thunderstore's own popularity order is the index order, so Popularity keeps it.
        hits = query.Sort switch
        {
            ModSortKey.Downloads => hits.OrderByDescending(m => m.Downloads),
            ModSortKey.Rating => hits.OrderByDescending(m => m.Score),
            ModSortKey.Updated => hits.OrderByDescending(m => m.UpdatedUtc),
            _ => hits,
        };
        var all = hits.ToList();
        var items = all.Skip(query.Page * PageSize).Take(PageSize).ToList();
        return new ModPage(items, all.Count, query.Page, PageSize, (query.Page + 1) * PageSize < all.Count);
    }

    /// <summary>Downloads a package zip to a temp file the caller deletes; null when it fails.</summary>
    public async Task<string?> DownloadZipAsync(string url)
    {
        try
        {
            var bytes = await _http.GetBytesAsync(url, null, Timeout).ConfigureAwait(false);
            if (bytes is null) return null;
            var path = Path.Combine(Path.GetTempPath(), "Fenrania", "downloads", Guid.NewGuid().ToString("N") + ".zip");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
            return path;
        }
        catch { return null; }
    }
}
