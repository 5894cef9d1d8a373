// Stand-in for a dedicated game server (no real game can run here). It keeps a name and a player
// count, prints a log line per command, takes commands on stdin, answers Source RCON on
// 127.0.0.1 (TCP) and A2S_INFO and A2S_PLAYER (names Player1..PlayerN) on 127.0.0.1 (UDP), and
// can crash after a delay.
using System.Net;
using System.Net.Sockets;
using System.Text;

var opts = Options.Parse(args);
var server = new StandInServer(opts);
server.Run();

/// <summary>The command line; every option is optional.</summary>
record Options(string Name, int MaxPlayers, int Players, int? RconPort, string RconPassword, int? QueryPort, double? CrashAfter)
{
    public static Options Parse(string[] a)
    {
        string? Get(string key) { var i = Array.IndexOf(a, key); return i >= 0 && i + 1 < a.Length ? a[i + 1] : null; }
        int? Int(string key) => Get(key) is { } v ? int.Parse(v) : null;
        return new Options(Get("--name") ?? "Stand-in server", Int("--max-players") ?? 8, Int("--players") ?? 0,
            Int("--rcon-port"), Get("--rcon-password") ?? "", Int("--query-port"),
            Get("--crash-after") is { } c ? double.Parse(c, System.Globalization.CultureInfo.InvariantCulture) : null);
    }
}

/// <summary>One running stand-in server: stdin, RCON and query all feed the same command handler.</summary>
sealed class StandInServer(Options o)
{
    private int _players = o.Players;
    private readonly object _gate = new();

    public void Run()
    {
        if (o.RconPort is int rp) new Thread(() => ServeRcon(rp)) { IsBackground = true }.Start();
        if (o.QueryPort is int qp) new Thread(() => ServeQuery(qp)) { IsBackground = true }.Start();
        if (o.CrashAfter is double s)
            new Thread(() => { Thread.Sleep(TimeSpan.FromSeconds(s)); Log("Fatal error: simulated crash"); Environment.Exit(1); }) { IsBackground = true }.Start();
        Log($"Server started: {o.Name} ({_players}/{o.MaxPlayers} players)");
        string? line;
        while ((line = Console.ReadLine()) is not null)
            if (line.Trim().Length > 0) Handle(line.Trim());
        // Closed stdin (no console attached) must not end the server: keep running until stopped.
        Thread.Sleep(Timeout.Infinite);
    }

    private void Log(string line) { lock (_gate) Console.Out.WriteLine(line); }

    /// <summary>Runs one command and returns its answer; stop/quit/exit end the process.</summary>
    private string Handle(string command)
    {
        var parts = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string reply;
        switch (parts[0].ToLowerInvariant())
        {
            case "stop":
            case "quit":
            case "exit": // Terraria's stop line
                Log("Server stopping");
                Environment.Exit(0);
                return "";
            case "players" when parts.Length == 2 && int.TryParse(parts[1], out var n):
                _players = n;
                reply = $"players: {n}/{o.MaxPlayers}";
                break;
            default:
                reply = "ran: " + command;
                break;
        }
        Log(reply);
        return reply;
    }

    // Source RCON: auth (3) → auth response (2, id or -1); exec (2) → response value (0);
    // an empty response value (0) is mirrored back so clients can find the end of a reply.
    private void ServeRcon(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => RconSession(client)) { IsBackground = true }.Start();
        }
    }

    private void RconSession(TcpClient client)
    {
        client.NoDelay = true;
        using var stream = client.GetStream();
        var authed = false;
        try
        {
            while (ReadPacket(stream) is var (id, type, body))
            {
                if (type == 3)
                {
                    authed = body == o.RconPassword;
                    WritePacket(stream, authed ? id : -1, 2, "");
                }
                else if (!authed) WritePacket(stream, -1, 2, "");
                else if (type == 2)
                {
                    var text = body.Trim();
                    // stop/quit exit inside Handle, so the reply goes out first.
                    var lower = text.ToLowerInvariant();
                    if (lower is "stop" or "quit") WritePacket(stream, id, 0, "Server stopping");
                    WritePacket(stream, id, 0, text.Length == 0 ? "" : Handle(text));
                }
                else if (type == 0) WritePacket(stream, id, 0, "");
            }
        }
        catch (IOException) { }
        client.Dispose();
    }

    private static (int Id, int Type, string Body)? ReadPacket(Stream s)
    {
        var head = new byte[4];
        if (!ReadExactly(s, head)) return null;
        var size = BitConverter.ToInt32(head);
        if (size < 10 || size > 4096) return null;
        var rest = new byte[size];
        if (!ReadExactly(s, rest)) return null;
        return (BitConverter.ToInt32(rest, 0), BitConverter.ToInt32(rest, 4), Encoding.UTF8.GetString(rest, 8, size - 10));
    }

    private static bool ReadExactly(Stream s, byte[] buf)
    {
        try { s.ReadExactly(buf); return true; } catch (EndOfStreamException) { return false; }
    }

    private static void WritePacket(Stream s, int id, int type, string body)
    {
        var b = Encoding.UTF8.GetBytes(body);
        var packet = new byte[14 + b.Length];
        BitConverter.GetBytes(10 + b.Length).CopyTo(packet, 0);
        BitConverter.GetBytes(id).CopyTo(packet, 4);
        BitConverter.GetBytes(type).CopyTo(packet, 8);
        b.CopyTo(packet, 12);
        s.Write(packet);
    }

    // A2S_INFO: FF FF FF FF 'T' "Source Engine Query\0" → FF FF FF FF 'I' info (no challenge step).
    // A2S_PLAYER: FF FF FF FF 'U' challenge → FF FF FF FF 'A' challenge while it is not this server's
    // (-1 asks for it), then FF FF FF FF 'D' count and per player index, name, score, duration.
    private void ServeQuery(int port)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        var challenge = Random.Shared.Next();
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            var req = udp.Receive(ref from);
            if (req.Length < 5) continue;
            byte[]? reply = req[4] switch
            {
                0x54 => Info(),
                0x55 when req.Length >= 9 && BitConverter.ToInt32(req, 5) == challenge => Players(),
                0x55 => [0xFF, 0xFF, 0xFF, 0xFF, 0x41, .. BitConverter.GetBytes(challenge)],
                _ => null,
            };
            if (reply is not null) udp.Send(reply, reply.Length, from);
        }
    }

    private byte[] Info()
    {
        var info = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17 };
        foreach (var s in new[] { o.Name, "standin", "standin", "Stand-in Game" })
        { info.AddRange(Encoding.UTF8.GetBytes(s)); info.Add(0); }
        info.AddRange(new byte[] { 0, 0, (byte)_players, (byte)o.MaxPlayers, 0, (byte)'d', (byte)'l', 0, 0 });
        info.AddRange(Encoding.UTF8.GetBytes("1.0")); info.Add(0);
        return [.. info];
    }

    private byte[] Players()
    {
        var count = _players;
        var list = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x44, (byte)count };
        for (var n = 1; n <= count; n++)
        {
            list.Add((byte)(n - 1));
            list.AddRange(Encoding.UTF8.GetBytes("Player" + n)); list.Add(0);
            list.AddRange(new byte[8]); // score 0, duration 0
        }
        return [.. list];
    }
}
