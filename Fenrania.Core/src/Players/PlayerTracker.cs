using System.Text.RegularExpressions;

namespace Fenrania.Core.Players;

/// <summary>A named player joining or leaving a server.</summary>
public sealed record PlayerEvent(string Name, bool Joined)
{
    /// <summary>The event log's line, e.g. "Steve joined".</summary>
    public string Format() => $"{Name} {(Joined ? "joined" : "left")}";
}

/// <summary>
/// Who is on each server, learned from join/leave lines in its console and from the name lists of player
/// queries. Both sources feed one set per server, so a join seen in the console is not logged again when
/// the next query lists the same name.
/// </summary>
public sealed class PlayerTracker
{
    // Minecraft Java ("Steve joined the game") and Bedrock ("Player connected: Steve, xuid: ...").
    private static readonly Regex Join = new(@"(?:\]: (?<n>\S+) joined the game|Player connected: (?<n>[^,]+),)", RegexOptions.Compiled);
    private static readonly Regex Leave = new(@"(?:\]: (?<n>\S+) left the game|Player disconnected: (?<n>[^,]+),)", RegexOptions.Compiled);

    private readonly Dictionary<string, HashSet<string>> _online = new();
    private readonly object _gate = new();

    /// <summary>The join or leave a console line tells of, if any; a join of someone already on is not repeated.</summary>
    public IReadOnlyList<PlayerEvent> OnConsoleLine(string serverId, string line)
    {
        lock (_gate)
        {
            // A server's set is made only by a name, so HasSeenNames stays false for consoles that never name anyone.
            if (Join.Match(line) is { Success: true } j && SetFor(serverId).Add(j.Groups["n"].Value.Trim())) return [new(j.Groups["n"].Value.Trim(), true)];
            if (Leave.Match(line) is { Success: true } l && SetFor(serverId).Remove(l.Groups["n"].Value.Trim())) return [new(l.Groups["n"].Value.Trim(), false)];
            return [];
        }
    }

    /// <summary>
    /// Takes a query's full name list and returns who joined and who left since the last one. The first list
    /// for a server is its starting point: players already on when tracking began are not logged as joins.
    /// </summary>
    public IReadOnlyList<PlayerEvent> Sync(string serverId, IReadOnlyList<string> players)
    {
        lock (_gate)
        {
            var now = players.Where(p => !string.IsNullOrWhiteSpace(p)).ToHashSet();
            if (!_online.TryGetValue(serverId, out var before))
            {
                _online[serverId] = now;
                return [];
            }
            _online[serverId] = now;
            return now.Except(before).Select(p => new PlayerEvent(p, true))
                .Concat(before.Except(now).Select(p => new PlayerEvent(p, false))).ToList();
        }
    }

    /// <summary>True once names have been seen for the server (from its console or a query) since it was last cleared.</summary>
    public bool HasSeenNames(string serverId)
    {
        lock (_gate) return _online.ContainsKey(serverId);
    }

    /// <summary>Forgets the server's players (it stopped).</summary>
    public void Clear(string serverId)
    {
        lock (_gate) _online.Remove(serverId);
    }

    private HashSet<string> SetFor(string serverId) =>
        _online.TryGetValue(serverId, out var set) ? set : _online[serverId] = new HashSet<string>();
}
