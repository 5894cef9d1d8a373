using System;

namespace Fenrania.Core.Mods;

/// <summary>Loose dotted-version compare. A leading &quot;v&quot; is ignored; non-numeric segments (e.g. &quot;1.0-beta.2&quot;) compare lexically; unparseable → unknown.</summary>
public static class ModVersion
{
    /// <summary>True only when <paramref name="latest"/> is verifiably newer than <paramref name="installed"/>.</summary>
    public static bool IsNewer(string? installed, string? latest)
    {
        if (string.IsNullOrWhiteSpace(installed) || string.IsNullOrWhiteSpace(latest)) return false;
        try
        {
            var installedNorm = Normalize(installed);
            var latestNorm = Normalize(latest);
            // Equal strings after trimming and removing a leading "v" are not newer. So "v1.2" and
            // "1.2" compare as equal.
            if (string.Equals(installedNorm, latestNorm, StringComparison.Ordinal)) return false;
            var installedParts = Split(installedNorm);
            var latestParts = Split(latestNorm);
            var n = Math.Min(installedParts.Length, latestParts.Length);
            for (var i = 0; i < n; i++)
            {
                var c = CompareComponent(installedParts[i], latestParts[i]);
                // Only a numeric segment against a text segment gives null, or a number too big
                // for long. For example, "1.2.3" vs "1.beta.4" skips index 1 and decides on 3 < 4.
                if (c == null) continue;             // mixed or unparseable segments → keep going
                if (c != 0) return c < 0;
            }
            // Common segments all equal → the longer version is newer when it has more meaningful tokens
            // (e.g. 1.0 -> 1.0.1).
            if (installedParts.Length != latestParts.Length)
            {
                var longer = installedParts.Length > latestParts.Length ? installedParts : latestParts;
                // Any non-empty text segment counts as meaningful, so "1.0" to "1.0-beta" reports
                // newer. Every extra segment is looked at, so "1.0" to "1.0.0.1" does too.
                if (longer.Skip(n).Any(token => IsAllDigits(token) ? long.TryParse(token, out var v) && v > 0 : token.Length > 0))
                    return latestParts.Length > installedParts.Length;      // latest has more segments → newer
            }
            // The versions are either equal after skipped segments, or the installed version is
            // the longer one. In both cases the answer is "not newer".
            return false;
        }
        catch { return false; }
    }

    private static string Normalize(string s)
    {
        s = s.Trim();
        if (s.Length > 0 && (s[0] == 'v' || s[0] == 'V')) s = s.Substring(1);
        return s;
    }

    /// <summary>
    /// Dots, hyphens and plus signs all split segments, and empty pieces are dropped. So "1..2"
    /// becomes ["1","2"].
    /// </summary>
    private static string[] Split(string s) =>
        s.Split(new[] { '.', '-', '+' }, StringSplitOptions.RemoveEmptyEntries);

    private static bool IsAllDigits(string s)
    {
        if (s.Length == 0) return false;
        foreach (var ch in s) if (!char.IsDigit(ch)) return false;
        return true;
    }

    /// <summary>&lt;0 if x &lt; y, 0 equal, &gt;0 if x &gt; y; null when only one segment is numeric or a number doesn't parse.</summary>
    private static int? CompareComponent(string x, string y)
    {
        var nx = IsAllDigits(x);
        var ny = IsAllDigits(y);
        if (nx && ny)
        {
            // An all-digit string can still overflow long, and then it becomes unknown rather than
            // throwing.
            if (!long.TryParse(x, out var px) || !long.TryParse(y, out var py)) return null;
            return px.CompareTo(py);
        }
        // Two text segments compare ordinally, ignoring case. So "beta" is greater than "alpha"
        // and less than "rc".
        if (!nx && !ny) return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        return null;
    }
}
