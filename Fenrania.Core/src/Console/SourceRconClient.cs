using System.Diagnostics;
using System.Text;

namespace Fenrania.Core.Console;

/// <summary>
/// The Source RCON protocol client (TCP) — ConAn's transport (auth request -> command packet -> empty-marker discipline).
/// </summary>
public sealed class SourceRconClient : IConsoleTransport, IDisposable
{
    // Packet kinds: 3 = auth request, 2 = exec command; the response end is framed by the empty SentinelId packet.
    private const int CommandId = 2;
    /// <summary>
    /// The id of the empty packet sent after the command; the server echoes it back after the
    /// command's reply, so the collection loop stops on the first packet carrying it. (3 is also the
    /// auth request's type, which is how the auth packet uses it.)
    /// </summary>
    private const int SentinelId = 3;

    private readonly ITcpConduit _conduit;
    private readonly string _host;
    private readonly int _port;
    private readonly string _password;
    private readonly TimeSpan _timeout;
    private byte[] _pending = [];

    private const string NoResponse = "No response from the server's RCON port.";

    /// <summary>
    /// A null password is sent as an empty body; timeout defaults to 3 seconds and is one budget
    /// for connect, auth and all reads together.
    /// </summary>
    public SourceRconClient(ITcpConduit conduit, string host, int port, string password, TimeSpan? timeout = null)
    {
        _conduit = conduit;
        _host = host;
        _port = port;
        _password = password ?? "";
        _timeout = timeout ?? TimeSpan.FromSeconds(3);
    }

    /// <summary>
    /// Connect, authenticate, run the command, and collect the response up to the sentinel, closing the connection. A shared
    /// <see cref="Stopwatch"/> spends one timeout budget across the whole round trip; collection loops until the sentinel or until
    /// no time remains. Never throws — failures come back as failed results.
    /// </summary>
    public async Task<ConsoleResult> SendAsync(string command, CancellationToken ct = default)
    {
        // Started before connecting so the connect time also counts against the shared budget.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            if (!await _conduit.ConnectAsync(_host, _port, _timeout, ct))
            {
                return ConsoleResult.Fail(NoResponse);
            }

            // 1. Authenticate: the reply carries our id on success, -1 on rejection.
            await _conduit.WriteAsync(SourceRconPacket.Encode(1, SentinelId, _password), ct);
            var authBudget = RemainingBudget(stopwatch);
            if (authBudget is null)
            {
                return ConsoleResult.Fail(NoResponse);
            }

            // Some servers send an empty response packet (kind 0) ahead of the auth reply, so those are skipped;
            // only the id of the packet after them is checked.
            var authReply = await ReadPacketAsync(authBudget.Value, ct);
            while (authReply is { Kind: 0 })
            {
                authReply = RemainingBudget(stopwatch) is { } left ? await ReadPacketAsync(left, ct) : null;
            }

            if (authReply is null)
            {
                return ConsoleResult.Fail(NoResponse);
            }

            if (authReply.Value.Id == -1)
            {
                return ConsoleResult.Fail("RCON password was rejected — check Settings.");
            }

            // 2. The command, bracketed by the empty SentinelId packet so the response end is unambiguous.
            await _conduit.WriteAsync(SourceRconPacket.Encode(2, CommandId, command), ct);
            // Id 3 with kind 0 and an empty body; an echoed SentinelId ends collection, which a
            // multi-packet command reply alone could not signal.
            await _conduit.WriteAsync(SourceRconPacket.Encode(SentinelId, 0, ""), ct);

            var text = new StringBuilder();
            while (true)
            {
                var budget = RemainingBudget(stopwatch);
                if (budget is null)
                {
                    // Running out of budget mid-collection fails outright and discards any text
                    // already gathered, unlike a failed read, which returns the partial text.
                    return ConsoleResult.Fail(NoResponse);
                }

                var packet = await ReadPacketAsync(budget.Value, ct);
                // A packet whose id equals SentinelId ends collection, so a response packet
                // carrying that id would also stop it early.
                if (packet is null || packet.Value.Id == SentinelId) // read timed out / failed: respond with what we have
                {
                    break;
                }

                text.Append(packet.Value.Body);
            }

            return ConsoleResult.Pass(text.ToString());
        }
        catch (OperationCanceledException)
        {
            return ConsoleResult.Fail("Cancelled.");
        }
        catch (Exception ex)
        {
            return ConsoleResult.Fail($"RCON failed: {ex.Message}");
        }
    }

    private TimeSpan? RemainingBudget(Stopwatch stopwatch)
    {
        var remaining = _timeout - stopwatch.Elapsed;
        // Zero or negative remaining time maps to null so callers never pass a non-positive
        // timeout to a read.
        return remaining > TimeSpan.Zero ? remaining : null;
    }

    /// <summary>Read the conduit until one whole packet is decoded; null when the read fails, times out, or the bytes aren't a packet.</summary>
    private async Task<(int Id, int Kind, string Body)?> ReadPacketAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Bytes past one packet stay pending, so packets that share a receive (a multi-packet reply and the
        // sentinel's echo) or one split across receives all decode.
        int id, kind;
        string body;
        while (!SourceRconPacket.TryDecode(_pending, _pending.Length, out id, out kind, out body))
        {
            var buffer = new byte[4096];
            var read = await _conduit.ReadAsync(buffer, timeout, ct);
            if (read <= 0)
            {
                return null;
            }

            _pending = [.. _pending, .. buffer.AsSpan(0, read)];
        }

        _pending = _pending[(4 + BitConverter.ToInt32(_pending, 0))..];
        return (id, kind, body);
    }

    public void Dispose() => _conduit.Dispose();
}
