/*
 * Keeps the file as a list of lines and treats as a key=value pair any line that contains "=" and
 * whose first non-space character is not "#". Get, All and Set each rescan the lines through
 * TrySplit. Set rewrites only the first matching line and appends unknown keys at the end, while
 * every other line, including comments and blank lines, is kept as it was.
 */
namespace Fenrania.Core.Config;

/// <summary>
/// Line-based editor for key=value files. It preserves all original lines,
/// including comments and blank lines, which generic tooling
/// (e.g. java.util.Properties) does not.
/// </summary>
public class PropertiesConfigFile
{
    private readonly List<string> _lines;

    private PropertiesConfigFile(List<string> lines) { _lines = lines; }

    public static PropertiesConfigFile Load(string path) =>
        new(File.ReadAllLines(path).ToList());

    public static PropertiesConfigFile Parse(string text) =>
        new(text.Replace("\r\n", "\n").Split('\n').ToList());

    public string RawText => string.Join("\n", _lines);

    public string? Get(string key)
    {
        foreach (var line in _lines)
            if (TrySplit(line, out var k, out var v) && k == key) return v;
        return null;
    }

    public IEnumerable<(string Key, string Value)> All()
    {
        foreach (var line in _lines)
            if (TrySplit(line, out var k, out var v))
                yield return (k, v);
    }

    public void Set(string key, string value)
    {
        for (int i = 0; i < _lines.Count; i++)
        {
            if (TrySplit(_lines[i], out var k, out _) && k == key)
            {
                // Spacing around the original "=" is not kept; "port = 80" is rewritten as "port="
                // plus the new value.
                _lines[i] = key + "=" + value;
                return;
            }
        }
        _lines.Add(key + "=" + value);
    }

    private static bool TrySplit(string line, out string key, out string value)
    {
        key = ""; value = "";
        string trimmed = line.TrimStart();
        if (trimmed.Length == 0 || trimmed.StartsWith("#")) return false;
        // The index is taken on the untrimmed line, but the key is trimmed and the value is kept
        // verbatim, so "port = 8080" gives the key "port" and the value " 8080".
        int eq = line.IndexOf('=');
        if (eq < 0) return false;
        key = line[..eq].Trim();
        value = line[(eq + 1)..];
        return true;
    }

    public void Save(string path) => Core.Storage.AtomicFile.WriteAllText(path, RawText);
}
