/*
 * Recursively copies a folder tree into another, creating folders as needed; same-named files are
 * overwritten, and files that exist only in the destination are kept.
 */
namespace Fenrania.Core.Storage;

using System.IO;

public static class DirectoryCopy
{
    public static void MergeInto(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (string file in Directory.GetFiles(sourceDir))
            File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), overwrite: true);
        foreach (string sub in Directory.GetDirectories(sourceDir))
            MergeInto(sub, Path.Combine(destDir, Path.GetFileName(sub)));
    }
}
