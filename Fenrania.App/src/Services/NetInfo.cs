using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Fenrania.App.Services;

/// <summary>
/// Local-network + WAN address lookup for the Dediservers detail surface.
/// Lets a user self-host (Space Engineers, Minecraft, etc.) without leaving
/// the launcher to figure out which IP address to paste into the game.
/// <para>
/// LAN address:  first non-loopback private IPv4 (RFC1918) on an operational
///               interface, preferring 192.168/16 over the other ranges.
/// WAN address:  via api.ipify.org with a 3-second timeout.
/// </para>
/// </summary>
public static class NetInfo
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Returns null when no private IPv4 is found or when interface enumeration throws.
    /// </summary>
    public static string? LanIpv4()
    {
        try
        {
            // Down and loopback interfaces are dropped first, so only addresses on live adapters
            // are considered.
            var addrs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork
                             && !IPAddress.IsLoopback(ip)
                             && IsPrivate(ip.ToString()))
                .Select(ip => ip.ToString())
                .ToList();
            // Prefer the typical home/office 192.168 range; otherwise whatever's left.
            return addrs.FirstOrDefault(ip => ip.StartsWith("192.168."))
                   ?? addrs.FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    private static bool IsPrivate(string ip)
    {
        if (ip.StartsWith("192.168.") || ip.StartsWith("10.")) return true;
        if (ip.StartsWith("172."))
        {
            var parts = ip.Split('.');
            if (parts.Length > 1 && int.TryParse(parts[1], out int second))
                return second is >= 16 and <= 31;
        }
        return false;
    }

    /// <summary>
    /// Returns the trimmed response body, or null on timeout, network error or non-success status.
    /// </summary>
    public static async Task<string?> PublicIpAsync()
    {
        try
        {
            // The token cancels the request after three seconds so a slow or unreachable service
            // cannot stall the caller.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var s = await Http.GetStringAsync("https://api.ipify.org", cts.Token);
            return s.Trim();
        }
        catch
        {
            return null;
        }
    }
}
