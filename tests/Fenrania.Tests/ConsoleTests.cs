using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Fenrania.Core.App;
using Fenrania.Core.Console;
using Fenrania.Core.Models;
using Fenrania.Core.Query;
using Xunit;

namespace Fenrania.Tests;

/// <summary>Console commands through AppController as Composition.cs joins it, to the game-server stand-in, then the
/// rules the consoles rest on: RCON clients' replies and refusals, and RCON provisioning; and the player count query.</summary>
public sealed class ConsoleTests : IDisposable
{
    private readonly Composed _app = new();
    private readonly StandInInstall _server = new();

    public void Dispose()
    {
        _app.Dispose();
        _server.Dispose();
    }

    [Fact]
    public async Task Console_command_over_stdin_reaches_the_running_server()
    {
        var game = _app.Catalog.All.First(g => g.ConsoleTransport == "stdin");
        var lines = Launch(Register("stdin-server", game, ""));

        var result = await _app.Controller.SendConsoleCommandAsync("stdin-server", "players 2", "test");

        Assert.True(result.Ok, result.Error);
        RunWait.Until(() => lines.Any(l => l.Contains("players: 2/8")));
    }

    [Fact]
    public async Task Enabled_rcon_carries_a_console_command_and_its_reply()
    {
        var game = _app.Catalog.All.First(g => g.ConsoleTransport == "source-rcon" && g.RconEnableKey is not null && g.RconPasswordKey is not null);
        var entry = Register("rcon-server", game, "");
        // Ark ships no config template, so nothing is provisioned; the game writes this file on its first run.
        var ini = Path.Combine(entry.InstallPath, "ShooterGame/Saved/Config/WindowsServer/GameUserSettings.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        File.WriteAllText(ini, "[ServerSettings]\nServerPassword=\nMaxPlayers=70\n");

        var enabled = _app.Controller.EnableRcon(entry.Id);
        var target = _app.Controller.ConsoleTargetFor(entry.Id);
        Assert.True(enabled.Ok, enabled.Message);
        Assert.Equal(ConsoleCapabilityKind.Remote, target.Capability);
        // The stand-in takes its RCON settings on the command line from what the config now holds.
        Launch(Register(entry.Id, game, $"--rcon-port {target.Port} --rcon-password {target.Password}"));
        StandIns.WaitForTcp(target.Port);

        var result = await _app.Controller.SendConsoleCommandAsync(entry.Id, "status", "test");

        Assert.True(result.Ok, result.Error);
        Assert.Equal("ran: status", result.Text);
    }

    [Fact]
    public void A_console_token_turns_an_api_console_from_setup_to_remote()
    {
        var game = _app.Catalog.All.First(g => g.ConsoleTransport == "http-api" && string.IsNullOrEmpty(g.RconPasswordKey));
        var entry = Register("api-server", game, "");
        var before = _app.Controller.ConsoleTargetFor(entry.Id);

        _app.Controller.SetConsoleToken(entry.Id, "token-from-the-game");
        var after = _app.Controller.ConsoleTargetFor(entry.Id);

        Assert.Equal(ConsoleCapabilityKind.SetupTokenFromGame, before.Capability);
        Assert.Equal(ConsoleCapabilityKind.Remote, after.Capability);
        Assert.Equal("token-from-the-game", after.Password);
    }

    [Fact]
    public async Task Palworld_console_reaches_its_rest_api_once_enabled()
    {
        var game = _app.Catalog.All.First(g => g.ConsoleTransport == "http-api" && !string.IsNullOrEmpty(g.RconPasswordKey));
        var entry = Register("pal-server", game, "");
        var port = StandIns.FreePort(SocketType.Stream, ProtocolType.Tcp);
        // The settings file starts as a copy of the defaults Palworld ships beside its server.
        File.WriteAllText(Path.Combine(entry.InstallPath, "DefaultPalWorldSettings.ini"), "[/Script/Pal.PalGameWorldSettings]\n" +
            $"OptionSettings=(ServerName=\"Pal\",AdminPassword=\"\",RESTAPIEnabled=False,RESTAPIPort={port})\n");

        var enabled = _app.Controller.EnableRcon(entry.Id);
        var target = _app.Controller.ConsoleTargetFor(entry.Id);
        Assert.True(enabled.Ok, enabled.Message);
        Assert.Equal((ConsoleCapabilityKind.Remote, port), (target.Capability, target.Port));
        // Palworld's REST API in miniature (the stand-in has none): the player list, behind the admin password.
        using var api = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        api.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await api.GetContextAsync();
            var auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + target.Password));
            ctx.Response.StatusCode = ctx.Request.Url!.AbsolutePath == "/v1/api/players" && ctx.Request.Headers["Authorization"] == auth ? 200 : 401;
            ctx.Response.OutputStream.Write("{\"players\":[]}"u8);
            ctx.Response.Close();
        });

        var result = await _app.Controller.SendConsoleCommandAsync(entry.Id, "ShowPlayers", "test");

        Assert.True(result.Ok, result.Error);
        Assert.Equal("{\"players\":[]}", result.Text);
    }

    /// <summary>Adds a server of <paramref name="game"/> in its own folder, run by the stand-in.</summary>
    private ServerEntry Register(string id, GameProfile game, string args)
    {
        var entry = _server.Entry(id, args) with { AppId = game.AppId, Name = id, InstallPath = Path.Combine(_app.Root, id), ServerExe = _server.Exe };
        Directory.CreateDirectory(entry.InstallPath);
        _app.Controller.ConfirmAdd(entry);
        return entry;
    }

    private ConcurrentQueue<string> Launch(ServerEntry entry)
    {
        var lines = new ConcurrentQueue<string>();
        _app.Controller.LaunchServer(entry.Id).OutputLine += lines.Enqueue;
        RunWait.Until(() => lines.Any(l => l.Contains("Server started")));
        return lines;
    }

    [Fact]
    public async Task Player_count_comes_from_A2S_INFO()
    {
        var port = StandIns.FreePort(SocketType.Dgram, ProtocolType.Udp);
        using var server = StandIn.Start($"--query-port {port} --players 3 --max-players 10");
        StandIns.WaitForQuery(port);

        var result = await new PlayerCountResolver().ResolveAsync(new ServerEntry { Id = "q", AppId = 1, Args = $"-queryport {port}" },
            new GameProfile(), "127.0.0.1", new UdpQuery(), new HttpGet());

        Assert.Equal(new PlayerCount(3, 10), result.Count);
        Assert.Equal(PlayerCountSource.A2S, result.Source);
    }

    [Fact]
    public async Task Rcon_clients_report_a_rejected_password()
    {
        var port = StandIns.FreePort(SocketType.Stream, ProtocolType.Tcp);
        using var server = StandIn.Start($"--rcon-port {port} --rcon-password secret");
        StandIns.WaitForTcp(port);
        var source = await new SourceRconClient(new TcpConduit(), "127.0.0.1", port, "guess").SendAsync("stop");
        // A server that sends an empty response packet ahead of its auth reply.
        var emptyFirst = new FakeTcp(SourceRconPacket.Encode(1, 0, "").Concat(SourceRconPacket.Encode(-1, 2, "")).ToArray());
        var sourceEmptyFirst = await new SourceRconClient(emptyFirst, "127.0.0.1", 27015, "guess").SendAsync("stop");
        var battlEye = await new BattlEyeRconClient(new FakeBattlEye(loginOk: false), "127.0.0.1", 2306, "guess", new SystemClock())
            .SendAsync("players");

        Assert.False(source.Ok);
        Assert.Contains("rejected", source.Error);
        Assert.Contains("rejected", sourceEmptyFirst.Error);
        Assert.False(battlEye.Ok);
        Assert.Contains("rejected", battlEye.Error);
    }

    [Fact]
    public async Task Rcon_clients_join_multi_packet_replies_in_order()
    {
        // Source RCON: two reply packets and the sentinel's echo, coalesced and split across reads as TCP may.
        var auth = SourceRconPacket.Encode(1, 2, "");
        var reply = SourceRconPacket.Encode(2, 0, "first half, ").Concat(SourceRconPacket.Encode(2, 0, "second half"))
            .Concat(SourceRconPacket.Encode(3, 0, "")).ToArray();
        var tcp = new FakeTcp(auth, reply[..20], reply[20..]);
        var source = await new SourceRconClient(tcp, "127.0.0.1", 27015, "pw", TimeSpan.FromSeconds(2)).SendAsync("status");

        // BattlEye: a three-part reply arriving out of order, with a server message in between that must be acked.
        var udp = new FakeBattlEye(loginOk: true);
        var client = new BattlEyeRconClient(udp, "127.0.0.1", 2306, "pw", new SystemClock());
        var battlEye = await client.SendAsync("players");
        // A keepalive's reply still unread when the next command goes out belongs to neither.
        await client.KeepAliveAsync();
        var again = await client.SendAsync("players");
        // A reply that stops partway fails rather than passing what arrived.
        var cut = await new BattlEyeRconClient(new FakeBattlEye(loginOk: true, cutShort: true), "127.0.0.1", 2306, "pw", new SystemClock())
            .SendAsync("players");

        Assert.True(source.Ok, source.Error);
        Assert.Equal("first half, second half", source.Text);
        Assert.True(battlEye.Ok, battlEye.Error);
        Assert.Equal("Players on server: 2", battlEye.Text);
        Assert.Contains(udp.Sent, d => d[7] == 2);
        Assert.Equal("Players on server: 2", again.Text);
        Assert.False(cut.Ok);
    }

    [Fact]
    public void Rcon_provisioning_adds_only_what_is_missing_and_waits_for_a_stopped_server()
    {
        var profile = new GameProfile
        {
            RconEnableKey = "RCONEnabled", RconPasswordKey = "AdminPassword", RconPortKey = "RCONPort", RconDefaultPort = 25575,
        };
        var config = new Dictionary<string, string> { ["RCONEnabled"] = "False", ["AdminPassword"] = "kept", ["RCONPort"] = "25575" };

        var (edits, outcome) = RconProvisioner.Plan(profile, config, running: false, isPortFree: p => p != 25575);
        var (_, whileRunning) = RconProvisioner.Plan(profile, config, running: true, isPortFree: _ => true);

        Assert.True(outcome.Ok, outcome.Message);
        Assert.Equal(25576, outcome.Port);
        Assert.Equal(new Dictionary<string, string> { ["RCONEnabled"] = "True", ["RCONPort"] = "25576" }, edits);
        Assert.False(whileRunning.Ok);
    }

    /// <summary>Replies handed out one per read, as a TCP stream may cut them.</summary>
    private sealed class FakeTcp(params byte[][] reads) : ITcpConduit
    {
        private readonly Queue<byte[]> _reads = new(reads);
        public Task<bool> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct = default) => Task.FromResult(true);
        public Task WriteAsync(byte[] data, CancellationToken ct = default) => Task.CompletedTask;
        public Task<int> ReadAsync(byte[] buffer, TimeSpan timeout, CancellationToken ct = default)
        {
            if (!_reads.TryDequeue(out var chunk)) return Task.FromResult(0);
            chunk.CopyTo(buffer, 0);
            return Task.FromResult(chunk.Length);
        }
        public void Dispose() { }
    }

    /// <summary>A BattlEye server in miniature: answers the login, then a command with a server message and a
    /// three-part reply sent out of order (its last part lost when <paramref name="cutShort"/>), and a keepalive with
    /// an empty reply.</summary>
    private sealed class FakeBattlEye(bool loginOk, bool cutShort = false) : IUdpConduit
    {
        private readonly Queue<byte[]> _inbox = new();
        public List<byte[]> Sent { get; } = new();
        public void Connect(string host, int port) { }

        public Task SendAsync(byte[] datagram, CancellationToken ct = default)
        {
            Sent.Add(datagram);
            if (datagram[7] == 0) _inbox.Enqueue(Frame(0, [(byte)(loginOk ? 1 : 0)]));
            else if (datagram[7] == 1 && datagram.Length > 9)
            {
                var seq = datagram[8];
                _inbox.Enqueue(Frame(1, [seq, 0, 3, 2, .. "2"u8]));
                _inbox.Enqueue(Frame(2, [0, .. "hello from the server"u8]));
                _inbox.Enqueue(Frame(1, [seq, 0, 3, 0, .. "Players "u8]));
                if (!cutShort) _inbox.Enqueue(Frame(1, [seq, 0, 3, 1, .. "on server: "u8]));
            }
            else if (datagram[7] == 1) _inbox.Enqueue(Frame(1, [datagram[8]]));
            return Task.CompletedTask;
        }

        public Task<byte[]?> ReceiveAsync(TimeSpan timeout, CancellationToken ct = default) =>
            Task.FromResult(_inbox.TryDequeue(out var d) ? d : null);

        public void Dispose() { }

        private static byte[] Frame(byte type, byte[] payload)
        {
            byte[] body = [0xFF, type, .. payload];
            var crc = BitConverter.GetBytes(Crc32.Compute(body, 0, body.Length));
            return [(byte)'B', (byte)'E', .. crc, .. body];
        }
    }
}
