using System.Text.Json.Serialization;

namespace Fenrania.Remote;

/// <summary>One server's state as the launcher's Home tile shows it.</summary>
public sealed record ServerInfo(
    string Id,
    string Game,
    string Name,
    bool Installed,
    bool Running,
    string LanAddress = "",
    string PublicAddress = "",
    string DnsAddress = "",
    int Port = 0,
    string InstalledBuildId = "",
    string LatestBuildId = "",
    bool UpdateAvailable = false,
    long StartedAtUnixMs = 0,
    int IconAppId = 0,
    string IconUrl = "",
    string HeroUrl = "",
    string ConsoleCapability = "");

/// <summary>Result of <see cref="ISupervisorBackend.SendConsoleCommand"/>.</summary>
public sealed record ConsoleSendResult(
    string Text,
    bool Ok,
    string Error);

/// <summary>Pushed by the daemon when a managed server stops or restarts.</summary>
public sealed record StatusEvent(
    string Id,
    bool Managed,
    bool Faulted,
    int CrashCount,
    double SecondsUntilRestart);

/// <summary>Pushed by the daemon when a server's player count changes.</summary>
public sealed record PlayerCountEvent(
    string Id,
    int? Current,
    int? Max,
    string Source);

/// <summary>Pushed by the daemon while a managed server is running.</summary>
public sealed record ServerMetricsEvent(
    string Id,
    double CpuPercent,
    long RamBytes);
