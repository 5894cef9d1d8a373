/*
 * Turns mod names into directory names and checks that resulting paths stay inside an expected
 * folder.
 */
namespace Fenrania.Core.Mods;

public static class ModPathSafety
{
    public static string SanitizeName(string fullName) =>
        new(fullName.Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0 ? c : '_').ToArray());

    public static string SafeModDir(string baseDir, string fullName)
    {
        var safe = SanitizeName(fullName);
        // Invalid file-name characters, including /, are already underscores, so . and .. are the
        // only names left that could leave baseDir; ../x, for instance, arrives here as .._x.
        if (string.IsNullOrWhiteSpace(safe) || safe is "." or "..")
            throw new ArgumentException("Unsafe mod name: " + fullName);

        var dir = Path.GetFullPath(Path.Combine(baseDir, safe));
        // The trailing separator demands a strict child, so baseDir itself or a sibling such as
        // /mods2 for /mods fails.
        var basePath = Path.GetFullPath(baseDir) + Path.DirectorySeparatorChar;
        if (!dir.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Unsafe mod name escapes plugins dir: " + fullName);
        return dir;
    }

    public static bool IsPathInsideOrEqual(string outer, string inner)
    {
        // Trailing separators are trimmed first, so /srv/mods/ equals /srv/mods, while /srv/mods2
        // does not count as inside /srv/mods.
        var outerFull = Path.GetFullPath(outer).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var innerFull = Path.GetFullPath(inner).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(outerFull, innerFull, StringComparison.OrdinalIgnoreCase)) return true;
        return innerFull.StartsWith(outerFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
