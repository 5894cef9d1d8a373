namespace Fenrania.Core.Firewall;

public static class NetshCommand
{
    /// <summary>Idempotent replace-by-name SEQUENCE: delete (missing ok on first apply) then add.</summary>
    public static IReadOnlyList<string> Lines(FirewallRuleSpec s)
    {
        // Any protocol other than Tcp is emitted as UDP.
        string proto = s.Protocol == FwProtocol.Tcp ? "TCP" : "UDP";
        string name = StripQuotes(s.Name);
        string exePath = StripQuotes(s.ExePath);
        // Order matters: deleting first keeps repeated applies from stacking duplicate rules with
        // the same name.
        return new[]
        {
            $"advfirewall firewall delete rule name=\"{name}\"",
            $"advfirewall firewall add rule name=\"{name}\" dir=in action=allow program=\"{exePath}\" protocol={proto} localport={s.Port}",
        };
    }

    /// <summary>A double quote inside a value would end the quoted argument early.</summary>
    private static string StripQuotes(string? value) => value?.Replace("\"", string.Empty) ?? string.Empty;
}
