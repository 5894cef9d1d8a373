using Fenrania.Core.App;

namespace Fenrania.Core.Lifecycle;

/// <summary>A host-lifecycle flag read from the operating system's event log (see <see cref="HostSignalMap"/>).</summary>
public enum HostSignal { Boot, CleanShutdown, Crash, PlannedRestart }

/// <summary>Why the previous session's host went down; AppOnly means only the app stopped.</summary>
public enum HostDownCause { AppOnly, CleanShutdown, Crash, PlannedRestart }

/// <summary>One host event from the operating system's log.</summary>
public sealed record HostLogEntry(DateTime TimeUtc, HostSignal Signal);

/// <summary>The operating system's event log, read for host lifecycle signals.</summary>
public interface IHostEventLog
{
    /// <summary>Host signals logged at or after <paramref name="sinceUtc"/>.</summary>
    IReadOnlyList<HostLogEntry> Query(DateTime sinceUtc);
}

/// <summary>A marker backfilled into the event log for a gap; a null ServerId is a host-level marker.</summary>
public sealed record ReconstructedEvent(string? ServerId, ServerEventKind Kind, string Message, DateTime TimestampUtc);

/// <summary>What session.json holds: the session, its last beat, the servers online then, and whether it closed cleanly.</summary>
public sealed record SessionSnapshot(string SessionId, DateTime LastBeatUtc, IReadOnlyList<string> Online, bool Clean);
