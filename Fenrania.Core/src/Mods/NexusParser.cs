/*
 * Turns a Nexus Mods GraphQL response into ModListing rows plus the total count it reports. Parse
 * walks down to data.mods, reads totalCount, and then passes each element of nodes to ParseNode.
 * The small readers it uses return an empty string or zero instead of throwing when a property is
 * missing or has the wrong kind. Malformed JSON or an unexpected shape returns the rows gathered
 * so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Fenrania.Core.Mods;

/// <summary>Parses Nexus Mods GraphQL <c>data.mods</c> into <see cref="ModListing"/> rows and reads <c>totalCount</c>.</summary>
public static class NexusParser
{
    public static (IReadOnlyList<ModListing> Mods, int TotalCount) Parse(string json, string? fallbackDomain = null)
    {
        var listings = new List<ModListing>();
        var total = 0;
        try
        {
            // Malformed JSON throws here; the outer catch then returns the empty list with a total
            // of 0.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (listings, 0);
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return (listings, 0);
            if (!data.TryGetProperty("mods", out var mods) || mods.ValueKind != JsonValueKind.Object) return (listings, 0);
            // The count is read before nodes is checked, so a response with a count but no nodes
            // array still reports that count.
            total = Int(mods, "totalCount");
            if (!mods.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array) return (listings, total);
            foreach (var node in nodes.EnumerateArray())
            {
                // This inner try drops a single failing node and lets the loop continue with the
                // rest.
                try
                {
                    var listing = ParseNode(node, fallbackDomain);
                    if (listing != null) listings.Add(listing);
                }
                catch { }
            }
        }
        catch { }
        return (listings, total);
    }

    private static ModListing? ParseNode(JsonElement node, string? fallbackDomain)
    {
        // A node without an integral modId is skipped, since the id forms both the FullName and
        // the page URL.
        if (!node.TryGetProperty("modId", out var idEl) || !idEl.TryGetInt64(out var modId)) return null;

        // The domain comes from game.domainName, or else from fallbackDomain. If both are empty,
        // the FullName becomes "nexus--{id}", which ModUpdateChecker.ParseNexusFullName rejects,
        // and the page URL is left empty.
        var domain = NestedStr(node, "game", "domainName");
        if (domain.Length == 0) domain = fallbackDomain ?? "";

        // thumbnailUrl is preferred and pictureUrl is the fallback; either one passes through
        // Https below.
        var thumb = Str(node, "thumbnailUrl");
        if (thumb.Length == 0) thumb = Str(node, "pictureUrl");

        return new ModListing(
            $"nexus-{domain}-{modId}",
            Str(node, "name"),
            NestedStr(node, "uploader", "name"),
            Str(node, "summary"),
            Https(thumb),
            domain.Length > 0 ? $"https://www.nexusmods.com/{domain}/mods/{modId}" : "",
            "",
            Str(node, "version"),
            Int(node, "endorsements"),
            Long(node, "downloads"),
            ParseIsoDate(node, "updatedAt"),
            false,
            CategoryNames(node),
            Array.Empty<string>(),
            ModSourceKind.NexusMods);
    }

    /// <summary>
    /// Any URL that does not start with https, including plain http, is replaced by an empty
    /// string.
    /// </summary>
    internal static string Https(string url) =>
        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url : "";

    /// <summary>
    /// Returns an empty string when e is not an object, the property is missing, or its value is
    /// not a string.
    /// </summary>
    internal static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Returns 0 for a missing value, a non-numeric value, or a number outside the int range.
    /// </summary>
    private static int Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : 0;

    internal static long Long(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.TryGetInt64(out var i) ? i : 0;

    private static string NestedStr(JsonElement e, string parent, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(parent, out var child) ? Str(child, name) : "";

    private static DateTime ParseIsoDate(JsonElement e, string name)
    {
        var s = Str(e, name);
        if (s.Length == 0) return default;
        // A timestamp without an offset is taken as UTC, and one with an offset is converted to
        // UTC. A missing or unparseable value becomes default(DateTime).
        return DateTime.TryParse(s, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : default;
    }

    private static IReadOnlyList<string> CategoryNames(JsonElement node)
    {
        // Nexus gives one category per mod here, so the list holds one name or none.
        var category = NestedStr(node, "modCategory", "name");
        return category.Length > 0 ? new[] { category } : Array.Empty<string>();
    }
}
