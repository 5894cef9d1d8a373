namespace Fenrania.Core.Models;

/// <summary>One game of the built-in catalog (catalog.json): how it is acquired, launched and reached.</summary>
public record GameProfile
{
    public int AppId { get; init; }
    public string Name { get; init; } = "";
    /// <summary>"steam" or "bedrock".</summary>
    public string Kind { get; init; } = "steam";
    /// <summary>"steamcmd", "download" or "manual"; null means steamcmd.</summary>
    public string? Acquire { get; init; }
    public string? Company { get; init; }
    /// <summary>Folder name under steamapps/common.</summary>
    public string InstallDir { get; init; } = "";
    public string ServerExe { get; init; } = "";
    public string ProcessName { get; init; } = "";
    public string? DefaultArgs { get; init; }
    /// <summary>For a download that is a single file (a jar), its name at the server root.</summary>
    public string? ServerFile { get; init; }
    /// <summary>The folder inside a downloaded archive that holds the server.</summary>
    public string? ServerSubdir { get; init; }
    public string? GetServerUrl { get; init; }
    public long? DownloadSizeBytes { get; init; }
    public int? GamePort { get; init; }
    public int? QueryPort { get; init; }
    /// <summary>The client game's app id, for artwork, where it differs from the server's.</summary>
    public int IconAppId { get; init; }
    /// <summary>The app id a Steam-launched server needs in steam_appid.txt; 0 when none.</summary>
    public int SteamLaunchAppId { get; init; }
    public bool Verified { get; init; } = true;
    public IReadOnlyList<string>? Prereqs { get; init; }

    // Console: "stdin", "source-rcon", "battleye" or "http-api", and the config keys that enable it.
    public string? ConsoleTransport { get; init; }
    public string? RconEnableKey { get; init; }
    public string? RconPasswordKey { get; init; }
    public string? RconPortKey { get; init; }
    public int RconDefaultPort { get; init; }
}
