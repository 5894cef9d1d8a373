using System;
using System.Threading.Tasks;
using Velopack;

namespace Fenrania.App.Services;

/// <summary>
/// Checks the update feed for a newer version via Velopack and stages it
/// silently. The staged update is applied once the app exits, or right away
/// through <see cref="RestartToUpdate"/>.
/// </summary>
public sealed class AppUpdateService
{
    private readonly string _feedUrl;
    /// <summary>
    /// Created on each check, so after a failed later check it may point at a manager whose update
    /// was never staged; RestartToUpdate still requires _staged as well.
    /// </summary>
    private UpdateManager? _mgr;
    private UpdateInfo? _staged;

    public AppUpdateService(string feedUrl) => _feedUrl = feedUrl;

    /// <summary>Version string of a staged update, or null if none.</summary>
    public string? StagedVersion { get; private set; }

    /// <returns>True if an update was found and staged.</returns>
    public async Task<bool> CheckAndStageAsync()
    {
        if (string.IsNullOrWhiteSpace(_feedUrl)) return false; // unconfigured
        try
        {
            _mgr = new UpdateManager(_feedUrl);
            if (!_mgr.IsInstalled) return false; // not a Velopack install (dev build)

            var info = await _mgr.CheckForUpdatesAsync();
            if (info == null) return false;

            await _mgr.DownloadUpdatesAsync(info);
            // Set only after the download finishes, so RestartToUpdate never applies a partial
            // download.
            _staged = info;
            StagedVersion = info.TargetFullRelease?.Version?.ToString();

            // Apply once the app exits, then relaunch.
            _mgr.WaitExitThenApplyUpdates(info, silent: false, restart: true);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including a network error, is logged and reported as "nothing staged"
            // so the user is never interrupted.
            CrashLog.Write("AppUpdateService.CheckAndStage", ex);
            return false;
        }
    }

    /// <summary>Applies the staged update immediately and relaunches.</summary>
    public void RestartToUpdate()
    {
        try
        {
            // Does nothing when no update has been staged; the exit-time apply still runs.
            if (_mgr != null && _staged != null)
                _mgr.ApplyUpdatesAndRestart(_staged);
        }
        catch (Exception ex)
        {
            CrashLog.Write("AppUpdateService.RestartToUpdate", ex);
        }
    }
}
