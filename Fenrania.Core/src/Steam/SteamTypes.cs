namespace Fenrania.Core.Steam;

/// <summary>What a finished child process left: its exit code and both output streams in full.</summary>
public sealed record ProcessResult(int ExitCode, string StdOut, string StdErr);

/// <summary>Fetches a URL into a file; injected so SteamCMD's bootstrap can be tested without the network.</summary>
public interface IFileDownloader
{
    void DownloadTo(string url, string destFile);
}

/// <summary>One app's remote state from <c>app_info_print</c>: the public branch's build id and the icon hash
/// (either is null when the output lacks it).</summary>
public sealed record RemoteAppInfo(string? LatestBuildId, string? IconHash);
