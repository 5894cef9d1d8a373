namespace Fenrania.Core.Firewall;

public static class NetshCommand
{
    /// <summary>Idempotent replace-by-name SEQUENCE: delete (missing ok on first apply) then add.</summary>
    public static IReadOnlyList<string> Lines(FirewallRuleSpec rule)
    {
        // Any protocol other than Tcp is emitted as UDP.
        string proto = rule.Protocol == FwProtocol.Tcp ? "TCP" : "UDP";
        string name = StripQuotes(rule.Name);
        string exePath = StripQuotes(rule.ExePath);
        // Order matters: deleting first keeps repeated applies from stacking duplicate rules with
        // the same name.
        return new[]
        {
            $"advfirewall firewall delete rule name=\"{name}\"",
            $"advfirewall firewall add rule name=\"{name}\" dir=in action=allow program=\"{exePath}\" protocol={proto} localport={rule.Port}",
        };
    }

    /// <summary>A double quote inside a value would end the quoted argument early.</summary>
    private static string StripQuotes(string? value) => value?.Replace("\"", string.Empty) ?? string.Empty;
}
