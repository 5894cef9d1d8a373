namespace Fenrania.Core.Net;

/// <summary>Checks a server's ports against the ones already bound on this machine before it is started.</summary>
public static class PortAvailability
{
    /// <summary>The first of <paramref name="ports"/> already bound over TCP or UDP; null when all are free.
    /// Unknown ports (0 or less) are skipped.</summary>
    public static int? FirstConflict(IEnumerable<int> ports, ISet<int> tcpInUse, ISet<int> udpInUse) =>
        ports.Where(p => p > 0).Select(p => (int?)p).FirstOrDefault(p => tcpInUse.Contains(p!.Value) || udpInUse.Contains(p!.Value));
}
