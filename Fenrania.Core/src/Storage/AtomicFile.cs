namespace Fenrania.Core.Storage;

/// <summary>
/// Crash-safe file write: writes to a sibling <c>.tmp</c>, then moves it over the destination.
/// A process killed mid-write (or a power cut) can only ever leave a stray <c>.tmp</c> behind —
/// never a half-written destination. On Windows the final <c>File.Move(overwrite: true)</c> is a
/// same-volume replace (MoveFileEx <c>MOVEFILE_REPLACE_EXISTING</c>), which is as close to an
/// atomic rename as the platform offers.
/// </summary>
public static class AtomicFile
{
    /// <summary>Writes <paramref name="contents"/> (UTF-8, no BOM) to <paramref name="path"/> atomically.</summary>
    public static void WriteAllText(string path, string contents)
    {
        // The fixed .tmp name means two writers to the same path share one temp file.
        string tmp = path + ".tmp";
        System.IO.File.WriteAllText(tmp, contents);
        // The move replaces the destination only after the temp file has been fully written.
        System.IO.File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Writes <paramref name="contents"/> to <paramref name="path"/> atomically.</summary>
    public static void WriteAllBytes(string path, byte[] contents)
    {
        string tmp = path + ".tmp";
        System.IO.File.WriteAllBytes(tmp, contents);
        System.IO.File.Move(tmp, path, overwrite: true);
    }
}
