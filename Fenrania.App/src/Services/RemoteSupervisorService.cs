using Fenrania.Core.Account;
using Fenrania.Core.App;
using Fenrania.Core.Process;
using Fenrania.Remote;

namespace Fenrania.App.Services;

/// <summary>
/// Remote control through the relay: the agent (a <see cref="CoreSupervisorBackend"/> behind a
/// <see cref="RelayConnection"/>) dials out to the relay named in platform.json and serves this machine's servers to
/// the controllers there. The UI starts and stops it; <see cref="Phase"/> tells how the link stands.
/// Partial: the constructor that takes the WinUI-bound AccountService is in RemoteSupervisorService.Account.cs, so
/// this part builds without WinUI.
/// </summary>
public sealed partial class RemoteSupervisorService
{
    private readonly AppController _controller;
    private readonly HostingSupervisor _supervisor;
    private readonly EventLog _events;
    private readonly Func<EntitlementGate> _gate;
    private readonly string _relayUrl;
    private readonly string _appData;
    private CoreSupervisorBackend? _backend;
    private RelayConnection? _relay;
    private CancellationTokenSource? _cts;
    private Task _run = Task.CompletedTask;

    internal RemoteSupervisorService(AppController controller, HostingSupervisor supervisor, EventLog events,
        Func<EntitlementGate> gate, string relayUrl, string appData)
    {
        _controller = controller;
        _supervisor = supervisor;
        _events = events;
        _gate = gate;
        _relayUrl = relayUrl;
        _appData = appData;
    }

    /// <summary>Where the link to the relay stands; Offline while stopped or with no relay configured.</summary>
    public SyncPhase Phase => _relay?.Phase ?? SyncState.Initial;

    /// <summary>Connects to the relay and keeps reconnecting until <see cref="Stop"/>. Without a relay URL it stays off.</summary>
    public void Start()
    {
        if (_relay is not null || string.IsNullOrWhiteSpace(_relayUrl)) return;
        _backend = new CoreSupervisorBackend(_controller, _supervisor, _events,
            startCommand: StartServer, stopCommand: StopServer, artResolver: id => _controller.RemoteArtFor(id));
        _relay = new RelayConnection(() => new Uri(_relayUrl), RemoteIdentity.DeviceId(_appData),
            RemoteIdentity.MachineName, _backend);
        _cts = new CancellationTokenSource();
        var relay = _relay;
        var ct = _cts.Token;
        _run = Task.Run(() => relay.RunAsync(ct));
    }

    /// <summary>Drops the link and waits briefly for the relay loop to end.</summary>
    public void Stop()
    {
        if (_relay is null) return;
        _cts!.Cancel();
        try { _run.Wait(TimeSpan.FromSeconds(5)); } catch { /* the loop ends on cancellation either way */ }
        _relay.Dispose();
        _backend!.Dispose();
        _cts.Dispose();
        (_relay, _backend, _cts) = (null, null, null);
    }

    /// <summary>
    /// A remote start keeps the plan's one-server-at-a-time rule the UI's Launch keeps; it can't ask to swap, so it
    /// is refused. The start and an unexpected exit go to the event log and the supervisor as the UI's launch does.
    /// </summary>
    private void StartServer(string id)
    {
        // An unknown id is answered as such, not as a plan refusal while another server runs.
        var servers = _controller.ListServers();
        if (servers.All(s => s.Id != id)) throw new InvalidOperationException($"No server with id '{id}'.");
        var running = servers.Where(s => _controller.IsServerRunning(s.Id)).Select(s => s.Id).ToList();
        if (_gate().EvaluateStart(running, id) is StartDecision.ConfirmSwap swap)
            throw new InvalidOperationException(
                $"Your plan runs one server at a time; stop {string.Join(", ", swap.RunningIds)} first.");
        _supervisor.ClearExpectedStop(id);
        IServerHandle handle;
        try { handle = _controller.LaunchServer(id); }
        catch { _supervisor.NotifyExited(id); throw; }
        handle.Exited += () =>
        {
            var expected = _supervisor.WasExpectedStop(id);
            _supervisor.NotifyExited(id);
            if (!expected) _events.Append(id, ServerEventKind.Crashed, "Server exited unexpectedly (crash)");
        };
        _events.Append(id, ServerEventKind.Started, "Started remotely");
    }

    /// <summary>As the UI's stop: expected (no crash), and a managed server leaves the supervisor so it stays stopped.</summary>
    private void StopServer(string id)
    {
        _supervisor.NotifyExpectedStop(id);
        var wasManaged = _supervisor.IsManaged(id);
        if (wasManaged) _supervisor.SetManaged(id, false);
        _controller.StopServer(id);
        _events.Append(id, ServerEventKind.Stopped,
            wasManaged ? "Stopped remotely (turned off the supervisor)" : "Stopped remotely");
    }
}
