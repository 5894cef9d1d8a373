namespace Fenrania.Core.Update;

using Fenrania.Core.Models;
using Fenrania.Core.Steam;

/// <summary>
/// One implementation per ServerKind; the overloads chain by default, so a backend only needs the
/// simplest Update.
/// </summary>
public interface IServerUpdater
{
    ServerKind Kind { get; }

    /// <summary>Update without validating existing files (fast, default behaviour).</summary>
    UpdateOutcome Update(ServerEntry entry);

    /// <summary>Update; implementations may forward live status/progress lines to <paramref name="onOutputLine"/>.</summary>
    UpdateOutcome Update(ServerEntry entry, Action<string>? onOutputLine)
        => Update(entry);

    /// <summary>
    /// Update. <paramref name="verify"/> = steamcmd <c>validate</c>: re-checks every installed
    /// file against Steam's manifest (and repairs / re-downloads bad ones) — the "verify game
    /// files" pass. Backends without such a pass ignore it.
    /// </summary>
    UpdateOutcome Update(ServerEntry entry, bool verify, Action<string>? onOutputLine)
        => Update(entry, onOutputLine);

    /// <summary>As the 3-arg overload, with a cancellation token (the Cancel button on the update window).</summary>
    UpdateOutcome Update(ServerEntry entry, bool verify, Action<string>? onOutputLine, CancellationToken ct)
        => Update(entry, verify, onOutputLine);

    /// <summary>
    /// Each overload drops the argument it cannot use: validate, then the output callback, then the
    /// token.
    /// </summary>
    bool UpdateAvailable(ServerEntry entry);

    /// <summary>Latest version string (for a Steam server, the latest build id). Kept for back-compat; prefer <see cref="FetchRemote"/>.</summary>
    string? LatestVersion(ServerEntry entry);

    /// <summary>Latest remote version + title for this server.</summary>
    RemoteAppInfo FetchRemote(ServerEntry entry);

    /// <summary>
    /// Latest remote version + title for MANY servers at once. Keys are <c>ServerEntry.Id</c>.
    /// Default: no batching — falls back to a separate <see cref="FetchRemote"/> per entry.
    /// </summary>
    IReadOnlyDictionary<string, RemoteAppInfo> FetchRemoteBatch(IReadOnlyList<ServerEntry> entries)
        => entries.ToDictionary(e => e.Id, e => FetchRemote(e));

    /// <summary>
    /// Branches worth offering in a branch picker. Default (most backends) is no curated list.
    /// </summary>
    IReadOnlyList<string> AvailableBranches(ServerEntry entry) => Array.Empty<string>();

    /// <summary>
    /// Hash of the client-side icon, when the game publishes one. <c>null</c> = nothing to compare —
    /// callers must skip the track entirely (never fake "update available").
    /// </summary>
    string? ClientIconHash(ServerEntry entry) => null;
}
