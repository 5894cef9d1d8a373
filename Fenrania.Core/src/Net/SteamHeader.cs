using Fenrania.Core.Query;

namespace Fenrania.Core.Net;

/// <summary>A Steam app's banner art on Steam's CDN: the library hero (the store header as fallback) and the transparent logo.</summary>
public static class SteamHeader
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(6);

    internal static string Cdn(int appId, string file) => $"https://cdn.cloudflare.steamstatic.com/steam/apps/{appId}/{file}";

    /// <summary>The hero and logo URLs that exist for the app; each is null when Steam has none.</summary>
    public static async Task<(string? HeroUrl, string? LogoUrl)> BannerAsync(int appId, IHttpGet? http)
    {
        http ??= new HttpGet();
        string? hero = null;
        // Older apps have no library hero; their wide store header is the next best banner.
        foreach (var file in new[] { "library_hero.jpg", "header.jpg" })
            if (await http.ExistsAsync(Cdn(appId, file), Timeout)) { hero = Cdn(appId, file); break; }
        string? logo = await http.ExistsAsync(Cdn(appId, "logo.png"), Timeout) ? Cdn(appId, "logo.png") : null;
        return (hero, logo);
    }
}
