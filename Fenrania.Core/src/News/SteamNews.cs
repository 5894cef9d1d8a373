using System.Text.Json;
using Fenrania.Core.Query;

namespace Fenrania.Core.News;

/// <summary>The latest posts of the library's games, from Steam's public news API (no key needed).</summary>
public sealed class SteamNews(IHttpGet http)
{
    /// <summary>Up to <paramref name="perApp"/> posts of each app, newest first across all of them.
    /// An app whose news can't be had is left out.</summary>
    public async Task<IReadOnlyList<NewsItem>> GetForAppsAsync(IReadOnlyList<(int AppId, string Name)> apps, int perApp, TimeSpan timeout)
    {
        var lists = await Task.WhenAll(apps.Select(async a =>
            Parse(await http.GetAsync($"https://api.steampowered.com/ISteamNews/GetNewsForApp/v2/?appid={a.AppId}&count={perApp}&maxlength=300&format=json", null, timeout), a.Name)));
        return lists.SelectMany(l => l).OrderByDescending(n => n.PublishedUtc).ToList();
    }

    private static IEnumerable<NewsItem> Parse(string? json, string appName)
    {
        if (json is null) return [];
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("appnews", out var news) || !news.TryGetProperty("newsitems", out var items)) return [];
            return items.EnumerateArray().Select(i => new NewsItem(
                Str(i, "title"), Str(i, "url"),
                DateTimeOffset.FromUnixTimeSeconds(i.TryGetProperty("date", out var d) ? d.GetInt64() : 0).UtcDateTime,
                appName, Str(i, "feedlabel"))).ToList();
        }
        catch (JsonException) { return []; }
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
}
