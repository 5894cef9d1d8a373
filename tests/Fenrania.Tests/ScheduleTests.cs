/*
 * Tests of SchedulerService. ScheduleTests runs it against a RecordingHost with a StepClock and
 * the UTC zone, and it checks what was persisted by reloading tasks from a new ScheduleStore over
 * the same folder. ScheduleJobTests runs it through AppControllerSchedulerHost against
 * StandInInstall servers in a Composed app. Each TickAsync works out which tasks are due from
 * their trigger, last run and the clock. It then warns, skips or calls the host, and stores the
 * outcome in LastResult and LastRunUtc.
 */
using Fenrania.Core.App;
using Fenrania.Core.Scheduling;
using Xunit;

namespace Fenrania.Tests;

/// <summary>The rules scheduled tasks rest on, as <see cref="SchedulerService"/> runs them against a recording host.</summary>
public sealed class ScheduleTests : IDisposable
{
    /// <summary>Records what the scheduler asked for; it cannot tell how many players are on.</summary>
    private sealed class RecordingHost : ISchedulerHost
    {
        /// <summary>
        /// Host calls in the order the scheduler made them. Announcements record only the message,
        /// with no server id.
        /// </summary>
        public List<string> Calls { get; } = [];
        private Task Record(string call) { Calls.Add(call); return Task.CompletedTask; }
        public Task RestartAsync(string serverId) => Record("restart " + serverId);
        public Task StartAsync(string serverId) => Record("start " + serverId);
        public Task StopAsync(string serverId) => Record("stop " + serverId);
        public Task BackupAsync(string serverId) => Record("backup " + serverId);
        /// <summary>
        /// Always throws, so an update task shows how an action's exception is stored in
        /// LastResult.
        /// </summary>
        public Task UpdateAsync(string serverId) => throw new InvalidOperationException("steamcmd failed");
        public Task ConsoleAsync(string serverId, string? command) => Record($"console {serverId} {command}");
        public Task AnnounceAsync(string serverId, string message) => Record("announce " + message);
        /// <summary>
        /// Null means the count is unknown.
        /// </summary>
        public int? PlayersOnline(string serverId) => null;
        public void Log(string serverId, string message) { }
    }

    private readonly TempDir _dir = new("fenrania-schedules-");
    private readonly StepClock _clock = new();
    private readonly RecordingHost _host = new();
    private readonly ScheduleStore _store;
    private readonly SchedulerService _scheduler;

    public ScheduleTests()
    {
        _store = new ScheduleStore(_dir.Path);
        // With the UTC zone, DailyAt times are read against the StepClock's UTC values.
        _scheduler = new SchedulerService(_store, _host, _clock, TimeZoneInfo.Utc);
    }

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Every task is for "srv", hourly, with CommandText "save". With lastRunAgo null the lifted
    /// subtraction gives a null LastRunUtc, a task never run. With 61 minutes, the last run is 61
    /// minutes back and the task is a minute overdue.
    /// </summary>
    private ScheduledTask Add(ScheduledActionKind action, TimeSpan? lastRunAgo = null, bool skipIfPlayers = false, bool runIfMissed = false) =>
        _store.Add(new ScheduledTask
        {
            ServerId = "srv",
            Name = action.ToString(),
            Action = action,
            CommandText = "save",
            Trigger = new ScheduleTrigger { Every = TimeSpan.FromHours(1) },
            LastRunUtc = _clock.UtcNow - lastRunAgo,
            SkipIfPlayersOnline = skipIfPlayers,
            RunIfMissed = runIfMissed,
        });

    /// <summary>
    /// A new store reads the file again, so the checks see what was saved, not objects held in
    /// memory.
    /// </summary>
    private ScheduledTask Reload(ScheduledTask task) => new ScheduleStore(_dir.Path).All().Single(t => t.Id == task.Id);

    [Fact]
    public async Task A_task_due_now_runs_through_the_host_once_and_its_result_is_stored()
    {
        var task = Add(ScheduledActionKind.ConsoleCommand, lastRunAgo: TimeSpan.FromMinutes(61));

        await _scheduler.TickAsync();
        // The second tick at the same time does not rerun the task, because its LastRunUtc is now
        // the current time.
        await _scheduler.TickAsync();

        Assert.Equal(["console srv save"], _host.Calls);
        var stored = Reload(task);
        Assert.Equal("ok", stored.LastResult);
        Assert.Equal(_clock.UtcNow, stored.LastRunUtc);
        Assert.Equal(TimeSpan.FromHours(1), stored.Trigger.Every);
    }

    [Fact]
    public async Task An_unknown_player_count_does_not_hold_back_a_task_that_waits_for_an_empty_server()
    {
        // Never run, so the task is due at once. The host's null player count lets it run despite
        // SkipIfPlayersOnline.
        var task = Add(ScheduledActionKind.Restart, skipIfPlayers: true);

        await _scheduler.TickAsync();

        Assert.Equal("ok", Reload(task).LastResult);
        Assert.Equal(["restart srv"], _host.Calls);
    }

    [Fact]
    public async Task A_slot_missed_while_the_app_was_closed_runs_only_when_it_says_so()
    {
        // Five hours since the last run of an hourly task means slots were missed. Without
        // RunIfMissed the task is marked skipped and the host is not called.
        var skipped = Add(ScheduledActionKind.Backup, lastRunAgo: TimeSpan.FromHours(5));
        var caughtUp = Add(ScheduledActionKind.Backup, lastRunAgo: TimeSpan.FromHours(5), runIfMissed: true);

        await _scheduler.TickAsync();

        Assert.Equal("skipped (missed window)", Reload(skipped).LastResult);
        Assert.Equal("ok", Reload(caughtUp).LastResult);
        Assert.Equal(["backup srv"], _host.Calls);
    }

    [Fact]
    public async Task A_restart_warns_players_at_each_mark_once_and_a_failing_action_is_recorded()
    {
        // Due 4.5 minutes from now. At that point the 15- and 5-minute marks have passed; after
        // the clock moves 4 minutes, with 0.5 minutes left, the 1-minute mark has passed too. The
        // restart itself is not yet due, so no restart call appears.
        Add(ScheduledActionKind.Restart, lastRunAgo: TimeSpan.FromMinutes(55.5));
        var update = Add(ScheduledActionKind.Update, lastRunAgo: TimeSpan.FromMinutes(90));

        await _scheduler.TickAsync();
        await _scheduler.TickAsync();
        _clock.UtcNow = _clock.UtcNow.AddMinutes(4);
        await _scheduler.TickAsync();

        Assert.Equal(
            ["announce Server restarting in 15 minutes", "announce Server restarting in 5 minutes", "announce Server restarting in 1 minute"],
            _host.Calls);
        // The stored result is "failed: " followed by the host exception's message.
        Assert.Equal("failed: steamcmd failed", Reload(update).LastResult);
    }

    [Fact]
    public async Task A_never_run_daily_task_runs_at_its_first_slot_and_then_daily()
    {
        _store.Add(new ScheduledTask
        {
            ServerId = "srv", Action = ScheduledActionKind.Backup, Trigger = new ScheduleTrigger { DailyAt = new TimeOnly(13, 14) },
        });
        var start = _clock.UtcNow;
        var runs = new List<int>();
        // Ticks that never land on the slot itself: 12:00:30, 13:14:30, 13:15:30, and 13:14:30 the next day.
        foreach (var minutes in new[] { 0.5, 74.5, 75.5, 1514.5 })
        {
            _clock.UtcNow = start.AddMinutes(minutes);
            await _scheduler.TickAsync();
            // The number of host calls after each tick shows how many runs have happened so far.
            runs.Add(_host.Calls.Count);
        }

        // The first slot passes between the first and second ticks. Ticks at 74.5 and 1514.5
        // minutes are exactly 1440 minutes apart, so the fourth tick is one day after the first
        // run.
        Assert.Equal([0, 1, 1, 2], runs);
    }

    [Fact]
    public void The_store_refuses_tasks_the_scheduler_could_not_run()
    {
        // A task with the default action and an empty trigger is refused, and so is a console
        // command with no CommandText.
        Assert.Throws<ArgumentException>(() => _store.Add(new ScheduledTask { ServerId = "srv", Trigger = new() }));
        Assert.Throws<ArgumentException>(() => _store.Add(new ScheduledTask
        {
            ServerId = "srv", Action = ScheduledActionKind.ConsoleCommand, Trigger = new ScheduleTrigger { DailyAt = new TimeOnly(4, 0) },
        }));
        // Refused tasks are not saved.
        Assert.Empty(_store.All());

        // A schedules file that fails to parse is not saved over with the one new task.
        var file = Path.Combine(_dir.Path, "schedules.json");
        File.WriteAllText(file, "[{ not json");
        Assert.Throws<System.Text.Json.JsonException>(() => _store.Add(new ScheduledTask
        {
            ServerId = "srv", Action = ScheduledActionKind.Backup, Trigger = new ScheduleTrigger { DailyAt = new TimeOnly(4, 0) },
        }));
        // The Add fails with the parser's exception, and the file keeps its unreadable content.
        Assert.Equal("[{ not json", File.ReadAllText(file));
    }
}

/// <summary>A schedule acting on a stand-in server through AppControllerSchedulerHost, as Composition.cs joins it.</summary>
public sealed class ScheduleJobTests
{
    [Fact]
    public async Task A_restart_waits_while_players_are_on_and_runs_once_they_left()
    {
        // Starts at the real current time and is shared with Composed, so the scheduler and the
        // app read the same clock.
        var clock = new StepClock(DateTime.UtcNow);
        using var app = new Composed(clock);
        var query = StandIns.FreePort(System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
        // The stand-in ignores -queryport; the player-count query reads its port from there.
        using var server = new StandInInstall($"--players 2 --query-port {query} -queryport {query}");
        var controller = app.Controller;
        controller.ConfirmAdd(server.Entry("gs"));
        var first = controller.LaunchServer("gs");
        var lines = new System.Collections.Concurrent.ConcurrentQueue<string>();
        first.OutputLine += lines.Enqueue;
        // Waits until the query port answers, so the first tick can read a player count.
        StandIns.WaitForQuery(query);
        // Never run and with no warning marks, the restart is due on the first tick with nothing
        // to announce first.
        var task = controller.AddSchedule(new ScheduledTask
        {
            ServerId = "gs", Name = "Restart", Action = ScheduledActionKind.Restart, SkipIfPlayersOnline = true, WarnMinutes = [],
            Trigger = new ScheduleTrigger { Every = TimeSpan.FromHours(6) },
        });
        var host = new AppControllerSchedulerHost(controller, controller.EventLog, app.Supervisor);
        var scheduler = new SchedulerService(new ScheduleStore(app.DataDir), host, clock, TimeZoneInfo.Local);

        await scheduler.TickAsync();
        // Two players are reported, so the task is skipped and the same process keeps running.
        Assert.Equal("skipped (players online)", controller.Schedules("gs").Single().LastResult);
        Assert.Same(first, controller.RunningHandle("gs"));

        controller.RunningHandle("gs")!.SendLine("players 0");
        // The echoed line confirms the new player count is in effect before the next query.
        RunWait.Until(() => lines.Contains("players: 0/8"));
        // A full six-hour interval makes the task due again whether or not the skipped tick
        // counted as a run.
        clock.UtcNow = clock.UtcNow.AddHours(6);
        await scheduler.TickAsync();

        Assert.Equal("ok", controller.Schedules("gs").Single(t => t.Id == task.Id).LastResult);
        Assert.True(controller.IsServerRunning("gs"));
        // A different handle means a new process was started, not the old one kept.
        Assert.NotSame(first, controller.RunningHandle("gs"));
        Assert.Contains(controller.EventLog.Read("gs"), e => e.Message == "A scheduled task restarted the server");
    }

    /// <summary>A restart of a stopped server is a start, so it keeps the rule too.</summary>
    [Theory]
    [InlineData(ScheduledActionKind.Start)]
    [InlineData(ScheduledActionKind.Restart)]
    public async Task On_Free_a_scheduled_start_is_refused_while_another_server_runs(ScheduledActionKind action)
    {
        // Under the Free plan, only one server may run at a time.
        using var app = new Composed(freePlan: true);
        using var running = new StandInInstall();
        using var other = new StandInInstall();
        var controller = app.Controller;
        controller.ConfirmAdd(running.Entry("a"));
        controller.ConfirmAdd(other.Entry("b"));
        controller.LaunchServer("a");
        // Waits until a is really running, so the scheduled start of b meets the one-server rule.
        RunWait.Until(() => controller.IsServerRunning("a"));
        controller.AddSchedule(new ScheduledTask
        {
            ServerId = "b", Name = "Start", Action = action, Trigger = new ScheduleTrigger { Every = TimeSpan.FromHours(6) },
        });
        var host = new AppControllerSchedulerHost(controller, controller.EventLog, app.Supervisor);

        // The task was never run, so it is due on this one tick at the real clock.
        await new SchedulerService(new ScheduleStore(app.DataDir), host, new SystemClock(), TimeZoneInfo.Local).TickAsync();

        Assert.StartsWith("failed: Your plan runs one server at a time", controller.Schedules("b").Single().LastResult);
        // A refused start leaves b stopped, whether the action was Start or a Restart of the
        // stopped server.
        Assert.False(controller.IsServerRunning("b"));
    }
}
