using System.Text.Json;

namespace Fenrania.Core.Art;

/// <summary>SteamGridDB's v2 API (a user's API key as Bearer token): find a game by name, then list its icons,
/// heroes or logos. The URLs are built here and fetched by the caller.</summary>
public static class SteamGridDb
{
    private const string Api = "https://www.steamgriddb.com/api/v2";

    public static string SearchUrl(string gameName) => $"{Api}/search/autocomplete/{Uri.EscapeDataString(gameName)}";
    public static string IconsUrl(int gameId) => $"{Api}/icons/game/{gameId}";
    public static string HeroesUrl(int gameId) => $"{Api}/heroes/game/{gameId}";
    public static string LogosUrl(int gameId) => $"{Api}/logos/game/{gameId}";

    /// <summary>The id of the search's first (best-matching) game; null when it found none.</summary>
    public static int? ParseFirstGameId(string json) =>
        Data(json)?.Select(g => g.TryGetProperty("id", out var id) && id.TryGetInt32(out var v) ? v : (int?)null).FirstOrDefault();

    public static string? ParseFirstIconUrl(string json) => TopScoredUrl(json);
    public static string? ParseFirstHeroUrl(string json) => TopScoredUrl(json);
    public static string? ParseFirstLogoUrl(string json) => TopScoredUrl(json);

    /// <summary>The URL of the asset the community scored highest (the first on a tie).</summary>
    private static string? TopScoredUrl(string json) =>
        Data(json)?.Where(a => a.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
            .Select((a, i) => (Url: a.GetProperty("url").GetString(), Score: a.TryGetProperty("score", out var s) && s.TryGetInt32(out var v) ? v : 0, i))
            .OrderByDescending(a => a.Score).ThenBy(a => a.i).Select(a => a.Url).FirstOrDefault();

    /// <summary>The "data" array of a successful reply; null for a failed or unreadable one.</summary>
    private static List<JsonElement>? Data(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            return root.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.True
                && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
                ? data.EnumerateArray().Select(e => e.Clone()).ToList() : null;
        }
        catch (JsonException) { return null; }
    }
}
