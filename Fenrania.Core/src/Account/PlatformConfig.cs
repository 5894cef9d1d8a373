using System.Text.Json;
using Fenrania.Core.Json;

namespace Fenrania.Core.Account;

/// <summary>
/// The platform settings from <c>platform.json</c>: the sign-in service, the entitlement API, the
/// concurrency rule, the OAuth loopback port and the app update feed. Empty strings mean "not configured".
/// </summary>
public sealed record PlatformConfig
{
    public const string FileName = "platform.json";

    /// <summary>Base URL of the sign-in (Supabase) service, e.g. <c>https://x.supabase.co</c>.</summary>
    public string SupabaseUrl { get; init; } = "";
    public string SupabaseAnonKey { get; init; } = "";
    /// <summary>Base URL of the platform API that answers <c>/entitlements</c>.</summary>
    public string ApiBaseUrl { get; init; } = "";
    // The plan's limits are not settings: no platform.json turns Free's one-server rule off or
    // stretches its grace period.
    public bool EnforceConcurrencyLimit => true;
    public int OverLimitGraceHours => 24;
    public int LoopbackPort { get; init; } = 53682;
    public string UpdateFeedUrl { get; init; } = "";
    /// <summary>WebSocket URL of the remote-control relay the agent dials out to; empty leaves remote control off.</summary>
    public string RelayUrl { get; init; } = "";

    public bool HasAnonKey => !string.IsNullOrWhiteSpace(SupabaseAnonKey);

    /// <summary>Where the OAuth provider sends the browser back; LoopbackListener listens on this path.</summary>
    public string LoopbackRedirect => $"http://localhost:{LoopbackPort}/auth/callback/";

    /// <summary>
    /// Reads platform.json from the data folder (a per-machine override), else the copy shipped beside
    /// the app; with neither, or an unreadable file, the defaults above (sign-in not configured).
    /// </summary>
    public static PlatformConfig Load(string dataDir)
    {
        foreach (var dir in new[] { dataDir, AppContext.BaseDirectory })
        {
            var path = Path.Combine(dir, FileName);
            try
            {
                if (File.Exists(path))
                    return JsonSerializer.Deserialize<PlatformConfig>(File.ReadAllText(path), JsonDefaults.Options) ?? new();
            }
            catch { /* unreadable: try the next place */ }
        }
        return new();
    }
}
