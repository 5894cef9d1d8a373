using System.Text.Json;

namespace Fenrania.Core.Install;

/// <summary>
/// Parses the PaperMC API responses: a project's version-group → version-ids
/// map, a version's Java requirement and latest build number, and a build's
/// download metadata. Kept free of the network so the shapes can be tested
/// on their own.
/// </summary>
public static class PaperResolverParser
{
    /// <summary>The first stable version id found across all version groups.</summary>
    public static string? ParseLatestVersion(string projectJson)
    {
        // Malformed JSON throws JsonException out of here; only a missing or non-object "versions"
        // yields null.
        using var doc = JsonDocument.Parse(projectJson);
        if (!doc.RootElement.TryGetProperty("versions", out var groups) ||
            groups.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The "versions" object maps each version group to its version ids;
        // the first id that is not a pre-release is taken.
        foreach (var group in groups.EnumerateObject())
        {
            // A group whose value is not an array is skipped rather than failing the whole parse.
            if (group.Value.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var id in group.Value.EnumerateArray())
            {
                // A non-string id such as a number makes GetString throw, so a mixed array fails
                // the parse instead of being skipped.
                var versionId = id.GetString();
                // The first stable id in document order wins, so the result is only the newest if
                // the API lists newest first; nothing here sorts.
                if (versionId is not null && !IsPreRelease(versionId))
                {
                    return versionId;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Substring checks, so "1.21-pre1", "1.21-rc2" and "24w10a-SNAPSHOT" are all pre-releases; a
    /// plain "1.21.4" is stable.
    /// </summary>
    private static bool IsPreRelease(string versionId) =>
        versionId.Contains("-rc", StringComparison.OrdinalIgnoreCase) ||
        versionId.Contains("-pre", StringComparison.OrdinalIgnoreCase) ||
        versionId.Contains("snapshot", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The Java major a version needs: version.java.version.minimum.
    /// </summary>
    public static int? ParseJavaMajor(string versionJson)
    {
        using var doc = JsonDocument.Parse(versionJson);
        // Every step must match the expected kind; a minimum of 17.5 or one beyond int range fails
        // TryGetInt32 and gives null.
        if (doc.RootElement.TryGetProperty("version", out var version) &&
            version.ValueKind == JsonValueKind.Object &&
            version.TryGetProperty("java", out var java) &&
            java.ValueKind == JsonValueKind.Object &&
            java.TryGetProperty("version", out var javaVersion) &&
            javaVersion.ValueKind == JsonValueKind.Object &&
            javaVersion.TryGetProperty("minimum", out var minimum) &&
            minimum.ValueKind == JsonValueKind.Number &&
            minimum.TryGetInt32(out var value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// The highest build number in a version's builds array.
    /// </summary>
    public static int? ParseLatestBuild(string versionJson)
    {
        using var doc = JsonDocument.Parse(versionJson);
        if (!doc.RootElement.TryGetProperty("builds", out var builds) ||
            builds.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Stays null when the array is empty or holds no int entries, so callers get null rather
        // than 0.
        int? latest = null;
        foreach (var build in builds.EnumerateArray())
        {
            // Take the max rather than the last element so an out-of-order
            // entry can't regress the resolved "latest".
            if (build.ValueKind == JsonValueKind.Number && build.TryGetInt32(out var value))
            {
                // For builds [120, 118, 121] the loop yields 121 regardless of order.
                if (latest is null || value > latest)
                {
                    latest = value;
                }
            }
        }

        return latest;
    }

    /// <summary>
    /// The server:default download from a build's API response:
    /// downloads.server:default.name and .url.
    /// </summary>
    public static PaperDownload? ParseDownload(string buildJson)
    {
        using var doc = JsonDocument.Parse(buildJson);
        if (!doc.RootElement.TryGetProperty("downloads", out var downloads) ||
            downloads.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Only the "server:default" key counts; other download variants are ignored.
        if (!downloads.TryGetProperty("server:default", out var server) ||
            server.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A present but non-string name or url makes GetString throw; a missing one just yields
        // null.
        var name = server.TryGetProperty("name", out var n) ? n.GetString() : null;
        var url = server.TryGetProperty("url", out var u) ? u.GetString() : null;

        return name is null || url is null ? null : new PaperDownload(name, url);
    }

    /// <summary>The server:default download of one published build.</summary>
    /// <param name="Name">The jar file name.</param>
    /// <param name="Url">Where the jar downloads from.</param>
    public sealed record PaperDownload(string Name, string Url);
}
