namespace Fenrania.Remote;

using System;
using System.Collections.Generic;

/// <summary>
/// Supervisor backend boundary — what <c>Fenrania.Remote</c> drives underneath. Injectable,
/// so tests can provide a fake.
/// </summary>
public interface ISupervisorBackend
{
    /// <summary>Lists the supervised servers.</summary>
    IReadOnlyList<ServerInfo> ListServers();

    /// <summary>Starts a server.</summary>
    void Start(string id);

    /// <summary>Stops a server.</summary>
    void Stop(string id);

    /// <summary>Sets a server's autonomous mode (managed).</summary>
    void SetManaged(string id, bool managed);

    /// <summary>Schema of the module's config form.</summary>
    string GetConfigSchema(string id);

    /// <summary>Current values of a server's module form.</summary>
    string GetConfig(string id);

    /// <summary>Saves the config form (valuesJson) of a server's module.</summary>
    void SetConfig(string id, string valuesJson);

    /// <summary>Sends a console command to a server.</summary>
    ConsoleSendResult SendConsoleCommand(string id, string text);

    /// <summary>Enables the console (RCON) of a server; returns success and a message.</summary>
    (bool Ok, string Message) EnableRcon(string id);

    /// <summary>Sets/overrides the console credential of a server (RCON).</summary>
    void SetConsoleToken(string id, string token);

    /// <summary>Periodic scan (status / player count / log).</summary>
    void Poll();

    /// <summary>Event: server status (managed mode → autorestart).</summary>
    event Action<StatusEvent>? OnStatus;

    /// <summary>Event: player count.</summary>
    event Action<PlayerCountEvent>? OnPlayerCount;

    /// <summary>Event: log line.</summary>
    event Action<LogEvent>? OnLog;

    /// <summary>Event: process running/stopped state.</summary>
    event Action<StateEvent>? OnServerState;

    /// <summary>Event: server load CpuPercent/RamBytes.</summary>
    event Action<ServerMetricsEvent>? OnServerMetrics;
}
