using Fenrania.Core.App;

namespace Fenrania.Core.Scheduling;

/// <summary>
/// Runs due scheduled tasks. Every task is evaluated against its last-run time each tick; a task may run at most once
/// per due occurrence (Next ⩽ now). On a task's first evaluation its anchor is the current time, so nothing fires
/// retroactively but a daily task's slot earlier today; occurrences missed while the machine was off are governed by
/// <see cref="ScheduleCalculator.MissedWindow"/>. Pre-restart warnings fire as the due time approaches.
/// <see cref="RunNowAsync"/> bypasses the calendar (a manual reset/backup/update/command now). The clock and host are
/// injected, so the tests drive it deterministically.
/// </summary>
public sealed class SchedulerService
{
    /// <summary>
    /// Warnings go out at 15, 5 and 1 minutes before a restart or stop when a task sets no
    /// WarnMinutes of its own.
    /// </summary>
    private static readonly int[] DefaultWarnMinutes = [15, 5, 1];

    private readonly ScheduleStore _store;
    private readonly ISchedulerHost _host;
    private readonly IClock _clock;
    private readonly TimeZoneInfo _tz;
    /// <summary>
    /// Keyed by task id. Due is the occurrence the Sent set belongs to, so a new due time starts a
    /// fresh set and each mark warns once per occurrence.
    /// </summary>
    private readonly Dictionary<string, (DateTime Due, HashSet<int> Sent)> _warnState = new();

    public SchedulerService(ScheduleStore store, ISchedulerHost host, IClock clock, TimeZoneInfo tz)
    {
        _store = store;
        _host = host;
        _clock = clock;
        _tz = tz;
    }

    /// <summary>Evaluates every task once. Each due task runs once; a failing task is logged and the rest proceed.</summary>
    public async Task TickAsync(CancellationToken ct = default)
    {
        // One timestamp for the whole pass, so every task in a tick is judged and recorded against
        // the same instant.
        var now = _clock.UtcNow;
        foreach (var task in _store.All())
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }

            try
            {
                await ProcessTaskAsync(task, now, ct);
            }
            catch (Exception ex)
            {
                // A failure still records a run, so the next tick anchors after it and the same
                // occurrence is not retried every tick.
                _store.RecordRun(task.Id, now, $"failed: {ex.Message}");
                _host.Log(task.ServerId, $"Schedule '{task.Name}' failed: {ex.Message}");
            }
        }
    }

    /// <summary>Runs one task immediately, ignoring its trigger ("Restart now" / "Run now"). Skips nothing.</summary>
    public async Task RunNowAsync(string taskId, CancellationToken ct = default)
    {
        var task = _store.All().FirstOrDefault(t => t.Id == taskId);
        if (task == null)
        {
            return;
        }

        var now = _clock.UtcNow;
        try
        {
            // The outcome is recorded only after the action returns, so a throw here leaves the
            // "ok (run now)" result unwritten.
            await RunActionAsync(task, ct);
            _store.RecordRun(task.Id, now, "ok (run now)");
            _host.Log(task.ServerId, $"Schedule '{task.Name}' ran (manual)");
            ClearWarnState(task.Id);
        }
        catch (Exception ex)
        {
            _store.RecordRun(task.Id, now, $"failed: {ex.Message}");
            _host.Log(task.ServerId, $"Schedule '{task.Name}' failed (manual): {ex.Message}");
        }
    }

    private async Task ProcessTaskAsync(ScheduledTask task, DateTime now, CancellationToken ct)
    {
        if (!task.Enabled)
        {
            return;
        }

        // One tick before now makes an occurrence at exactly now still count as next, yet nothing
        // earlier is due on a first evaluation, save a daily task's slot today (NextDue looks from the start of the day).
        var anchor = task.LastRunUtc ?? now.AddTicks(-1); // first run: nothing due retroactively but today's daily slot
        var due = ScheduleCalculator.NextDue(task, anchor, _tz);
        if (due is { } dueAt)
        {
            // Warnings are checked before the due test, so they fire while the occurrence is still
            // in the future.
            await MaybeWarnAsync(task, now, dueAt);
        }

        if (due is not { } d || d > now)
        {
            return;
        }

        // Due. If the machine slept/closed through the occurrence, only run when RunIfMissed says so.
        if (ScheduleCalculator.MissedWindow(task, now, _tz) && !task.RunIfMissed)
        {
            // Recording a skip moves LastRunUtc forward, which consumes this occurrence the same
            // way a run would.
            _store.RecordRun(task.Id, now, "skipped (missed window)");
            _host.Log(task.ServerId, $"Schedule '{task.Name}' skipped (missed window)");
            return;
        }

        // A null player count (unknown) does not match "> 0", so the run goes ahead.
        if (task.SkipIfPlayersOnline && _host.PlayersOnline(task.ServerId) is > 0)
        {
            _store.RecordRun(task.Id, now, "skipped (players online)");
            _host.Log(task.ServerId, $"Schedule '{task.Name}' skipped (players online)");
            return;
        }

        await RunActionAsync(task, ct);
        _store.RecordRun(task.Id, now, "ok");
        _host.Log(task.ServerId, $"Schedule '{task.Name}' ran");
        // Dropping the warning state lets the next occurrence warn again from scratch.
        ClearWarnState(task.Id);
    }

    private Task RunActionAsync(ScheduledTask task, CancellationToken ct) => task.Action switch
    {
        ScheduledActionKind.Restart => _host.RestartAsync(task.ServerId),
        ScheduledActionKind.Start => _host.StartAsync(task.ServerId),
        ScheduledActionKind.Stop => _host.StopAsync(task.ServerId),
        ScheduledActionKind.Backup => _host.BackupAsync(task.ServerId),
        ScheduledActionKind.Update => _host.UpdateAsync(task.ServerId),
        ScheduledActionKind.ConsoleCommand => _host.ConsoleAsync(task.ServerId, task.CommandText),
        _ => Task.CompletedTask
    };

    private async Task MaybeWarnAsync(ScheduledTask task, DateTime now, DateTime dueUtc)
    {
        // Only restarts and stops warn players, since only they take the server down.
        if (task.Action is not (ScheduledActionKind.Restart or ScheduledActionKind.Stop))
        {
            return;
        }

        var minutes = task.WarnMinutes ?? DefaultWarnMinutes;
        if (minutes.Length == 0)
        {
            return;
        }

        if (!_warnState.TryGetValue(task.Id, out var state) || state.Due != dueUtc)
        {
            state = (dueUtc, new HashSet<int>());
            _warnState[task.Id] = state;
        }

        // Example: due in 4.5 minutes with marks 15, 5, 1 sends 15 and 5 in the same tick, then
        // sends 1 once 1 minute or less remains.
        var minutesUntilDue = (dueUtc - now).TotalMinutes;
        foreach (var m in minutes)
        {
            // HashSet.Add returns false for a mark already sent, which stops a repeat on later
            // ticks.
            if (minutesUntilDue > 0 && minutesUntilDue <= m && state.Sent.Add(m))
            {
                var verb = task.Action == ScheduledActionKind.Stop ? "stopping" : "restarting";
                await _host.AnnounceAsync(task.ServerId, $"Server {verb} in {m} minute{(m == 1 ? "" : "s")}");
            }
        }
    }

    private void ClearWarnState(string taskId) => _warnState.Remove(taskId);
}
