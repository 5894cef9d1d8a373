/*
 * Adapts a steamcmd wrapper to the updater interface. The shorter Update overloads chain down to
 * the four-argument one, with validate off and no cancellation, and the query members forward by
 * AppId. Success is judged from the steamcmd transcript, not only from the exit code.
 */
namespace Fenrania.Core.Update;

using Fenrania.Core.Models;
using Fenrania.Core.Steam;

public class SteamUpdater : IServerUpdater
{
    private readonly SteamCmd _steam;

    public SteamUpdater(SteamCmd steam) { _steam = steam; }

    public ServerKind Kind => ServerKind.Steam;

    public UpdateOutcome Update(ServerEntry entry) => Update(entry, null);

    public UpdateOutcome Update(ServerEntry entry, Action<string>? onOutputLine)
        => Update(entry, validate: false, onOutputLine);

    public UpdateOutcome Update(ServerEntry entry, bool validate, Action<string>? onOutputLine)
        => Update(entry, validate, onOutputLine, CancellationToken.None);

    public UpdateOutcome Update(ServerEntry entry, bool validate, Action<string>? onOutputLine, CancellationToken ct)
    {
        // We need the steamcmd transcript itself to confirm the install completed — exit code
        // alone is not enough.
        ProcessResult result = _steam.Update(entry.AppId, entry.Branch, validate, onOutputLine, ct);
        string output = result.StdOut ?? "";
        string? buildId = _steam.InstalledBuildId(entry.AppId);

        // Success needs the line naming this exact AppId, and any line with the matching error
        // text fails the run even when the success line also appears.
        bool complete = output.Contains($"Success! App '{entry.AppId}'", StringComparison.OrdinalIgnoreCase);
        string? errorLine = FindLine(output, $"Error! App '{entry.AppId}'");

        bool failed = !complete || errorLine is not null;
        // The message takes the error line first, then a nonzero exit code, then the no-success
        // text; for example, exit code 0 with neither line yields the Reinstall hint.
        string message = failed
            ? errorLine ?? (result.ExitCode != 0
                ? $"steamcmd exited {result.ExitCode}"
                : "Update did not complete — steamcmd reported no success. Try More → Reinstall.")
            : "Updated (buildid " + buildId + ")";

        // The build id is reported only on success, and only when steamcmd gave a non-empty one;
        // otherwise it is null.
        return new UpdateOutcome(!failed, message, !failed && !string.IsNullOrEmpty(buildId) ? buildId : null);
    }

    private static string? FindLine(string output, string needle)
    {
        // Splitting on newline and then trimming also drops any trailing carriage return from
        // Windows output.
        foreach (var raw in output.Split('\n'))
            if (raw.Contains(needle, StringComparison.OrdinalIgnoreCase)) return raw.Trim();
        return null;
    }

    public bool UpdateAvailable(ServerEntry entry) => _steam.UpdateAvailable(entry.AppId);

    public string? LatestVersion(ServerEntry entry) => _steam.FetchRemoteAppInfo(entry.AppId).LatestBuildId;

    public RemoteAppInfo FetchRemote(ServerEntry entry) => _steam.FetchRemoteAppInfo(entry.AppId);

    // One steamcmd session for every Steam server in the library.
    // The AppIds are de-duped first, so several copies of the same dedicated server = one query;
    // each entry then maps back by AppId with its own Id as key.
    public IReadOnlyDictionary<string, RemoteAppInfo> FetchRemoteBatch(IReadOnlyList<ServerEntry> entries)
    {
        // Entries whose AppId is missing from the batch result get an empty RemoteAppInfo, and
        // ToDictionary throws if two entries share an Id.
        var byApp = _steam.FetchRemoteAppInfoBatch(entries.Select(e => e.AppId).Distinct().ToList());
        return entries.ToDictionary(
            e => e.Id,
            e => byApp.TryGetValue(e.AppId, out var info) ? info : new RemoteAppInfo(null, null));
    }

    public IReadOnlyList<string> AvailableBranches(ServerEntry entry) => _steam.AvailableBranches(entry.AppId);

    public string? ClientIconHash(ServerEntry entry) => _steam.ClientIconHash(entry.AppId);
}
