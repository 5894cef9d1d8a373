using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Fenrania.Core.App;
using Fenrania.Core.Console;
using Fenrania.Core.Models;
using Fenrania.Core.Query;
using Xunit;

namespace Fenrania.Tests;

/// <summary>Console commands and player counts against the game-server stand-in, and the RCON clients' rules.</summary>
public class ConsoleTests
{
    [Fact]
    public async Task Console_command_over_rcon_returns_the_servers_reply()
    {
        var port = StandIn.FreePort(SocketType.Stream, ProtocolType.Tcp);
        using var server = StandIn.Start($"--rcon-port {port} --rcon-password secret");
        StandIn.WaitForTcp(port);
        var profile = new GameProfile
        {
            ConsoleTransport = "source-rcon", RconEnableKey = "enable-rcon", RconPasswordKey = "rcon.password",
            RconPortKey = "rcon.port",
        };
        var config = new Dictionary<string, string>
        {
            ["enable-rcon"] = "true", ["rcon.password"] = "secret", ["rcon.port"] = port.ToString(),
        };
        var target = ConsoleEndpoint.Resolve(profile, config, "", hasStdin: false, hasToken: false);
        var console = new ServerConsole(t => new SourceRconClient(new TcpConduit(), t.Host, t.Port, t.Password));

        var result = await console.SendAsync(target, "give everyone cake");

        Assert.True(result.Ok, result.Error);
        Assert.Equal("ran: give everyone cake", result.Text);
    }

    [Fact]
    public async Task Player_count_comes_from_A2S_INFO()
    {
        var port = StandIn.FreePort(SocketType.Dgram, ProtocolType.Udp);
        using var server = StandIn.Start($"--query-port {port} --players 3 --max-players 10");
        var entry = new ServerEntry { Id = "q", AppId = 1, Args = $"-queryport {port}" };

        PlayerQueryResult result = new(null, PlayerCountSource.None, null);
        // The query socket may bind a moment after the start line; until it does, the query is asked again.
        for (var deadline = DateTime.UtcNow.AddSeconds(5); result.Count is null && DateTime.UtcNow < deadline; await Task.Delay(50))
            result = await new PlayerCountResolver().ResolveAsync(entry, new GameProfile(), "127.0.0.1", new UdpQuery(), new HttpGet());

        Assert.Equal(new PlayerCount(3, 10), result.Count);
        Assert.Equal(PlayerCountSource.A2S, result.Source);
    }

    [Fact]
    public async Task Rcon_clients_report_a_rejected_password()
    {
        var port = StandIn.FreePort(SocketType.Stream, ProtocolType.Tcp);
        using var server = StandIn.Start($"--rcon-port {port} --rcon-password secret");
        StandIn.WaitForTcp(port);
        var source = await new SourceRconClient(new TcpConduit(), "127.0.0.1", port, "guess").SendAsync("stop");
        var battlEye = await new BattlEyeRconClient(new FakeBattlEye(loginOk: false), "127.0.0.1", 2306, "guess", new SystemClock())
            .SendAsync("players");

        Assert.False(source.Ok);
        Assert.Contains("rejected", source.Error);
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
        var battlEye = await new BattlEyeRconClient(udp, "127.0.0.1", 2306, "pw", new SystemClock()).SendAsync("players");

        Assert.True(source.Ok, source.Error);
        Assert.Equal("first half, second half", source.Text);
        Assert.True(battlEye.Ok, battlEye.Error);
        Assert.Equal("Players on server: 2", battlEye.Text);
        Assert.Contains(udp.Sent, d => d[7] == 2);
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
    /// three-part reply sent out of order.</summary>
    private sealed class FakeBattlEye(bool loginOk) : IUdpConduit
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
                _inbox.Enqueue(Frame(1, [seq, 0, 3, 1, .. "on server: "u8]));
            }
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

/// <summary>Starts the game-server stand-in (stubs/GameServer, built next to the tests) and ends it on dispose.</summary>
internal sealed class StandIn : IDisposable
{
    private readonly Process _process;
    private StandIn(Process process) => _process = process;

    public static string Dll => Path.Combine(AppContext.BaseDirectory, "GameServer.dll");

    /// <summary>Starts it and waits for its start line, so its ports are being opened.</summary>
    public static StandIn Start(string args)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{Dll}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        var process = Process.Start(psi)!;
        var started = process.StandardOutput.ReadLineAsync().Wait(TimeSpan.FromSeconds(10));
        Assert.True(started, "the stand-in did not start");
        return new StandIn(process);
    }

    /// <summary>Waits until the stand-in's RCON port takes connections (it opens it beside its start line).</summary>
    public static void WaitForTcp(int port)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < deadline; Thread.Sleep(50))
        {
            try { using var probe = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { }
        }
    }

    public static int FreePort(SocketType type, ProtocolType protocol)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, protocol);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    public void Dispose()
    {
        try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
