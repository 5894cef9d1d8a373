namespace Fenrania.Core.Config;

/// <summary>
/// Parses and builds Palworld's serialized multi-select array format:
/// <c>(Option1,Option2,Option3)</c>. An empty selection serializes as <c>()</c>,
/// which parses to an empty list — "nothing selected" is a legitimate state,
/// not an error.
/// </summary>
public static class MultiChoiceValue
{
    /// <summary>
    /// Accepts the value with or without surrounding parentheses; a null, empty or "()" value
    /// yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<string>();
        var s = raw.Trim();
        if (s.StartsWith("(")) s = s[1..];
        if (s.EndsWith(")")) s = s[..^1];
        // Empty and whitespace-only items are dropped, so "(A,,B)" parses to A and B.
        return s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Items are joined as given, without trimming or escaping commas.
    /// </summary>
    public static string Build(IEnumerable<string> selected) => "(" + string.Join(",", selected) + ")";
}
