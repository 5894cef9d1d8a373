using Fenrania.Core.Storage;

namespace Fenrania.Core.Config;

/// <summary>
/// Line-oriented parser for plain key=value config files. Edits an existing
/// "key = value" line in place (setting booleans to True/False) and appends
/// a new line for a key that isn't present yet. Comments, sections and
/// ordering of the other lines are kept untouched.
/// </summary>
public class IniConfigFile
{
    private readonly List<string> _lines;

    private IniConfigFile(List<string> lines) { _lines = lines; }

    /// <summary>
    /// Load drops the file's final line break, so the text Save writes back has no trailing
    /// newline.
    /// </summary>
    public static IniConfigFile Load(string path)
        => new(File.ReadAllLines(path).ToList());

    /// <summary>
    /// Converting CRLF to LF first stops stray "\r" characters from staying on values. A lone
    /// trailing newline leaves an empty last line, which TrySplit skips.
    /// </summary>
    public static IniConfigFile Parse(string text)
        => new(text.Replace("\r\n", "\n").Split('\n').ToList());

    public string RawText => string.Join("\n", _lines);

    public string? Get(string key)
    {
        // Keys are matched case-sensitively and the first match wins; later duplicates are
        // ignored.
        foreach (var line in _lines)
        {
            if (!TrySplit(line, out var k, out var v)) continue;
            if (k == key) return v;
        }
        return null;
    }

    public IEnumerable<(string Key, string Value)> All()
    {
        foreach (var line in _lines)
            if (TrySplit(line, out var k, out var v)) yield return (k, v);
    }

    /// <summary>
    /// Sets an existing key's value in place, or appends "key=value" at the
    /// end when the key isn't present.
    /// </summary>
    public void Set(string key, string value, ConfigFieldType type)
    {
        // Only the first line with the key is rewritten, and the line is rebuilt without the
        // original spacing around "=".
        string formatted = Format(value, type);
        for (int i = 0; i < _lines.Count; i++)
        {
            if (!TrySplit(_lines[i], out var k, out _)) continue;
            if (k != key) continue;
            _lines[i] = key + "=" + formatted;
            return;
        }
        _lines.Add(key + "=" + formatted);
    }

    private static string Format(string value, ConfigFieldType type)
    {
        // Toggle values that are not "true" in any case, including unparsable text, are written as
        // "False".
        return type == ConfigFieldType.Toggle
            ? (bool.TryParse(value, out var b) && b ? "True" : "False")
            : value;
    }

    private static bool TrySplit(string line, out string key, out string value)
    {
        key = "";
        value = "";
        // Lines starting with "#", ";" or "[" are comments or section headers, and they are kept
        // but never read as keys. Keys are not tracked per section, so the same key in two
        // sections resolves to the first.
        string trimmed = line.TrimStart();
        if (trimmed.Length == 0 || trimmed.StartsWith("#") || trimmed.StartsWith(";") || trimmed.StartsWith("[")) return false;
        // The split happens at the first "=", so a value may itself contain "=". The value is not
        // trimmed and keeps any spaces after "=".
        int eq = line.IndexOf('=');
        if (eq < 0) return false;
        key = line[..eq].Trim();
        value = line[(eq + 1)..];
        return true;
    }

    /// <summary>
    /// The text is written through AtomicFile.
    /// </summary>
    public void Save(string path) => AtomicFile.WriteAllText(path, RawText);
}
