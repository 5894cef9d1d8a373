using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Fenrania.Core.FirstRun;

/// <summary>
/// Real read-only registry seam for Steam. Never writes the hive.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealSteamRegistry : ISteamRegistry
{
    public static readonly RealSteamRegistry Instance = new();

    /// <summary>
    /// A missing key or a non-string value both come back as null.
    /// </summary>
    public string? ReadUserSteamPath() => SafeRead(
        () => Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")?.GetValue("SteamPath") as string);

    /// <summary>
    /// HKLM install path, read from the WOW6432Node (32-bit) key.
    /// </summary>
    public string? ReadMachineInstallPath() => SafeRead(
        () => Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam")?.GetValue("InstallPath") as string);

    /// <summary>Never throw into the scan/registry paths; null is the legit unset signal.</summary>
    private static string? SafeRead(Func<string?> read)
    {
        // Registry access errors, such as denied permissions, become null like an unset value.
        try { return read(); }
        catch { return null; }
    }
}
