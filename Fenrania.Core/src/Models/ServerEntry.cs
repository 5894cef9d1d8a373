using Fenrania.Core.App;

namespace Fenrania.Core.Models;

/// <summary>How a server's files are acquired and updated.</summary>
public enum ServerKind
{
    Steam,
    Bedrock,
}

/// <summary>
/// One server in the library, as stored in servers.json. Changes are made with <c>with</c> and
/// written back through <see cref="Storage.ServerStore.Upsert"/>.
/// </summary>
public record ServerEntry
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public ServerKind Kind { get; init; }
    public int AppId { get; init; }
    public string InstallPath { get; init; } = "";
    public string ServerExe { get; init; } = "";
    public string Args { get; init; } = "";
    public string ProcessName { get; init; } = "";
    public string? LastKnownBuildId { get; init; }
    /// <summary>The Steam beta branch; empty means the public branch.</summary>
    public string Branch { get; init; } = "";
    public bool AutoUpdate { get; init; }

    // Co-host instances: siblings of one game share a GroupId and shift their ports by PortOffset.
    public string? GroupId { get; init; }
    public string? InstanceLabel { get; init; }
    public int PortOffset { get; init; }
    public int SortOrder { get; init; }
    public HostingState Hosting { get; init; }
    /// <summary>True once the server has been seen to boot at least once.</summary>
    public bool BootConfirmed { get; init; }

    // Address overrides; null means "detect".
    public string? LanOverride { get; init; }
    public string? PublicIpOverride { get; init; }
    public string? PublicPortOverride { get; init; }
    public string? DnsOverride { get; init; }

    // Backup retention, with the same defaults an unknown server gets.
    public int RetentionKeepLast { get; init; } = 10;
    public int RetentionKeepDays { get; init; } = 30;
    public bool RetentionEnabled { get; init; } = true;

    /// <summary>The instance label where one is set, else the name.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(InstanceLabel) ? Name : InstanceLabel!;
}

/// <summary>What <see cref="Storage.ServerStore"/> loads and saves: the server list and the app settings.</summary>
public record StoreData
{
    public List<ServerEntry> Servers { get; init; } = new();
    public AppSettings Settings { get; init; } = new();
}

/// <summary>App-wide settings, stored in settings.json.</summary>
public record AppSettings
{
    /// <summary>The Steam-style library every install goes under (steamapps/common/…).</summary>
    public string LibraryRoot { get; init; } = Path.Combine(Storage.ServerStore.DefaultDataDir(), "Library");
    /// <summary>A DNS name players use instead of the public IP; empty when none.</summary>
    public string PublicHostname { get; init; } = "";
    public bool UseRedesignedWindow { get; init; }
}
