using System.Net.Sockets;

namespace Fenrania.Core.Console;

/// <summary>The real TCP conduit a <see cref="SourceRconClient"/> speaks through: every connect/read is bounded by a
/// <see cref="CancellationTokenSource.CancelAfter"/> deadline linked to the caller's token, so a silent host ends as a disconnected read or
/// a false connect instead of a hang, and a caller cancel wins immediately.</summary>
public sealed class TcpConduit : ITcpConduit, IDisposable
{
    private readonly Func<Socket> _socketFactory;
    private Socket? _socket;

    /// <summary>The production conduit: an unconnected TCP socket created per connect (a conduit instance serves one round trip and is disposed with it).</summary>
    public TcpConduit()
        : this(() => new Socket(SocketType.Stream, ProtocolType.Tcp))
    {
    }

    /// <summary>Seam-only: tests supply a socket over a loopback endpoint so the framing/timeout paths run with no LAN service.</summary>
    internal TcpConduit(Func<Socket> socketFactory) => _socketFactory = socketFactory;

    /// <summary>Resolve + connect under the timeout budget; false on refused/unreachable/timed-out (the socket is torn down first).</summary>
    public async Task<bool> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct = default)
    {
        // A fresh socket per connect; only a successful connect stores it, so later writes and
        // reads see null after a failure.
        var socket = _socketFactory();
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The deadline and the caller's token share one linked source, so either cancels the
            // connect; both land in the catch and yield false.
            cts.CancelAfter(timeout);
            await socket.ConnectAsync(host, port, cts.Token);
            _socket = socket;
            return true;
        }
        catch
        {
            socket.Dispose();
            return false;
        }
    }

    /// <summary>Write all of the payload; a connection that drops mid-write throws, so the client reports the failure.</summary>
    public async Task WriteAsync(byte[] data, CancellationToken ct = default)
    {
        // Writing before a successful connect is silently skipped.
        if (_socket is null)
        {
            return;
        }

        await _socket.SendAsync(data, SocketFlags.None, ct);
    }

    /// <summary>Receive up to a buffer's worth under the timeout budget; 0 on timeout, close, or teardown.</summary>
    public async Task<int> ReadAsync(byte[] buffer, TimeSpan timeout, CancellationToken ct = default)
    {
        if (_socket is null)
        {
            return 0;
        }

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            // A peer close returns 0 bytes, which callers treat the same as a timeout.
            return await _socket.ReceiveAsync(buffer, SocketFlags.None, cts.Token);
        }
        catch when (!ct.IsCancellationRequested)
        {
            // Only the deadline and socket errors end as 0; a caller's cancel reaches the caller as
            // an OperationCanceledException.
            return 0;
        }
    }

    public void Dispose() => _socket?.Dispose();
}
