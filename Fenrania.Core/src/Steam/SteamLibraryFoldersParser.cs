using System.Text.RegularExpressions;

namespace Fenrania.Core.Steam;

/// <summary>Parses Steam's <c>libraryfolders.vdf</c> — the authoritative list of every Steam library root on disk.</summary>
public static class SteamLibraryFoldersParser
{
    // Matches every: "path"   "F:\\SteamLibrary" — the raw value has the doubled backslashes unescaped.
    private static readonly Regex PathEntry = new("\"path\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);

    /// <returns>The library-root folder paths listed in the file (unescaped, but not verified to exist on disk).</returns>
    public static IReadOnlyList<string> ParsePaths(string vdfText)
    {
        var paths = new List<string>();
        // Only "path" keys are matched; nested structure is ignored, so order follows the file.
        foreach (Match m in PathEntry.Matches(vdfText))
            paths.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
        return paths;
    }
}
