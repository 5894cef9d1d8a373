using Fenrania.Core.App;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenrania.Core.Lifecycle;

// Given the PREVIOUS session snapshot (the last alive heartbeat) and the Windows
// host-event log, synthesise the timeline markers for the gap: the DOWN gets the
// cause, the UP is pinned back to the Windows boot. Pure logic (IHostEventLog +
// passed-in now) — no clock, no IO. LifecycleStartup wires it to the real
// snapshot/heartbeat/EventLog.
public sealed class LifecycleReconciler
{
    /// <summary>
    /// Returns an empty list when there is no previous snapshot or it was flagged clean. Otherwise
    /// it yields two host markers plus one offline/online pair per previously online server, except
    /// in the AppOnly case, which yields host markers only.
    /// </summary>
    public IReadOnlyList<ReconstructedEvent> Reconstruct(
        SessionSnapshot? previous, IHostEventLog hostLog, DateTime nowUtc)
    {
        var markers = new List<ReconstructedEvent>();
        if (previous is null || previous.Clean) return markers;  // fresh install / clean shutdown → nothing missed

        // Only host events after the last beat are considered, so anything from before the
        // previous session went quiet cannot affect the cause.
        var entries = hostLog.Query(previous.LastBeatUtc);
        var cause   = Classify(entries);

        // No per-server markers here, because with the host up the servers are treated as having
        // kept running.
        if (cause == HostDownCause.AppOnly)
        {
            // Fenrania died but Windows stayed up — the servers weren't down at all.
            markers.Add(new ReconstructedEvent(null, ServerEventKind.Offline, "Fenrania stopped unexpectedly (host stayed up) — servers kept running", previous.LastBeatUtc));
            markers.Add(new ReconstructedEvent(null, ServerEventKind.Online,  "Fenrania restarted", nowUtc));
            return markers;
        }

        // Pin DOWN to the matching host event (or the last beat when there is none).
        // Pin UP to the latest Windows boot after that, or now.
        var down     = DownTime(entries, cause) ?? previous.LastBeatUtc;
        // The boot must come strictly after the down time. If several boots fall in the gap, the
        // latest wins, so UP marks the most recent start.
        var bootUp   = entries.Where(e => e.Signal == HostSignal.Boot && e.TimeUtc > down)
                              .Select(e => (DateTime?)e.TimeUtc).OrderByDescending(t => t).FirstOrDefault();
        // If no boot is logged after the down time, UP falls back to the current time.
        var up       = bootUp ?? nowUtc;
        var (hostMessage, serverMessage) = Messages(cause);

        // Host-level markers (ServerId null).
        markers.Add(new ReconstructedEvent(null, ServerEventKind.Offline, hostMessage, down));
        markers.Add(new ReconstructedEvent(null, ServerEventKind.Online,  "Windows booted", up));

        // Per-instance markers for every server that was online when the host went down.
        foreach (var id in previous.Online)
        {
            markers.Add(new ReconstructedEvent(id, ServerEventKind.Offline, serverMessage, down));
            markers.Add(new ReconstructedEvent(id, ServerEventKind.Online,  "Server back online after host restart", up));
        }
        return markers;
    }

    /// <summary>
    /// Priority order matters. A crash outranks a planned restart, which outranks a clean shutdown,
    /// so a gap holding both a restart and a crash is reported as a crash.
    /// </summary>
    private static HostDownCause Classify(IReadOnlyList<HostLogEntry> entries)
    {
        if (entries.Any(x => x.Signal == HostSignal.Crash))         return HostDownCause.Crash;          // unexpected kernel death dominates
        if (entries.Any(x => x.Signal == HostSignal.PlannedRestart)) return HostDownCause.PlannedRestart;
        if (entries.Any(x => x.Signal == HostSignal.CleanShutdown)) return HostDownCause.CleanShutdown;
        // An empty entry list lands here, so a missing host log reads as an app-only stop.
        return HostDownCause.AppOnly;                        // stale heartbeat but no host event → Fenrania's own fault
    }

    // The earliest matching host event (the moment the box went down).
    private static DateTime? DownTime(IReadOnlyList<HostLogEntry> entries, HostDownCause cause)
    {
        // AppOnly never reaches this switch because Reconstruct returns first, so the default arm
        // maps only CleanShutdown.
        var sig = cause switch { HostDownCause.Crash => HostSignal.Crash,
                                 HostDownCause.PlannedRestart => HostSignal.PlannedRestart,
                                 _ => HostSignal.CleanShutdown };
        // Takes the earliest matching event. For example, with shutdown events at 02:00 and 02:05
        // the down time is 02:00.
        return entries.Where(x => x.Signal == sig).Select(x => (DateTime?)x.TimeUtc).OrderBy(t => t).FirstOrDefault();
    }

    private static (string hostMessage, string serverMessage) Messages(HostDownCause cause) => cause switch
    {
        HostDownCause.Crash          => ("Windows crashed / lost power",   "Server offline — host crashed / lost power"),
        HostDownCause.PlannedRestart => ("Windows restarted (planned)",    "Server offline — host restarted"),
        _                            => ("Windows shut down",              "Server offline — host shut down"),
    };
}
