using Fenrania.Core.Json;
using Fenrania.Core.Models;

namespace Fenrania.Core.Install;

/// <summary>
/// Sons of the Forest's dedicated server needs dedicatedserver.cfg to carry
/// SkipNetworkAccessibilityTest = true. This patch sets the key while leaving
/// every other setting alone, and skips a malformed file rather than
/// clobbering it. It patches the install-folder copy and, if it exists, the
/// copy under AppData\LocalLow\Endnight.
/// </summary>
public static class SonsOfTheForestConfig
{
    /// <summary>
    /// The dedicated server's Steam app id; the config patch in
    /// <see cref="EnsureSkipNetworkTest(ServerEntry)"/> only runs for it.
    /// </summary>
    public const int AppId = 2465200;

    private const string SkipKey = "SkipNetworkAccessibilityTest";
    private const string ConfigFile = "dedicatedserver.cfg";

    /// <summary>
    /// No-op for any other app id, so callers can apply it unconditionally.
    /// </summary>
    public static void EnsureSkipNetworkTest(ServerEntry entry)
    {
        EnsureSkipNetworkTest(entry, CandidatePaths(entry.InstallPath));
    }

    /// <summary>
    /// Testable core: patch each existing candidate independently.
    /// </summary>
    internal static void EnsureSkipNetworkTest(
        ServerEntry entry, IEnumerable<string> candidatePaths)
    {
        // Checked here rather than in the public overload so tests passing their own paths still
        // get the app-id gate.
        if (entry.AppId != AppId)
        {
            return;
        }

        foreach (var path in candidatePaths)
        {
            TryPatch(path);
        }
    }

    /// <summary>
    /// Lazy: USERPROFILE is read only as the caller enumerates, and only for Sons of the Forest
    /// entries.
    /// </summary>
    private static IEnumerable<string> CandidatePaths(string installDir)
    {
        if (!string.IsNullOrWhiteSpace(installDir))
        {
            yield return Path.Combine(installDir, ConfigFile);
        }

        // USERPROFILE is a Windows variable; where it is unset only the install-folder copy is
        // tried.
        var profile = Environment.GetEnvironmentVariable("USERPROFILE");
        if (!string.IsNullOrWhiteSpace(profile))
        {
            yield return Path.Combine(
                profile, "AppData", "LocalLow", "Endnight", "SonsOfTheForestDS", ConfigFile);
        }
    }

    private static void TryPatch(string path)
    {
        try
        {
            // Missing files are skipped; this patch never creates a config.
            if (!File.Exists(path))
            {
                return;
            }

            var patched = WithSkipFlag(File.ReadAllText(path));
            // Null means nothing to change, so an already-correct file is not rewritten.
            if (patched is null)
            {
                return;
            }

            File.WriteAllText(path, patched);
        }
        catch
        {
            // Best-effort: an unreadable, malformed or unpatchable file is left
            // exactly as the player has it.
        }
    }

    /// <summary>
    /// Returns the config with the skip flag forced true — every other key
    /// preserved, written with <see cref="JsonDefaults"/> options — or null
    /// when there is nothing to write: empty text, malformed JSON, a
    /// non-object root, or a file already carrying skip = true.
    /// </summary>
    public static string? WithSkipFlag(string? existing)
    {
        if (string.IsNullOrWhiteSpace(existing))
        {
            return null;
        }

        System.Text.Json.Nodes.JsonNode? parsed;
        try
        {
            parsed = System.Text.Json.Nodes.JsonNode.Parse(existing);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }

        if (parsed is not System.Text.Json.Nodes.JsonObject root)
        {
            return null;
        }

        // Only a real JSON true counts as set; "true" as a string, false or null are overwritten
        // with true.
        if (root.TryGetPropertyValue(SkipKey, out var node) &&
            node is System.Text.Json.Nodes.JsonValue value &&
            value.TryGetValue<bool>(out var skip) &&
            skip)
        {
            return null;
        }

        // Other keys keep their values, but the file is re-serialised, so comments and original
        // formatting are not preserved.
        root[SkipKey] = true;
        return root.ToJsonString(Fenrania.Core.Json.JsonDefaults.Options);
    }
}
