namespace Fenrania.Core.Steam;

/// <summary>OS-aware pointers into the Fenrania-managed steamcmd install.</summary>
public static class SteamCmdPaths
{
    /// <summary>
    /// Windows gets the native executable, everything else the shell wrapper script.
    /// </summary>
    public static string ExeName => OperatingSystem.IsWindows() ? "steamcmd.exe" : "steamcmd.sh";

    /// <summary>Full path to the steamcmd driver under <c>&lt;libraryRoot&gt;/</c>.</summary>
    public static string ExePath(string libraryRoot) => Path.Combine(libraryRoot, ExeName);
}
