using System.Text.RegularExpressions;

namespace Fenrania.Core.Instances;

/// <summary>Port allocation. Each instance's whole port set shifts by one allocator offset, a multiple
/// of the profile gap, chosen so that the set stays clear of sibling instances' ports and of ports
/// already bound on the machine.</summary>
public static class PortAllocator
{
    private const int MaxSteps = 500;

    /// <summary>The exact ports an instance's set binds: named bases plus intra-block span ranges.</summary>
    public static IEnumerable<int> Consumed(PortProfile profile, PortAssignment assignment)
    {
        foreach (PortSpec spec in profile.Ports)
        {
            // A spec with no assigned port is skipped, so an assignment from an older profile
            // yields only the ports it names.
            if (!assignment.Ports.TryGetValue(spec.Name, out int basePort)) continue;
            // A span of zero or less still counts the base port itself. For example, base 2456
            // with span 3 gives 2456, 2457 and 2458.
            for (int i = 0; i < Math.Max(1, spec.Span); i++) yield return basePort + i;
        }
    }

    /// <summary>Compute this instance's assignment. <paramref name="siblingPortsInUse"/> holds the ports
    /// other instances occupy and must be avoided. <paramref name="isPortFree"/> is the OS bind probe.
    /// Step k uses offset max(gap,1)*k; k walks upward to the first block whose ports are all in range,
    /// unused by siblings and free. If none is found, the offset of the first step is used.</summary>
    public static PortAssignment Allocate(PortProfile profile, ISet<int> siblingPortsInUse, Func<int, bool> isPortFree)
    {
        if (profile.Ports.Count == 0) return PortAssignment.Empty;
        // A gap of zero or less becomes 1, so the offset still grows with each step and the loop
        // cannot test the same block twice.
        int gap = Math.Max(1, profile.Gap);

        // k starts at 1, so an instance never keeps the profile defaults; those stay for the
        // instance that uses offset zero. With gap 3 and MaxSteps 500, offsets run 3, 6, ... 1500.
        for (int k = 1; k <= MaxSteps; k++)
        {
            int offset = k * gap;
            var block = BlockPorts(profile, offset).ToList();
            // A block is accepted only if every port of every spec, including span ranges, is
            // within 1..65535, not held by a sibling and passes the bind probe; one failure moves
            // to the next multiple of the gap.
            bool allFree = block.All(p => p > 0 && p <= 65535
                && !siblingPortsInUse.Contains(p) && isPortFree(p));
            if (allFree)
                return new PortAssignment(offset, profile.Ports.ToDictionary(s => s.Name, s => s.Default + offset));
        }

        // Fallback: the first step's offset.
        int fallback = gap;
        // The fallback block was never checked, so it can overlap siblings or bound ports, and it
        // can hold ports above 65535 when the defaults are high.
        return new PortAssignment(fallback,
            profile.Ports.ToDictionary(s => s.Name, s => s.Default + fallback));
    }

    private static IEnumerable<int> BlockPorts(PortProfile profile, int offset)
    {
        foreach (PortSpec spec in profile.Ports)
            for (int i = 0; i < Math.Max(1, spec.Span); i++)
                yield return spec.Default + offset + i;
    }
}

/// <summary>Arg injection: flag = template prefix before "{}",
/// trailing quote/equals/space trimmed; strip removes flag + value.</summary>
public static class ArgTemplate
{
    public static string Flag(string template)
    {
        int idx = template.IndexOf("{}", StringComparison.Ordinal);
        string flag = idx < 0 ? template : template[..idx];
        // Trimming turns "-port={}" and "-world \"{}\"" into the bare flags "-port" and "-world",
        // which Strip then matches.
        return flag.TrimEnd('"', '=', ' ', '\t');
    }

    public static string Render(string template, string value) => template.Replace("{}", value);

    /// <summary>Remove an existing flag+value occurrence: flag then optional "=" or whitespace, then a
    /// quoted or bare value token.</summary>
    public static string Strip(string args, string template)
    {
        string flag = Regex.Escape(Flag(template));
        // The leading "^" or whitespace keeps the flag from matching inside a longer token. A flag
        // with no "=" or space after it is not removed.
        return Regex.Replace(args, $@"(?:^|\s){flag}[=\s]+(?:""[^""]*""|\S+)", "",
            RegexOptions.IgnoreCase).Trim();
    }
}

/// <summary>Per-game port profiles — table keyed by AppId with generic fallback from catalog
/// DefaultGamePort.</summary>
public static class PortProfileRegistry
{
    public static PortProfile For(int appId, int? catalogGamePort) => appId switch
    {
        896660 => new PortProfile([new PortSpec("game", 2456, PortProto.Udp, 3, new ArgInject("-port {}"))],
            SaveIdentity: new SaveIdentity(new ArgInject("-world \"{}\""))),
        258550 => new PortProfile(
            [new PortSpec("game", 28015, PortProto.Udp, 1, new ArgInject("+server.port {}")),
             new PortSpec("query", 27015, PortProto.Udp, 1, new ArgInject("+server.queryport {}")),
             new PortSpec("rcon", 28016, PortProto.Tcp, 1, new ArgInject("+rcon.port {}")),
             new PortSpec("app", 28082, PortProto.Tcp, 1, new ArgInject("+app.port {}"))],
            SaveIdentity: new SaveIdentity(new ArgInject("+server.identity {}"))),
        294420 => new PortProfile(
            [new PortSpec("game", 26900, PortProto.Both, 4, new ConfigInject("serverconfig.xml", "ServerPort", ConfigKind.Xml7dtd)),
             new PortSpec("telnet", 8081, PortProto.Tcp, 1, new ConfigInject("serverconfig.xml", "TelnetPort", ConfigKind.Xml7dtd)),
             new PortSpec("web", 8080, PortProto.Tcp, 1, new ConfigInject("serverconfig.xml", "WebDashboardPort", ConfigKind.Xml7dtd))],
            SaveIdentity: new SaveIdentity(new ConfigInject("serverconfig.xml", "GameName", ConfigKind.Xml7dtd))),
        2394010 => new PortProfile([new PortSpec("game", 8211, PortProto.Udp, 1, new ArgInject("-port={}"))]),
        900000001 => new PortProfile(
            [new PortSpec("game", 25565, PortProto.Both, 1, new ConfigInject("server.properties", "server-port", ConfigKind.Properties))]),
        _ => Generic(catalogGamePort),
    };

    /// <summary>Catalog DefaultGamePort fallback: game = gamePort, injected as "-port", and
    /// query = gamePort+1 with no argument injected. No usable port gives an empty profile.</summary>
    public static PortProfile Generic(int? catalogGamePort)
    {
        // Both null and zero or negative ports give an empty profile, so Allocate returns
        // PortAssignment.Empty.
        if (catalogGamePort is null or <= 0) return new PortProfile([]);
        return new PortProfile(
            [new PortSpec("game", catalogGamePort.Value, PortProto.Both, 1, new ArgInject("-port {}")),
             new PortSpec("query", catalogGamePort.Value + 1, PortProto.Udp, 1, NoQuery)]);
    }

    /// <summary>
    /// With an empty template, Flag returns "" and Render returns "", so nothing is written for the
    /// query port.
    /// </summary>
    private static readonly PortInject NoQuery = new ArgInject("");
}
