using System.Text.RegularExpressions;

namespace Fenrania.Core.Steam
{
    public static class BuildIdParser
    {
        // `app_info_print` shows a "public" "buildid" under `branches`; real SteamCMD output indents nested keys (tabs),
        // so the pattern tolerates any whitespace rather than hard-coding spaces.
        public static string? LatestPublicBuildId(string appInfoPrintOutput)
        {
            // Takes the first "buildid" anywhere after the first "public" string, so it relies on
            // that key appearing before other build ids.
            int publicIdx = appInfoPrintOutput.IndexOf("\"public\"", System.StringComparison.OrdinalIgnoreCase);
            if (publicIdx < 0) return null;
            var m = Regex.Match(appInfoPrintOutput.Substring(publicIdx), "\"buildid\"\\s+\"(\\d+)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        // `common.icon`: the icon content hash of the app.
        public static string? IconHash(string appInfoPrintOutput)
        {
            // The search starts at the first "common" key, so an "icon" key earlier in the output
            // is ignored; only hex values match.
            int common = appInfoPrintOutput.IndexOf("\"common\"", System.StringComparison.OrdinalIgnoreCase);
            if (common < 0) return null;
            var m = Regex.Match(appInfoPrintOutput.Substring(common), "\"icon\"\\s+\"([0-9a-fA-F]+)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        // `common.clienticon`: the player-client icon content hash. Falls back to the plain icon key when it is missing.
        public static string? ClientIconHash(string appInfoPrintOutput)
        {
            int common = appInfoPrintOutput.IndexOf("\"common\"", System.StringComparison.OrdinalIgnoreCase);
            if (common < 0) return null;
            string scope = appInfoPrintOutput.Substring(common);
            var m = Regex.Match(scope, "\"clienticon\"\\s+\"([0-9a-fA-F]+)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : IconHash(appInfoPrintOutput);
        }
    }
}
