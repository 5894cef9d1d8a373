using System.Text.Json;

namespace Fenrania.Core.Install;

/// <summary>
/// Picks the current stable version out of the Vintage Story gameversions
/// list, split out so it is unit-tested without the network. The list is
/// taken as oldest-first, so the last non-prerelease id wins. The caller's
/// CDN existence check still decides between the listed and the pinned build.
/// </summary>
public static class VintageStoryResolverParser
{
    /// <summary>
    /// The newest stable version id in the gameversions list, or null on
    /// schema drift or an empty list. Malformed JSON throws, which the caller
    /// turns into its fallback.
    /// </summary>
    public static string? ParseLatestStableVersion(string gameVersionsJson)
    {
        // Malformed JSON throws here by design; the resolver catches it.
        using var doc = JsonDocument.Parse(gameVersionsJson);
        if (!doc.RootElement.TryGetProperty("gameversions", out var list) ||
            list.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // A wrong filter can only hurt via the downstream CDN check — the
        // pinned URL backstops every mistake.
        string? latest = null;
        // Every stable id overwrites the last, so the last one in list order wins.
        foreach (var entry in list.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.Object &&
                entry.TryGetProperty("name", out var name))
            {
                // A non-string name throws out of GetString rather than being skipped.
                var id = name.GetString();
                if (id is not null && !IsPreRelease(id))
                {
                    latest = id;
                }
            }
        }

        return latest;
    }

    /// <summary>
    /// Unlike the Paper filter this checks "-dev" and not "snapshot".
    /// </summary>
    private static bool IsPreRelease(string versionId) =>
        versionId.Contains("-rc", StringComparison.OrdinalIgnoreCase) ||
        versionId.Contains("-pre", StringComparison.OrdinalIgnoreCase) ||
        versionId.Contains("-dev", StringComparison.OrdinalIgnoreCase);
}
