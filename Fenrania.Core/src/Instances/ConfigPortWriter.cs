using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;

namespace Fenrania.Core.Instances;

// Applies an instance's config injections into its copied install folder, by
// shape. Only the instance copy is ever touched — never the source.
//   Properties — key=value lines (dotted keys allowed)
//   Ini        — key=value lines in section-less INI files
//   Xml7dtd    — <property name="key" value="X"/> attribute form (serverconfig.xml)
public static class ConfigPortWriter
{
    // Returns per-file notes (missing file / unknown key) — empty on a clean apply.
    public static IReadOnlyList<string> Apply(string installPath, IReadOnlyList<ConfigEdit> edits)
    {
        var issues = new List<string>();
        foreach (var e in edits)
        {
            try
            {
                var path = Path.Combine(installPath, e.File);
                // A missing file is reported and the loop continues, so one bad edit does not stop
                // the rest.
                if (!File.Exists(path)) { issues.Add($"{e.File} (missing)"); continue; }

                var text = File.ReadAllText(path);
                var updated = e.Kind switch
                {
                    ConfigKind.Properties => SetProperties(text, e.Key, e.Value),
                    ConfigKind.Xml7dtd    => SetXml7dtd(text, e.Key, e.Value),
                    ConfigKind.Ini        => SetProperties(text, e.Key, e.Value),
                    _ => text
                };
                // An unchanged result is reported as key not found. For properties this only
                // happens when the value already equals the new one, since missing keys get
                // appended.
                if (!ReferenceEquals(updated, text) && updated != text)
                    File.WriteAllText(path, updated);
                else
                    issues.Add($"{e.File}/{e.Key} (key not found)");
            }
            catch (Exception ex) { issues.Add($"{e.File} ({ex.Message})"); }
        }
        return issues;
    }

    // key = value (whitespace-tolerant). If the key exists its value is replaced,
    // otherwise "key=value" is appended. Works for dotted and plain keys.
    internal static string SetProperties(string text, string key, string value)
    {
        // Multiline anchors let the pattern match a single line. The key is escaped so dots in
        // dotted keys match literally.
        var line = new Regex("(?m)^(\\s*" + Regex.Escape(key) + "\\s*=).*$");
        // Only the first occurrence is replaced. The captured "key =" prefix keeps the original
        // spacing; the value goes in as given, never read as a substitution pattern.
        if (line.IsMatch(text)) return line.Replace(text, m => m.Groups[1].Value + value, 1);

        // Adds a newline separator only when the text is non-empty and lacks a trailing newline,
        // so the appended line never joins the previous one.
        var nl = text.Length == 0 || text.EndsWith("\n") ? "" : "\n";
        return text + nl + key + "=" + value + "\n";
    }

    // <property name="key" value="X"/> — swap the value attribute of the matching tag.
    internal static string SetXml7dtd(string text, string key, string value)
    {
        // Requires name before value with whitespace between. Tags with other attribute orders are
        // not matched and come back unchanged.
        var tag = new Regex("(<property\\s+name=\"" + Regex.Escape(key) + "\"\\s+value=\")[^\"]*(\")",
                            RegexOptions.IgnoreCase);
        if (!tag.IsMatch(text)) return text;
        return tag.Replace(text, m => m.Groups[1].Value + SecurityElement.Escape(value) + m.Groups[2].Value, 1);
    }
}
