namespace Fenrania.Remote;

using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Diff pur des instantanés du superviseur : ne retient que les changements.
/// État inter-cycles (dictionnaires) logé ici ; aucune I/O, aucun OS.
/// </summary>
public sealed class SupervisorPoller
{
    // dernier état émis par serveur → diff (n'émet que les changements)
    private readonly Dictionary<string, (bool Managed, bool Faulted, int CrashCount)> _lastStatus = new();
    private readonly Dictionary<string, bool> _lastRunning = new();
    private readonly Dictionary<string, (int? Current, int? Max)> _lastPlayers = new();
    private readonly Dictionary<string, (double CpuPercent, long RamBytes)> _lastMetrics = new();

    // Demande d'instantané complet d'état (0/1), posée et consommée atomiquement via Interlocked.
    private int _resyncRequested;

    /// <summary>
    /// Demande le renvoi d'un instantané complet au prochain tour de diff : un Soft qui
    /// (ré)apparaît repart sur un état froid et doit recevoir l'état de chaque serveur
    /// même si rien ne bouge.
    /// </summary>
    public void RequestResync()
    {
        _ = Interlocked.Exchange(ref _resyncRequested, 1);
    }

    /// <summary>
    /// Consomme la demande et, s'il y en a une, purge les snapshots inter-cycles : le
    /// prochain diff repart de zéro, chaque serveur est renvoyé.
    /// </summary>
    public void ConsumeResyncRequest()
    {
        // Exchange reads and clears the flag in one step, so a request raised concurrently is
        // either consumed now or kept for the next call, never lost.
        if (Interlocked.Exchange(ref _resyncRequested, 0) == 1)
        {
            // Clearing every snapshot makes each diff treat all servers as unseen, so the next
            // cycle reports every server even if nothing changed.
            _lastStatus.Clear();
            _lastRunning.Clear();
            _lastPlayers.Clear();
            _lastMetrics.Clear();
        }
    }

    // ---------------------------------------------------------
    // Extractions pures des diffs du scan périodique (aucune I/O).
    //
    // Chacune prend l'instantané COURANT des événements et renvoie les serveurs dont l'état
    // a changé OU qui n'ont jamais été vus, et mémorise par serveur l'état du cycle.
    // Premier passage = pas d'entrée dans le dictionnaire. Les serveurs absents du scan
    // courant sont évincés en fin de cycle.
    // ---------------------------------------------------------

    /// <summary>Diff statut : retient les serveurs nouveaux ou dont Managed/Faulted/CrashCount a changé depuis le dernier cycle.</summary>
    public IReadOnlyList<StatusEvent> DiffStatus(IReadOnlyList<StatusEvent> current)
    {
        var changed = new List<StatusEvent>();
        var seen = new HashSet<string>();
        foreach (var ev in current)
        {
            seen.Add(ev.Id);
            var state = (ev.Managed, ev.Faulted, ev.CrashCount);
            // A server with no stored entry always counts as changed, so first sightings and
            // post-resync cycles emit it.
            if (_lastStatus.TryGetValue(ev.Id, out var last) && last == state) continue;
            // The stored state is updated only when it differs, so an unchanged server keeps its
            // entry until it leaves the scan.
            _lastStatus[ev.Id] = state;
            changed.Add(ev);
        }
        // Dropping absent ids means a server that vanishes and later returns is reported again as
        // new.
        Forget(_lastStatus, seen);
        return changed;
    }

    /// <summary>Diff process-state : retient les serveurs nouveaux ou dont <c>Running</c> a changé depuis le dernier cycle.</summary>
    public IReadOnlyList<StateEvent> DiffState(IReadOnlyList<StateEvent> current)
    {
        var changed = new List<StateEvent>();
        var seen = new HashSet<string>();
        foreach (var ev in current)
        {
            seen.Add(ev.Id);
            if (!_lastRunning.TryGetValue(ev.Id, out var last) || last != ev.Running)
            {
                _lastRunning[ev.Id] = ev.Running;
                changed.Add(ev);
            }
        }
        Forget(_lastRunning, seen);
        return changed;
    }

    /// <summary>Diff joueurs : retient les serveurs nouveaux ou dont le couple (Current, Max) a changé.</summary>
    public IReadOnlyList<PlayerCountEvent> DiffPlayerCount(IReadOnlyList<PlayerCountEvent> current)
    {
        var changed = new List<PlayerCountEvent>();
        var seen = new HashSet<string>();
        foreach (var ev in current)
        {
            seen.Add(ev.Id);
            // Null counts compare as values, so going from null to a number, or back, counts as a
            // change.
            var count = (ev.Current, ev.Max);
            if (_lastPlayers.TryGetValue(ev.Id, out var last) && last == count) continue;
            _lastPlayers[ev.Id] = count;
            changed.Add(ev);
        }
        Forget(_lastPlayers, seen);
        return changed;
    }

    /// <summary>
    /// Diff métriques de charge : retient les serveurs nouveaux ou ceux dont le couple
    /// (CpuPercent, RamBytes) a changé.
    /// </summary>
    public IReadOnlyList<ServerMetricsEvent> DiffServerMetrics(IReadOnlyList<ServerMetricsEvent> current)
    {
        var changed = new List<ServerMetricsEvent>();
        var seen = new HashSet<string>();
        foreach (var ev in current)
        {
            seen.Add(ev.Id);
            // Metrics compare exactly, so any tiny CPU or RAM movement is reported; no tolerance
            // is applied.
            var metrics = (ev.CpuPercent, ev.RamBytes);
            if (_lastMetrics.TryGetValue(ev.Id, out var last) && last == metrics) continue;
            _lastMetrics[ev.Id] = metrics;
            changed.Add(ev);
        }
        Forget(_lastMetrics, seen);
        return changed;
    }

    /// <summary>Évince les entrées dont l'id n'apparaît plus dans le scan courant (fin de cycle).</summary>
    private static void Forget<T>(Dictionary<string, T> last, HashSet<string> seen)
    {
        // Keys are copied with ToList before removal, since removing from a Dictionary while
        // enumerating its keys throws.
        foreach (var id in last.Keys.Where(k => !seen.Contains(k)).ToList()) last.Remove(id);
    }
}
