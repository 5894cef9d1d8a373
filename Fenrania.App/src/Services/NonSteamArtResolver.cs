using Fenrania.Core.Art;
using Fenrania.Core.Query;
using Fenrania.Core.Storage;

namespace Fenrania.App.Services;

/// <summary>
/// Resolves a per-server icon URL for non-Steam catalog servers (Minecraft, Rust, Rocket League).
/// Two-step chain: SteamGridDB search (when a key is configured) -> Steam app search fallback.
/// The chosen URL is cached on disk keyed by server id.
/// </summary>
public class NonSteamArtResolver
{
    /// <summary>
    /// All three kinds of cached URL live in one folder and differ only by file extension.
    /// </summary>
    private static readonly string CacheDir = Path.Combine(FenraniaCacheRoot.Root(), "icons");
    private readonly IHttpGet _http;
    private static readonly TimeSpan NetworkTimeout = TimeSpan.FromSeconds(6);

    public NonSteamArtResolver(IHttpGet http) => _http = http;

    /// <summary>
    /// Each invalid file-name character becomes '_', so "a:b" and "a?b" both map to "a_b" and share
    /// a cache file.
    /// </summary>
    private static string Sanitize(string id) =>
        string.Concat(id.Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0 ? c : '_'));

    private static string IconCachePath(string serverId) => Path.Combine(CacheDir, Sanitize(serverId) + ".iconurl");
    private static string HeroCachePath(string serverId) => Path.Combine(CacheDir, Sanitize(serverId) + ".herourl");
    private static string LogoCachePath(string serverId) => Path.Combine(CacheDir, Sanitize(serverId) + ".logourl");

    public bool HasCachedIconUrl(string serverId) => File.Exists(IconCachePath(serverId));

    public string CachedIconUrl(string serverId) => ReadCache(IconCachePath(serverId)) ?? "";
    public string CachedHeroUrl(string serverId) => ReadCache(HeroCachePath(serverId)) ?? "";

    /// <summary>Read the stored SteamGridDB key (null when none is stored).</summary>
    public string? ReadApiKey() => ApiKeyStore.Read("steamgriddb.key");

    /// <summary>
    /// Returns the cached icon URL when present; otherwise resolves via SteamGridDB ->
    /// Steam app search, caches the result, and returns it. Pass <paramref name="curatedFallback"/>
    /// when SteamGridDB and Steam both miss.
    /// </summary>
    public Task<string> ResolveIconUrlAsync(string serverId, string gameName, string curatedFallback) =>
        ResolveCachedUrlAsync(IconCachePath(serverId), () => RunIconChainAsync(gameName), curatedFallback);

    /// <summary>
    /// Returns the cached hero URL when present; otherwise resolves via SteamGridDB only
    /// (Steam app-search has no hero/banner endpoint). Pass <paramref name="curatedFallback"/>
    /// when SteamGridDB misses.
    /// </summary>
    public Task<string> ResolveHeroUrlAsync(string serverId, string gameName, string curatedFallback) =>
        ResolveCachedUrlAsync(HeroCachePath(serverId), () => RunHeroChainAsync(gameName), curatedFallback);

    /// <summary>
    /// Returns the cached transparent-logo URL when present; otherwise resolves via SteamGridDB
    /// only, matching the hero pattern. Pass <paramref name="curatedFallback"/> when SteamGridDB misses.
    /// </summary>
    public Task<string> ResolveLogoUrlAsync(string serverId, string gameName, string curatedFallback) =>
        ResolveCachedUrlAsync(LogoCachePath(serverId), () => RunLogoChainAsync(gameName), curatedFallback);

    /// <summary>
    /// A cached value always wins; the network chain runs only when the cache file is missing,
    /// empty or unreadable.
    /// </summary>
    private static async Task<string> ResolveCachedUrlAsync(
        string cachePath,
        Func<Task<string>> runChain,
        string curatedFallback)
    {
        var cached = ReadCache(cachePath);
        if (cached is not null) return cached;

        // An empty curated fallback is returned but not cached, so the chain runs again on the
        // next call.
        var resolved = await runChain() ?? curatedFallback;
        // Once a curated fallback is cached, later calls return it without retrying the network
        // chain until the cache is cleared.
        if (!string.IsNullOrEmpty(resolved)) WriteCache(cachePath, resolved);
        return resolved;
    }

    /// <summary>
    /// Whitespace-only files count as absent, and any read error also yields null.
    /// </summary>
    private static string? ReadCache(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var v = File.ReadAllText(path).Trim();
                if (v.Length > 0) return v;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Cache write failures are swallowed; the resolved URL is still returned to the caller.
    /// </summary>
    private static void WriteCache(string path, string value)
    {
        try
        {
            // The folder is created on first write, so a fresh install needs no setup step.
            Directory.CreateDirectory(CacheDir);
            File.WriteAllText(path, value);
        }
        catch { }
    }

    /// <summary>
    /// SteamGridDB is tried only when a key is stored; a miss or error there falls through to the
    /// Steam app search.
    /// </summary>
    private async Task<string?> RunIconChainAsync(string gameName)
    {
        var key = ReadApiKey();
        if (key is not null)
        {
            var url = await TrySteamGridDbAsync(gameName, key, SteamGridDb.IconsUrl, SteamGridDb.ParseFirstIconUrl);
            if (url is not null) return url;
        }
        return await TrySteamSearchAsync(gameName);
    }

    /// <summary>
    /// No key means no hero lookup at all, because Steam app search offers no banner source.
    /// </summary>
    private async Task<string?> RunHeroChainAsync(string gameName)
    {
        var key = ReadApiKey();
        if (key is null) return null;
        return await TrySteamGridDbAsync(gameName, key, SteamGridDb.HeroesUrl, SteamGridDb.ParseFirstHeroUrl);
    }

    private async Task<string?> RunLogoChainAsync(string gameName)
    {
        var key = ReadApiKey();
        if (key is null) return null;
        return await TrySteamGridDbAsync(gameName, key, SteamGridDb.LogosUrl, SteamGridDb.ParseFirstLogoUrl);
    }

    /// <summary>Search SteamGridDB for a game and fetch one asset kind, parsing the
    /// top-scoring entry's URL. Returns null on any failure or miss.</summary>
    private async Task<string?> TrySteamGridDbAsync(
        string gameName,
        string apiKey,
        Func<int, string> assetUrl,
        Func<string, string?> parseUrl)
    {
        try
        {
            // Both requests send the API key and share the same six-second timeout.
            var searchJson = await _http.GetAsync(SteamGridDb.SearchUrl(gameName), null, NetworkTimeout, apiKey);
            if (searchJson is null) return null;
            var gameId = SteamGridDb.ParseFirstGameId(searchJson);
            // The first game returned by the search is taken; its id selects which asset list is
            // fetched next.
            if (gameId is null) return null;
            var assetsJson = await _http.GetAsync(assetUrl(gameId.Value), null, NetworkTimeout, apiKey);
            if (assetsJson is null) return null;
            return parseUrl(assetsJson);
        }
        catch { }
        return null;
    }

    private async Task<string?> TrySteamSearchAsync(string gameName)
    {
        try
        {
            // The Steam search runs without an API key.
            var json = await _http.GetAsync(SteamAppSearch.SearchUrl(gameName), null, NetworkTimeout);
            if (json is null) return null;
            return SteamAppSearch.BestIconUrl(json, gameName);
        }
        catch { }
        return null;
    }

    /// <summary>Wipe the cached icon URL. Forces a re-resolve on next call.</summary>
    public void ClearIconCache(string serverId)
    {
        try
        {
            var path = IconCachePath(serverId);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    public void ClearHeroCache(string serverId) => TryDelete(HeroCachePath(serverId));
    public void ClearLogoCache(string serverId) => TryDelete(LogoCachePath(serverId));
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
