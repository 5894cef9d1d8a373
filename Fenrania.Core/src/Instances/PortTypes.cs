namespace Fenrania.Core.Instances;

/// <summary>The transport a port is bound with.</summary>
public enum PortProto
{
    Udp,
    Tcp,
    Both,
}

/// <summary>How a config file holding a port is shaped (see <see cref="ConfigPortWriter"/>).</summary>
public enum ConfigKind
{
    Properties,
    Ini,
    Xml7dtd,
}

/// <summary>Where a port or save name is told to the server: a launch argument or a config key.</summary>
public abstract record PortInject;

/// <summary>A launch argument; "{}" in <paramref name="Template"/> stands for the value.</summary>
public record ArgInject(string Template) : PortInject;

/// <summary>A key in a config file of the install.</summary>
public record ConfigInject(string File, string Key, ConfigKind Kind) : PortInject;

/// <summary>One named port (or run of <paramref name="Span"/> ports) a game binds, with its default.</summary>
public record PortSpec(string Name, int Default, PortProto Proto, int Span, PortInject Inject);

/// <summary>How an instance is given its own save, so siblings never share a world.</summary>
public record SaveIdentity(PortInject Inject);

/// <summary>A game's port set, and how a new instance's ports and save are injected.</summary>
public sealed class PortProfile
{
    public IReadOnlyList<PortSpec> Ports { get; }
    /// <summary>The step instance offsets grow by; by default the set's total span, so a set of adjacent ports shifts clear of itself.</summary>
    public int Gap { get; }
    public SaveIdentity? Save { get; }

    public PortProfile(IReadOnlyList<PortSpec> ports, int? gap = null, SaveIdentity? SaveIdentity = null)
    {
        Ports = ports;
        Gap = gap ?? ports.Sum(p => Math.Max(1, p.Span));
        Save = SaveIdentity;
    }
}

/// <summary>An instance's ports: the offset from the profile defaults and the resulting port per name.</summary>
public record PortAssignment(int Offset, IReadOnlyDictionary<string, int> Ports)
{
    public static readonly PortAssignment Empty = new(0, new Dictionary<string, int>());
}

/// <summary>One config value to write into an instance's copied install.</summary>
public record ConfigEdit(string File, string Key, string Value, ConfigKind Kind);

/// <summary>What a new instance gets: its launch args, its config edits and its ports.</summary>
public record InstancePlan(string NewArgs, IReadOnlyList<ConfigEdit> ConfigEdits, PortAssignment Ports);
