using System.Formats.Tar;
using System.IO.Compression;
using System.Threading;

namespace Fenrania.Core.Steam;

/// <summary>Outcome of <see cref="SteamCmdInstaller.Ensure()"/>.</summary>
public sealed record SteamCmdInstallResult(bool Installed, bool AlreadyPresent);

/// <summary>
/// Finds — or on first run downloads and bootstraps — <c>steamcmd</c> into the Fenrania library root, the engine the
/// launcher drives for workshop downloads. Injectable <see cref="IFileDownloader"/> /
/// <see cref="IProcessRunner"/>; ideally run off the UI thread (it blocks on the first-run bootstrap + self-update).
/// </summary>
public class SteamCmdInstaller
{
    public const string WindowsZipUrl = "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip";
    public const string LinuxTarUrl = "https://steamcdn-a.akamaihd.net/client/installer/steamcmd_linux.tar.gz";
    public const string ZipUrl = "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip";

    private readonly string _libraryRoot;
    private readonly IFileDownloader _downloader;
    private readonly IProcessRunner _runner;

    public SteamCmdInstaller(string libraryRoot, IFileDownloader downloader, IProcessRunner runner)
    {
        _libraryRoot = libraryRoot;
        _downloader = downloader;
        _runner = runner;
    }

    private string ExePath => SteamCmdPaths.ExePath(_libraryRoot);

    /// <summary>Install steamcmd if it isn't already present, then run its self-update. Blocking.</summary>
    public SteamCmdInstallResult Ensure() => Ensure(CancellationToken.None);

    /// <summary>Cancellable <see cref="Ensure()"/>. Returns <c>Installed=false, AlreadyPresent=false</c> when cancelled
    /// before anything was downloaded (caller distinguishes that from a hard failure).</summary>
    public SteamCmdInstallResult Ensure(CancellationToken ct)
    {
        // An existing driver counts as installed; the self-update below is skipped on this path.
        if (File.Exists(ExePath)) return new SteamCmdInstallResult(Installed: false, AlreadyPresent: true);
        // Checked only before the download starts; once bootstrapping begins, the token reaches
        // only the self-update run.
        if (ct.IsCancellationRequested) return new SteamCmdInstallResult(Installed: false, AlreadyPresent: false);

        Directory.CreateDirectory(_libraryRoot);
        // Each platform archive holds a different driver (steamcmd.exe versus steamcmd.sh),
        // matching SteamCmdPaths.ExeName.
        if (OperatingSystem.IsWindows()) BootstrapWindows(); else BootstrapLinux();

        // First run lays down the rest of steamcmd and updates itself; then we exit so the caller proceeds.
        _runner.Run(ExePath, "+quit", _libraryRoot, null, ct);
        return new SteamCmdInstallResult(Installed: true, AlreadyPresent: false);
    }

    private void BootstrapWindows()
    {
        var zipPath = Path.Combine(_libraryRoot, "steamcmd.zip");
        _downloader.DownloadTo(WindowsZipUrl, zipPath);
        // Only steamcmd.exe is taken from the zip; any other entries are ignored.
        using (var archive = System.IO.Compression.ZipFile.OpenRead(zipPath))
            (archive.GetEntry("steamcmd.exe") ?? throw new InvalidOperationException("steamcmd.zip did not contain steamcmd.exe"))
                .ExtractToFile(ExePath, overwrite: true);
        // Not reached if extraction throws, so a failed run leaves the zip behind and the next run
        // downloads it again.
        File.Delete(zipPath);
    }

    private void BootstrapLinux()
    {
        var tarPath = Path.Combine(_libraryRoot, "steamcmd_linux.tar.gz");
        _downloader.DownloadTo(LinuxTarUrl, tarPath);
        // The whole tarball is unpacked into the library root, overwriting files from an earlier
        // attempt.
        ExtractTarGz(tarPath, _libraryRoot);
        File.Delete(tarPath);
        // Tar modes may not survive extraction, so the driver is marked executable explicitly
        // (rwxr-xr-x).
        if (!OperatingSystem.IsWindows() && File.Exists(ExePath))
        {
            try
            {
                File.SetUnixFileMode(ExePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                    | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
            catch { /* best effort */ }
        }
    }

    internal static void ExtractTarGz(string tarGzPath, string destDir)
    {
        using var input = File.OpenRead(tarGzPath);
        using var gz = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress);
        TarFile.ExtractToDirectory(gz, destDir, overwriteFiles: true);
    }
}
