namespace Fenrania.Core.FirstRun;

/// <summary>A server install found by the first-run scan.</summary>
public record FirstRunFinding(string GameName, int AppId, string InstallPath, bool AlreadyRegistered);

/// <summary>The file access the first-run scan needs, so a scan can run over a made-up tree.</summary>
public interface IFirstRunFileSystem
{
    bool DirectoryExists(string path);
    bool FileExists(string path);
    string ReadAllText(string path);
    IEnumerable<string> EnumerateDirectories(string path);
}

/// <summary>Where the Steam client says it is installed (the Windows registry on a real machine).</summary>
public interface ISteamRegistry
{
    string? ReadUserSteamPath();
    string? ReadMachineInstallPath();
}
