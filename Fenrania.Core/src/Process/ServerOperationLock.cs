using System.Collections.Concurrent;

namespace Fenrania.Core.Process;

/// <summary>
/// One lock per server that launches, updates, backups and restores go through, so none of them
/// runs while another changes the same server's files. Re-entrant on the holding thread (an update
/// that falls back to a reinstall takes it again for the backup).
/// </summary>
public sealed class ServerOperationLock
{
    private readonly ConcurrentDictionary<string, object> _gates = new();

    /// <summary>Blocks until this thread holds the server's lock; disposing the result releases it.</summary>
    public IDisposable Acquire(string serverId)
    {
        var gate = _gates.GetOrAdd(serverId, _ => new object());
        Monitor.Enter(gate);
        return new Release(gate);
    }

    private sealed class Release(object gate) : IDisposable
    {
        private int _done;
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) Monitor.Exit(gate); }
    }
}
