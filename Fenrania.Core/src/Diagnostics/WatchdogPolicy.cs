/*
 * Picks one watchdog step from a snapshot of times and counts, checked in order. A dead process
 * exits and too many restarts give up. A recent restart, the startup grace period, a missing
 * heartbeat or one from another pid all wait. Only a matching heartbeat older than HungAfter
 * restarts.
 */
namespace Fenrania.Core.Diagnostics;

public static class WatchdogPolicy
{
    public static WatchdogAction Evaluate(WatchdogInputs inputs, WatchdogThresholds thresholds)
    {
        if (!inputs.ProcessAlive) return WatchdogAction.Exit;
        if (inputs.RestartsInWindow >= thresholds.MaxRestartsInWindow) return WatchdogAction.GiveUp;
        if (inputs.LastRestartUtc is DateTime last && inputs.NowUtc - last < thresholds.MinRestartInterval)
            return WatchdogAction.Wait;
        if (inputs.NowUtc - inputs.WatchdogStartUtc < thresholds.StartupGrace) return WatchdogAction.Wait;
        if (inputs.LastBeatUtc is not DateTime beat || inputs.BeatPid != inputs.WatchedPid)
            return WatchdogAction.Wait;
        return inputs.NowUtc - beat > thresholds.HungAfter ? WatchdogAction.Restart : WatchdogAction.Wait;
    }
}
