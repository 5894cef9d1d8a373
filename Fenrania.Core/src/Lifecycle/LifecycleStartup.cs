using Fenrania.Core.App;
using System;
using System.Collections.Generic;

namespace Fenrania.Core.Lifecycle;

// Orchestrates one app startup: (1) read + reconstruct the gap from the PREVIOUS
// heartbeat, (2) backfill the missed markers into the EventLog with EXPLICIT
// timestamps, (3) write the new heartbeat.
public sealed class LifecycleStartup
{
    private readonly SessionHeartbeat _heartbeat;
    private readonly LifecycleReconciler _reconciler;
    private readonly IHostEventLog _hostLog;
    private readonly EventLog _events;

    public LifecycleStartup(SessionHeartbeat heartbeat, LifecycleReconciler reconciler, IHostEventLog hostLog, EventLog events)
    {
        _heartbeat = heartbeat; _reconciler = reconciler; _hostLog = hostLog; _events = events;
    }

    /// <summary>
    /// Order matters. The previous snapshot must be read before Beat overwrites session.json, or
    /// the gap would be lost.
    /// </summary>
    public void Reconcile(IReadOnlyList<string> runningNow, DateTime nowUtc)
    {
        var previous = _heartbeat.ReadPrevious();
        var missed   = _reconciler.Reconstruct(previous, _hostLog, nowUtc);
        foreach (var ev in missed)
        {
            // A null ServerId marks a host-level marker. These go to the host timeline and not to
            // any server.
            if (ev.ServerId is null) _events.AppendHost(ev.Kind, ev.Message, ev.TimestampUtc);
            else                     _events.Append(ev.ServerId, ev.Kind, ev.Message, ev.TimestampUtc);
        }
        // The heartbeat is written only after backfilling. If an append throws, the old unclean
        // snapshot stays and the next start reconciles again.
        _heartbeat.Beat(runningNow);     // now alive
    }
}
