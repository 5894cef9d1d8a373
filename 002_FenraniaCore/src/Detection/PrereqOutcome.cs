namespace Fenrania.Core.Detection;

/// <summary>
/// Maps the exit status of a prerequisite installer to a <see cref="PrereqResult"/>.
/// </summary>
public static class PrereqOutcome
{
    /// <summary>
    /// 1223 is the Win32 cancelled-by-user status and 740 the elevation-required one; every other non-zero status counts as a failure.
    /// </summary>
    private const int ErrorCancelled = 1223;

    /// <summary>Win32 ERROR_ELEVATION_REQUIRED: the installer must be started as administrator.</summary>
    private const int ErrorElevationRequired = 740;

    public static PrereqResult Classify(int win32Code) => win32Code switch
    {
        0 => PrereqResult.Ok,
        ErrorCancelled => PrereqResult.Cancelled,
        ErrorElevationRequired => PrereqResult.NotElevated,
        _ => PrereqResult.Failed,
    };
}
