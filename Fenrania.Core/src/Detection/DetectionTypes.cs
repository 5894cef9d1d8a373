namespace Fenrania.Core.Detection;

/// <summary>What a Steam <c>appmanifest_N.acf</c> says about one installed app.</summary>
public record AppManifest(int AppId, string InstallDir, string BuildId, long StateFlags)
{
    // Steam sets bit 4 (StateFullyInstalled) only once every depot of the app is on disk.
    private const long FullyInstalledFlag = 4;

    public bool IsFullyInstalled => (StateFlags & FullyInstalledFlag) != 0;
}

/// <summary>A folder's detection: the server entry it would register as, for the user to confirm.</summary>
public record DetectionResult(Models.ServerEntry Draft);

/// <summary>How a prerequisite installer ended.</summary>
public enum PrereqResult
{
    Ok,
    Failed,
    Cancelled,
    NotElevated,
}
