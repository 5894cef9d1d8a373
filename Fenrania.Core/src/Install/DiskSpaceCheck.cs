namespace Fenrania.Core.Install;

public static class DiskSpaceCheck
{
    /// <summary>Minimum free space a SteamCMD install needs (2 GiB).</summary>
    public const long SteamcmdFloorBytes = 2L * 1024 * 1024 * 1024;

    public static bool Sufficient(long freeBytes, long requiredBytes, out long shortfallBytes)
    {
        if (freeBytes >= requiredBytes)
        {
            shortfallBytes = 0;
            return true;
        }
        // Positive only when free space falls short. For example, 1 GiB free against 3 GiB
        // required gives a 2 GiB shortfall.
        shortfallBytes = requiredBytes - freeBytes;
        return false;
    }

    /// <summary>Unknown or non-positive sizes need only the floor; otherwise the download plus the larger of the floor and half the download.</summary>
    public static long RequiredForSteamInstall(long? knownSizeBytes)
    {
        var download = knownSizeBytes is > 0 ? knownSizeBytes.Value : 0L;
        if (download <= 0) return SteamcmdFloorBytes;
        // The headroom is at least the floor. For example, 2 GiB downloaded needs 4 GiB and 10 GiB
        // needs 15 GiB.
        return download + Math.Max(SteamcmdFloorBytes, download / 2);
    }
}
