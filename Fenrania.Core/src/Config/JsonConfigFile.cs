/*
 * Wraps a JSON object, parsed from text or a file, and reads and writes its values by
 * dot-separated paths. Get and Set both go through Navigate, which walks the nested objects named
 * by every segment except the last and returns the parent object along with that last segment as
 * the leaf key. Set asks Navigate to create missing objects, while Get does not. Set turns the
 * string into a JSON boolean, number or string according to the field type. Serialize writes the
 * whole tree indented, and Save hands that text to the storage helper.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenrania.Core.Config;

public class JsonConfigFile
{
    private readonly JsonObject _root;

    private JsonConfigFile(JsonObject root) { _root = root; }

    public static JsonConfigFile Load(string path) =>
        Parse(File.ReadAllText(path));

    /// <summary>
    /// Valid JSON whose top level is an array, a scalar or null also throws here, so _root is never
    /// null.
    /// </summary>
    public static JsonConfigFile Parse(string text) =>
        new(JsonNode.Parse(text) as JsonObject
            ?? throw new InvalidOperationException("Config is not a JSON object."));

    /// <summary>
    /// Returns null when any intermediate segment is missing or is not an object; a leaf holding an
    /// object or array comes back as that node's ToString text.
    /// </summary>
    public string? Get(string dottedKey) =>
        Navigate(dottedKey, create: false, out var leaf)?[leaf]?.ToString();

    public IEnumerable<(string Key, string Value)> All()
    {
        // Only top-level scalars are listed; nested objects, arrays and null entries fail the
        // JsonValue test, so values reachable only by a dotted path never appear here.
        foreach (var kv in _root)
            if (kv.Value is JsonValue)
                yield return (kv.Key, kv.Value!.ToString());
    }

    public void Set(string dottedKey, string value, ConfigFieldType type)
    {
        // With create true, Navigate cannot return null; a non-object intermediate, such as "a"
        // holding 5 in Set("a.b", …), is replaced by an empty object.
        var parent = Navigate(dottedKey, create: true, out var leaf)!;
        JsonNode? node = type switch
        {
            ConfigFieldType.Toggle => JsonValue.Create(bool.TryParse(value, out var b) && b),
            ConfigFieldType.Number => ParseNumber(value),
            _ => JsonValue.Create(value)
        };
        parent[leaf] = node;
    }

    /// <summary>
    /// Tries an integer first so "5" stays 5 and not 5.0; "1.5" falls through to double, and
    /// non-numeric text is kept as a string. Numbers are read as JSON writes them, with a dot and
    /// no group separators, whatever the machine's culture.
    /// </summary>
    private static JsonNode? ParseNumber(string value)
    {
        // "1,000" fails both parses, because the styles do not allow thousands separators, so it
        // is kept as a string; "1e3" passes the double parse as 1000.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return JsonValue.Create(l);
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return JsonValue.Create(d);
        return JsonValue.Create(value);
    }

    private JsonObject? Navigate(string dottedKey, bool create, out string leaf)
    {
        // For "server.port", leaf is "port" and the loop visits only "server"; a key without dots
        // returns _root with the whole key as the leaf.
        var parts = dottedKey.Split('.');
        leaf = parts[^1];
        var current = _root;
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (current[parts[i]] is JsonObject next) { current = next; continue; }
            if (!create) return null;
            var child = new JsonObject();
            current[parts[i]] = child;
            current = child;
        }
        return current;
    }

    public string Serialize() =>
        _root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    public void Save(string path) => Core.Storage.AtomicFile.WriteAllText(path, Serialize());
}
