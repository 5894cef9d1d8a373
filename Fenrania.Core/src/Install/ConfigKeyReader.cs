using Fenrania.Core.Config;

namespace Fenrania.Core.Install;

/// <summary>Reads every key/value pair from a config file of the given
/// format, each with an inferred type; empty on any failure.</summary>
public static class ConfigKeyReader
{
    /// <summary>
    /// A format not listed below yields an empty list rather than an error.
    /// </summary>
    public static IReadOnlyList<ConfigKey> ReadAll(string path, ConfigFormat format)
    {
        try
        {
            var pairs = format switch
            {
                ConfigFormat.Json => JsonConfigFile.Load(path).All(),
                ConfigFormat.Properties => PropertiesConfigFile.Load(path).All(),
                ConfigFormat.Ini => PalworldIniFile.Load(path).All(),
                ConfigFormat.KeyValueIni => IniConfigFile.Load(path).All(),
                ConfigFormat.Xml => XmlPropertyConfigFile.Load(path).All(),
                _ => Array.Empty<(string, string)>(),
            };
            // Each value's type is inferred from its text alone.
            return pairs.Select(kv => new ConfigKey(kv.Key, kv.Value, ConfigAutoDiscovery.InferType(kv.Value))).ToList();
        }
        catch { return new List<ConfigKey>(); }
    }
}
