using System.IO.Compression;

namespace Fenrania.Core.Install;

public static class DownloadIntegrity
{
    /// <summary>True when the size matches the expected length, or, when none is known, when the file is non-empty.</summary>
    public static bool LooksComplete(long actualBytes, long? expectedBytes)
    {
        // With no expected size, any file of nonzero length counts as complete.
        if (expectedBytes is not { } expected) return actualBytes > 0;
        return actualBytes == expected;
    }

    /// <summary>True when the file opens as a zip archive and its entries can be listed; purely structural.</summary>
    public static bool IsReadableZip(string path)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path);
            // Counting the entries reads the central directory, so a truncated archive fails here
            // even if it opened.
            _ = archive.Entries.Count;
            return true;
        }
        catch { return false; }
    }
}
