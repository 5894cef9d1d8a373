/*
 * Parses a listing page of JSON into ModListing records plus the reported total, and maps a
 * ModSortKey to its descending sort string, falling back to popularity. Parse walks the "data"
 * array and hands each entry to ParseMod. ParseMod reads fields through small tolerant readers
 * that return "", 0 or the default DateTime instead of throwing. A malformed page yields an empty
 * list, and a failure inside one entry drops only that entry.
 */
using System.Text.Json;

namespace Fenrania.Core.Mods;

/// <summary>
/// Parses a mod.io <c>/games/{id}/mods</c> JSON envelope into listings, and builds a sort query
/// parameter. Kept out of <see cref="ModioSource"/> so it stays unit-testable without HTTP.
/// Non-fatal on bad input: returns empty.
/// </summary>
public static class ModioParser
{
    /// <summary>Parses the listing page: <c>{ "data": [...], "result_total": n }</c>.</summary>
    public static (IReadOnlyList<ModListing> Items, int Total) Parse(string json)
    {
        // Total can be nonzero while the list is empty, for example when "data" is absent or every
        // entry is dropped, so paging should rely on total.
        var listings = new List<ModListing>();
        int total = 0;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A top-level array or scalar yields no items and a total of 0.
            if (root.ValueKind != JsonValueKind.Object) return (listings, 0);
            // A missing result_total, or one that is fractional or beyond Int32, reads as 0.
            total = Int(root, "result_total");
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                return (listings, total);

            foreach (var mod in data.EnumerateArray())
            {
                // This per-entry guard keeps one unreadable entry from discarding the rest of the
                // page.
                try
                {
                    var listing = ParseMod(mod);
                    if (listing != null) listings.Add(listing);
                }
                catch { /* skip an unreadable entry */ }
            }
        }
        catch { /* malformed page → empty */ }
        // Both success and the outer catch end here. If JsonDocument.Parse throws, total is still
        // 0.
        return (listings, total);
    }

    /// <summary>The <c>_sort</c> query value for a <see cref="ModSortKey"/>.</summary>
    public static string SortParam(ModSortKey key) => key switch
    {
        ModSortKey.Popularity => "-popular",
        ModSortKey.Downloads => "-downloads_total",
        ModSortKey.Rating => "-rating",
        ModSortKey.Updated => "-date_updated",
        _ => "-popular",
    };

    /// <summary>
    /// Returns null only when modfile.download.binary_url is missing or empty, and Parse drops such
    /// entries. Every other field falls back to a default.
    /// </summary>
    private static ModListing? ParseMod(JsonElement mod)
    {
        // A listing needs a downloadable file.
        if (!mod.TryGetProperty("modfile", out var file) || file.ValueKind != JsonValueKind.Object)
            return null;
        if (!file.TryGetProperty("download", out var dl) || dl.ValueKind != JsonValueKind.Object)
            return null;
        string binaryUrl = Str(dl, "binary_url");
        // Only emptiness is checked here. A non-https binary_url still produces a listing, but its
        // DownloadUrl becomes "".
        if (string.IsNullOrEmpty(binaryUrl)) return null;

        // A missing or non-integer id reads as 0, giving an ItemId of "modio-0".
        long id = Long(mod, "id");

        // Score traces as 0.875 → 87.5 → 88, because Math.Round defaults to rounding halves to
        // even. A missing stats object gives 0.
        return new ModListing(
            ItemId: $"modio-{id}",
            Name: Str(mod, "name"),
            Author: NestedStr(mod, "submitted_by", "username"),
            Summary: Str(mod, "summary"),
            PreviewUrl: Https(NestedStr(mod, "logo", "thumb_320x180")),
            SourceUrl: Https(Str(mod, "profile_url")),
            DownloadUrl: Https(binaryUrl),
            Version: Str(file, "version"),
            // ratings_weighted_aggregate is 0..1; scores are 0..100, as ModioSource's Rating is.
            Score: (int)System.Math.Round(NestedDouble(mod, "stats", "ratings_weighted_aggregate") * 100.0),
            Downloads: NestedLong(mod, "stats", "downloads_total"),
            UpdatedUtc: FromUnixSeconds(mod, "date_updated"),
            NsfwFlag: false,
            CategoryTags: TagNames(mod),
            PreviewUrls: System.Array.Empty<string>(),
            Source: ModSourceKind.Modio);
    }

    /// <summary>Only https URLs pass through.</summary>
    private static string Https(string url) =>
        url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) ? url : "";

    // ---- tolerant readers ----

    private static string Str(JsonElement e, string name)
    {
        // Numbers and nulls are not converted, so anything but a JSON string gives "".
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) ||
            v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    private static int Int(JsonElement e, string name)
    {
        // Fractional or out-of-range numbers give 0, for example 2.5 → 0.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) ||
            !v.TryGetInt32(out var n)) return 0;
        return n;
    }

    private static long Long(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) ||
            !v.TryGetInt64(out var n)) return 0;
        return n;
    }

    private static double Double(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) ||
            !v.TryGetDouble(out var d)) return 0;
        return d;
    }

    private static string NestedStr(JsonElement e, string parent, string name)
    {
        // Str repeats the object check on the child, so a null or scalar parent also gives "".
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(parent, out var child)) return "";
        return Str(child, name);
    }

    private static long NestedLong(JsonElement e, string parent, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(parent, out var child)) return 0;
        return Long(child, name);
    }

    private static double NestedDouble(JsonElement e, string parent, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(parent, out var child)) return 0;
        return Double(child, name);
    }

    private static System.DateTime FromUnixSeconds(JsonElement e, string name)
    {
        // Only whole-second integers are accepted, so a fractional timestamp falls through to
        // default.
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.TryGetInt64(out var sec))
        {
            // Epochs outside DateTimeOffset's range throw here and are swallowed.
            try { return System.DateTimeOffset.FromUnixTimeSeconds(sec).UtcDateTime; }
            catch { /* out-of-range epoch */ }
        }
        // Callers cannot tell a missing timestamp from an out-of-range one, since both return
        // default(DateTime).
        return default;
    }

    private static IReadOnlyList<string> TagNames(JsonElement mod)
    {
        if (!mod.TryGetProperty("tags", out var tags) || tags.ValueKind != JsonValueKind.Array)
            return System.Array.Empty<string>();
        var outList = new List<string>();
        // Tag order is kept and duplicates are not removed. Tags without a non-empty string name
        // are skipped.
        foreach (var t in tags.EnumerateArray())
        {
            string name = Str(t, "name");
            if (name.Length > 0) outList.Add(name);
        }
        return outList;
    }
}
