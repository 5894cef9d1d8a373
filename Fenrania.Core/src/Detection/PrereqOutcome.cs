namespace Fenrania.Core.Detection;

/// <summary>
/// Maps the exit status of a prerequisite installer to a <see cref="PrereqResult"/>.
/// </summary>
public static class PrereqOutcome
{
    /// <summary>
    /// 1223 is the Win32 cancelled-by-user status and 740 the elevation-required one; every other non-zero status,
    /// except the installer success statuses below, counts as a failure.
    /// </summary>
    private const int ErrorCancelled = 1223;

    /// <summary>Win32 ERROR_ELEVATION_REQUIRED: the installer must be started as administrator.</summary>
    private const int ErrorElevationRequired = 740;

    /// <summary>Installer successes: reboot required (3010), reboot started (1641), another version already installed (1638).</summary>
    private const int SuccessRebootRequired = 3010, SuccessRebootInitiated = 1641, ProductVersionInstalled = 1638;

    public static PrereqResult Classify(int win32Code) => win32Code switch
    {
        0 or SuccessRebootRequired or SuccessRebootInitiated or ProductVersionInstalled => PrereqResult.Ok,
        ErrorCancelled => PrereqResult.Cancelled,
        ErrorElevationRequired => PrereqResult.NotElevated,
        _ => PrereqResult.Failed,
    };
}
