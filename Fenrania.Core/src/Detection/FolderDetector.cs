/*
 * Builds a ServerEntry for a server folder by trying three rules in order. A bedrock_server.exe
 * marks a Minecraft Bedrock server. Next, a Steam app manifest whose app id the catalog knows
 * supplies the catalog's name, executable, arguments and process name. Otherwise the folder name,
 * a guessed executable and heuristic launch arguments are used, keeping any manifest's app id and
 * build id.
 */
using Fenrania.Core.Catalog;
using Fenrania.Core.Models;

namespace Fenrania.Core.Detection;

public class FolderDetector
{
    private readonly GameCatalog _catalog;
    public FolderDetector(GameCatalog catalog) => _catalog = catalog;

    public DetectionResult Detect(string installPath)
    {
        // A folder that does not exist gives an empty list, which leaves the fallback with an
        // empty ServerExe.
        var exeCandidates = FindExeCandidates(installPath);

        if (File.Exists(Path.Combine(installPath, "bedrock_server.exe")))
        {
            // The folder name becomes the display name only if it mentions bedrock; e.g. folder
            // "My Server" gives Id "my-server" and Name "Minecraft Bedrock".
            var name = new DirectoryInfo(installPath).Name;
            return new DetectionResult(new ServerEntry
            {
                Id = Slug(name), Name = name.Contains("bedrock", StringComparison.OrdinalIgnoreCase)
                    ? name : "Minecraft Bedrock",
                Kind = ServerKind.Bedrock, AppId = 0, InstallPath = installPath,
                ServerExe = "bedrock_server.exe", Args = "", ProcessName = "bedrock_server"
            });
        }

        var manifest = FindManifest(installPath);
        if (manifest is not null)
        {
            // A manifest whose app id the catalog does not know still passes its app id and build
            // id to the fallback entry below.
            var hinted = _catalog.Find(manifest.AppId);
            if (hinted is not null)
            {
                return new DetectionResult(new ServerEntry
                {
                    Id = Slug(hinted.Name), Name = hinted.Name, Kind = ServerKind.Steam,
                    AppId = hinted.AppId, InstallPath = installPath, ServerExe = hinted.ServerExe,
                    Args = hinted.DefaultArgs ?? "", LastKnownBuildId = manifest.BuildId,
                    ProcessName = hinted.ProcessName
                });
            }
        }

        // Null when there are no candidates, which gives an empty ServerExe and ProcessName.
        var serverExe = PickServerExe(exeCandidates);
        var dirName = new DirectoryInfo(installPath).Name;
        return new DetectionResult(new ServerEntry
        {
            Id = Slug(dirName), Name = dirName, Kind = ServerKind.Steam,
            AppId = manifest?.AppId ?? 0, InstallPath = installPath,
            ServerExe = serverExe ?? "",
            Args = LaunchHeuristics.InferArgs(installPath, serverExe),
            LastKnownBuildId = manifest?.BuildId,
            ProcessName = Path.GetFileNameWithoutExtension(serverExe ?? "")
        });
    }

    private static AppManifest? FindManifest(string installPath)
    {
        var folderName = new DirectoryInfo(installPath).Name;

        // Looks first in a steamapps folder inside the install, then two levels up, which for
        // library/steamapps/common/Game is library/steamapps itself.
        foreach (var dir in new[]
        {
            Path.Combine(installPath, "steamapps"),
            Directory.GetParent(installPath)?.Parent?.FullName
        })
        {
            var manifest = ReadManifestFor(dir, folderName);
            if (manifest is not null) return manifest;
        }
        return null;
    }

    private static AppManifest? ReadManifestFor(string? steamappsDir, string installDirName)
    {
        if (steamappsDir is null || !Directory.Exists(steamappsDir)) return null;
        var candidates = new List<AppManifest>();
        foreach (var file in Directory.EnumerateFiles(steamappsDir, "appmanifest_*.acf"))
        {
            var manifest = AppManifestParser.Parse(File.ReadAllText(file));
            if (manifest is not null) candidates.Add(manifest);
        }

        // Prefers the manifest whose installdir equals the folder name, ignoring case; failing
        // that a lone manifest is accepted, and several non-matching ones give null.
        var exact = candidates.FirstOrDefault(m =>
            string.Equals(m.InstallDir, installDirName, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;

        return candidates.Count == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// This list has no "unins" prefix, so uninstaller exes can still be candidates here.
    /// </summary>
    private static readonly string[] IgnoredExes = { "steamcmd", "steamerrorreporter", "crashhandler", "steamservice" };
    private static List<string> FindExeCandidates(string installPath)
    {
        if (!Directory.Exists(installPath)) return new List<string>();
        return Directory.EnumerateFiles(installPath, "*.exe", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName).Where(f => f is not null)!
            .Select(f => f!)
            .Where(f => !IgnoredExes.Any(i => f.StartsWith(i, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(f => f).ToList();
    }

    /// <summary>
    /// Candidates arrive sorted by name, so this is the first name containing "server", else the
    /// first name.
    /// </summary>
    private static string? PickServerExe(List<string> candidates) =>
        candidates.FirstOrDefault(c => c.Contains("server", StringComparison.OrdinalIgnoreCase))
        ?? candidates.FirstOrDefault();

    private static string Slug(string name)
    {
        // Lowercases and turns every char that is not a letter or digit into a hyphen, trimming
        // only at the ends: "ARK: Survival" becomes "ark--survival".
        var chars = name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray();
        return new string(chars).Trim('-');
    }
}
