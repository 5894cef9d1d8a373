using System.Net.WebSockets;
using Fenrania.Protocol;

namespace Fenrania.Remote;

/// <summary>
/// The server side of the relay link — it dials OUT to the relay (a public WebSocket URL), so it
/// works from behind NAT with no port-forwarding. It registers, then the lifecycle loop serves
/// the relay's command frames against the local <see cref="ISupervisorBackend"/>
/// (<see cref="FrameDispatcher"/>) and pushes the server's events back up. Heartbeats run on a
/// timer; on any drop it backs off and reconnects forever until cancelled.
///
/// Single-writer: every outbound frame goes through <see cref="SendAsync"/>, serialized by a
/// gate, because WebSockets can't have two sends in flight. Frames are buffered whole and sent as
/// one message.
/// </summary>
public sealed class RelayConnection : IDisposable
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private readonly Func<Uri> _relayUriFactory;
    private readonly string _deviceId;
    private readonly string _machineName;
    private readonly ISupervisorBackend _backend;
    private readonly Func<ClientWebSocket> _socketFactory;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private ClientWebSocket? _socket;
    private long _seq;
    private SyncPhase _phase = SyncState.Initial;
    private int _polling; // single-flight guard for the local backend poll timer

    public SyncPhase Phase => _phase;
    public event Action<SyncPhase>? PhaseChanged;

    // Typed so they can be unsubscribed in Dispose.
    private readonly Action<StatusEvent> _onStatus;
    private readonly Action<PlayerCountEvent> _onPlayerCount;
    private readonly Action<LogEvent> _onLog;
    private readonly Action<StateEvent> _onServerState;
    private readonly Action<ServerMetricsEvent> _onServerMetrics;

    public RelayConnection(Func<Uri> relayUriFactory, string deviceId, string machineName,
        ISupervisorBackend backend, Func<ClientWebSocket>? socketFactory = null)
    {
        _relayUriFactory = relayUriFactory;
        _deviceId = deviceId;
        _machineName = machineName;
        _backend = backend;
        _socketFactory = socketFactory ?? (() => new ClientWebSocket());
        // Handlers are wired before any connection exists; events raised while disconnected are
        // dropped by SendAsync's open check.
        _onStatus = e => FireAndForget(SendAsync(FrameDispatcher.ToFrame(e)));
        _onPlayerCount = e => FireAndForget(SendAsync(FrameDispatcher.ToFrame(e)));
        _backend.OnStatus += _onStatus;
        _backend.OnPlayerCount += _onPlayerCount;

        _onLog = e => FireAndForget(SendAsync(FrameDispatcher.ToFrame(e)));
        _onServerState = e => FireAndForget(SendAsync(FrameDispatcher.ToFrame(e)));
        _onServerMetrics = e => FireAndForget(SendAsync(FrameDispatcher.ToFrame(e)));
        _backend.OnLog += _onLog;
        _backend.OnServerState += _onServerState;
        _backend.OnServerMetrics += _onServerMetrics;
    }

    /// <summary>
    /// Runs forever: connect, serve until dropped, wait, repeat — until cancelled.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ConnectAndServeAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // Any network/protocol error ends this session; fall through to reconnect.
                Transition(SyncTrigger.Dropped);
            }

            // Cancellation can also end a session without throwing (serve-loop condition), so it
            // is rechecked here.
            if (ct.IsCancellationRequested) break;
            Transition(SyncTrigger.Reconnect);
            // A fixed 5 s pause between attempts; cancelling during it exits instead of
            // reconnecting.
            try { await Task.Delay(ReconnectDelay, ct); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task ConnectAndServeAsync(CancellationToken ct)
    {
        Transition(SyncTrigger.Connect);
        // The previous attempt's socket is done with; disposing it frees its native resources.
        _socket?.Dispose();
        _socket = _socketFactory();
        await _socket.ConnectAsync(_relayUriFactory(), ct);

        // Register, and require a Welcome before we start serving.
        await SendAsync(Handshake.BuildHello(_deviceId, _machineName, null));
        // The first frame received must be a Welcome; a Close (null) or any other frame throws,
        // and RunAsync treats that as a drop.
        Frame? welcome = await ReceiveFrameAsync(ct);
        if (welcome is null || !Handshake.IsWelcome(welcome))
            throw new InvalidOperationException("Relay did not answer Hello with a Welcome.");
        Transition(SyncTrigger.Registered);

        // First heartbeat after 15 s; both timers are disposed when this method exits, even by
        // exception, so stale sessions stop ticking.
        using var heartbeat = new Timer(_ => FireAndForget(SendHeartbeatAsync()),
            null, HeartbeatInterval, HeartbeatInterval);

        // Mirror the local supervisor's status into pushes: the backend raises OnStatus/
        // OnPlayerCount when it observes a status transition. A timer drives Poll() so a
        // change (e.g. started externally) is detected without waiting for a client to ask.
        // Single-flight guard: overlapping polls are dropped.
        using var poll = new Timer(_ =>
        {
            // If the previous Poll is still running, this tick is skipped rather than queued.
            if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0) return;
            try { _backend.Poll(); }
            catch { /* non-fatal */ }
            finally { Interlocked.Exchange(ref _polling, 0); }
        }, null, PollInterval, PollInterval);

        while (_socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            Frame? command = await ReceiveFrameAsync(ct);
            // Null means the relay sent Close; end the session normally.
            if (command is null) break;

            foreach (Frame reply in FrameDispatcher.Handle(command, _backend))
                await SendAsync(reply);
        }

        // Only reached on a clean end; error exits are marked Dropped by RunAsync's catch.
        Transition(SyncTrigger.Dropped);
    }

    private Task SendHeartbeatAsync() =>
        SendAsync(new Frame { Heartbeat = new Heartbeat { TsUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() } });

    /// <summary>
    /// Serializes and sends one frame, serialized behind a gate (single-writer). Fire-and-forget
    /// from event subscribers, so a send on a dropped socket just no-ops.
    /// </summary>
    private async Task SendAsync(Frame frame)
    {
        // Snapshot the field so a reconnect replacing _socket mid-send can't switch sockets
        // between check and send.
        var socket = _socket;
        if (socket is null || socket.State != WebSocketState.Open) return;

        // Seq is taken before the gate, so concurrent senders can put frames on the wire out of
        // Seq order; it is never reset across reconnects.
        frame.Seq = (ulong)Interlocked.Increment(ref _seq);
        using var ms = new MemoryStream();
        Framing.WriteFrame(ms, frame);

        // Only the socket write is gated; serialization above runs concurrently.
        await _sendGate.WaitAsync();
        try
        {
            // Not tied to the run token, so a started send completes or faults on its own.
            await socket.SendAsync(new ArraySegment<byte>(ms.ToArray()), WebSocketMessageType.Binary,
                endOfMessage: true, CancellationToken.None);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Receives whole frames from the socket. Returns null on a clean close.
    /// </summary>
    private async Task<Frame?> ReceiveFrameAsync(CancellationToken ct)
    {
        ClientWebSocket socket = _socket ?? throw new InvalidOperationException("Not connected.");
        var buffer = new byte[8192];

        using var ms = new MemoryStream();
        while (true)
        {
            // Messages larger than the buffer arrive in several reads and are concatenated until
            // EndOfMessage.
            var r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) break;
        }

        ms.Position = 0;
        return Framing.ReadFrame(ms);
    }

    private void Transition(SyncTrigger trigger)
    {
        SyncPhase next = SyncState.Reduce(_phase, trigger);
        // PhaseChanged fires only on an actual change, on whichever thread triggered it.
        if (next == _phase) return; // no change
        _phase = next;
        PhaseChanged?.Invoke(_phase);
    }

    /// <summary>
    /// Observing the fault keeps it from surfacing as an unobserved task exception.
    /// </summary>
    private static void FireAndForget(Task task) => task.ContinueWith(
        static t => { /* swallow: a push failure shouldn't kill the dispatch loop */ },
        TaskContinuationOptions.OnlyOnFaulted);

    public void Dispose()
    {
        _backend.OnStatus -= _onStatus;
        _backend.OnPlayerCount -= _onPlayerCount;
        _backend.OnLog -= _onLog;
        _backend.OnServerState -= _onServerState;
        _backend.OnServerMetrics -= _onServerMetrics;
        _socket?.Dispose();
        _sendGate.Dispose();
    }
}
