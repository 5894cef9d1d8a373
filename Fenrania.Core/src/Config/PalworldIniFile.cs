/*
 * Finds the first line containing OptionSettings=( and splits it into three parts: the text up to
 * and including the opening parenthesis, the inner option list, and the text from the matching
 * closing parenthesis onward. The inner list becomes an ordered list of key and raw-value pairs.
 * Get and All strip one pair of surrounding quotes from the raw value. Set replaces a pair in
 * place or appends a new one, and Serialize rejoins the pairs with commas and puts the rebuilt
 * line back into a copy of the other lines.
 */
using System.Text;

namespace Fenrania.Core.Config;

/// <summary>
/// Parses, edits, and regenerates Palworld's PalWorldSettings.ini while
/// preserving the original file structure and order.
/// </summary>
public class PalworldIniFile
{
    /// <summary>
    /// The marker ends in "(", so IndexOf plus its length minus one lands exactly on the opening
    /// parenthesis.
    /// </summary>
    private const string Marker = "OptionSettings=(";
    private readonly List<string> _lines;
    private readonly int _optionsLineIndex;
    private readonly string _linePrefix;
    private readonly string _lineSuffix;
    /// <summary>
    /// Raw values keep the quoting found in the file, and Set stores text that is already
    /// serialized, so Serialize can write every pair back verbatim.
    /// </summary>
    private readonly List<(string Key, string Raw)> _tokens;

    private PalworldIniFile(List<string> lines, int optionsLineIndex,
        string prefix, string suffix, List<(string, string)> tokens)
    {
        _lines = lines; _optionsLineIndex = optionsLineIndex;
        _linePrefix = prefix; _lineSuffix = suffix; _tokens = tokens;
    }

    public static PalworldIniFile Load(string path) => Parse(File.ReadAllText(path));

    public static PalworldIniFile Parse(string text)
    {
        // CRLF is folded to LF here and Serialize joins with "\n", so a CRLF file is written back
        // with LF endings.
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        int idx = lines.FindIndex(l => l.Contains(Marker));
        if (idx < 0) throw new InvalidOperationException("No OptionSettings=(...) line found.");

        string line = lines[idx];
        // For the line "OptionSettings=(A=1)", IndexOf gives 0 and 0 + 16 - 1 = 15, the index of
        // "(", so the prefix is "OptionSettings=(" and the inner text is "A=1".
        int openParen = line.IndexOf(Marker, StringComparison.Ordinal) + Marker.Length - 1;
        // The scan starts on the opening parenthesis, so depth becomes 1 at once; parentheses
        // inside double quotes are not counted.
        int closeParen = FindMatchingClose(line, openParen);
        string prefix = line[..(openParen + 1)];
        string inner = line[(openParen + 1)..closeParen];
        // The suffix begins at the closing parenthesis, so it keeps the ")" and anything after it
        // on the line.
        string suffix = line[closeParen..];

        return new PalworldIniFile(lines, idx, prefix, suffix, SplitTokens(inner));
    }

    private static int FindMatchingClose(string line, int openParenPos)
    {
        bool inQuote = false;
        int depth = 0;
        for (int i = openParenPos; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"') inQuote = !inQuote;
            else if (!inQuote && c == '(') depth++;
            else if (!inQuote && c == ')')
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        // A line whose parentheses never return to depth 0 makes Parse throw instead of producing
        // a partial file.
        throw new InvalidOperationException("Unterminated OptionSettings(...) — no matching ')'.");
    }

    /// <summary>
    /// Splits the inner option string into key=value tokens at depth-0 commas,
    /// honoring quotes and nested parentheses, so values containing nested
    /// '(' ')' (e.g. "CrossplayPlatforms") stay intact.
    /// </summary>
    private static List<(string, string)> SplitTokens(string inner)
    {
        var tokens = new List<(string, string)>();
        var sb = new StringBuilder();
        bool inQuote = false;
        int parenDepth = 0;

        foreach (char c in inner)
        {
            if (c == '"') inQuote = !inQuote;
            else if (!inQuote && c == '(') parenDepth++;
            else if (!inQuote && c == ')') parenDepth--;

            // For the inner text A=1,B=(X,Y),C="a,b" this yields three tokens, because the commas
            // inside the parentheses and inside the quotes are not at depth 0.
            if (c == ',' && !inQuote && parenDepth == 0)
            {
                AddToken(tokens, sb.ToString());
                sb.Clear();
            }
            else sb.Append(c);
        }

        // The last token has no trailing comma, so it is flushed here; empty inner text yields no
        // tokens.
        if (sb.Length > 0) AddToken(tokens, sb.ToString());
        return tokens;
    }

    private static void AddToken(List<(string, string)> tokens, string raw)
    {
        int eq = raw.IndexOf('=');
        // A fragment without "=" is dropped, so it is not written back by Serialize.
        if (eq < 0) return;
        // The split is at the first "=", so a value may itself contain "=".
        tokens.Add((raw[..eq], raw[(eq + 1)..]));
    }

    public string? Get(string key)
    {
        // With duplicate keys the first one wins, matching Set, which also updates only the first
        // match.
        foreach (var (k, raw) in _tokens)
            if (k == key) return StripQuotes(raw);
        return null;
    }

    public IEnumerable<(string Key, string Value)> All() =>
        _tokens.Select(t => (t.Key, StripQuotes(t.Raw)));

    private static string StripQuotes(string v) =>
        v.Length >= 2 && v[0] == '"' && v[^1] == '"' ? v[1..^1] : v;

    public void Set(string key, string value, ConfigFieldType type)
    {
        // Text values are wrapped in quotes with any inner quotes removed, so quote tracking in
        // FindMatchingClose and SplitTokens stays balanced: My "Big" Server becomes "My Big
        // Server". Other non-toggle types are written as given.
        string serialized = type switch
        {
            ConfigFieldType.Toggle => bool.TryParse(value, out var b) && b ? "True" : "False",
            ConfigFieldType.Text => "\"" + value.Replace("\"", "") + "\"",
            _ => value
        };
        for (int i = 0; i < _tokens.Count; i++)
        {
            if (_tokens[i].Key == key) { _tokens[i] = (key, serialized); return; }
        }
        _tokens.Add((key, serialized));
    }

    public string Serialize()
    {
        string inner = string.Join(",", _tokens.Select(t => t.Key + "=" + t.Raw));
        string newLine = _linePrefix + inner + _lineSuffix;
        // Working on a copy leaves _lines untouched, so Serialize can be called repeatedly.
        var lines = new List<string>(_lines);
        lines[_optionsLineIndex] = newLine;
        return string.Join("\n", lines);
    }

    public void Save(string path) => Core.Storage.AtomicFile.WriteAllText(path, Serialize());
}
