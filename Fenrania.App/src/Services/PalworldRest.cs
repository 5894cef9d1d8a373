using Fenrania.Core.Config;

namespace Fenrania.App.Services;

/// <summary>
/// Turns on Palworld's REST API in PalWorldSettings.ini: the player count is read through it, with
/// the admin password as its credential.
/// </summary>
public static class PalworldRest
{
    private const int DefaultPort = 8212;

    /// <summary>What the settings file says about the REST API (its port); the default when the file isn't there yet.</summary>
    public sealed record Settings(int Port);

    public static Settings ReadSettings(string installPath)
    {
        var path = SettingsPath(installPath);
        if (!File.Exists(path)) return new Settings(DefaultPort);
        return new Settings(int.TryParse(PalworldIniFile.Load(path).Get("RESTAPIPort"), out var port) ? port : DefaultPort);
    }

    /// <summary>
    /// A server that has never run has an empty settings file; the shipped defaults are its
    /// starting point then, as Palworld itself would use them. Takes effect on the next start.
    /// </summary>
    public static void EnableRest(string installPath, int port, string adminPassword)
    {
        var path = SettingsPath(installPath);
        var defaults = Path.Combine(installPath, "DefaultPalWorldSettings.ini");
        var text = File.Exists(path) ? File.ReadAllText(path) : "";
        if (!text.Contains("OptionSettings=(") && File.Exists(defaults)) text = File.ReadAllText(defaults);
        var ini = PalworldIniFile.Parse(text);
        ini.Set("RESTAPIEnabled", "true", ConfigFieldType.Toggle);
        ini.Set("RESTAPIPort", port.ToString(), ConfigFieldType.Number);
        ini.Set("AdminPassword", adminPassword, ConfigFieldType.Text);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        ini.Save(path);
    }

    private static string SettingsPath(string installPath) =>
        Path.Combine(installPath, "Pal", "Saved", "Config", "WindowsServer", "PalWorldSettings.ini");
}
