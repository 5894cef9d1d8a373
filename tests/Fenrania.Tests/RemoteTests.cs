/*
 * Tests that a controller connection, joined through RelayStandIn, drives the app's servers by way
 * of RemoteSupervisorService. xUnit builds a fresh instance per test, so each test gets its own
 * Composed app holding two store entries, an agent started and awaited until its phase is Synced,
 * and a connected RelayClient. A request is a Frame stamped with a seq, and the agent's reply
 * carries that value back in InReplyTo, so AskAsync awaits only its own reply while unsolicited
 * frames queue as pushes. The agent reads the entitlement gate through a lambda over _gate, so a
 * test changes plan by assigning the field before it asks.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.WebSockets;
using Fenrania.App.Services;
using Fenrania.Core.Account;
using Fenrania.Core.App;
using Fenrania.Core.Models;
using Fenrania.Protocol;
using Fenrania.Remote;
using Fenrania.Stubs.Relay;
using Xunit;

namespace Fenrania.Tests;

/// <summary>
/// Remote control through the relay stand-in: the app's RemoteSupervisorService runs the agent against an
/// AppController joined as Composition.cs joins it, and a controller connection drives it through the relay.
/// </summary>
public sealed class RemoteTests : IAsyncLifetime
{
    /// <summary>
    /// All four caps are on and enforcement is on. Free, below, takes EffectiveCaps.Free, and under
    /// it a second start is refused with "one server at a time".
    /// </summary>
    private static readonly EntitlementGate Unlimited = new(
        new EntitlementSnapshot(new EffectiveCaps(true, true, true, true), EntitlementSource.Local, null, false), enforce: true);
    private static readonly EntitlementGate Free = new(
        new EntitlementSnapshot(EffectiveCaps.Free, EntitlementSource.None, null, false), enforce: true);

    private readonly Composed _app = new();
    private readonly StandInInstall _install = new();
    private readonly RelayStandIn _relay = new(StandIns.FreePort(SocketType.Stream, ProtocolType.Tcp));
    private RemoteSupervisorService _agent = null!;
    private RelayClient _client = null!;
    /// <summary>
    /// Starts as Unlimited for each test. The agent gets () =&gt; _gate rather than the value, so a
    /// later assignment is what it sees on its next read.
    /// </summary>
    private EntitlementGate _gate = Unlimited;

    public RemoteTests()
    {
        // Both entries are in the store before the agent starts. The listing test expects exactly
        // these two names, and the reconnect test expects a count of 2.
        _app.Store.Upsert(_install.Entry("s1"));
        _app.Store.Upsert(_install.Entry("s2"));
    }

    public async Task InitializeAsync()
    {
        _agent = new RemoteSupervisorService(_app.Controller, _app.Supervisor, _app.Controller.EventLog, () => _gate,
            _relay.AgentUri.ToString(), _app.DataDir);
        _agent.Start();
        // Waiting for Synced before the controller connects means the first ask finds the agent
        // already joined to the relay.
        RunWait.Until(() => _agent.Phase == SyncPhase.Synced);
        _client = await RelayClient.ConnectAsync(_relay.ControllerUri);
    }

    public async Task DisposeAsync()
    {
        // Teardown runs in reverse of setup: the agent and the client let go of the relay before
        // the relay, the app and the install are disposed.
        _agent.Stop();
        await _client.DisposeAsync();
        await _relay.DisposeAsync();
        _app.Dispose();
        _install.Dispose();
    }

    [Fact]
    public async Task A_controller_lists_the_servers_of_the_store()
    {
        var list = (await _client.AskAsync(new Frame { ListServers = new ListServers() })).ServerList;

        // Order() sorts the names, so the assertion does not depend on the order the store or
        // agent lists them in.
        Assert.Equal(["Stand-in s1", "Stand-in s2"], list.Servers.Select(s => s.Name).Order());
        Assert.All(list.Servers, s => Assert.False(s.Running));
    }

    [Fact]
    public async Task A_controller_starts_and_stops_a_server_and_a_Free_plan_refuses_a_second_running_server()
    {
        // Assigned after the agent has started; the refusal of s2 shows the agent reads the new
        // gate.
        _gate = Free;
        Assert.True((await _client.AskAsync(new Frame { StartServer = new StartServer { Id = "s1" } })).Ack.Ok);
        Assert.True(_app.Controller.IsServerRunning("s1"));

        // s1 is still running, so under Free this start breaks the one-server rule. The refusal
        // comes back as an Ack with Ok false and a message, not as an exception.
        var refused = (await _client.AskAsync(new Frame { StartServer = new StartServer { Id = "s2" } })).Ack;
        Assert.False(refused.Ok);
        Assert.Contains("one server at a time", refused.Message);
        Assert.False(_app.Controller.IsServerRunning("s2"));

        Assert.True((await _client.AskAsync(new Frame { StopServer = new StopServer { Id = "s1" } })).Ack.Ok);
        // The stop Ack may come back before the process has gone, so the test polls instead of
        // asserting at once.
        RunWait.Until(() => !_app.Controller.IsServerRunning("s1"));
    }

    [Fact]
    public async Task A_controller_reads_the_config_schema_saves_a_value_and_reads_it_back()
    {
        const int Terraria = 105600;   // a game whose config is a properties file
        _app.Store.Upsert(new ServerEntry { Id = "t1", Name = "Terraria", AppId = Terraria, InstallPath = Path.Combine(_app.Root, "t1") });
        // The install folder the entry points at is created by hand, since no install step runs
        // for it and the saved config is written under it.
        Directory.CreateDirectory(Path.Combine(_app.Root, "t1"));

        var schema = (await _client.AskAsync(new Frame { GetConfigSchema = new GetConfigSchema { Id = "t1" } })).ConfigSchema;
        // ValuesJson is a JSON object of string values. GetConfig returns the same shape, which is
        // read back as Dictionary<string, string>.
        var saved = (await _client.AskAsync(new Frame { SetConfig = new SetConfig { Id = "t1", ValuesJson = """{"maxplayers":"12"}""" } })).Ack;
        var values = (await _client.AskAsync(new Frame { GetConfig = new GetConfig { Id = "t1" } })).Config;

        Assert.Contains("\"maxplayers\"", schema.SchemaJson);
        Assert.True(saved.Ok, saved.Message);
        Assert.Equal("12", System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(values.ValuesJson)!["maxplayers"]);
    }

    [Fact]
    public async Task A_controller_enables_rcon_then_a_console_command_gets_its_reply()
    {
        // First throws if the catalog holds no game with that transport and both RCON keys.
        var game = _app.Catalog.All.First(g => g.ConsoleTransport == "source-rcon" && g.RconEnableKey is not null && g.RconPasswordKey is not null);
        // The with-copy keeps the StandInInstall entry but swaps in the chosen game's AppId, a
        // fresh install path and the install's executable, so launching runs the StandInInstall
        // program under that game's rules.
        var entry = _install.Entry("r1") with { AppId = game.AppId, InstallPath = Path.Combine(_app.Root, "r1"),
            ServerExe = _install.Exe };
        // The settings file the game writes on its first run (Ark ships no template).
        var ini = Path.Combine(entry.InstallPath, "ShooterGame/Saved/Config/WindowsServer/GameUserSettings.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        // ServerPassword starts empty; EnableRcon is what writes usable RCON settings into this
        // file.
        File.WriteAllText(ini, "[ServerSettings]\nServerPassword=\nMaxPlayers=70\n");
        _app.Store.Upsert(entry);

        var enabled = (await _client.AskAsync(new Frame { EnableRcon = new EnableRcon { Id = "r1" } })).Ack;
        Assert.True(enabled.Ok, enabled.Message);
        // The stand-in takes its RCON settings on the command line from what the config now holds.
        var target = _app.Controller.ConsoleTargetFor("r1");
        _app.Store.Upsert(entry with { Args = $"--rcon-port {target.Port} --rcon-password {target.Password}" });
        Assert.True((await _client.AskAsync(new Frame { StartServer = new StartServer { Id = "r1" } })).Ack.Ok);
        // The command is sent only once the RCON port accepts TCP connections.
        StandIns.WaitForTcp(target.Port);

        var result = (await _client.AskAsync(new Frame { SendConsoleCommand = new SendConsoleCommand { Id = "r1", Text = "status" } })).ConsoleResult;

        Assert.True(result.Ok, result.Error);
        // The reply text is what the launched program answered for "status", returned in
        // ConsoleResult.Text.
        Assert.Equal("ran: status", result.Text);
    }

    [Fact]
    public async Task A_controller_receives_supervisor_state_and_log_events()
    {
        // Each ask is awaited, so the three requests reach the agent one after another in this
        // order.
        await _client.AskAsync(new Frame { ListServers = new ListServers() });
        await _client.AskAsync(new Frame { SetManaged = new SetManaged { Id = "s1", Managed = true } });
        await _client.AskAsync(new Frame { StartServer = new StartServer { Id = "s1" } });

        // WaitForPush searches the whole queue and never removes frames, so these three pushes can
        // arrive in any order relative to each other.
        _client.WaitForPush(f => f.SupervisorStatus is { Id: "s1", Managed: true });
        _client.WaitForPush(f => f.ServerStateChanged is { Id: "s1", Running: true });
        _client.WaitForPush(f => f.LogLine is { Id: "s1", Level: LogLevel.Info } l && l.Text == "Started remotely");
    }

    [Fact]
    public async Task When_the_relay_drops_the_agent_reconnects()
    {
        // Waiting first for the phase to leave Synced keeps the next wait from passing on the old
        // Synced before the drop took effect.
        await _relay.DropAgentAsync();
        RunWait.Until(() => _agent.Phase != SyncPhase.Synced);
        // Reconnecting gets 15 seconds; the listing that follows proves requests flow again.
        RunWait.Until(() => _agent.Phase == SyncPhase.Synced, seconds: 15);

        Assert.Equal(2, (await _client.AskAsync(new Frame { ListServers = new ListServers() })).ServerList.Servers.Count);

        // A retry that fails too keeps the link retrying, as RelayConnection's loop steps it, until it gives up.
        var phase = new[] { SyncTrigger.Dropped, SyncTrigger.Reconnect, SyncTrigger.Connect, SyncTrigger.Dropped, SyncTrigger.Reconnect }
            .Aggregate(SyncPhase.Synced, SyncState.Reduce);
        Assert.Equal(SyncPhase.Connecting, phase);
        Assert.Equal(SyncPhase.Offline, SyncState.Reduce(phase, SyncTrigger.GiveUp));
    }

    /// <summary>A controller's side of the relay: asks and awaits the reply paired by seq; keeps what is pushed.</summary>
    private sealed class RelayClient : IAsyncDisposable
    {
        private readonly ClientWebSocket _socket = new();
        /// <summary>
        /// One completion source per asked seq; the receive loop completes it when a frame with
        /// that InReplyTo arrives.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, TaskCompletionSource<Frame>> _waiting = new();
        private readonly ConcurrentQueue<Frame> _pushed = new();
        /// <summary>
        /// Starts at 0 and is incremented before use, so the first seq is 1. InReplyTo 0 can then
        /// mean "not a reply" in the receive loop.
        /// </summary>
        private long _seq;

        public static async Task<RelayClient> ConnectAsync(Uri uri)
        {
            var client = new RelayClient();
            await client._socket.ConnectAsync(uri, CancellationToken.None);
            // Left running unawaited until the socket closes or faults, filling _waiting results
            // and _pushed.
            _ = client.ReceiveLoopAsync();
            return client;
        }

        public async Task<Frame> AskAsync(Frame request)
        {
            request.Seq = (ulong)Interlocked.Increment(ref _seq);
            // The source is registered before the send, so a fast reply already finds it.
            // RunContinuationsAsynchronously keeps TrySetResult from running the awaiting test
            // code on the receive loop.
            var reply = _waiting.GetOrAdd(request.Seq, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));
            await RelayStandIn.SendAsync(_socket, request, null);
            // If no reply arrives within 15 seconds, WaitAsync throws TimeoutException.
            return await reply.Task.WaitAsync(TimeSpan.FromSeconds(15));
        }

        /// <summary>
        /// Polls the queue until some pushed frame matches. Since frames stay in the queue, several
        /// waits can match the same frame.
        /// </summary>
        public void WaitForPush(Func<Frame, bool> match) => RunWait.Until(() => _pushed.Any(match));

        private async Task ReceiveLoopAsync()
        {
            try
            {
                // A null frame ends the loop. A reply whose seq has no waiting entry falls through
                // to _pushed along with true pushes.
                while (await RelayStandIn.ReceiveAsync(_socket) is { } frame)
                    if (frame.InReplyTo != 0 && _waiting.TryGetValue(frame.InReplyTo, out var reply)) reply.TrySetResult(frame);
                    else _pushed.Enqueue(frame);
            }
            catch (WebSocketException) { }
            catch (ObjectDisposedException) { }
        }

        public ValueTask DisposeAsync()
        {
            // Abort skips the close handshake, which makes the pending receive fail and end the
            // loop.
            _socket.Abort();
            _socket.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
