/*
 * Tests of running servers. The first four go through Composed's AppController with StandInInstall
 * processes, and they poll with RunWait because process start, output and exit happen
 * asynchronously. The rest drive HostingSupervisor, DrainCoordinator, LifecycleStartup and
 * FirewallRules directly, using StepClock so time moves only when a test sets it. The helpers at
 * the end serve those tests: RecordingLauncher records launch requests and reports nothing as
 * running; FixedHostLog replays a fixed host log; AppLikeLauncher joins the controller's launch to
 * the supervisor and the event log. AppLikeLauncher.CrashUntilFaulted steps a crashing server
 * through the supervisor's restart delays until it is faulted.
 */
using System.Collections.Concurrent;
using Fenrania.Core.App;
using Fenrania.Core.Console;
using Fenrania.Core.Firewall;
using Fenrania.Core.Lifecycle;
using Fenrania.Core.Models;
using Fenrania.Core.Process;
using Fenrania.Core.Storage;
using Xunit;

namespace Fenrania.Tests;

/// <summary>Running servers through AppController as Composition.cs joins it (start, stop, adopt after a restart, the
/// always-on supervisor), then the rules they rest on: the supervisor's holds, drains, lifecycle markers, firewall rules.</summary>
public class RunTests
{
    [Fact]
    public void A_server_starts_running_with_cpu_and_memory_and_stops_through_its_stop_line()
    {
        using var app = new Composed();
        using var install = new StandInInstall();
        // A game with a stdin console is picked, so StopServer can send the stop line that makes
        // the program print "Server stopping".
        var stdinGame = app.Catalog.All.First(g => g.ConsoleTransport == "stdin");
        app.Store.Upsert(install.Entry("s1") with { AppId = stdinGame.AppId });
        var lines = new ConcurrentQueue<string>();

        var handle = app.Controller.LaunchServer("s1");
        // A concurrent queue holds the lines because the event adds to it while the test thread
        // polls it.
        handle.OutputLine += lines.Enqueue;
        RunWait.Until(() => lines.Any(l => l.StartsWith("Server started")));

        Assert.True(app.Controller.IsServerRunning("s1"));
        Assert.Same(handle, app.Controller.RunningHandle("s1"));
        // Working set, CPU percent and start time come from the live process behind the handle.
        Assert.True(handle.WorkingSetBytes > 0);
        Assert.InRange(handle.CpuPercent, 0, 100);
        Assert.NotNull(handle.StartedAtUtc);
        app.Controller.StopServer("s1");
        // The controller drops the server at once, while the stop line's output may come later, so
        // that line is polled for.
        Assert.False(app.Controller.IsServerRunning("s1"));
        Assert.Null(app.Controller.RunningHandle("s1"));
        RunWait.Until(() => lines.Contains("Server stopping"));
    }

    [Fact]
    public void After_an_app_restart_the_servers_still_running_are_adopted_and_one_without_a_console_is_ended_on_stop()
    {
        using var app = new Composed();
        using var a = new StandInInstall();
        using var b = new StandInInstall();
        app.Store.Upsert(a.Entry("a"));
        app.Store.Upsert(b.Entry("b"));
        app.Controller.LaunchServer("a");
        app.Controller.LaunchServer("b");

        // The app restarts: a new controller over the same data folder holds no handles.
        var after = app.Reopened();
        // AdoptRunningServers returns the ids it adopted; Order() removes any dependence on
        // discovery order.
        Assert.Equal(["a", "b"], after.AdoptRunningServers().Order());
        var adopted = after.RunningHandle("a")!;
        // An adopted process was not started by this controller, so it has no stdin to send a stop
        // line over; StopServer has to end it another way.
        Assert.False(adopted.HasStdin);
        Assert.True(adopted.WorkingSetBytes > 0);
        // A second call finds nothing new, because both servers already have handles.
        Assert.Empty(after.AdoptRunningServers());

        after.StopServer("a");
        Assert.False(after.IsServerRunning("a"));
        // The process search by executable path confirms the process really ended and was not just
        // dropped from the controller.
        RunWait.Until(() => new ServerProcess().FindRunning(a.Exe).Count == 0);
        Assert.True(after.IsServerRunning("b"));
    }

    [Fact]
    public void A_managed_server_that_crashes_is_restarted_until_repeated_crashes_fault_it_and_a_restart_by_hand_clears_that()
    {
        // The same StepClock goes into Composed, so restart delays pass only when
        // CrashUntilFaulted advances it.
        var clock = new StepClock();
        using var app = new Composed(clock);
        // The argument makes each launched process exit by itself after starting, which the
        // supervisor counts as a crash.
        using var install = new StandInInstall("--crash-after 0.3");
        app.Store.Upsert(install.Entry("s1"));
        // Once attached, each Reconcile that decides to start s1 calls AppLikeLauncher.Launch,
        // which logs the start and wires up crash reporting.
        app.Supervisor.Attach(new AppLikeLauncher(app.Controller.LaunchServer, app.Controller.IsServerRunning, app.Supervisor, app.Controller.EventLog));

        app.Supervisor.SetManaged("s1", true);
        AppLikeLauncher.CrashUntilFaulted(app.Supervisor, clock, app.Controller.EventLog, "s1");
        Assert.False(app.Controller.IsServerRunning("s1"));

        app.Supervisor.NotifyManualRestart("s1");
        // A manual restart clears the fault and the crash history, and the server stays managed.
        Assert.Equal(new SupervisorStatus(true, false, 0, 0), app.Supervisor.StatusOf("s1"));
    }

    [Fact]
    public void A_restart_of_a_running_server_runs_a_new_process_with_no_crash_line_and_no_supervisor_relaunch()
    {
        using var app = new Composed();
        using var install = new StandInInstall();
        app.Store.Upsert(install.Entry("s1"));
        var launcher = new AppLikeLauncher(app.Controller.LaunchServer, app.Controller.IsServerRunning, app.Supervisor, app.Controller.EventLog);
        app.Supervisor.Attach(launcher);
        app.Supervisor.SetManaged("s1", true);
        // s1 is managed and not running, so this Reconcile launches it through the attached
        // launcher.
        app.Supervisor.Reconcile();
        // Exactly one process of this executable must exist each time the pid is read.
        int Pid() => Assert.Single(new ServerProcess().FindRunning(install.Exe)).Pid;
        var first = Pid();

        // The calls MainViewModel.RestartServer makes for a running server, with a supervisor tick in between.
        app.Supervisor.NotifyManualRestart("s1");
        app.Supervisor.Suspend("s1");
        // Marked before StopServer so that, when the old process exits, AppLikeLauncher's handler
        // sees an expected stop and logs no crash.
        app.Supervisor.NotifyExpectedStop("s1");
        app.Controller.StopServer("s1");
        // s1 is suspended, so this tick launches nothing even though s1 is not running.
        app.Supervisor.Reconcile();
        launcher.Launch("s1");
        app.Supervisor.Resume("s1");

        // The flag clears once NotifyExited has run for the old process, so the old exit has been
        // fully handled before the checks.
        RunWait.Until(() => !app.Supervisor.WasExpectedStop("s1"));
        Assert.NotEqual(first, Pid());
        // One Started from the first Reconcile and one from the manual Launch, with no Crashed
        // between them and no extra supervisor start.
        Assert.Equal([ServerEventKind.Started, ServerEventKind.Started], app.Controller.EventLog.Read("s1").Select(e => e.Kind));
    }

    [Fact]
    public void The_supervisor_holds_back_under_the_one_server_rule_while_suspended_and_after_a_stop_on_purpose()
    {
        using var dir = new TempDir("fenrania-run-");
        var clock = new StepClock();
        var store = new ServerStore(dir.Path);
        store.Upsert(new ServerEntry { Id = "s1", Name = "s1" });
        var allowsConcurrent = false;
        var blocked = new List<string>();
        var fake = new RecordingLauncher();
        // The lambdas are read by later Reconcile calls, as the change of allowsConcurrent below
        // shows. blocked.Add is called when the one-server rule holds a launch back.
        var supervisor = new HostingSupervisor(store, clock, () => allowsConcurrent, () => 1, blocked.Add);
        supervisor.Attach(fake);
        supervisor.SetManaged("s1", true);

        supervisor.Reconcile();
        supervisor.Reconcile();
        // Two held ticks give one entry, so the hold is reported once and not on every Reconcile.
        Assert.Equal(["s1"], blocked);
        Assert.Empty(fake.Launched);

        allowsConcurrent = true;
        // With concurrency now allowed, the suspension alone holds s1 back.
        supervisor.Suspend("s1");
        supervisor.Reconcile();
        Assert.Empty(fake.Launched);
        supervisor.Resume("s1");
        supervisor.Reconcile();
        Assert.Equal(["s1"], fake.Launched);

        // A launch that never showed up running is not repeated at once.
        supervisor.Reconcile();
        // RecordingLauncher never reports s1 as running, yet with the clock unchanged the
        // supervisor does not launch it again.
        Assert.Single(fake.Launched);

        supervisor.NotifyExpectedStop("s1");
        supervisor.NotifyExited("s1");
        // An exit that follows NotifyExpectedStop counts as no crash, and it clears the
        // expected-stop flag.
        Assert.Equal(0, supervisor.StatusOf("s1").CrashCount);
        Assert.False(supervisor.WasExpectedStop("s1"));
        supervisor.SetManaged("s1", false);
        supervisor.Reconcile();
        // An unmanaged server is not launched, so the launch count stays at one.
        Assert.Single(fake.Launched);
    }

    [Fact]
    public void A_drain_warns_players_at_each_mark_then_saves_and_hands_over_to_the_update()
    {
        var clock = new StepClock();
        var drains = new DrainCoordinator(clock);
        var log = new List<string>();
        // The first callback gets the whole console line to send, and only that line is logged.
        // The save and update callbacks log "save" and "update" with the id.
        void Tick() => drains.Tick((id, msg, line) => log.Add(line), id => log.Add("save " + id), id => log.Add("update " + id));

        // The third ConsoleProfile value is the prefix put before announcements, as the logged
        // "say ..." lines show. The drain lasts 15 minutes.
        drains.Begin("s1", new ConsoleProfile("stop", "save-all", "say "), TimeSpan.FromMinutes(15));
        Tick();
        // The second tick at the same time adds nothing: the 15-minute warning is given once.
        Tick();
        clock.UtcNow += TimeSpan.FromMinutes(5.5);   // 9.5 minutes left
        // With 9.5 minutes left, the 10-minute mark has passed, so one 10-minute warning goes out.
        Tick();
        clock.UtcNow += TimeSpan.FromMinutes(9);     // half a minute left: the 5-minute mark was missed
        // With 0.5 minutes left, both the 5- and 1-minute marks have passed since the last tick,
        // and only the 1-minute warning is sent.
        Tick();
        Assert.True(drains.IsDraining("s1"));
        clock.UtcNow += TimeSpan.FromMinutes(1);
        // With the time up, save runs before update and the drain ends.
        Tick();

        Assert.Equal([
            "say Server restarting for an update in 15 minutes",
            "say Server restarting for an update in 10 minutes",
            "say Server restarting for an update in 1 minute",
            "save s1", "update s1"], log);
        Assert.False(drains.IsDraining("s1"));
    }

    [Fact]
    public void Startup_backfills_the_host_crash_and_the_servers_that_were_online()
    {
        using var dir = new TempDir("fenrania-run-");
        // down is the host crash, and boot is four minutes after it.
        var down = new DateTime(2026, 3, 1, 2, 0, 0, DateTimeKind.Utc);
        var boot = down.AddMinutes(4);
        // An earlier session's heartbeat, one minute before the crash, records s1 as online.
        new SessionHeartbeat(dir.Path, new StepClock(down.AddMinutes(-1))).Beat(["s1"]);
        var hostLog = new FixedHostLog([new(down, HostSignal.Crash), new(boot, HostSignal.Boot)]);
        var events = new EventLog(dir.Path);
        var now = boot.AddMinutes(2);

        // The startup runs two minutes after boot, with a heartbeat object over the same folder,
        // and compares the saved heartbeat with the host log.
        new LifecycleStartup(new SessionHeartbeat(dir.Path, new StepClock(now)),
            new LifecycleReconciler(), hostLog, events).Reconcile([], now);

        // Host events keep the host log's own times, not the time of the startup run.
        Assert.Equal([(down, ServerEventKind.Offline), (boot, ServerEventKind.Online)],
            events.ReadHost().Select(e => (e.TimestampUtc, e.Kind)));
        // s1 gets both messages because the last heartbeat listed it as online.
        Assert.Equal(["Server offline — host crashed / lost power", "Server back online after host restart"],
            events.Read("s1").Select(e => e.Message));
        var timeline = GlobalLifecycle.MergeLifecycle(events.ReadHost(), [("Valheim", events.Read("s1"))]);
        // The merged timeline runs newest first: two rows at boot, then two at the crash.
        Assert.Equal([boot, boot, down, down], timeline.Select(r => r.TimestampUtc));
        // Each server's rows carry the display name it was given in the merge.
        Assert.Equal(2, timeline.Count(r => r.ServerName == "Valheim"));
    }

    [Fact]
    public void Firewall_rules_allow_the_program_actually_launched()
    {
        var entry = new ServerEntry { Id = "mc", InstallPath = Path.GetTempPath(), ServerExe = "server.jar" };
        // With no port there is nothing to open, so no rules are made.
        Assert.Empty(FirewallRules.For(entry, null));

        // A port gives one UDP rule, and for a .jar entry the rule names the java executable that
        // actually runs, not the jar.
        var rule = Assert.Single(FirewallRules.For(entry, 25565));
        Assert.Equal(FwProtocol.Udp, rule.Protocol);
        Assert.Equal(25565, rule.Port);
        Assert.StartsWith("java", Path.GetFileName(rule.ExePath));
        // The second netsh line carries the protocol and local port of the rule.
        Assert.Contains("protocol=UDP localport=25565", NetshCommand.Lines(rule)[1]);

        var native = Assert.Single(FirewallRules.For(entry with { ServerExe = "srv/Server.exe" }, 2456));
        // A relative ServerExe is joined under InstallPath to give the rule's program path.
        Assert.Equal(Path.Combine(Path.GetTempPath(), "srv", "Server.exe"), native.ExePath);
    }
}

/// <summary>
/// Records every launch request and reports nothing as running, so a test can count exactly what
/// the supervisor asked for.
/// </summary>
internal sealed class RecordingLauncher : ISupervisedLauncher
{
    public List<string> Launched { get; } = new();
    public void Launch(string id) => Launched.Add(id);
    public bool IsRunning(string id) => false;
}

internal sealed class FixedHostLog(IReadOnlyList<HostLogEntry> entries) : IHostEventLog
{
    /// <summary>
    /// Entries at exactly sinceUtc are included.
    /// </summary>
    public IReadOnlyList<HostLogEntry> Query(DateTime sinceUtc) => entries.Where(e => e.TimeUtc >= sinceUtc).ToList();
}

/// <summary>Launches for the supervisor the way the app's view model does: logs the start, and on exit tells the supervisor and logs a crash.</summary>
internal sealed class AppLikeLauncher(Func<string, IServerHandle> launch, Func<string, bool> isRunning, HostingSupervisor supervisor, EventLog events) : ISupervisedLauncher
{
    public void Launch(string id)
    {
        var handle = launch(id);
        events.Append(id, ServerEventKind.Started, "Supervisor launched the server");
        handle.Exited += () =>
        {
            // Read before NotifyExited, because NotifyExited clears the expected-stop flag; in the
            // other order every exit would be logged as a crash.
            var expected = supervisor.WasExpectedStop(id);
            supervisor.NotifyExited(id);
            if (!expected) events.Append(id, ServerEventKind.Crashed, "Server exited unexpectedly (crash)");
        };
    }

    public bool IsRunning(string id) => isRunning(id);

    /// <summary>
    /// Drives a managed server that crashes on every start: each crash is restarted once its delay
    /// has passed, until the crash limit faults it; every start and crash is in the event log.
    /// </summary>
    public static void CrashUntilFaulted(HostingSupervisor supervisor, StepClock clock, EventLog events, string id)
    {
        // Reads the event log fresh on each call, so the counts follow the entries the launcher's
        // handlers add.
        int Count(ServerEventKind k) => events.Read(id).Count(e => e.Kind == k);
        for (var crash = 1; crash <= HostingSupervisor.MaxCrashes; crash++)
        {
            // Each pass of the loop launches once, so the Started count equals the pass number.
            supervisor.Reconcile();
            Assert.Equal(crash, Count(ServerEventKind.Started));
            // The crash shows up in the log and in the supervisor's count only after the process
            // exits by itself, so both are polled.
            RunWait.Until(() => Count(ServerEventKind.Crashed) == crash && supervisor.StatusOf(id).CrashCount == crash);
            var status = supervisor.StatusOf(id);
            // The last crash faults the server, and it has no restart delay left to check.
            if (crash == HostingSupervisor.MaxCrashes) break;
            Assert.False(status.Faulted);
            // The delay grows by 10 seconds per crash: 10 seconds after the first, 20 after the
            // second.
            Assert.Equal(10.0 * crash, status.SecondsUntilRestart);
            supervisor.Reconcile();   // still inside the restart delay
            Assert.Equal(crash, Count(ServerEventKind.Started));
            // Moving the clock by exactly the delay makes the next pass's Reconcile launch again.
            clock.UtcNow += TimeSpan.FromSeconds(status.SecondsUntilRestart);
        }

        Assert.True(supervisor.StatusOf(id).Faulted);
        clock.UtcNow += TimeSpan.FromMinutes(1);
        // A minute past the last delay, a faulted server is still not relaunched.
        supervisor.Reconcile();
        Assert.Equal(HostingSupervisor.MaxCrashes, Count(ServerEventKind.Started));
    }
}
