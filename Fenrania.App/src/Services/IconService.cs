/*
 * Loads game artwork for the UI as BitmapImage objects, always decoding from a file under an icons
 * folder in the cache root. Three sources feed that folder: images the user picked, stored in a
 * custom subfolder under a string id; per-app-id artwork downloaded once through the injected HTTP
 * getter; and arbitrary URLs cached under a SHA-1 of the URL. Each download method checks its
 * cache file first, fetches only on a miss, writes the bytes, then decodes from disk, so a cached
 * file is reused until something deletes it. Decode failures come back as null, and the delete
 * methods swallow errors.
 */
using Microsoft.UI.Xaml.Media.Imaging;
using System.Security.Cryptography;
using System.Text;
using Fenrania.Core.Query;
using Fenrania.Core.Storage;

namespace Fenrania.App.Services;

/// <summary>
/// When no getter is passed, a default HttpGet is created; every network read in this class goes
/// through this one instance.
/// </summary>
public class IconService(IHttpGet? http = null)
{
    private readonly IHttpGet _http = http ?? new HttpGet();
    /// <summary>
    /// Static, so all instances read and write the same cache files.
    /// </summary>
    private static readonly string CacheDir = Path.Combine(FenraniaCacheRoot.Root(), "icons");
    /// <summary>
    /// Boxart candidates, tried in this order; the first non-empty response wins.
    /// </summary>
    private static readonly string[] Boxart = ["library_600x900.jpg", "header.jpg", "capsule_231x87.jpg"];
    private static readonly string CustomDir = Path.Combine(CacheDir, "custom");
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Cover, hero and logo overrides share CustomDir and differ only by suffix: id "abc" gives
    /// abc.img, abc.hero.img and abc.logo.img.
    /// </summary>
    private static string CustomPath(string id) => Path.Combine(CustomDir, id + ".img");

    // Store a user-chosen local image as this game's library icon.
    public void SetCustom(string id, string sourceFile)
    {
        // File.Copy does not create the target folder, so it is made first; overwrite replaces an
        // earlier choice for the same id.
        Directory.CreateDirectory(CustomDir);
        File.Copy(sourceFile, CustomPath(id), overwrite: true);
    }

    public void DeleteCustom(string id)
    {
        // A missing file and a failed delete are both ignored, so clearing an unset cover does
        // nothing.
        try { var p = CustomPath(id); if (File.Exists(p)) File.Delete(p); } catch { }
    }

    // User-chosen local library cover; null if none.
    public async Task<BitmapImage?> GetCustomAsync(string id)
    {
        var path = CustomPath(id);
        // Returns before creating a BitmapImage when no override exists.
        if (!File.Exists(path)) return null;
        try
        {
            var bmp = new BitmapImage();
            // The stream is disposed when the method returns, after SetSourceAsync has completed.
            await using var stream = File.OpenRead(path);
            await bmp.SetSourceAsync(stream.AsRandomAccessStream());
            return bmp;
        }
        catch { return null; }
    }

    private static string CustomHeroPath(string id) => Path.Combine(CustomDir, id + ".hero.img");

    public bool HasCustomHero(string id) => File.Exists(CustomHeroPath(id));

    // Store the hero image bytes.
    public void SetCustomHeroBytes(string id, byte[] data)
    {
        Directory.CreateDirectory(CustomDir);
        // Writes the given bytes directly rather than copying a file, replacing any earlier hero
        // for this id.
        File.WriteAllBytes(CustomHeroPath(id), data);
    }

    public void DeleteCustomHero(string id)
    {
        // Same silent delete as DeleteCustom, for the hero path.
        try { var p = CustomHeroPath(id); if (File.Exists(p)) File.Delete(p); } catch { }
    }

    // User-chosen local hero banner; null if none.
    public async Task<BitmapImage?> GetCustomHeroAsync(string id)
    {
        var path = CustomHeroPath(id);
        if (!File.Exists(path)) return null;
        try
        {
            var bmp = new BitmapImage();
            await using var stream = File.OpenRead(path);
            await bmp.SetSourceAsync(stream.AsRandomAccessStream());
            return bmp;
        }
        catch { return null; }
    }

    private static string CustomLogoPath(string id) => Path.Combine(CustomDir, id + ".logo.img");

    public bool HasCustomLogo(string id) => File.Exists(CustomLogoPath(id));

    // Store a user-chosen local transparent-logo file (mirrors SetCustom for
    // library covers, at its own path).
    public void SetCustomLogo(string id, string sourceFile)
    {
        Directory.CreateDirectory(CustomDir);
        File.Copy(sourceFile, CustomLogoPath(id), overwrite: true);
    }

    public void DeleteCustomLogo(string id)
    {
        // Same silent delete as DeleteCustom, for the logo path.
        try { var p = CustomLogoPath(id); if (File.Exists(p)) File.Delete(p); } catch { }
    }

    // User-chosen local transparent logo; null if none.
    public async Task<BitmapImage?> GetCustomLogoAsync(string id)
    {
        var path = CustomLogoPath(id);
        if (!File.Exists(path)) return null;
        try
        {
            var bmp = new BitmapImage();
            await using var stream = File.OpenRead(path);
            await bmp.SetSourceAsync(stream.AsRandomAccessStream());
            return bmp;
        }
        catch { return null; }
    }

    // Steam's site icon. Prefers the apple-touch-icon PNG and falls back to
    // favicon.ico. Cached once under a fixed global filename, then served
    // from disk.
    private static string SteamLogoPath() => Path.Combine(CacheDir, "steam_logo.png");

    public async Task<BitmapImage?> GetSteamLogoAsync()
    {
        // Made before the cache check so the later write has a folder to land in.
        Directory.CreateDirectory(CacheDir);
        var cachePath = SteamLogoPath();
        // A cache hit skips the network entirely; this class never refreshes the file once it
        // exists.
        if (!File.Exists(cachePath))
        {
            byte[]? bytes = null;
            foreach (var url in new[]
            {
                "https://store.steampowered.com/apple-touch-icon.png",
                "https://store.steampowered.com/favicon.ico",
            })
            {
                var data = await _http.GetBytesAsync(url, null, HttpTimeout);
                // A null or empty response counts as a failure and moves on to the next URL.
                if (data is { Length: > 0 }) { bytes = data; break; }
            }
            // Both URLs failed: nothing is written, so the next call tries the network again.
            if (bytes == null) return null;
            // A failed write returns null instead of decoding a file that isn't there.
            try { await File.WriteAllBytesAsync(cachePath, bytes); } catch { return null; }
        }

        try
        {
            // Decoded at 32 logical pixels wide; with only the width set, the height follows the
            // image's aspect ratio.
            var bmp = new BitmapImage { DecodePixelType = Microsoft.UI.Xaml.Media.Imaging.DecodePixelType.Logical, DecodePixelWidth = 32 };
            await using var stream = File.OpenRead(cachePath);
            await bmp.SetSourceAsync(stream.AsRandomAccessStream());
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// Game icons are keyed by app id, e.g. 440 gives 440.ico.
    /// </summary>
    private static string IcoPath(int appId) => Path.Combine(CacheDir, $"{appId}.ico");

    /// <summary>
    /// Non-positive ids never count as cached, matching GetAsync, which rejects them.
    /// </summary>
    public bool IsCached(int appId) => appId > 0 && File.Exists(IcoPath(appId));

    // Deletes a cached game icon so the next GetAsync re-fetches it.
    public void Invalidate(int appId)
    {
        // Swallows errors like the custom deletes, so invalidating an uncached icon does nothing.
        try { var ico = IcoPath(appId); if (File.Exists(ico)) File.Delete(ico); } catch { }
    }

    public async Task<BitmapImage?> GetAsync(int appId, string? clientIconHash)
    {
        if (appId <= 0) return null;

        Directory.CreateDirectory(CacheDir);
        var ico = IcoPath(appId);
        if (!File.Exists(ico))
        {
            // The hash is needed only on a miss; with the file already cached, a null hash still
            // returns the icon.
            if (string.IsNullOrEmpty(clientIconHash)) return null;
            var url = $"https://shared.fastly.steamstatic.com/community_assets/images/apps/{appId}/{clientIconHash}.ico";
            var bytes = await _http.GetBytesAsync(url, null, HttpTimeout);
            // A failed download leaves no file behind, so a later call retries.
            if (bytes is not { Length: > 0 }) return null;
            try { await File.WriteAllBytesAsync(ico, bytes); } catch { return null; }
        }

        try
        {
            // Icons decode at 64 logical pixels wide.
            var bmp = new BitmapImage { DecodePixelType = Microsoft.UI.Xaml.Media.Imaging.DecodePixelType.Logical, DecodePixelWidth = 64 };
            await using var stream = File.OpenRead(ico);
            await bmp.SetSourceAsync(stream.AsRandomAccessStream());
            return bmp;
        }
        catch { return null; }
    }

    private static string RemotePath(string url, string suffix = "")
    {
        // The SHA-1 of the URL's UTF-8 bytes becomes 40 uppercase hex characters, giving a
        // fixed-length, filename-safe name; the same URL always maps to the same file.
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url)));
        // The suffix separates variants of one URL: remote_<hash>.img for covers,
        // remote_<hash>_hero.img for heroes and remote_<hash>_logo.img for logos.
        return Path.Combine(CacheDir, "remote_" + hash + suffix + ".img");
    }

    // Non-caching probe (no network, no file write) — true only if this URL's
    // image is already in the local disk cache.
    public bool IsRemoteCached(string url)
        => !string.IsNullOrEmpty(url) && File.Exists(RemotePath(url));

    // Remote library cover, cached to disk by a hash of the URL.
    public Task<BitmapImage?> GetRemoteAsync(string url) => GetRemoteByUrlAsync(url, "", 64);

    // Remote hero background, same caching scheme (suffix keeps it
    // distinct from the cover cache; no decode-width downscaling).
    public Task<BitmapImage?> GetRemoteHeroAsync(string url) => GetRemoteByUrlAsync(url, "_hero", null);

    // Remote transparent logo, same caching scheme as GetRemoteHeroAsync
    // (full-size decode, own suffix).
    public Task<BitmapImage?> GetRemoteLogoAsync(string url) => GetRemoteByUrlAsync(url, "_logo", null);

    /// <summary>
    /// Unlike the per-app methods, the whole body sits in one try, so an exception from the folder
    /// creation, the HTTP call or the write also turns into null. A null decodePixelWidth means a
    /// full-size decode.
    /// </summary>
    private async Task<BitmapImage?> GetRemoteByUrlAsync(string url, string suffix, int? decodePixelWidth)
    {
        if (string.IsNullOrEmpty(url)) return null;

        try
        {
            Directory.CreateDirectory(CacheDir);
            var cachePath = RemotePath(url, suffix);
            if (!File.Exists(cachePath))
            {
                var bytes = await _http.GetBytesAsync(url, null, HttpTimeout);
                // An empty or null response leaves no file behind, so the URL is retried next
                // time.
                if (bytes is not { Length: > 0 }) return null;
                await File.WriteAllBytesAsync(cachePath, bytes);
            }

            // Covers pass 64 and get a 64-logical-pixel-wide decode; heroes and logos pass null
            // and decode at native size.
            var bmp = decodePixelWidth is int px
                ? new BitmapImage { DecodePixelType = Microsoft.UI.Xaml.Media.Imaging.DecodePixelType.Logical, DecodePixelWidth = px }
                : new BitmapImage();
            await using var stream = File.OpenRead(cachePath);
            await bmp.SetSourceAsync(stream.AsRandomAccessStream());
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// One hero per app id, e.g. 440_hero_lib.jpg, kept apart from the remote_ files that
    /// GetRemoteHeroAsync uses.
    /// </summary>
    private static string HeroPath(int appId) => Path.Combine(CacheDir, $"{appId}_hero_lib.jpg");

    /// <summary>
    /// Mirrors IsCached: ids of zero or below are never reported as cached.
    /// </summary>
    public bool IsHeroCached(int appId) => appId > 0 && File.Exists(HeroPath(appId));

    // Hero banner, cached to disk per app id.
    public async Task<BitmapImage?> GetHeroAsync(int appId, string? heroUrl)
    {
        if (appId <= 0) return null;

        Directory.CreateDirectory(CacheDir);
        var cachePath = HeroPath(appId);
        if (!File.Exists(cachePath))
        {
            // The URL matters only on a miss; once the file exists, a null heroUrl still returns
            // the cached banner.
            if (string.IsNullOrEmpty(heroUrl)) return null;
            var bytes = await _http.GetBytesAsync(heroUrl, null, HttpTimeout);
            if (bytes is not { Length: > 0 }) return null;
            // A failed write returns null and leaves nothing cached, so the next call downloads
            // again.
            try { await File.WriteAllBytesAsync(cachePath, bytes); } catch { return null; }
        }

        try
        {
            // No decode width is set, so the banner decodes at full size.
            var bmp = new BitmapImage();
            await using var stream = File.OpenRead(cachePath);
            await bmp.SetSourceAsync(stream.AsRandomAccessStream());
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// Stored as, e.g., 440_logo.png, separate from the hero file for the same id.
    /// </summary>
    private static string LogoPath(int appId) => Path.Combine(CacheDir, $"{appId}_logo.png");

    // PNG (keeps transparency) rather than the hero banner's jpg.
    public async Task<BitmapImage?> GetHeroLogoAsync(int appId, string? logoUrl)
    {
        if (appId <= 0) return null;

        Directory.CreateDirectory(CacheDir);
        var cachePath = LogoPath(appId);
        if (!File.Exists(cachePath))
        {
            // Without a cached file or a URL there is nothing to load.
            if (string.IsNullOrEmpty(logoUrl)) return null;
            var bytes = await _http.GetBytesAsync(logoUrl, null, HttpTimeout);
            if (bytes is not { Length: > 0 }) return null;
            try { await File.WriteAllBytesAsync(cachePath, bytes); } catch { return null; }
        }

        try
        {
            // Full-size decode, so the logo keeps its native aspect ratio.
            var bmp = new BitmapImage();
            await using var stream = File.OpenRead(cachePath);
            await bmp.SetSourceAsync(stream.AsRandomAccessStream());
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// Takes no URL; candidate URLs are built from the app id and each Boxart filename.
    /// </summary>
    public async Task<BitmapImage?> GetBoxartAsync(int appId)
    {
        if (appId <= 0) return null;

        Directory.CreateDirectory(CacheDir);
        // Whichever candidate succeeded is saved under the single name <appId>_box.jpg.
        var cachePath = Path.Combine(CacheDir, $"{appId}_box.jpg");
        if (!File.Exists(cachePath))
        {
            byte[]? bytes = null;
            foreach (var file in Boxart)
            {
                // On a miss this makes up to three requests, stopping at the first non-empty
                // response.
                var data = await _http.GetBytesAsync($"https://cdn.cloudflare.steamstatic.com/steam/apps/{appId}/{file}", null, HttpTimeout);
                if (data is { Length: > 0 }) { bytes = data; break; }
            }
            // Every candidate failed, so nothing is cached and the next call retries all three.
            if (bytes == null || bytes.Length == 0) return null;
            try { await File.WriteAllBytesAsync(cachePath, bytes); } catch { return null; }
        }

        try
        {
            // Boxart decodes at full size, with no width limit.
            var bmp = new BitmapImage();
            await using var stream = File.OpenRead(cachePath);
            await bmp.SetSourceAsync(stream.AsRandomAccessStream());
            return bmp;
        }
        catch { return null; }
    }
}
