using System.Text.Json;

namespace Fenrania.Core.Art;

/// <summary>Steam community's app search by name (no key): each hit has an app id, name and icon URL.
/// Used for the icon of a game that is not a Steam server app.</summary>
public static class SteamAppSearch
{
    public static string SearchUrl(string gameName) => $"https://steamcommunity.com/actions/SearchApps/{Uri.EscapeDataString(gameName)}";

    /// <summary>The icon of the hit whose name matches the game's (ignoring case and punctuation), else of the first
    /// hit whose name starts with it and goes on with neither a letter nor a digit ("Rust: …", not "Rusty Lake Hotel");
    /// null when no hit is that game, so an unrelated game's icon is never taken.</summary>
    public static string? BestIconUrl(string json, string gameName)
    {
        List<(string Name, string Icon)> hits;
        try
        {
            using var doc = JsonDocument.Parse(json);
            hits = doc.RootElement.EnumerateArray()
                .Select(h => (Name: Text(h, "name"), Icon: Text(h, "icon")))
                .Where(h => h.Icon.Length > 0).ToList();
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return null; }
        string want = Key(gameName);
        if (want.Length == 0) return null;
        return hits.FirstOrDefault(h => Key(h.Name) == want).Icon
            ?? hits.FirstOrDefault(h => Key(h.Name).StartsWith(want, StringComparison.Ordinal) && BreaksAfter(h.Name, want.Length)).Icon;
    }

    private static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>Whether the name, past its first <paramref name="count"/> letters and digits, ends or goes on with neither.</summary>
    private static bool BreaksAfter(string name, int count)
    {
        var i = 0;
        for (; i < name.Length && count > 0; i++) if (char.IsLetterOrDigit(name[i])) count--;
        return i == name.Length || !char.IsLetterOrDigit(name[i]);
    }

    private static string Key(string name) => new(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
