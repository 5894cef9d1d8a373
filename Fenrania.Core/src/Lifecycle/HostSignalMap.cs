namespace Fenrania.Core.Lifecycle;

/// <summary>
/// Maps event-log entries (System log, Kernel-General / EventLog / Kernel-Power)
/// onto host-lifecycle flags. Pure mapping — the event-log query itself lives elsewhere.
/// </summary>
public static class HostSignalMap
{
    /// <summary>
    /// Returns null for any event id with no lifecycle meaning, so callers can skip those entries.
    /// </summary>
    public static HostSignal? From(int eventId, string? providerName)
    {
        switch (eventId)
        {
            case 41:   return HostSignal.Crash;         // Kernel-Power: unexpected reboot (BSOD / hard crash)
            case 6008: return HostSignal.Crash;         // EventLog: unexpected shutdown
            case 1074: return HostSignal.PlannedRestart;// user-initiated restart/shutdown
            case 6006: return HostSignal.CleanShutdown; // EventLog: clean shutdown
            case 6005: return HostSignal.Boot;          // EventLog: system startup
            // Id 12 is only counted as Boot when the provider is Kernel-General; any other
            // provider, or a null name, yields null.
            case 12:   // Kernel-General: OS start — matching provider name
                return providerName?.Contains("Kernel-General", StringComparison.OrdinalIgnoreCase) == true
                    ? HostSignal.Boot : null;
            default: return null;
        }
    }
}
