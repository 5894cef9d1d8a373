using System.IO.Compression;

namespace Fenrania.Core.Install;

/// <summary>
/// Extracts a downloaded server archive into the server install folder.
/// </summary>
public static class ServerArchiveExtractor
{
    /// <summary>
    /// <para>
    /// If subdir is non-empty the extraction is rooted at that folder inside
    /// the zip (the segment is matched case-insensitively at any depth), with
    /// the folder's own prefix stripped; entries outside it are skipped.
    /// Whatever the layout, every entry is checked to resolve inside destDir
    /// (zip-slip guard).
    /// </para>
    /// <para>
    /// This adds files; it never deletes anything already in the
    /// destination, so re-running over a newer build merges cleanly.
    /// </para>
    /// </summary>
    public static void ExtractServerArchive(string zipPath, string destDir, string subdir)
    {
        // Checked before creating destDir, so a missing archive leaves no empty folder behind.
        if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
        {
            throw new FileNotFoundException("Server archive not found.", zipPath);
        }

        if (string.IsNullOrWhiteSpace(destDir))
        {
            throw new ArgumentException("Destination directory is required.", nameof(destDir));
        }

        Directory.CreateDirectory(destDir);

        // The trailing separator stops a sibling such as "C:\srv2" from passing a prefix check
        // against "C:\srv".
        var fullDest = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;

        using var archive = ZipFile.OpenRead(zipPath);
        string? rootPrefix = null;
        if (!string.IsNullOrWhiteSpace(subdir))
        {
            // A missing subdir throws before anything is written, so the destination is untouched.
            rootPrefix = FindSubdirPrefix(archive, subdir)
                         ?? throw new InvalidOperationException(
                             $"Archive does not contain a '{subdir}' folder.");
        }

        foreach (var entry in archive.Entries)
        {
            // Backslash entries from Windows-built zips are normalised so prefix and directory
            // checks see one separator.
            var rel = entry.FullName.Replace('\\', '/');
            if (rel.Length == 0)
            {
                continue;
            }

            string rootRelative;
            if (rootPrefix is not null)
            {
                // Case-insensitive to match how FindSubdirPrefix found the prefix.
                if (!rel.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;   // outside the server folder
                }

                rootRelative = rel[rootPrefix.Length..];
                if (rootRelative.Length == 0)
                {
                    continue;   // the folder's own directory entry
                }
            }
            else
            {
                rootRelative = rel;
            }

            // Directory entries end in "/" or have an empty file name; both forms appear in real
            // archives.
            var isDir = rootRelative.EndsWith("/") || string.IsNullOrEmpty(entry.Name);
            var target = Path.GetFullPath(Path.Combine(destDir,
                rootRelative.Replace('/', Path.DirectorySeparatorChar)));
            // GetFullPath resolves ".." segments, so "../x" lands outside fullDest and is refused
            // here; entries before it may already be written.
            if (!target.StartsWith(fullDest, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(
                    $"Archive entry '{entry.FullName}' resolves outside the destination directory.");
            }

            if (isDir)
            {
                Directory.CreateDirectory(target);
                continue;
            }

            var parent = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // Overwrite replaces same-named files from an earlier build; files absent from this
            // archive are kept.
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    /// <summary>
    /// Finds the archive-relative prefix of a folder segment named subdir
    /// (case-insensitive, any depth), or null when there is none.
    /// </summary>
    private static string? FindSubdirPrefix(ZipArchive archive, string subdir)
    {
        foreach (var entry in archive.Entries)
        {
            var rel = entry.FullName.Replace('\\', '/');
            // Splitting drops empty segments, so "a//server/" still matches at index 1.
            var segments = rel.Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < segments.Length; i++)
            {
                if (string.Equals(segments[i], subdir, StringComparison.OrdinalIgnoreCase) &&
                    !(i == segments.Length - 1 && !rel.EndsWith("/")))   // a file named exactly subdir, not a folder
                {
                    // Rebuilds the prefix from the segments, e.g. "pkg/Server/x.dll" with subdir
                    // "server" gives "pkg/Server/".
                    return string.Join("/", segments.Take(i + 1)) + "/";
                }
            }
        }

        return null;
    }
}
