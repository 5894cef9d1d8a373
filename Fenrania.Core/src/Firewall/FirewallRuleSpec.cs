namespace Fenrania.Core.Firewall;

/// <summary>Transport protocol of a firewall rule.</summary>
public enum FwProtocol { Tcp, Udp }

/// <summary>One inbound allow rule: its name, the program it allows, and the local port.</summary>
public sealed record FirewallRuleSpec(string Name, string ExePath, int Port, FwProtocol Protocol);
