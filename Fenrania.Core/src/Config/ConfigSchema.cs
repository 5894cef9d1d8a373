using Fenrania.Core.Data;

namespace Fenrania.Core.Config;

/// <summary>The kind of input a config field takes.</summary>
public enum ConfigFieldType { Text, Number, Toggle, Choice, MultiChoice }

/// <summary>How a config is stored: a file format, or <see cref="Args"/> for settings held in the launch arguments.</summary>
public enum ConfigFormat { Json, Properties, Ini, KeyValueIni, Xml, Args }

/// <summary>
/// One field of a curated config form. A field with <see cref="ArgFlag"/> lives on the command line under that flag; a
/// field with <see cref="MirrorsPresenceOf"/> shows and stores whether that other key holds a value.
/// </summary>
public sealed class ConfigField
{
    // The schemas name the flag and the mirrored key as ArgNameWhenTrue / ClearWhenValueFalse; config editing reads them
    // as ArgFlag / MirrorsPresenceOf.
    public ConfigField(string label, string key, ConfigFieldType type, string[]? choices = null,
        string? ClearWhenValueFalse = null, string? ArgNameWhenTrue = null)
    {
        Label = label;
        Key = key;
        Type = type;
        Choices = choices;
        MirrorsPresenceOf = ClearWhenValueFalse;
        ArgFlag = ArgNameWhenTrue;
    }

    public string Label { get; }
    public string Key { get; }
    public ConfigFieldType Type { get; }
    public string[]? Choices { get; }
    public string? ArgFlag { get; }
    public string? MirrorsPresenceOf { get; }
}

/// <summary>
/// A game's curated config: where its file lives (<see cref="ConfigRoot"/> + <see cref="RelativePath"/>), its format and
/// fields, and how a missing file is first made: copied from <see cref="DefaultTemplate"/> or written by
/// <see cref="DefaultConfigGenerator"/> (given the install folder).
/// </summary>
public sealed class ConfigSchema
{
    // The registry passes DataRoot / InitialDefaultFile / DefaultConfigFileContent; config editing reads them under the
    // names below.
    public ConfigSchema(string relativePath, ConfigFormat format, IReadOnlyList<ConfigField> fields,
        DataRoot DataRoot = DataRoot.Install, string? InitialDefaultFile = null,
        Func<string, string>? DefaultConfigFileContent = null)
    {
        RelativePath = relativePath;
        Format = format;
        Fields = fields;
        ConfigRoot = DataRoot;
        DefaultTemplate = InitialDefaultFile;
        DefaultConfigGenerator = DefaultConfigFileContent;
    }

    public string RelativePath { get; }
    public ConfigFormat Format { get; }
    public IReadOnlyList<ConfigField> Fields { get; }
    public DataRoot ConfigRoot { get; }
    public string? DefaultTemplate { get; }
    public Func<string, string>? DefaultConfigGenerator { get; }
}

/// <summary>A field with the value it currently holds.</summary>
public sealed record ConfigFieldValue(ConfigField Field, string Value);

/// <summary>Fields read from one file (<see cref="FilePath"/> is "" when they come from the launch arguments or several files).</summary>
public sealed record ConfigForm(string FilePath, IReadOnlyList<ConfigFieldValue> Fields);

/// <summary>A config file shown as its raw text.</summary>
public sealed record ConfigRaw(string FilePath, string Text);

/// <summary>What the config editor shows for a server: the curated form or raw text, and every other setting found.</summary>
public sealed record ConfigView(bool Running, string LaunchArgs, ConfigForm? Form, ConfigRaw? Raw, ConfigForm? AllSettings);

/// <summary>An edit to save: the launch arguments, changed field values by key, or replacement raw text.</summary>
public sealed record ConfigSaveRequest(string LaunchArgs, IReadOnlyDictionary<string, string>? FieldValues, string? RawText = null);
