namespace Fenrania.Core.Diagnostics;

public static class WatchdogPolicy
{
    /// <summary>
    /// Checks run in priority order: a dead process ends the watch before any restart limit,
    /// back-off or grace period is considered.
    /// </summary>
    public static WatchdogAction Evaluate(WatchdogInputs s, WatchdogThresholds t)
    {
        if (!s.ProcessAlive) return WatchdogAction.Exit;
        if (s.RestartsInWindow >= t.MaxRestartsInWindow) return WatchdogAction.GiveUp;
        if (s.LastRestartUtc is DateTime last && s.NowUtc - last < t.MinRestartInterval)
            return WatchdogAction.Wait;
        if (s.NowUtc - s.WatchdogStartUtc < t.StartupGrace) return WatchdogAction.Wait;
        // A heartbeat from a different pid is stale from an earlier process, so it never counts
        // toward a restart.
        if (s.LastBeatUtc is not DateTime beat || s.BeatPid != s.WatchedPid)
            return WatchdogAction.Wait;
        return s.NowUtc - beat > t.HungAfter ? WatchdogAction.Restart : WatchdogAction.Wait;
    }
}
