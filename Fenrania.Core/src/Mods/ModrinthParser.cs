/*
 * Reads a Modrinth search response into mod listings and a hit count while tolerating malformed
 * input. A document that can't be parsed yields no items and a zero total, and a hit that throws
 * is skipped without affecting the others. The field helpers return an empty string, null, zero or
 * a default date when a field is missing or has another kind.
 */
using System.Globalization;
using System.Text.Json;

namespace Fenrania.Core.Mods;

public static class ModrinthParser
{
    public static (IReadOnlyList<ModListing> Items, int Total) Parse(string json)
    {
        var items = new List<ModListing>();
        var total = 0;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return (items, 0);

            // total_hits is read before the hits array, so a response lacking hits still reports
            // its count.
            total = Int(root, "total_hits");
            if (!root.TryGetProperty("hits", out var hits) || hits.ValueKind != JsonValueKind.Array)
                return (items, total);

            foreach (var hit in hits.EnumerateArray())
            {
                try
                {
                    var listing = ParseHit(hit);
                    if (listing != null) items.Add(listing);
                }
                catch { }
            }
        }
        catch { }
        return (items, total);
    }

    /// <summary>
    /// Maps sort keys to Modrinth index names: Rating sorts by follows, and Popularity and any
    /// unknown key fall back to relevance.
    /// </summary>
    public static string SortParam(ModSortKey key) => key switch
    {
        ModSortKey.Popularity => "relevance",
        ModSortKey.Downloads => "downloads",
        ModSortKey.Rating => "follows",
        ModSortKey.Updated => "updated",
        _ => "relevance",
    };

    private static ModListing? ParseHit(JsonElement hit)
    {
        var projectId = Str(hit, "project_id");
        // Hits without a project id are dropped. The id gets a modrinth- prefix, and the page link
        // stays empty when there is no slug.
        if (string.IsNullOrEmpty(projectId)) return null;

        var slug = Str(hit, "slug");
        return new ModListing(
            "modrinth-" + projectId,
            Str(hit, "title"),
            Str(hit, "author"),
            Str(hit, "description"),
            Https(Str(hit, "icon_url")),
            slug.Length > 0 ? "https://modrinth.com/mod/" + slug : "",
            "",
            NullableStr(hit, "latest_version") ?? "",
            (int)Long(hit, "follows"),
            Long(hit, "downloads"),
            ParseDate(hit, "date_modified"),
            false,
            Categories(hit),
            Array.Empty<string>(),
            ModSourceKind.Modrinth);
    }

    private static string Https(string url)
    {
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "";
        return url;
    }

    private static string Str(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) ||
            v.ValueKind != JsonValueKind.String)
            return "";
        return v.GetString() ?? "";
    }

    private static string? NullableStr(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) ||
            v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }

    /// <summary>
    /// TryGetInt32 throws when total_hits is not a JSON number, which sends Parse to its outer
    /// catch with no items and a zero total.
    /// </summary>
    private static int Int(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) ||
            !v.TryGetInt32(out var n))
            return 0;
        return n;
    }

    /// <summary>
    /// A non-numeric follows or downloads value throws here, and the catch in Parse then drops that
    /// whole hit.
    /// </summary>
    private static long Long(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) ||
            !v.TryGetInt64(out var n))
            return 0;
        return n;
    }

    /// <summary>
    /// A time with no offset is taken as UTC and one with an offset is converted to UTC; missing or
    /// unparseable values give default(DateTime).
    /// </summary>
    private static DateTime ParseDate(JsonElement e, string name)
    {
        var s = NullableStr(e, name);
        if (string.IsNullOrEmpty(s)) return default;
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var d))
            return default;
        return d;
    }

    /// <summary>
    /// display_categories is used only when categories is absent or not an array, and non-string or
    /// empty entries are skipped.
    /// </summary>
    private static IReadOnlyList<string> Categories(JsonElement hit)
    {
        JsonElement arr;
        if (!hit.TryGetProperty("categories", out var el) || el.ValueKind != JsonValueKind.Array)
        {
            if (!hit.TryGetProperty("display_categories", out var disp) || disp.ValueKind != JsonValueKind.Array)
                arr = default;
            else arr = disp;
        }
        else
            arr = el;

        if (arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();

        var list = new List<string>();
        foreach (var c in arr.EnumerateArray())
        {
            if (c.ValueKind != JsonValueKind.String) continue;
            var v = c.GetString();
            if (!string.IsNullOrEmpty(v)) list.Add(v);
        }
        return list;
    }
}
