/*
 * Turns a server entry and an optional port into at most one inbound UDP rule spec, named by the
 * entry's Id and pointing at the launch-resolved executable.
 */
using Fenrania.Core.Models;
using Fenrania.Core.Process;

namespace Fenrania.Core.Firewall;

public static class FirewallRules
{
    /// <summary>Derive the executable firewall rule (exe + direction, per port). No port ⇒ no firewall.</summary>
    public static IReadOnlyList<FirewallRuleSpec> For(ServerEntry entry, int? port)
    {
        if (port is not int p)
            return Array.Empty<FirewallRuleSpec>();

        // Path.Combine drops InstallPath when ServerExe is already absolute, and GetFullPath then
        // normalises the result.
        var exePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(entry.InstallPath, entry.ServerExe));
        var (resolvedExe, _) = LaunchResolver.Resolve(entry.InstallPath, exePath, entry.Args);

        return new[]
        {
            new FirewallRuleSpec($"Fenrania - {entry.Id} (UDP {p})", resolvedExe, p, FwProtocol.Udp),
        };
    }
}
