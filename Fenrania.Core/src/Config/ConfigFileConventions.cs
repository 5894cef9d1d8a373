namespace Fenrania.Core.Config;

/// <summary>The cross-engine facts about config/data files — a single source of
/// truth per rule, used by discovery, the sibling-config listing, the read gate, and the folder watch.</summary>
public static class ConfigFileConventions
{
    /// <summary>The conventional config/data extensions Fenrania reads.</summary>
    public static readonly string[] ConfigExts = [".properties", ".xml", ".ini", ".cfg", ".json"];

    /// <summary>(folder, SearchOption) pairs scanned for config files: the install root itself (predominantly Java/.properties), config/ and cfg/, and the UE Saved/Config tree.</summary>
    public static IReadOnlyList<(string Dir, SearchOption Option)> SearchTargets(string installPath) =>
    [
        (installPath, SearchOption.TopDirectoryOnly),
        (Path.Combine(installPath, "config"), SearchOption.AllDirectories),
        (Path.Combine(installPath, "cfg"), SearchOption.AllDirectories),
        (Path.Combine(installPath, "Saved", "Config"), SearchOption.AllDirectories)
    ];

    /// <summary>How the config scans list a folder: as <paramref name="option"/> would, but an unreadable subfolder is
    /// skipped, so it doesn't end the whole scan.</summary>
    public static EnumerationOptions Walk(SearchOption option) => new()
        { RecurseSubdirectories = option == SearchOption.AllDirectories, IgnoreInaccessible = true, MatchType = MatchType.Win32, AttributesToSkip = 0 };

    /// <summary>EAC / BattleEye / CommonRedist / engine-redist anti-cheat + bootstrap folders — vendor trees Fenrania never reads or touches.</summary>
    public static bool IsVendorPath(string path)
    {
        // Substring checks match anywhere in the path, so "/redist" also excludes any folder whose
        // name merely starts with "redist".
        var norm = path.Replace('\\', '/').ToLowerInvariant();
        return norm.Contains("/easyanticheat") || norm.Contains("/battleye") ||
               norm.Contains("/_commonredist") || norm.Contains("/commonredist") ||
               norm.Contains("/engine/binaries") || norm.Contains("/redist");
    }

    /// <summary>Infer a config format from a file's extension (default JSON); a .cfg from its content.</summary>
    public static ConfigFormat FormatOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".properties" => ConfigFormat.Properties,
        ".xml" => ConfigFormat.Xml,
        ".ini" => ConfigFormat.KeyValueIni,
        ".cfg" => CfgFormat(path),
        _ => ConfigFormat.Json
    };

    /// <summary>A .cfg holds key=value lines in most games, but JSON in some (Sons of the Forest's
    /// dedicatedserver.cfg) and XML in others, so its first character tells which.</summary>
    private static ConfigFormat CfgFormat(string path)
    {
        try
        {
            var first = File.Exists(path) ? File.ReadAllText(path).TrimStart().FirstOrDefault() : '\0';
            return first == '{' ? ConfigFormat.Json : first == '<' ? ConfigFormat.Xml : ConfigFormat.KeyValueIni;
        }
        catch { return ConfigFormat.KeyValueIni; }
    }
}
