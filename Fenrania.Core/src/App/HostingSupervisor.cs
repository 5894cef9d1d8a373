using Fenrania.Core.Storage;

namespace Fenrania.Core.App;

/// <summary>The supervisor's view of one server, as the app and the remote link show it.</summary>
public sealed record SupervisorStatus(bool Managed, bool Faulted, int CrashCount, double SecondsUntilRestart);

/// <summary>
/// Always-on hosting: keeps managed servers (entry <see cref="HostingState.Green"/>) running, restarts
/// them after a crash with a growing delay, and marks a server faulted (auto-restart paused) after
/// <see cref="MaxCrashes"/> crashes within <see cref="CrashWindow"/>. It holds no processes itself:
/// it launches through an attached <see cref="ISupervisedLauncher"/> and learns of exits from
/// <see cref="NotifyExited"/>.
/// </summary>
public sealed class HostingSupervisor
{
    public static readonly TimeSpan CrashWindow = TimeSpan.FromMinutes(10);
    public const int MaxCrashes = 3;
    /// <summary>Delay before the n-th restart within the window is n times this.</summary>
    public static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(10);
    /// <summary>A launch that has neither shown up as running nor exited is not repeated within this time.</summary>
    public static readonly TimeSpan LaunchGrace = TimeSpan.FromSeconds(60);

    private sealed class State
    {
        public readonly List<DateTime> Crashes = new();
        public bool Faulted, ExpectedStop, Blocked;
        public DateTime? RestartAtUtc, LaunchedAtUtc;
        public int Suspends;
    }

    private readonly ServerStore _store;
    private readonly IClock _clock;
    private readonly Func<bool> _allowsConcurrentRun;
    private readonly Func<int> _runningCount;
    private readonly Action<string> _onBlocked;
    private readonly Dictionary<string, State> _states = new();
    private readonly object _gate = new();
    private ISupervisedLauncher? _launcher;

    /// <param name="allowsConcurrentRun">The entitlement rule, asked at each start: false allows one running server.</param>
    /// <param name="runningCount">How many servers run now.</param>
    /// <param name="onBlocked">Told (once per block) that a managed server was not started because of the rule.</param>
    public HostingSupervisor(ServerStore store, IClock clock, Func<bool> allowsConcurrentRun,
        Func<int> runningCount, Action<string> onBlocked)
    {
        _store = store; _clock = clock; _allowsConcurrentRun = allowsConcurrentRun;
        _runningCount = runningCount; _onBlocked = onBlocked;
    }

    /// <summary>Sets what <see cref="Reconcile"/> launches through; until then it launches nothing.</summary>
    public void Attach(ISupervisedLauncher launcher) => _launcher = launcher;

    /// <summary>Whether the entitlement rule lets one more server start now, with <paramref name="starting"/> launches not yet counted as running.</summary>
    public bool AllowsStart(int starting = 0) => _allowsConcurrentRun() || _runningCount() + starting == 0;

    public bool IsManaged(string id) =>
        _store.Load().Servers.Any(s => s.Id == id && s.Hosting == HostingState.Green);

    /// <summary>Turns always-on on or off (stored on the entry); either way the crash history and fault are cleared.</summary>
    public void SetManaged(string id, bool managed)
    {
        var entry = _store.Load().Servers.FirstOrDefault(s => s.Id == id);
        if (entry is null) return;
        var hosting = managed ? HostingState.Green : HostingState.Red;
        if (entry.Hosting != hosting) _store.Upsert(entry with { Hosting = hosting });
        lock (_gate) ResetCrashes(StateOf(id));
    }

    public SupervisorStatus StatusOf(string id)
    {
        var managed = IsManaged(id);
        var now = _clock.UtcNow;
        lock (_gate)
        {
            var st = StateOf(id);
            var wait = st.RestartAtUtc is { } at && at > now ? (at - now).TotalSeconds : 0;
            return new SupervisorStatus(managed, st.Faulted, st.Crashes.Count(t => now - t <= CrashWindow), wait);
        }
    }

    /// <summary>
    /// Starts every managed server that is not running, not suspended, not faulted and past its
    /// restart delay. Idempotent: the app calls it on every tick.
    /// </summary>
    public void Reconcile()
    {
        var launcher = _launcher;
        if (launcher is null) return;
        var now = _clock.UtcNow;
        var launched = 0;
        foreach (var entry in _store.Load().Servers.Where(s => s.Hosting == HostingState.Green))
        {
            var id = entry.Id;
            var running = launcher.IsRunning(id);
            lock (_gate)
            {
                var st = StateOf(id);
                if (running) { st.LaunchedAtUtc = null; continue; }
                if (st.Suspends > 0 || st.Faulted || st.RestartAtUtc > now) continue;
                if (st.LaunchedAtUtc is { } launchedAt && now - launchedAt < LaunchGrace) continue;
            }
            // The rule is asked afresh for each start, counting the starts of this pass.
            if (!AllowsStart(launched))
            {
                bool first;
                lock (_gate) { first = !StateOf(id).Blocked; StateOf(id).Blocked = true; }
                if (first) _onBlocked(id);
                continue;
            }
            lock (_gate)
            {
                var st = StateOf(id);
                st.Blocked = st.ExpectedStop = false;
                st.RestartAtUtc = null;
                st.LaunchedAtUtc = now;
            }
            launched++;
            launcher.Launch(id);
        }
    }

    /// <summary>
    /// A server's process ended (or its launch failed). An expected stop is consumed; otherwise a
    /// managed server's crash is counted and its restart scheduled, or it is faulted.
    /// </summary>
    public void NotifyExited(string id)
    {
        var managed = IsManaged(id);
        var now = _clock.UtcNow;
        lock (_gate)
        {
            var st = StateOf(id);
            st.LaunchedAtUtc = null;
            if (st.ExpectedStop) { st.ExpectedStop = false; return; }
            if (!managed) return;
            st.Crashes.RemoveAll(t => now - t > CrashWindow);
            st.Crashes.Add(now);
            st.Faulted = st.Crashes.Count >= MaxCrashes;
            st.RestartAtUtc = st.Faulted ? null : now + RestartDelay * st.Crashes.Count;
        }
    }

    /// <summary>The next exit of this server is a stop the app asked for, not a crash.</summary>
    public void NotifyExpectedStop(string id) { lock (_gate) StateOf(id).ExpectedStop = true; }

    public bool WasExpectedStop(string id) { lock (_gate) return StateOf(id).ExpectedStop; }

    public void ClearExpectedStop(string id) { lock (_gate) StateOf(id).ExpectedStop = false; }

    /// <summary>The user restarts the server: a fault and the crash history are cleared.</summary>
    public void NotifyManualRestart(string id) { lock (_gate) ResetCrashes(StateOf(id)); }

    /// <summary>Pauses auto-start for one server (backups, updates); calls nest and each needs a <see cref="Resume"/>.</summary>
    public void Suspend(string id) { lock (_gate) StateOf(id).Suspends++; }

    public void Resume(string id) { lock (_gate) { var st = StateOf(id); st.Suspends = Math.Max(0, st.Suspends - 1); } }

    /// <summary>Drops everything held for a removed server.</summary>
    public void Forget(string id) { lock (_gate) _states.Remove(id); }

    private State StateOf(string id)
    {
        if (!_states.TryGetValue(id, out var st)) _states[id] = st = new State();
        return st;
    }

    private static void ResetCrashes(State st)
    {
        st.Crashes.Clear();
        st.Faulted = st.Blocked = false;
        st.RestartAtUtc = null;
    }
}
