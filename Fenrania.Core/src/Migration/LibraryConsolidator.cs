using Fenrania.Core.Detection;

namespace Fenrania.Core.Migration;

/// <summary>
/// Each import yields one report; a skip or failure is returned in it rather than thrown, so
/// callers can process many folders.
/// </summary>
public class LibraryConsolidator
{
    private readonly string _libraryRoot;

    public LibraryConsolidator(string libraryRoot)
    {
        _libraryRoot = libraryRoot;
    }

    /// <summary>
    /// Moves a game from the default-Steam layout into this library's
    /// steamapps/common folder — without re-downloading.
    /// </summary>
    public ConsolidationReport ImportFromDefaultLayout(string gameFolder)
    {
        // Only the first appmanifest found is used; with several manifests in one steamapps folder
        // the choice follows enumeration order.
        var manifestPath = FindManifestPath(gameFolder);
        var gameCommon = Path.Combine(gameFolder, "steamapps", "common");

        string? installDirName = null;
        AppManifest? manifest = null;
        if (manifestPath is not null)
        {
            manifest = AppManifestParser.Parse(File.ReadAllText(manifestPath));
            installDirName = manifest?.InstallDir;
        }

        // A manifest that fails to parse or lacks InstallDir is treated like a missing one for
        // naming the folder.
        if (installDirName is null)
        {
            // No manifest to read the folder name from — fall back to
            // scanning what's actually under steamapps/common, but refuse
            // to guess when there are several candidates.
            var candidates = Directory.Exists(gameCommon)
                ? Directory.EnumerateDirectories(gameCommon).Select(Path.GetFileName).Select(n => n!).ToList()
                : new List<string>();

            if (candidates.Count == 0)
            {
                return new ConsolidationReport(gameFolder, "", false,
                    "No game folder found under steamapps/common — nothing to import.");
            }
            if (candidates.Count > 1)
            {
                return new ConsolidationReport(gameFolder, "", false,
                    $"Ambiguous: {candidates.Count} folders under steamapps/common and no manifest to " +
                    $"disambiguate — skipped. Import manually.");
            }

            installDirName = candidates[0];
        }

        var source = Path.Combine(gameCommon, installDirName);
        var destCommon = Path.Combine(_libraryRoot, "steamapps", "common");
        var destGameFolder = Path.Combine(destCommon, installDirName);

        if (!Directory.Exists(source))
            return new ConsolidationReport(gameFolder, "", false,
                $"Source game folder not found: {source} — nothing moved.");

        // Existing destination folders are never merged or overwritten; the source stays
        // untouched.
        if (Directory.Exists(destGameFolder))
            return new ConsolidationReport(gameFolder, destGameFolder, false,
                $"Destination already exists: {destGameFolder}. Skipped to avoid overwrite.");

        Directory.CreateDirectory(destCommon);
        // The game folder is moved before the manifest, so every report from here on names
        // destGameFolder even when Success is false. A folder move cannot cross drives; it
        // then fails before anything moves.
        try { Directory.Move(source, destGameFolder); }
        catch (Exception ex)
        {
            return new ConsolidationReport(gameFolder, "", false,
                $"Moving {source} to {destGameFolder} failed ({ex.Message}) — nothing moved.");
        }

        // Without a manifest there is nothing more to move.
        if (manifestPath is null || manifest is null)
            return new ConsolidationReport(gameFolder, destGameFolder, false,
                "No appmanifest found — this game will re-validate on next update.");

        // The manifest is named by AppId, so a game with AppId 440 maps to appmanifest_440.acf in
        // the library's steamapps folder.
        var destManifest = Path.Combine(_libraryRoot, "steamapps", $"appmanifest_{manifest.AppId}.acf");
        if (File.Exists(destManifest))
            return new ConsolidationReport(gameFolder, destGameFolder, false,
                $"Game moved, but a manifest already exists at {destManifest} — left the source manifest " +
                $"in place to avoid overwrite.");

        // A failure here leaves the game already moved, so the report says exactly which file to
        // move by hand.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destManifest)!);
            File.Move(manifestPath, destManifest);
            return new ConsolidationReport(gameFolder, destGameFolder, true, null);
        }
        catch (Exception ex)
        {
            return new ConsolidationReport(gameFolder, destGameFolder, false,
                $"Game moved, but relocating the manifest failed ({ex.Message}). Move {manifestPath} to {destManifest} manually.");
        }
    }

    private static string? FindManifestPath(string gameFolder)
    {
        var manifestDir = Path.Combine(gameFolder, "steamapps");
        if (!Directory.Exists(manifestDir)) return null;

        return Directory.EnumerateFiles(manifestDir, "appmanifest_*.acf").FirstOrDefault();
    }
}
