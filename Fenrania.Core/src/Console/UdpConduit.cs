using System.Net.Sockets;

namespace Fenrania.Core.Console;

/// <summary>The real UDP conduit the ConAn client speaks through: datagram semantics — a send is one whole packet, a receive
/// is one whole packet, and a silent peer ends as a null receive under its timeout budget rather than a hang.</summary>
public sealed class UdpConduit : IUdpConduit, IDisposable
{
    private readonly Func<Socket> _socketFactory;
    private Socket? _socket;

    /// <summary>The production conduit: an unconnected IPv4 UDP socket created per connect (a conduit instance serves one exchange and is disposed with it).</summary>
    public UdpConduit()
        : this(() => new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
    {
    }

    /// <summary>Seam-only: tests supply a loopback datagram socket.</summary>
    internal UdpConduit(Func<Socket> socketFactory) => _socketFactory = socketFactory;

    /// <summary>UDP "connect" is local: record the peer so later sends need no address. A resolve failure leaves the conduit unconnected.</summary>
    public void Connect(string host, int port)
    {
        // Connect is synchronous, so host resolution can block; there is no timeout here.
        var socket = _socketFactory();
        try
        {
            socket.Connect(host, port);
            _socket = socket;
        }
        catch
        {
            // On failure _socket stays null, so sends become no-ops and receives return null.
            socket.Dispose();
        }
    }

    /// <summary>One datagram out; failures are swallowed (a lost datagram is a lost datagram — UDP has no write to fail meaningfully).</summary>
    public async Task SendAsync(byte[] datagram, CancellationToken ct = default)
    {
        if (_socket is null)
        {
            return;
        }

        try
        {
            await _socket.SendAsync(datagram, SocketFlags.None, ct);
        }
        catch
        {
        }
    }

    /// <summary>One datagram in under the timeout budget; null on timeout, cancel, or error.</summary>
    public async Task<byte[]?> ReceiveAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        if (_socket is null)
        {
            return null;
        }

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Caller cancel and timeout both end in the catch and return null.
            cts.CancelAfter(timeout);

            // A generous receive window for ConAn's bounded FragmentTx payloads.
            var buffer = new byte[8192];
            // A datagram larger than the 8192-byte buffer cannot be returned whole.
            var read = await _socket.ReceiveAsync(buffer, SocketFlags.None, cts.Token);
            // Copies only the bytes received, so the result's length equals the datagram size.
            return buffer[..read];
        }
        catch
        {
            return null;
        }
    }

    public void Dispose() => _socket?.Dispose();
}
