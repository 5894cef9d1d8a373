using Fenrania.Core.App;
using Fenrania.Core.Scheduling;
using Xunit;

namespace Fenrania.Tests;

/// <summary>Scheduled restart/backup/update/console tasks as <see cref="SchedulerService"/> runs them against a host.</summary>
public sealed class ScheduleTests : IDisposable
{
    private sealed class StepClock : IClock
    {
        public DateTime UtcNow { get; set; } = new(2026, 3, 2, 3, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>Records what the scheduler asked for; the player count is whatever the test sets.</summary>
    private sealed class RecordingHost : ISchedulerHost
    {
        public List<string> Calls { get; } = [];
        public int? Players { get; set; }
        private Task Record(string call) { Calls.Add(call); return Task.CompletedTask; }
        public Task RestartAsync(string serverId) => Record("restart " + serverId);
        public Task StartAsync(string serverId) => Record("start " + serverId);
        public Task StopAsync(string serverId) => Record("stop " + serverId);
        public Task BackupAsync(string serverId) => Record("backup " + serverId);
        public Task UpdateAsync(string serverId) => throw new InvalidOperationException("steamcmd failed");
        public Task ConsoleAsync(string serverId, string? command) => Record($"console {serverId} {command}");
        public Task AnnounceAsync(string serverId, string message) => Record("announce " + message);
        public int? PlayersOnline(string serverId) => Players;
        public void Log(string serverId, string message) { }
    }

    private readonly string _dir = Directory.CreateTempSubdirectory("fenrania-schedules-").FullName;
    private readonly StepClock _clock = new();
    private readonly RecordingHost _host = new();
    private readonly ScheduleStore _store;
    private readonly SchedulerService _scheduler;

    public ScheduleTests()
    {
        _store = new ScheduleStore(_dir);
        _scheduler = new SchedulerService(_store, _host, _clock, TimeZoneInfo.Utc);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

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

    private ScheduledTask Reload(ScheduledTask task) => new ScheduleStore(_dir).All().Single(t => t.Id == task.Id);

    [Fact]
    public async Task A_task_due_now_runs_through_the_host_once_and_its_result_is_stored()
    {
        var task = Add(ScheduledActionKind.ConsoleCommand, lastRunAgo: TimeSpan.FromMinutes(61));

        await _scheduler.TickAsync();
        await _scheduler.TickAsync();

        Assert.Equal(["console srv save"], _host.Calls);
        var stored = Reload(task);
        Assert.Equal("ok", stored.LastResult);
        Assert.Equal(_clock.UtcNow, stored.LastRunUtc);
        Assert.Equal(TimeSpan.FromHours(1), stored.Trigger.Every);
    }

    [Theory]
    [InlineData(3, "skipped (players online)")]
    [InlineData(0, "ok")]
    [InlineData(null, "ok")]
    public async Task Skip_if_players_online_skips_only_when_players_are_known_to_be_on(int? players, string result)
    {
        _host.Players = players;
        var task = Add(ScheduledActionKind.Restart, skipIfPlayers: true);

        await _scheduler.TickAsync();

        Assert.Equal(result, Reload(task).LastResult);
        Assert.Equal(result == "ok", _host.Calls.Contains("restart srv"));
    }

    [Theory]
    [InlineData(false, "skipped (missed window)")]
    [InlineData(true, "ok")]
    public async Task A_slot_missed_while_the_app_was_closed_runs_only_when_it_says_so(bool runIfMissed, string result)
    {
        var task = Add(ScheduledActionKind.Backup, lastRunAgo: TimeSpan.FromHours(5), runIfMissed: runIfMissed);

        await _scheduler.TickAsync();

        Assert.Equal(result, Reload(task).LastResult);
    }

    [Fact]
    public async Task A_restart_warns_players_at_each_mark_once_and_a_failing_action_is_recorded()
    {
        Add(ScheduledActionKind.Restart, lastRunAgo: TimeSpan.FromMinutes(55.5));
        var update = Add(ScheduledActionKind.Update, lastRunAgo: TimeSpan.FromMinutes(90));

        await _scheduler.TickAsync();
        await _scheduler.TickAsync();
        _clock.UtcNow = _clock.UtcNow.AddMinutes(4);
        await _scheduler.TickAsync();

        Assert.Equal(
            ["announce Server restarting in 15 minutes", "announce Server restarting in 5 minutes", "announce Server restarting in 1 minute"],
            _host.Calls);
        Assert.Equal("failed: steamcmd failed", Reload(update).LastResult);
    }

    [Fact]
    public void The_store_refuses_tasks_the_scheduler_could_not_run()
    {
        Assert.Throws<ArgumentException>(() => _store.Add(new ScheduledTask { ServerId = "srv", Trigger = new() }));
        Assert.Throws<ArgumentException>(() => _store.Add(new ScheduledTask
        {
            ServerId = "srv", Action = ScheduledActionKind.ConsoleCommand, Trigger = new ScheduleTrigger { DailyAt = new TimeOnly(4, 0) },
        }));
        Assert.Empty(_store.All());
    }
}

/// <summary>A schedule acting on a real (stand-in) server through AppControllerSchedulerHost, as Composition.cs joins it.
/// Uses RunTests' <c>StandInInstall</c> (helper "run"), a private copy of the stand-in.</summary>
public sealed class ScheduleJobTests : IDisposable
{
    private sealed class StepClock : IClock
    {
        public DateTime UtcNow { get; set; } = DateTime.UtcNow;
    }

    private readonly string _root = Directory.CreateTempSubdirectory("fenrania-schedulejob-").FullName;
    private AppController? _controller;
    private StandInInstall? _server;

    public void Dispose()
    {
        _controller?.StopAllServers();
        _server?.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task A_restart_waits_while_players_are_on_and_runs_once_they_left()
    {
        var clock = new StepClock();
        var controller = _controller = BackupsComposition.Build(_root, clock);
        var query = FreeUdpPort();
        // The stand-in ignores -queryport; the player-count query reads its port from there.
        _server = new StandInInstall($"--players 2 --query-port {query} -queryport {query}");
        controller.ConfirmAdd(_server.Entry("gs"));
        var first = controller.LaunchServer("gs");
        var task = controller.AddSchedule(new ScheduledTask
        {
            ServerId = "gs", Name = "Restart", Action = ScheduledActionKind.Restart, SkipIfPlayersOnline = true, WarnMinutes = [],
            Trigger = new ScheduleTrigger { Every = TimeSpan.FromHours(6) },
        });
        var scheduler = new SchedulerService(new ScheduleStore(Path.Combine(_root, "data")),
            new AppControllerSchedulerHost(controller, controller.EventLog, null), clock, TimeZoneInfo.Local);
        await Task.Delay(500);

        await scheduler.TickAsync();
        Assert.Equal("skipped (players online)", controller.Schedules("gs").Single().LastResult);
        Assert.Same(first, controller.RunningHandle("gs"));

        controller.RunningHandle("gs")!.SendLine("players 0");
        await Task.Delay(300);
        clock.UtcNow = clock.UtcNow.AddHours(6);
        await scheduler.TickAsync();

        Assert.Equal("ok", controller.Schedules("gs").Single(t => t.Id == task.Id).LastResult);
        Assert.True(controller.IsServerRunning("gs"));
        Assert.NotSame(first, controller.RunningHandle("gs"));
        Assert.Contains(controller.EventLog.Read("gs"), e => e.Message == "A scheduled task restarted the server");
    }

    private static int FreeUdpPort()
    {
        using var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        return ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }
}
