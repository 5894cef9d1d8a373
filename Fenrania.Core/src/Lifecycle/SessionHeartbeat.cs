using Fenrania.Core.App;
using Fenrania.Core.Json;
using Fenrania.Core.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Fenrania.Core.Lifecycle;

// Liveness marker (<dataDir>/session.json). Each beat records the session as alive
// with the online server set; a graceful close rewrites it flagged clean. The
// reconciler reads the previous snapshot at startup:
//   file present + not clean → previous session was killed/crashed
//                              (or the host lost power) → reconstruct the gap
//   file present + clean     → a clean exit preceded it → skip
//   no file at all           → fresh install / deleted → nothing missed
public sealed class SessionHeartbeat
{
    private readonly string _path;        // <dataDir>/session.json
    private readonly IClock _clock;
    /// <summary>
    /// A new id is made per process, so each session's snapshot is distinguishable from the
    /// previous one.
    /// </summary>
    private string _sessionId = Guid.NewGuid().ToString("N");
    private IReadOnlyList<string> _lastOnline = Array.Empty<string>();

    public SessionHeartbeat(string dataDir, IClock clock) { _path = Path.Combine(dataDir, "session.json"); _clock = clock; }

    // The PREVIOUS session's snapshot, or null on first run / unreadable.
    public SessionSnapshot? ReadPrevious()
    {
        // A missing or unreadable file yields null. A corrupt snapshot is therefore treated like a
        // fresh install and nothing is reconstructed.
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<SessionSnapshot>(File.ReadAllText(_path), JsonDefaults.Options) : null; }
        catch { return null; }
    }

    // Record this session as alive with the given online set.
    public void Beat(IReadOnlyList<string> onlineServerIds)
    {
        // Kept so MarkClean can rewrite the same online set without the caller passing it again.
        _lastOnline = onlineServerIds;
        Write(new SessionSnapshot(_sessionId, _clock.UtcNow, onlineServerIds, Clean: false));
    }

    // Graceful close — keep the last online set, flag it clean so the next start
    // doesn't synthesise a power-cut marker.
    public void MarkClean() => Write(new SessionSnapshot(_sessionId, _clock.UtcNow, _lastOnline, Clean: true));

    private void Write(SessionSnapshot snap)
    {
        // Write failures are swallowed. A failed beat leaves the older snapshot on disk, so
        // reconciliation works from that stale beat time.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_path)!); AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(snap, JsonDefaults.Options)); }
        catch { /* best-effort heartbeat — never fails the app */ }
    }
}
