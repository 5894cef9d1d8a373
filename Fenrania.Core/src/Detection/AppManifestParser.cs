/*
 * Reads the app id, install folder, build id and state flags out of appmanifest .acf text by
 * regex, returning null when the id or folder is missing or the id is not an int.
 * TryReadFromLibrary finds that file under a library's steamapps folder and hands its text to
 * Parse.
 */
using System.Text.RegularExpressions;

namespace Fenrania.Core.Detection;

public static class AppManifestParser
{
    public static AppManifest? Parse(string acfText)
    {
        var appId = ReadKey(acfText, "appid");
        var installDir = ReadKey(acfText, "installdir");
        var build = ReadKey(acfText, "buildid") ?? "";
        if (appId == null || installDir == null) return null;
        if (!int.TryParse(appId, out var id)) return null;
        // A missing or non-numeric StateFlags value leaves state at 0.
        long.TryParse(ReadKey(acfText, "StateFlags"), out var state);
        return new AppManifest(id, installDir, build, state);
    }

    public static AppManifest? TryReadFromLibrary(string libraryRoot, int appId)
    {
        var file = Path.Combine(libraryRoot, "steamapps", $"appmanifest_{appId}.acf");
        return File.Exists(file) ? Parse(File.ReadAllText(file)) : null;
    }

    private static string? ReadKey(string text, string key)
    {
        // Takes the first quoted key, matched ignoring case, followed by whitespace and a quoted
        // value; the value stops at the next quote character.
        var m = Regex.Match(
            text,
            $"\"{Regex.Escape(key)}\"\\s+\"([^\"]*)\"",
            RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }
}
