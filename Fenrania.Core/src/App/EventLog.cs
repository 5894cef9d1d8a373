using System.Text.Json;
using Fenrania.Core.Json;

namespace Fenrania.Core.App;

/// <summary>What kind of thing happened to a server (or to the host).</summary>
public enum ServerEventKind
{
    Started, Stopped, Crashed, Faulted, Reattached, Supervisor, Update, Backup,
    ConsoleCommand, Broadcast, Players, Note, Error, Offline, Online,
}

/// <summary>One line of a server's (or the host's) event log.</summary>
public sealed record ServerEvent(DateTime TimestampUtc, ServerEventKind Kind, string Message);

/// <summary>
/// Per-server event history plus a host timeline, kept as JSON lines under
/// <c>&lt;dataDir&gt;/events</c> so it survives restarts of the app.
/// </summary>
public sealed class EventLog
{
    private const string HostFile = "host.events";
    private readonly string _dir;
    private readonly object _gate = new();

    public EventLog(string dataDir) => _dir = Path.Combine(dataDir, "events");

    /// <summary>Raised after each server append with the server's id, so views and the remote link can refresh.</summary>
    public event Action<string>? Appended;

    /// <summary>Appends to a server's log; a timestamp is given only when backfilling a past event.</summary>
    public void Append(string serverId, ServerEventKind kind, string message, DateTime? timestampUtc = null)
    {
        Write(serverId + ".events", new ServerEvent(timestampUtc ?? DateTime.UtcNow, kind, message));
        Appended?.Invoke(serverId);
    }

    /// <summary>Appends to the host timeline (app and machine lifecycle, account notices).</summary>
    public void AppendHost(ServerEventKind kind, string message, DateTime? timestampUtc = null)
        => Write(HostFile, new ServerEvent(timestampUtc ?? DateTime.UtcNow, kind, message));

    /// <summary>A server's events, oldest first (backfilled events sort into place).</summary>
    public IReadOnlyList<ServerEvent> Read(string serverId) => ReadFile(serverId + ".events");

    public IReadOnlyList<ServerEvent> ReadHost() => ReadFile(HostFile);

    public void Clear(string serverId)
    {
        var path = Path.Combine(_dir, serverId + ".events");
        lock (_gate) if (File.Exists(path)) File.Delete(path);
    }

    private void Write(string file, ServerEvent ev)
    {
        // One compact JSON object per line, so an append never rewrites the history.
        var line = JsonSerializer.Serialize(ev, Compact) + "\n";
        lock (_gate)
        {
            Directory.CreateDirectory(_dir);
            File.AppendAllText(Path.Combine(_dir, file), line);
        }
    }

    private IReadOnlyList<ServerEvent> ReadFile(string file)
    {
        var path = Path.Combine(_dir, file);
        string[] lines;
        lock (_gate) lines = File.Exists(path) ? File.ReadAllLines(path) : [];
        // A torn last line (the app died mid-write) is skipped rather than failing the whole log.
        var events = new List<ServerEvent>(lines.Length);
        foreach (var line in lines)
        {
            try { if (JsonSerializer.Deserialize<ServerEvent>(line, Compact) is { } e) events.Add(e); }
            catch (JsonException) { }
        }
        return events.OrderBy(e => e.TimestampUtc).ToList();
    }

    private static readonly JsonSerializerOptions Compact = new(JsonDefaults.Options) { WriteIndented = false };
}
