/*
 * Guesses default launch arguments from the install layout: Unreal-style markers give "-log",
 * Unity-style markers give "-batchmode -nographics", and anything else, including file-system
 * errors, gives an empty string.
 */
namespace Fenrania.Core.Detection;

public static class LaunchHeuristics
{
    public static string InferArgs(string installPath, string? serverExe)
    {
        try
        {
            if (serverExe?.Contains("-Win64-Shipping", StringComparison.OrdinalIgnoreCase) == true
                || Directory.Exists(Path.Combine(installPath, "Engine", "Binaries")))
                return "-log";

            if (File.Exists(Path.Combine(installPath, "UnityPlayer.dll"))
                || Directory.EnumerateDirectories(installPath, "*_Data", SearchOption.TopDirectoryOnly).Any())
                return "-batchmode -nographics";

            return "";
        }
        catch { return ""; }
    }
}
