namespace Fenrania.Core.Detection;

/// <summary>
/// Maps the exit status of a prerequisite installer to a <see cref="PrereqResult"/>.
/// </summary>
public static class PrereqOutcome
{
    /// <summary>
    /// 1223 is the Win32 cancelled-by-user status; every other non-zero status counts as a failure.
    /// </summary>
    private const int ErrorCancelled = 1223;

    public static PrereqResult Classify(int win32Code) => win32Code switch
    {
        0 => PrereqResult.Ok,
        ErrorCancelled => PrereqResult.Cancelled,
        _ => PrereqResult.Failed,
    };
}
