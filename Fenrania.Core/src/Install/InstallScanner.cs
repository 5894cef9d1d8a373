using Fenrania.Core.App;
using Fenrania.Core.Config;
using Fenrania.Core.Data;
using Fenrania.Core.Models;

namespace Fenrania.Core.Install;

/// <summary>
/// Scans the install directory and stitches in curated knowledge to build an <see cref="InstallProfile"/>: the config files (key/value graph), the well-known
/// game-data roots outside it (user save folders, bundled <c>.db</c>s), and a fingerprint of paths that drives health monitoring. The profile is marked as
/// statically scanned.
/// </summary>
public class InstallScanner
{
    /// <summary>Craft from a server entry + curated knowledge, against the default user-data roots (production).</summary>
    public InstallProfile Scan(ServerEntry entry, GameProfile? catalog, DataProfile? curated, IClock clock) => Scan(entry, catalog, curated, clock, DefaultUserRoots());

    /// <summary>Craft against explicit user-data roots — lets tests inject a temp "user profile" instead of the real machine's.</summary>
    public InstallProfile Scan(ServerEntry entry, GameProfile? catalog, DataProfile? curated, IClock clock, IReadOnlyList<(DataRoot Root, string Base)> userRoots)
    {
        var configs = new List<ConfigFileInfo>();
        var assets = new List<DataAsset>();

        // Order matters: install configs first, then user roots, then curated. MergeCurated must
        // run last so it can flag entries the scans already found instead of adding duplicates.
        ScanInstallDir(entry, configs);
        ScanUserRoots(entry, catalog, userRoots, configs, assets);
        MergeCurated(entry, curated, configs, assets);

        // Built after the merge because it reads the Curated flags that MergeCurated sets.
        var fingerprint = BuildFingerprint(entry, configs, curated);
        // The working directory is the exe's folder; it falls back to empty when GetDirectoryName
        // yields null, such as for a root path.
        var launch = new LaunchSpec(entry.ServerExe, Path.GetDirectoryName(entry.ServerExe) ?? "", entry.Args);
        return new InstallProfile(entry.Id, launch, configs, assets, fingerprint, clock.UtcNow, ProfileSource.Static);
    }

    private static readonly string[] DbExts = { ".db", ".sqlite", ".sqlite3" };

    /// <summary>The well-known directories whose <c>&lt;GameName&gt;</c> subfolder holds a game's user data (its config and its bundled databases). We scan these
    /// rather than the entire user profile — a recursive walk of AppData/Documents is enormous and hangs the tool. The path is a subtree, not an exhaustive list:
    /// files a game writes elsewhere are handled by <see cref="ScanInstallDir"/> or declared as curated data paths.</summary>
    internal static IReadOnlyList<(DataRoot Root, string Base)> DefaultUserRoots() => new[]
    {
        (DataRoot.UserProfile, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
        (DataRoot.AppData,     Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)),
        (DataRoot.LocalAppData, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
        (DataRoot.LocalLow,    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow")),
        (DataRoot.Documents,    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
    };

    /// <summary>
    /// Discovers the game's user data by matching subfolders against the game's name — its catalog <c>Name</c> and its <c>Company</c> (so "Hytale" also finds an
    /// "Hypixel Studios" folder). For each match we pull in the game's config files and the SQLite <c>.db</c> files anywhere under that folder (recursively,
    /// skipping vendor folders).
    /// </summary>
    private static void ScanUserRoots(ServerEntry entry, GameProfile? catalog, IReadOnlyList<(DataRoot Root, string Base)> roots, List<ConfigFileInfo> configs, List<DataAsset> assets)
    {
        // With no catalog entry the company is null, so only the entry name supplies hints.
        var hints = GameNameMatcher.HintsFor(entry.Name, catalog?.Company);
        foreach (var (root, baseDir) in roots)
        {
            if (!Directory.Exists(baseDir)) continue;
            foreach (var candidate in SafeDirs(baseDir)) // top-level folders only, one level at a time
            {
                // Only immediate children of each root are matched by name. A game folder nested
                // deeper is found only if its parent matches.
                if (!GameNameMatcher.Matches(Path.GetFileName(candidate), hints)) continue;

                foreach (var f in SafeFiles(candidate))
                {
                    if (ConfigFileConventions.IsVendorPath(f)) continue;
                    var ext = Path.GetExtension(f).ToLowerInvariant();
                    // Relative to the root base, not the matched folder, so the game folder stays
                    // in the path, e.g. "Hypixel Studios/Hytale/settings.json". Forward slashes
                    // keep stored paths identical whichever separator the OS returned.
                    var rel = Path.GetRelativePath(baseDir, f).Replace('\\', '/');
                    if (ConfigFileConventions.ConfigExts.Contains(ext))
                    {
                        var format = ConfigFileConventions.FormatOf(f);
                        configs.Add(new ConfigFileInfo(new DataPath(root, rel), format, ConfigKeyReader.ReadAll(f, format)));
                    }
                    else if (DbExts.Contains(ext))
                    {
                        assets.Add(new DataAsset(new DataPath(root, rel), DataAssetKind.Database));
                    }
                }
            }
        }
    }

    /// <summary>Overlays the curated so-called "static anchors" onto what was discovered: each curated config path gets its format, its keys, and the
    /// <c>Curated</c> flag; each curated save path is recorded as a save asset. This lets a game graft in a config/save that lives somewhere the
    /// conventions and auto-finders wouldn't otherwise reach. Always-on (not a fallback) — and safe to call twice (the second pass sees it's already present).</summary>
    private static void MergeCurated(ServerEntry entry, DataProfile? curated, List<ConfigFileInfo> configs, List<DataAsset> assets)
    {
        if (curated is null) return;

        foreach (var cp in curated.ConfigPaths)
        {
            // For an already-scanned entry, only the Curated flag flips; its scanned keys are
            // kept, and the keys read below are used only for a new entry.
            var existing = configs.FindIndex(c => c.Location == cp);
            var path = cp.Resolve(entry);
            var format = ConfigFileConventions.FormatOf(path);
            // A curated config that doesn't exist yet is still added, with no keys, so it appears
            // in the profile and in the fingerprint.
            var keys = File.Exists(path) ? ConfigKeyReader.ReadAll(path, format) : new List<ConfigKey>();
            if (existing >= 0) configs[existing] = configs[existing] with { Curated = true };
            else configs.Add(new ConfigFileInfo(cp, format, keys, Curated: true));
        }

        foreach (var sp in curated.SavePaths)
        {
            // Skips a save location already present, which makes a second pass add nothing.
            if (!assets.Any(a => a.Location == sp))
                assets.Add(new DataAsset(sp, DataAssetKind.Save));
        }
    }

    private static IEnumerable<string> SafeDirs(string dir)
    {
        try { return Directory.EnumerateDirectories(dir); }
        catch { return Array.Empty<string>(); } // unreadable/denied dir — skip it, the rest still scans
    }

    private static IEnumerable<string> SafeFiles(string dir)
    {
        // Recursive walk of the matched game folder; a folder that can't be listed yields no
        // files. The walk is lazy and runs outside this try, so an unreadable subfolder is
        // skipped by the enumeration itself; the other options match as SearchOption does.
        try
        {
            return Directory.EnumerateFiles(dir, "*.*", ConfigFileConventions.Walk(SearchOption.AllDirectories));
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Walks each config search target (the conventions + discovered roots) for config files.</summary>
    private static void ScanInstallDir(ServerEntry entry, List<ConfigFileInfo> configs)
    {
        // A missing install directory only skips this step; user roots and curated paths are still
        // scanned.
        if (!Directory.Exists(entry.InstallPath)) return;

        foreach (var (dir, option) in ConfigFileConventions.SearchTargets(entry.InstallPath))
        {
            if (!Directory.Exists(dir)) continue;
            // An unreadable subfolder is skipped, as in SafeFiles, so it doesn't end the whole scan.
            foreach (var f in Directory.EnumerateFiles(dir, "*.*", ConfigFileConventions.Walk(option)))
            {
                if (ConfigFileConventions.IsVendorPath(f)) continue;
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (!ConfigFileConventions.ConfigExts.Contains(ext)) continue;
                var rel = Path.GetRelativePath(entry.InstallPath, f).Replace('\\', '/');
                // Keeps one entry per install-relative path even when more than one search target
                // reaches the same file.
                if (configs.Any(c => c.Location.Root == DataRoot.Install && c.Location.Rel == rel)) continue; // already known
                var format = ConfigFileConventions.FormatOf(f);
                configs.Add(new ConfigFileInfo(new DataPath(DataRoot.Install, rel), format, ConfigKeyReader.ReadAll(f, format)));
            }
        }
    }

    /// <summary>The paths whose change/removal means this install maps are stale: the server executable, every curated config file, and every declared save location.
    /// Configs and saves auto-discovered under a user root are NOT fingerprinted — when unrelated game files legitimately change or disappear (e.g. a game updater replacing
    /// its settings) that shouldn't mark a working setup stale; the curated paths and the server exe are the stable anchors.</summary>
    private static List<DataPath> BuildFingerprint(ServerEntry entry, List<ConfigFileInfo> configs, DataProfile? curated)
    {
        // Backslashes are normalized so this path compares equal to the other stored DataPaths.
        var fp = new List<DataPath> { new(DataRoot.Install, entry.ServerExe.Replace('\\', '/')) };
        // Only explicitly curated config files — the heuristic-scanned ones change too often to serve as stable anchors.
        fp.AddRange(configs.Where(c => c.Curated).Select(c => c.Location));
        if (curated is not null) fp.AddRange(curated.SavePaths);
        // Collapses duplicates, e.g. a path listed both as a curated config and as a save, or
        // repeated in the curated lists.
        return fp.Distinct().ToList();
    }
}
