using System.Text;

namespace Fenrania.Core.Config;

public static class LaunchArgs
{
    /// <summary>Returns the value following <paramref name="flag" />, or
    ///     <c>null</c> if the flag (or its value) is absent.</summary>
    /// <remarks>
    /// If the flag starts with a '?', it is read as a query-string option from the first token: the value after <c>flag=</c> up to the next '?' or the end of that token.
    /// </remarks>
    public static string? Get(string args, string flag)
    {

        // A leading '?' selects query-string handling in the first token instead of
        // space-separated flag and value pairs.
        if (flag.Length>0 && flag[0] == '?')
        {
           return GetQueryOption(args, flag);
        } 

        var tokens = Tokenize(args);
        for (int i = 0; i < tokens.Count; i++)
        {
            // Only the first occurrence counts; a flag given as the last token has no value and
            // falls through to null.
            if (tokens[i] == flag && i + 1 < tokens.Count) return tokens[i + 1];
        }
           return null;
    }

    /// <summary>True when the bare flag is present.</summary>
    public static bool HasFlag(string args, string flag) => Tokenize(args).Contains(flag);
    /// <summary>Adds or removes the bare flag.</summary>
    public static string SetFlag(string args, string flag, bool on)
    {
        var tokens = Tokenize(args);
        bool present = tokens.Contains(flag);
        // Turning the flag on does not add a duplicate, while turning it off removes every copy.
        if (on && !present) tokens.Add(flag);
        else if (!on) tokens.RemoveAll(x => x == flag);
        // Rejoining re-quotes only tokens that contain spaces, so quoting and spacing in the
        // original args may change.
        return Join(tokens);
    }

    /// <summary>Sets <paramref name="flag" /> to <paramref name="value" />, replacing an
    ///     existing value or appending both. It searches for a flag-value pair,
    ///     where flag and value come in that order separated by a space.
    /// </summary>
    /// <remarks>
    /// If the flag starts with '?', the option is set in the query string of the first token. If <c>flag=</c> exists there, its value (up to the next '?' or the end of the token) is replaced with the 'value' parameter; otherwise <c>flag=value</c> is appended at the end of the first token. Everything after the first token is left untouched.
    /// </remarks>
    public static string Set(string args, string flag, string value)
    {
        
        if (flag.Length>0 && flag[0] == '?'){
            return SetQueryOption(args, flag, value);
        }
        var tokens = Tokenize(args);
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i] == flag)
            {
                // A flag at the very end gets its value appended after it.
                if (i + 1 < tokens.Count) tokens[i + 1] = value; else tokens.Add(value);
                return Join(tokens);
            }
        }
        tokens.Add(flag); tokens.Add(value);
        return Join(tokens);
    }
    //---- Basic functions
    /// <summary>Splits <c>args</c> into (firstToken, rest). The first token is
    ///     a run of non-whitespace, or a <c>"…"</c>-quoted token if the first
    ///     character after optional leading whitespace is <c>"</c> and a closing
    ///     quote follows (the quoted form is the .url path:
    ///     <c>"E:\WAN\Profiles\Default\Fenrania.url?"</c>).
    ///     <c>rest</c> is everything after the first token, verbatim.</summary>
    private static (string first, string rest) SplitFirstToken(string args)
    {
        // Leading whitespace is dropped, so it is not kept in the rebuilt args.
        string trimmed = args.TrimStart();
        if (trimmed.Length == 0) return ("", "");
        if (trimmed[0] == '"')
        {
            int closeQuote = trimmed.IndexOf('"', 1);
            // An unmatched opening quote falls back to splitting at the first space.
            if (closeQuote >= 0)
                return (trimmed[..(closeQuote + 1)], trimmed[(closeQuote + 1)..]);
        }
        int sp = trimmed.IndexOf(' ');
        // rest keeps its leading space, so concatenating first and rest restores the separator.
        return sp < 0 ? (trimmed, "") : (trimmed[..sp], trimmed[sp..]);
    }

    private static string StripQuotes(string s) =>
        s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;

    /// <summary>Reads the value of a <c>?key=value</c> query option out of the
    ///     first token of <c>args</c> (surrounding <c>"</c> quotes ignored).
    ///     The value runs up to the next <c>?</c> or the end of the token.
    ///     Returns <c>null</c> if the key is absent from the first token.</summary>
    private static string? GetQueryOption(string args, string flag)
    {
        string first = StripQuotes(SplitFirstToken(args).first);
        string needle = flag + "=";
        // Plain substring match: "?Port=" would also match inside "?QueryPort=" if that came
        // first.
        int i = first.IndexOf(needle, StringComparison.Ordinal);
        if (i < 0) return null;
        int valueStart = i + needle.Length;
        int next = first.IndexOf('?', valueStart);
        return next < 0 ? first[valueStart..] : first[valueStart..next];
    }

    /// <summary>Sets (or appends) the <c>?flag=value</c> option in the first
    ///     token, preserving the entire tail verbatim. The first token is
    ///     re-wrapped in <c>"</c> when it contains spaces after the edit.
    ///     If the key exists, its value is replaced in place; otherwise
    ///     <c>?flag=value</c> is appended at the end of the first token.</summary>
    private static string SetQueryOption(string args, string flag, string value)
    {
        var (first, rest) = SplitFirstToken(args);
        string raw = StripQuotes(first);
        string needle = flag + "=";
        int i = raw.IndexOf(needle, StringComparison.Ordinal);
        string updated;
        if (i < 0)
        {
            // With no existing key the option is appended directly, e.g. "map?A=1" plus "?B" and
            // "2" gives "map?A=1?B=2".
            updated = raw.Length == 0 ? flag + "=" + value : raw + flag + "=" + value;
        }
        else
        {
            int valueStart = i + needle.Length;
            int next = raw.IndexOf('?', valueStart);
            // The tail keeps later options, e.g. "m?A=1?B=2" with A set to 9 gives "m?A=9?B=2".
            string tail = next < 0 ? "" : raw[next..];
            updated = raw[..valueStart] + value + tail;
        }
        // A first token that was quoted but has no spaces after the edit is written without
        // quotes.
        string quotedIfSpaced = updated.Contains(' ') ? "\"" + updated + "\"" : updated;
        return rest.Length == 0 ? quotedIfSpaced : quotedIfSpaced + rest;
    }

    private static string Join(List<string> tokens) =>
        string.Join(" ", tokens.Select(t => t.Contains(' ') ? "\"" + t + "\"" : t));

    private static List<string> Tokenize(string args)
    {
        var res = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false, started = false;
        foreach (char c in args)
        {
            // Quotes toggle quoting and are removed; an empty pair "" still produces an empty
            // token because started is set.
            if (c == '"') { quoted = !quoted; started = true; continue; }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (started) { res.Add(cur.ToString()); cur.Clear(); started = false; }
                continue;
            }
            cur.Append(c); started = true;
        }
        if (started) res.Add(cur.ToString());
        return res;
    }


}
