/*
 * Wraps an XDocument and treats each direct property child of the root as a name/value pair. Get
 * and Set look up the first element whose name attribute matches. Set updates its value attribute,
 * or appends a new property element to the root when none matches. All skips elements without a
 * name and reports a missing value as an empty string.
 */
using System.Xml.Linq;

namespace Fenrania.Core.Config;

/// <summary>
/// Editor for XML config files made of <c>&lt;property name="…" value="…"/&gt;</c>
/// elements under the root element.
/// </summary>
public class XmlPropertyConfigFile
{
    private readonly XDocument _doc;
    private XmlPropertyConfigFile(XDocument doc) { _doc = doc; }

    public static XmlPropertyConfigFile Load(string path) => new(XDocument.Load(path));
    public static XmlPropertyConfigFile Parse(string text) => new(XDocument.Parse(text));

    public string? Get(string name) => FindProperty(name)?.Attribute("value")?.Value;

    /// <summary>
    /// A document without a root element yields an empty sequence instead of throwing.
    /// </summary>
    public IEnumerable<(string Key, string Value)> All() =>
        _doc.Root?.Elements("property")
            .Select(e => (
                Key: (string?)e.Attribute("name") ?? "",
                Value: (string?)e.Attribute("value") ?? ""))
            .Where(kv => kv.Key.Length > 0)
         ?? Enumerable.Empty<(string, string)>();

    public void Set(string name, string value)
    {
        var existing = FindProperty(name);
        // SetAttributeValue also adds the value attribute when the matching element lacks one.
        if (existing is not null) existing.SetAttributeValue("value", value);
        else
        {
            (_doc.Root ?? throw new InvalidOperationException("Config has no root element."))
                .Add(new XElement("property",
                    new XAttribute("name", name), new XAttribute("value", value)));
        }
    }

    private XElement? FindProperty(string name) =>
        _doc.Root?.Elements("property").FirstOrDefault(e => (string?)e.Attribute("name") == name);

    public void Save(string path)
    {
        // The document is fully written to a sibling .tmp file before it replaces the target, so a
        // save that fails while writing leaves the existing file unchanged.
        string temp = path + ".tmp";
        _doc.Save(temp);
        File.Move(temp, path, overwrite: true);
    }
}
