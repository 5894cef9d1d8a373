namespace Fenrania.Core.Console;

/// <summary>
/// A server's command history and the cursor a Prompt history keeps. POCO — the caller serialises access.
///
/// <para><b>Keying by server, not by console.</b> The host rebuilds a console's model on a server switch, so a model
/// holding its own history would lose it the moment a second server was watched.</para>
/// </summary>
public sealed class ConsoleHistoryStore
{
    /// <summary>
    /// Once a server has more than 100 entries, the oldest are removed first.
    /// </summary>
    public const int MaxHistoryPerServer = 100;

    private readonly Dictionary<string, List<string>> _history = new();
    private readonly Dictionary<string, int> _pos = new();

    public void Add(string serverId, string text)
    {
        if (!_history.TryGetValue(serverId, out var history)) _history[serverId] = history = new List<string>();
        history.Add(text);
        while (history.Count > MaxHistoryPerServer) history.RemoveAt(0);
        // Each new entry puts the cursor past the end, so the next step of -1 recalls it.
        _pos[serverId] = history.Count;
    }

    /// <summary>The entry <paramref name="delta"/> steps from the cursor, with the cursor moved there; past the last
    /// entry it returns an empty string. <c>null</c> when there is no history.</summary>
    public string? Navigate(string serverId, int delta)
    {
        if (!_history.TryGetValue(serverId, out var history) || history.Count == 0) return null;
        // A server with history but no cursor starts past the end.
        int cursor = _pos.TryGetValue(serverId, out var saved) ? saved : history.Count;
        // The cursor is clamped to the range 0 to Count; with three entries, a cursor at 3 and a
        // step of -5 lands on 0.
        cursor = Math.Max(0, Math.Min(history.Count, cursor + delta));
        _pos[serverId] = cursor;
        return cursor >= history.Count ? "" : history[cursor];
    }

    /// <summary>Drops one server's history and cursor together.</summary>
    public void Remove(string serverId) { _history.Remove(serverId); _pos.Remove(serverId); }
}
