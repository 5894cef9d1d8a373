using System.Globalization;

namespace Fenrania.Core.Config;

/// <summary>
/// Guess the config file + format from an installed server's on-disk layout (auto-detect).
/// A known config name match wins, then a known layout (Project Zomboid / PalWorld), then a convention scan of the canonical
/// config/data folders. Pure folder sniffing — never reads a binary.
/// </summary>
public static class ConfigAutoDiscovery
{
    /// <summary>The detected config, or <c>null</c> when nothing convincing is present.</summary>
    public static (string File, ConfigFormat Format)? Discover(string installPath)
    {
        try
        {
            // Any IO error below (access denied, vanished folder) is caught and turned into null.
            if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
            {
                return null;
            }

            // 1. A well-known config filename at the top level.
            if (File.Exists(Path.Combine(installPath, "server.properties")))
            {
                return ("server.properties", ConfigFormat.Properties);
            }

            if (File.Exists(Path.Combine(installPath, "serverconfig.xml")))
            {
                return ("serverconfig.xml", ConfigFormat.Xml);
            }

            // Path.Combine uses the platform separator, so the returned relative path is
            // normalised to forward slashes.
            var palIni = Path.Combine("Pal", "Saved", "Config", "WindowsServer", "PalWorldSettings.ini");
            if (File.Exists(Path.Combine(installPath, palIni)))
            {
                return (palIni.Replace('\\', '/'), ConfigFormat.Ini);
            }

            // Project Zomboid: <name>_server.json at the root.
            var zomboidJson = Directory.EnumerateFiles(installPath, "*_server.json", SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (zomboidJson is not null)
            {
                return (Path.GetFileName(zomboidJson), ConfigFormat.Json);
            }

            // Squad: ServerHostSettings.json under StreamingAssets/Settings. An unreadable subfolder
            // is skipped, so it doesn't end the whole discovery.
            var squad = Directory.EnumerateFiles(installPath, "*ServerHostSettings.json",
                    ConfigFileConventions.Walk(SearchOption.AllDirectories))
                .FirstOrDefault(f => (Path.GetDirectoryName(f)?.Replace('\\', '/').EndsWith("StreamingAssets/Settings", StringComparison.OrdinalIgnoreCase) ?? false));
            if (squad is not null)
            {
                return (Path.GetRelativePath(installPath, squad).Replace('\\', '/'), ConfigFormat.Json);
            }

            // 2. Convention scan of the canonical config/data roots.
            foreach (var (dir, option) in ConfigFileConventions.SearchTargets(installPath))
            {
                if (!Directory.Exists(dir))
                {
                    continue;
                }

                // Files must pass all three filters: known extension, outside vendor trees, and a
                // name containing server, config, settings or game. For example, "game.ini" wins
                // over "serverconfig.xml" because its file name is shorter.
                var candidate = Directory.EnumerateFiles(dir, "*.*", ConfigFileConventions.Walk(option))
                    .Where(f => ConfigFileConventions.ConfigExts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .Where(f => !ConfigFileConventions.IsVendorPath(f))
                    .Where(f =>
                    {
                        var name = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                        return name.Contains("server") || name.Contains("config") || name.Contains("settings") || name.Contains("game");
                    })
                    .OrderBy(f => Path.GetFileName(f).Length)
                    .FirstOrDefault();

                if (candidate is not null)
                {
                    // Targets are tried in order, so a match at the install root beats any match
                    // under config/, cfg/ or Saved/Config.
                    return (Path.GetRelativePath(installPath, candidate).Replace('\\', '/'), ConfigFileConventions.FormatOf(candidate));
                }
            }

            return null;
        }
        catch
        {
            return null; // never throws
        }
    }

    /// <summary>Guess a value's widget type: bool, then integer, then decimal, else free text.</summary>
    public static ConfigFieldType InferType(string value)
    {
        if (bool.TryParse(value, out _))
        {
            return ConfigFieldType.Toggle;
        }

        // Integers are tried before doubles so whole numbers are not parsed as decimals; both map
        // to Number.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            return ConfigFieldType.Number;
        }

        // Config files write decimals with a dot, so they are read the same way on every machine.
        if (double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _))
        {
            return ConfigFieldType.Number;
        }

        return ConfigFieldType.Text;
    }
}
