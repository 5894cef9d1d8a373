using System.Net;
using Fenrania.Core.Instances;
using Fenrania.Core.Models;

namespace Fenrania.Core.Net;

/// <summary>Where a server's router forwarding stands.</summary>
public enum PortForwardStatus
{
    /// <summary>Not checked yet.</summary>
    Unknown,
    /// <summary>The router holds a mapping to this PC for every port.</summary>
    Open,
    /// <summary>The router refused a mapping, or holds none for a port.</summary>
    Closed,
    /// <summary>No UPnP gateway answered.</summary>
    NoRouter,
}

/// <summary>One port players reach a server on, with its transport ("TCP" or "UDP", as UPnP names them).</summary>
public sealed record ForwardPort(int Port, string Protocol);

/// <summary>Opens and checks a server's player-facing ports on the router through UPnP.</summary>
public static class PortForwarding
{
    // Only what players connect to is forwarded; admin ports (RCON, telnet, web panels) stay on the LAN.
    private static readonly string[] PlayerFacing = ["game", "query"];

    /// <summary>The game and query ports of the server's port profile, shifted by the instance's offset.</summary>
    public static IReadOnlyList<ForwardPort> PortsFor(ServerEntry entry, GameProfile? profile) =>
        PortProfileRegistry.For(entry.AppId, profile?.GamePort).Ports
            .Where(s => PlayerFacing.Contains(s.Name))
            .SelectMany(s => Enumerable.Range(s.Default + entry.PortOffset, Math.Max(1, s.Span))
                .SelectMany(port => (s.Proto == PortProto.Both ? ["TCP", "UDP"] : new[] { s.Proto == PortProto.Tcp ? "TCP" : "UDP" })
                    .Select(proto => new ForwardPort(port, proto))))
            .Distinct()
            .ToList();

    /// <summary>"2456-2458 UDP, 25565 TCP/UDP": runs of ports that share their transports.</summary>
    public static string Label(IReadOnlyList<ForwardPort> ports)
    {
        var byPort = ports.GroupBy(p => p.Port).OrderBy(g => g.Key)
            .Select(g => (Port: g.Key, Protos: string.Join("/", g.Select(p => p.Protocol).Distinct().Order()))).ToList();
        var parts = new List<string>();
        for (int i = 0; i < byPort.Count;)
        {
            int j = i;
            while (j + 1 < byPort.Count && byPort[j + 1].Port == byPort[j].Port + 1 && byPort[j + 1].Protos == byPort[i].Protos) j++;
            parts.Add((j > i ? $"{byPort[i].Port}-{byPort[j].Port}" : $"{byPort[i].Port}") + " " + byPort[i].Protos);
            i = j + 1;
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Maps every port to this PC, then reads the mappings back; the router's public IP comes with an Open result.
    /// <paramref name="ssdp"/> is where the router search goes (the SSDP multicast group when null).
    /// </summary>
    public static async Task<(PortForwardStatus Status, string? ExternalIp)> OpenAsync(
        IReadOnlyList<ForwardPort> ports, string description, TimeSpan timeout, IPEndPoint? ssdp = null)
    {
        if (await Upnp.DiscoverAsync(timeout, ssdp) is not { } router) return (PortForwardStatus.NoRouter, null);
        foreach (var p in ports)
            if (!await router.AddPortMappingAsync(p.Port, p.Protocol, description, timeout)) return (PortForwardStatus.Closed, null);
        var status = await CheckAsync(router, ports, timeout);
        return (status, status == PortForwardStatus.Open ? await router.ExternalIpAsync(timeout) : null);
    }

    /// <summary>Whether the router holds a mapping to this PC for every port.</summary>
    public static async Task<PortForwardStatus> VerifyAsync(IReadOnlyList<ForwardPort> ports, TimeSpan timeout, IPEndPoint? ssdp = null) =>
        await Upnp.DiscoverAsync(timeout, ssdp) is { } router ? await CheckAsync(router, ports, timeout) : PortForwardStatus.NoRouter;

    private static async Task<PortForwardStatus> CheckAsync(Upnp router, IReadOnlyList<ForwardPort> ports, TimeSpan timeout)
    {
        foreach (var p in ports)
            if (await router.MappedClientAsync(p.Port, p.Protocol, timeout) != router.LocalAddress) return PortForwardStatus.Closed;
        return PortForwardStatus.Open;
    }
}
