/*
 * Adapts the core application controller and hosting supervisor to the remote backend interface.
 * Poll takes a snapshot of each server's supervisor status, running state and process metrics. It
 * passes each snapshot through the poller's diff methods, raises an event for each result, and
 * then starts a background player-count query. Request methods such as Start, GetConfig and
 * SendConsoleCommand forward to the controller, the supervisor or injected delegates, and return
 * plain strings, tuples or JSON. Event-log appends are forwarded as log events from construction
 * until Dispose unsubscribes.
 */
using System.Linq;
using Fenrania.Core.App;
using Fenrania.Core.Config;
using Fenrania.Core.Query;
using Fenrania.Core.Models;
using Fenrania.Core.Process;

namespace Fenrania.Remote;

public sealed class CoreSupervisorBackend : ISupervisorBackend, System.IDisposable
{
    private readonly AppController _controller;
    private readonly HostingSupervisor _supervisor;
    private readonly EventLog _events;
    private readonly ConfigSchemaRegistry _schemas = new();
    private readonly SupervisorPoller _poller = new();
    private readonly IUdpQuery _udp;
    private readonly IHttpGet _http;
    private readonly PlayerCountResolver _players = new();
    /// <summary>
    /// Guard flag for PollPlayerCountsAsync: 1 while a player-count pass is running and 0
    /// otherwise. It is changed only through Interlocked, so concurrent Poll calls see a consistent
    /// value.
    /// </summary>
    private int _playerPollBusy;
    /// <summary>
    /// Optional overrides for starting and stopping a server; when one is null, Start or Stop calls
    /// the controller directly.
    /// </summary>
    private readonly System.Action<string>? _startCommand;
    private readonly System.Action<string>? _stopCommand;
    /// <summary>
    /// Supplies the LAN and public addresses placed in each ServerInfo; when it is absent, both
    /// addresses are empty strings.
    /// </summary>
    private readonly System.Func<(string Lan, string Public)>? _netInfo;
    private readonly System.Func<string, (string IconUrl, string HeroUrl)>? _artResolver;

    public CoreSupervisorBackend(AppController controller, HostingSupervisor supervisor, EventLog events, IUdpQuery? udp = null, IHttpGet? http = null, System.Action<string>? startCommand = null, System.Action<string>? stopCommand = null, System.Func<(string Lan, string Public)>? netInfo = null, System.Func<string, (string IconUrl, string HeroUrl)>? artResolver = null)
    {
        _controller = controller;
        _supervisor = supervisor;
        _events = events;
        // Default UDP and HTTP query clients are created only when none are injected.
        _udp = udp ?? new UdpQuery();
        _http = http ?? new HttpGet();
        _startCommand = startCommand;
        _stopCommand = stopCommand;
        _netInfo = netInfo;
        _artResolver = artResolver;
        // Subscribing here means log events flow from construction onward; Dispose removes this
        // handler.
        _events.Appended += OnEventLogAppended;
    }

    public event System.Action<StatusEvent>? OnStatus;
    public event System.Action<StateEvent>? OnServerState;
    public event System.Action<PlayerCountEvent>? OnPlayerCount;
    public event System.Action<LogEvent>? OnLog;
    public event System.Action<ServerMetricsEvent>? OnServerMetrics;

    public void Poll()
    {
        // Consumes any resync request raised by ListServers before this pass's diffs run.
        _poller.ConsumeResyncRequest();

        var servers = _controller.ListServers();
        // The server list is fetched once and reused for status, state and metrics, so all three
        // snapshots cover the same entries.
        var current = servers.Select(e =>
        {
            var st = _supervisor.StatusOf(e.Id);
            return new StatusEvent(e.Id, st.Managed, st.Faulted, st.CrashCount, st.SecondsUntilRestart);
        }).ToList();
        // Only events returned by the poller's diff are raised, not the full snapshot.
        foreach (var ev in _poller.DiffStatus(current)) OnStatus?.Invoke(ev);

        var currentStates = servers.Select(e => new StateEvent(e.Id, _controller.IsServerRunning(e.Id))).ToList();
        foreach (var ev in _poller.DiffState(currentStates)) OnServerState?.Invoke(ev);

        var currentMetrics = new System.Collections.Generic.List<ServerMetricsEvent>();
        // A server without a running handle gets no metrics entry, so a stopped server adds
        // nothing to this snapshot.
        foreach (var e in servers)
        {
            var handle = _controller.RunningHandle(e.Id);
            if (handle is not null) currentMetrics.Add(new ServerMetricsEvent(e.Id, handle.CpuPercent, handle.WorkingSetBytes));
        }
        foreach (var ev in _poller.DiffServerMetrics(currentMetrics)) OnServerMetrics?.Invoke(ev);

        // Started without awaiting so Poll returns at once; the method catches its own exceptions,
        // so the discarded task does not surface errors.
        _ = PollPlayerCountsAsync();
    }

    private async System.Threading.Tasks.Task PollPlayerCountsAsync()
    {
        // Atomically sets the flag and reads its old value. If an earlier pass still holds it (old
        // value 1), this call returns at once, so slow queries never stack up across Poll ticks.
        if (System.Threading.Interlocked.Exchange(ref _playerPollBusy, 1) == 1) return;
        try
        {
            // The server list is re-read here because this pass runs later than Poll, and only
            // running servers are queried.
            var running = _controller.ListServers()
                .Where(e => _controller.IsServerRunning(e.Id))
                .ToList();

            var events = new System.Collections.Generic.List<PlayerCountEvent>(running.Count);
            foreach (var e in running)
            {
                var profile = _controller.CatalogProfileFor(e.Id);
                PlayerQueryResult queryResult;
                // One server's failed query leaves out only its own count, not the whole batch.
                try
                {
                    // Each query runs on the thread pool against the loopback address, and the
                    // loop awaits the servers one after another.
                    queryResult = await System.Threading.Tasks.Task.Run(
                        () => _players.ResolveAsync(e, profile, "127.0.0.1", _udp, _http));
                }
                catch { continue; }
                // A result with no Count gives null Current and Max, which the protocol mapping
                // later turns into 0.
                events.Add(new PlayerCountEvent(
                    e.Id,
                    queryResult.Count?.Current,
                    queryResult.Count?.Max,
                    queryResult.Source.ToString()));
            }

            foreach (var ev in _poller.DiffPlayerCount(events)) OnPlayerCount?.Invoke(ev);
        }
        catch { }
        finally { System.Threading.Interlocked.Exchange(ref _playerPollBusy, 0); }
    }

    public System.Collections.Generic.IReadOnlyList<ServerInfo> ListServers()
    {
        // Flags a resync, so the next Poll consumes it after a client has fetched the full list.
        _poller.RequestResync();
        return _controller.ListServers().Select(BuildServerInfo).ToList();
    }

    private ServerInfo BuildServerInfo(ServerEntry e)
    {
        var profile = _controller.CatalogProfileFor(e.Id);
        // A null resolved port becomes 0.
        var port = ConnectionInfo.ResolvePort(e, profile) ?? 0;
        var vs = SafeVersionStatus(e.Id);
        var handle = _controller.RunningHandle(e.Id);
        // Is 0 when the server has no running handle or the handle has no start time.
        var startedAtUnixMs = handle?.StartedAtUtc?.ToUnixTimeMilliseconds() ?? 0L;
        // Address and art lookups fall back to empty strings when no delegate was supplied, and
        // null parts are replaced again below.
        var (lan, pub) = _netInfo?.Invoke() ?? ("", "");
        var (iconUrl, heroUrl) = _artResolver?.Invoke(e.Id) ?? ("", "");
        return new ServerInfo(
            e.Id, GameNameFor(e), e.Name, _controller.IsInstalled(e.Id), _controller.IsServerRunning(e.Id),
            lan ?? "", pub ?? "", e.DnsOverride ?? "",
            port,
            vs.Installed, vs.Latest, vs.UpdateAvailable,
            startedAtUnixMs,
            profile?.IconAppId ?? 0,
            iconUrl ?? "", heroUrl ?? "",
            SafeConsoleCapability(e.Id));
    }

    /// <summary>
    /// Returns the capability enum's name, or an empty string if the lookup throws; the dispatcher
    /// maps an empty or unknown name to Unspecified.
    /// </summary>
    private string SafeConsoleCapability(string id)
    {
        try { return _controller.ConsoleTargetFor(id).Capability.ToString(); }
        catch { return ""; }
    }

    /// <summary>
    /// Any failure, and any null version string, degrades to empty strings and no update, so one
    /// broken lookup does not fail the whole server list.
    /// </summary>
    private (string Installed, string Latest, bool UpdateAvailable) SafeVersionStatus(string id)
    {
        try
        {
            var vs = _controller.GetVersionStatus(id);
            return (vs.Installed ?? "", vs.Latest ?? "", vs.UpdateAvailable);
        }
        catch { return ("", "", false); }
    }

    /// <summary>
    /// Prefers the catalog profile's name and falls back to the entry's own name when there is no
    /// profile or the lookup throws.
    /// </summary>
    private string GameNameFor(ServerEntry e)
    {
        try { return _controller.CatalogProfileFor(e.Id)?.Name ?? e.Name; }
        catch { return e.Name; }
    }

    public void Start(string id)
    {
        // An injected start command takes precedence over launching through the controller.
        if (_startCommand is not null) _startCommand(id);
        else _controller.LaunchServer(id);
    }
    public void Stop(string id)
    {
        if (_stopCommand is not null) _stopCommand(id);
        else _controller.StopServer(id);
    }
    public void SetManaged(string id, bool managed) => _supervisor.SetManaged(id, managed);

    /// <summary>
    /// Returns "{}" for an unknown id or for an entry without a schema. Otherwise it serializes the
    /// path, the format name and the fields, using the lower-case property names of the anonymous
    /// types.
    /// </summary>
    public string GetConfigSchema(string id)
    {
        var entry = FindEntry(id);
        if (entry is null) return "{}";
        var schema = _schemas.SchemaFor(entry);
        if (schema is null) return "{}";

        var form = new
        {
            relativePath = schema.RelativePath,
            format = schema.Format.ToString(),
            fields = schema.Fields.Select(f => new
            {
                label = f.Label,
                key = f.Key,
                type = f.Type.ToString(),
                choices = f.Choices
            })
        };
        return System.Text.Json.JsonSerializer.Serialize(form);
    }

    public string GetConfig(string id)
    {
        var view = _controller.GetConfig(id);
        var values = new System.Collections.Generic.Dictionary<string, string>();
        // Form values are written first and AllSettings only fills keys that are missing, so the
        // form wins: form maxPlayers=10 with AllSettings maxPlayers=8 yields 10.
        if (view.Form is not null)
            foreach (var fv in view.Form.Fields)
                values[fv.Field.Key] = fv.Value;
        if (view.AllSettings is not null)
            foreach (var fv in view.AllSettings.Fields)
                values.TryAdd(fv.Field.Key, fv.Value);
        // The raw file text travels under the reserved key "__raw__" alongside the field values.
        if (view.Raw is not null)
            values["__raw__"] = view.Raw.Text;
        return System.Text.Json.JsonSerializer.Serialize(values);
    }

    public void SetConfig(string id, string valuesJson)
    {
        // A JSON literal null yields an empty dictionary; malformed JSON throws from the
        // deserializer, and the dispatcher reports that as a failed Ack.
        var values = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(valuesJson)
                   ?? new System.Collections.Generic.Dictionary<string, string>();
        // The save reuses the entry's current Args, or an empty string when the id matches no
        // server.
        var args = FindEntry(id)?.Args ?? "";
        _controller.SaveConfig(id, new ConfigSaveRequest(args, values));
    }

    /// <summary>
    /// Linear search of a freshly fetched list; returns null when no entry has this exact id.
    /// </summary>
    private Fenrania.Core.Models.ServerEntry? FindEntry(string id)
        => _controller.ListServers().FirstOrDefault(s => s.Id == id);

    public ConsoleSendResult SendConsoleCommand(string id, string text)
    {
        // Blocks the calling thread until the async send completes; the command is tagged with
        // source "web".
        var r = _controller.SendConsoleCommandAsync(id, text, source: "web").GetAwaiter().GetResult();
        return new ConsoleSendResult(r.Text, r.Ok, r.Error);
    }

    public (bool Ok, string Message) EnableRcon(string id)
    {
        var r = _controller.EnableRcon(id);
        return (r.Ok, r.Message);
    }

    public void SetConsoleToken(string id, string token)
        => _controller.SetConsoleToken(id, token);
    private void OnEventLogAppended(string serverId)
    {
        // Reads the server's whole event list but forwards only its last entry; an empty list
        // raises nothing.
        var events = _events.Read(serverId);
        if (events.Count == 0) return;
        var latest = events[events.Count - 1];
        // The stored timestamp gets a zero offset, so it is treated as UTC.
        OnLog?.Invoke(new LogEvent(serverId, new System.DateTimeOffset(latest.TimestampUtc, System.TimeSpan.Zero),
                                   LevelFor(latest.Kind), latest.Message));
    }

    /// <summary>
    /// Produces the level strings that the dispatcher's ToLogLevel understands; every other kind
    /// becomes INFO.
    /// </summary>
    private static string LevelFor(ServerEventKind kind) => kind switch
    {
        ServerEventKind.Crashed => "ERROR",
        ServerEventKind.Faulted => "WARN",
        _ => "INFO"
    };

    /// <summary>
    /// Detaches from the event log so that it stops invoking this instance.
    /// </summary>
    public void Dispose() => _events.Appended -= OnEventLogAppended;
}
