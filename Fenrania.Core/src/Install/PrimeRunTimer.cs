namespace Fenrania.Core.Install;

/// <summary>Why a prime session ended.</summary>
public enum PrimeStopReason
{
    /// <summary>Keep running: config writes are still settling.</summary>
    Running,

    /// <summary>Writes settled for the settle window.</summary>
    Settled,

    /// <summary>The process was gone before it ever settled.</summary>
    Crashed,

    /// <summary>The wall-time budget ran out.</summary>
    Timeout,
}

/// <summary>
/// Decides when a first-priming run is done, from plain timestamps.
/// </summary>
public sealed class PrimeRunTimer
{
    private readonly DateTime _start;
    private readonly TimeSpan _settle;
    private readonly TimeSpan _timeout;

    /// <summary>Creates a timer for a run that began at startUtc.</summary>
    public PrimeRunTimer(DateTime startUtc, TimeSpan settle, TimeSpan timeout)
    {
        _start = startUtc;
        _settle = settle;
        _timeout = timeout;
    }

    /// <summary>
    /// <para>
    /// serverExited wins: a dead process knows nothing, so even a run already
    /// past the timeout reports Crashed. Otherwise a timeout wins over a
    /// settle check; settled means a config write happened and the writes have
    /// now been quiet for the settle window; anything else is Running.
    /// </para>
    /// <para>
    /// lastConfigEventUtc is the timestamp of the most recent change seen in
    /// the server's config/ directory.
    /// </para>
    /// </summary>
    public PrimeStopReason Evaluate(DateTime nowUtc, DateTime? lastConfigEventUtc, bool serverExited)
    {
        // Checked first: an exited process reports Crashed even past the timeout or after
        // settling.
        if (serverExited)
        {
            return PrimeStopReason.Crashed;
        }

        // Timeout is checked before settle, so when both hold at once the result is Timeout.
        if (nowUtc - _start >= _timeout)
        {
            return PrimeStopReason.Timeout;
        }

        // With no config event yet there is nothing to settle, so only exit or timeout can end the
        // run.
        if (lastConfigEventUtc is { } last && nowUtc - last >= _settle)
        {
            return PrimeStopReason.Settled;
        }

        return PrimeStopReason.Running;
    }
}
