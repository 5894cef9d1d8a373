using Fenrania.Core.Console;

namespace Fenrania.Core.Query;

/// <summary>One UDP request and its one reply datagram (a seam for tests).</summary>
public interface IUdpQuery
{
    /// <summary>The reply datagram, or null on timeout or a network error.</summary>
    Task<byte[]?> QueryAsync(string host, int port, byte[] request, TimeSpan timeout, CancellationToken ct = default);
}

/// <summary>The real <see cref="IUdpQuery"/>: a fresh <see cref="UdpConduit"/> per query, so a late reply can't answer the next one.</summary>
public sealed class UdpQuery : IUdpQuery
{
    public async Task<byte[]?> QueryAsync(string host, int port, byte[] request, TimeSpan timeout, CancellationToken ct = default)
    {
        using var udp = new UdpConduit();
        udp.Connect(host, port);
        await udp.SendAsync(request, ct);
        return await udp.ReceiveAsync(timeout, ct);
    }
}
