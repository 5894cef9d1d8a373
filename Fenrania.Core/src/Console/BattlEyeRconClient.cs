using System.Diagnostics;
using System.Text;

namespace Fenrania.Core.Console;

/// <summary>
/// BattlEye's RCON protocol for a dedicated server that does not read a terminal.
///
/// <para>A datagram is <c>"BE" + crc32(4) + 0xFF + type + payload</c>, and the CRC covers everything after the
/// checksum — the <c>0xFF</c>, type and payload — not the "BE" marker.</para>
/// </summary>
public sealed class BattlEyeRconClient : IConsoleTransport, IDisposable
{
    private const byte TypeLogin = 0;
    private const byte TypeCommand = 1;
    private const byte TypeServerMessage = 2;

    private readonly IUdpConduit _conduit;
    private readonly string _host;
    private readonly int _port;
    private readonly string _password;
    private readonly Core.App.IClock _clock;
    private readonly TimeSpan _timeout;
    private bool _connected;
    private byte _seq;
    // The keepalive must go out well inside the server's own idle disconnect window.
    private static readonly TimeSpan KeepAliveEvery = TimeSpan.FromSeconds(30);
    private DateTime _lastSentUtc;

    /// <summary>
    /// A null password becomes empty; the first deadline for the keepalive is counted from
    /// construction.
    /// </summary>
    public BattlEyeRconClient(IUdpConduit conduit, string host, int port, string password, Core.App.IClock clock, TimeSpan? timeout = null)
    { _conduit = conduit; _host = host; _port = port; _password = password ?? ""; _clock = clock; _timeout = timeout ?? TimeSpan.FromSeconds(3); _lastSentUtc = clock.UtcNow; }

    /// <summary>
    /// The host polls this; any send, not only a keepalive, resets the clock.
    /// </summary>
    public bool NeedsKeepAlive => _clock.UtcNow - _lastSentUtc >= KeepAliveEvery;

    private const string NoResponse = "No response from the server's RCON port.";

    public async Task<ConsoleResult> SendAsync(string command, CancellationToken ct = default)
    {
        var wait = Stopwatch.StartNew();
        try
        {
            if (!_connected)
            {
                // Connecting and logging in happen only once per session; any exception clears
                // _connected, so the next call logs in again.
                _conduit.Connect(_host, _port);
                // The server answers a login with 1 on success; the login and the command after it share one budget.
                await SendPacketAsync(TypeLogin, Encoding.ASCII.GetBytes(_password), ct);
                var reply = RemainingBudget(wait) is { } login ? await ReceiveAsync(login, ct) : null;
                if (reply is null) return ConsoleResult.Fail(NoResponse);
                // A reply of any other type, an empty payload or a first byte other than 1 is all
                // treated as a rejected password.
                if (reply.Value.Type != TypeLogin || reply.Value.Payload.Length < 1 || reply.Value.Payload[0] != 1)
                    return ConsoleResult.Fail("RCON password was rejected — check Settings.");
                _connected = true;
            }

            // The sequence byte is a byte, so after 255 it wraps to 0.
            var seq = _seq++;
            // Non-ASCII characters in the command are replaced by ASCII encoding, so the byte
            // count and the bytes copied agree.
            var payload = new byte[1 + Encoding.ASCII.GetByteCount(command ?? "")];
            payload[0] = seq;
            Encoding.ASCII.GetBytes(command ?? "").CopyTo(payload, 1);
            await SendPacketAsync(TypeCommand, payload, ct);

            // Reply reading draws on the same stopwatch as the login.
            var joined = await ReadReplyAsync(seq, wait, ct);
            return joined is null ? ConsoleResult.Fail(NoResponse) : ConsoleResult.Pass(joined);
        }
        catch (OperationCanceledException) { return ConsoleResult.Fail("Cancelled."); }
        catch (Exception ex) { _connected = false; return ConsoleResult.Fail("RCON failed: " + ex.Message); }
    }

    /// <summary>The budget left in a call that started its clock, or <c>null</c> once it is spent — so a connect's
    /// login and the command after it share one deadline rather than each having their own.</summary>
    private TimeSpan? RemainingBudget(Stopwatch wait)
    {
        var left = _timeout - wait.Elapsed;
        return left > TimeSpan.Zero ? left : null;
    }

    /// <summary>Sends an ack-only packet — an empty command, which BattlEye answers but keeps nothing of.</summary>
    public async Task KeepAliveAsync(CancellationToken ct = default)
    {
        var payload = new byte[] { _seq++ };
        await SendPacketAsync(TypeCommand, payload, ct);
    }

    /// <summary>The reply is a sequence of packets 0,1,…,N carrying the command's sequence byte; matching the byte and
    /// the count is what stops an earlier or a following command's output from being spliced into this one. It is
    /// bounded by the call's budget, so a reply that never ends fails rather than hanging the read.</summary>
    private async Task<string?> ReadReplyAsync(byte seq, Stopwatch wait, CancellationToken ct)
    {
        // Parts are keyed by index, so a part that arrives twice overwrites itself and the output
        // is concatenated in index order.
        var parts = new SortedDictionary<int, string>();
        // A valid datagram of a type this reader does not handle may sit in front of the reply, so it is skipped
        // rather than treated as fatal.
        var total = 1;
        // total starts at 1 until a multi-part header states the real count.
        while (parts.Count < total)
        {
            if (RemainingBudget(wait) is not { } left) return null;
            var packet = await ReceiveAsync(left, ct);
            // A receive timeout or a datagram rejected by ReceiveAsync ends the read as no response, even with
            // some parts in, so a reply cut short is never passed off as the whole output.
            if (packet is null) return null;
            if (packet.Value.Type == TypeServerMessage)
            {
                // Every server message is acknowledged.
                await AckServerMessageAsync(packet.Value.Payload, ct);
                continue;
            }
            if (packet.Value.Type != TypeCommand) continue;
            var payload = packet.Value.Payload;
            // A reply carrying another sequence byte answers an earlier command or keepalive, not this one.
            if (payload.Length < 1 || payload[0] != seq) continue;
            // A multi-part payload has the byte 0x00 in the second position, which a single-part
            // reply is read to lack.
            if (payload.Length >= 4 && payload[1] == 0x00)               // multi-part: seq, 0x00, total, index
            {
                total = payload[2];
                parts[payload[3]] = Encoding.ASCII.GetString(payload, 4, payload.Length - 4);
            }
            else if (payload.Length >= 1)                                // single-part: seq, text
            {
                parts[0] = Encoding.ASCII.GetString(payload, 1, payload.Length - 1);
                // A single-part reply completes the read at once, even if multi-part fragments
                // arrived before it.
                break;
            }
        }
        return string.Concat(parts.Values);
    }

    private async Task AckServerMessageAsync(byte[] payload, CancellationToken ct)
    {
        // The ack echoes the server message's sequence byte, or 0 if the payload is empty.
        var seq = payload.Length >= 1 ? payload[0] : (byte)0;
        await SendPacketAsync(TypeServerMessage, new[] { seq }, ct);
    }

    private async Task SendPacketAsync(byte type, byte[] payload, CancellationToken ct)
    {
        var body = new byte[2 + payload.Length];
        body[0] = 0xFF;
        body[1] = type;
        payload.CopyTo(body, 2);
        // The checksum is computed over the 0xFF, the type and the payload only.
        uint crc = Crc32.Compute(body, 0, body.Length);
        var framed = new byte[6 + body.Length];
        framed[0] = (byte)'B'; framed[1] = (byte)'E';
        // The checksum is written little-endian; for example, 0x11223344 goes out as 44 33 22 11.
        framed[2] = (byte)(crc & 0xFF);
        framed[3] = (byte)((crc >> 8) & 0xFF);
        framed[4] = (byte)((crc >> 16) & 0xFF);
        framed[5] = (byte)((crc >> 24) & 0xFF);
        body.CopyTo(framed, 6);
        await _conduit.SendAsync(framed, ct);
        _lastSentUtc = _clock.UtcNow;
    }

    private async Task<(byte Type, byte[] Payload)?> ReceiveAsync(TimeSpan timeout, CancellationToken ct)
    {
        var datagram = await _conduit.ReceiveAsync(timeout, ct);
        // Eight bytes is the smallest valid frame: "BE", four checksum bytes, 0xFF and the type.
        if (datagram is null || datagram.Length < 8) return null;
        if (datagram[0] != 'B' || datagram[1] != 'E' || datagram[6] != 0xFF) return null;
        uint claimed = datagram[2] | (uint)datagram[3] << 8 | (uint)datagram[4] << 16 | (uint)datagram[5] << 24;
        // The checksum is verified over byte 6 onward, the same span that SendPacketAsync covers.
        if (Crc32.Compute(datagram, 6, datagram.Length - 6) != claimed) return null;
        var payload = new byte[datagram.Length - 8];
        Array.Copy(datagram, 8, payload, 0, payload.Length);
        return (datagram[7], payload);
    }

    public void Dispose() => _conduit.Dispose();
}
