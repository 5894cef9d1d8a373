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

/// <summary>Running servers: launch and stop, re-attach after an app restart, the always-on supervisor, lifecycle markers.</summary>
public class RunTests
{
    [Fact]
    public void A_launched_server_runs_with_console_cpu_and_memory_then_stops_through_its_stop_command()
    {
        using var install = new StandInInstall();
        var launcher = new ServerLauncher(new ServerProcess(), _ => "stop", _ => 0);
        var lines = new ConcurrentQueue<string>();

        var handle = launcher.Launch(install.Entry("s1"));
        handle.OutputLine += lines.Enqueue;
        RunWait.Until(() => lines.Any(l => l.StartsWith("Server started")));
        handle.SendLine("hello");
        RunWait.Until(() => lines.Contains("ran: hello"));

        Assert.True(launcher.IsRunning("s1"));
        Assert.Same(handle, launcher.Get("s1"));
        Assert.True(handle.WorkingSetBytes > 0);
        Assert.InRange(handle.CpuPercent, 0, 100);
        Assert.NotNull(handle.StartedAtUtc);

        launcher.Stop("s1");
        Assert.False(launcher.IsRunning("s1"));
        Assert.Null(launcher.Get("s1"));
        RunWait.Until(() => lines.Contains("Server stopping"));
    }

    [Fact]
    public void Servers_left_running_by_an_earlier_session_are_adopted_or_killed()
    {
        using var a = new StandInInstall();
        using var b = new StandInInstall();
        var before = new ServerLauncher(new ServerProcess(), _ => "stop", _ => 0);
        var adoptedEarlier = before.Launch(a.Entry("a"));
        var orphan = before.Launch(b.Entry("b"));
        var exited = 0;
        adoptedEarlier.Exited += () => Interlocked.Increment(ref exited);
        orphan.Exited += () => Interlocked.Increment(ref exited);

        // The app restarts: a new launcher holds no handles, only the registered entries.
        var after = new ServerLauncher(new ServerProcess(), _ => "stop", _ => 0);
        Assert.Equal(["a"], after.AdoptRunning([a.Entry("a")]));
        var adopted = after.Get("a")!;
        Assert.False(adopted.HasStdin);
        Assert.True(adopted.WorkingSetBytes > 0);
        Assert.Empty(after.AdoptRunning([a.Entry("a")]));

        after.KillOrphans([a.Entry("a"), b.Entry("b")]);
        RunWait.Until(() => exited == 1);
        Assert.True(after.IsRunning("a"));

        after.Stop("a");   // no console to ask, so it is ended
        RunWait.Until(() => exited == 2);
        Assert.False(after.IsRunning("a"));
    }

    [Fact]
    public void The_supervisor_restarts_a_crashed_managed_server_and_faults_it_after_repeated_crashes()
    {
        using var install = new StandInInstall("--crash-after 0.3");
        var clock = new RunClock();
        var store = new ServerStore(install.DataDir);
        store.Upsert(install.Entry("s1"));
        var events = new EventLog(install.DataDir);
        var launcher = new ServerLauncher(new ServerProcess(), _ => "stop", _ => 0);
        var supervisor = new HostingSupervisor(store, clock, () => true, () => 0, _ => { });
        supervisor.Attach(new AppLikeLauncher(id => launcher.Launch(store.Load().Servers.First(s => s.Id == id)),
            launcher.IsRunning, supervisor, events));

        supervisor.SetManaged("s1", true);
        Assert.True(new HostingSupervisor(store, clock, () => true, () => 0, _ => { }).IsManaged("s1"));
        AppLikeLauncher.CrashUntilFaulted(supervisor, clock, events, "s1");

        // Restart by hand clears the fault.
        supervisor.NotifyManualRestart("s1");
        Assert.Equal(new SupervisorStatus(true, false, 0, 0), supervisor.StatusOf("s1"));
    }

    [Fact]
    public void The_supervisor_holds_back_under_the_one_server_rule_while_suspended_and_after_a_stop_on_purpose()
    {
        using var install = new StandInInstall();
        var clock = new RunClock();
        var store = new ServerStore(install.DataDir);
        store.Upsert(install.Entry("s1"));
        var allowsConcurrent = false;
        var blocked = new List<string>();
        var fake = new RecordingLauncher();
        var supervisor = new HostingSupervisor(store, clock, () => allowsConcurrent, () => 1, blocked.Add);
        supervisor.Attach(fake);
        supervisor.SetManaged("s1", true);

        supervisor.Reconcile();
        supervisor.Reconcile();
        Assert.Equal(["s1"], blocked);
        Assert.Empty(fake.Launched);

        allowsConcurrent = true;
        supervisor.Suspend("s1");
        supervisor.Reconcile();
        Assert.Empty(fake.Launched);
        supervisor.Resume("s1");
        supervisor.Reconcile();
        Assert.Equal(["s1"], fake.Launched);

        // A launch that never showed up running is not repeated at once.
        supervisor.Reconcile();
        Assert.Single(fake.Launched);

        supervisor.NotifyExpectedStop("s1");
        supervisor.NotifyExited("s1");
        Assert.Equal(0, supervisor.StatusOf("s1").CrashCount);
        Assert.False(supervisor.WasExpectedStop("s1"));
        supervisor.SetManaged("s1", false);
        supervisor.Reconcile();
        Assert.Single(fake.Launched);
    }

    [Fact]
    public void A_drain_warns_players_at_each_mark_then_saves_and_hands_over_to_the_update()
    {
        var clock = new RunClock();
        var drains = new DrainCoordinator(clock);
        var log = new List<string>();
        void Tick() => drains.Tick((id, msg, line) => log.Add(line), id => log.Add("save " + id), id => log.Add("update " + id));

        drains.Begin("s1", new ConsoleProfile("stop", "save-all", "say "), TimeSpan.FromMinutes(15));
        Tick();
        Tick();
        clock.UtcNow += TimeSpan.FromMinutes(5.5);   // 9.5 minutes left
        Tick();
        clock.UtcNow += TimeSpan.FromMinutes(9);     // half a minute left: the 5-minute mark was missed
        Tick();
        Assert.True(drains.IsDraining("s1"));
        clock.UtcNow += TimeSpan.FromMinutes(1);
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
        using var install = new StandInInstall();
        var down = new DateTime(2026, 3, 1, 2, 0, 0, DateTimeKind.Utc);
        var boot = down.AddMinutes(4);
        new SessionHeartbeat(install.DataDir, new RunClock { UtcNow = down.AddMinutes(-1) }).Beat(["s1"]);
        var hostLog = new FixedHostLog([new(down, HostSignal.Crash), new(boot, HostSignal.Boot)]);
        var events = new EventLog(install.DataDir);
        var now = boot.AddMinutes(2);

        new LifecycleStartup(new SessionHeartbeat(install.DataDir, new RunClock { UtcNow = now }),
            new LifecycleReconciler(), hostLog, events).Reconcile([], now);

        Assert.Equal([(down, ServerEventKind.Offline), (boot, ServerEventKind.Online)],
            events.ReadHost().Select(e => (e.TimestampUtc, e.Kind)));
        Assert.Equal(["Server offline — host crashed / lost power", "Server back online after host restart"],
            events.Read("s1").Select(e => e.Message));
        var timeline = GlobalLifecycle.MergeLifecycle(events.ReadHost(), [("Valheim", events.Read("s1"))]);
        Assert.Equal([boot, boot, down, down], timeline.Select(r => r.TimestampUtc));
        Assert.Equal(2, timeline.Count(r => r.ServerName == "Valheim"));
    }

    [Fact]
    public void Firewall_rules_allow_the_program_actually_launched()
    {
        var entry = new ServerEntry { Id = "mc", InstallPath = Path.GetTempPath(), ServerExe = "server.jar" };
        Assert.Empty(FirewallRules.For(entry, null));

        var rule = Assert.Single(FirewallRules.For(entry, 25565));
        Assert.Equal(FwProtocol.Udp, rule.Protocol);
        Assert.Equal(25565, rule.Port);
        Assert.StartsWith("java", Path.GetFileName(rule.ExePath));
        Assert.Contains("protocol=UDP localport=25565", NetshCommand.Lines(rule)[1]);

        var native = Assert.Single(FirewallRules.For(entry with { ServerExe = "srv/Server.exe" }, 2456));
        Assert.Equal(Path.Combine(Path.GetTempPath(), "srv", "Server.exe"), native.ExePath);
    }
}

/// <summary>A private copy of the game-server stand-in (so no other test's process matches its path), plus a data folder.</summary>
internal sealed class StandInInstall : IDisposable
{
    private static readonly string Exe = OperatingSystem.IsWindows() ? "GameServer.exe" : "GameServer";
    private readonly string _root = Directory.CreateTempSubdirectory("fenrania-run-").FullName;
    private readonly string _args;

    public StandInInstall(string args = "")
    {
        _args = args;
        Directory.CreateDirectory(InstallPath);
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "GameServer*"))
            File.Copy(f, Path.Combine(InstallPath, Path.GetFileName(f)));
    }

    public string InstallPath => Path.Combine(_root, "server");
    public string DataDir => Path.Combine(_root, "data");

    public ServerEntry Entry(string id) => new() { Id = id, Name = "Stand-in " + id, InstallPath = InstallPath, ServerExe = Exe, Args = _args };

    public void Dispose()
    {
        // Anything a failed test left running from this copy is ended before its folder goes.
        new ServerLauncher(new ServerProcess(), _ => null, _ => 0).KillOrphans([Entry("cleanup")]);
        RunWait.Until(() => new ServerProcess().FindRunning(Path.Combine(InstallPath, Exe)).Count == 0);
        Directory.Delete(_root, recursive: true);
    }
}

internal static class RunWait
{
    public static void Until(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time.");
            Thread.Sleep(25);
        }
    }
}

internal sealed class RunClock : IClock
{
    public DateTime UtcNow { get; set; } = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
}

internal sealed class RecordingLauncher : ISupervisedLauncher
{
    public List<string> Launched { get; } = new();
    public void Launch(string id) => Launched.Add(id);
    public bool IsRunning(string id) => false;
}

internal sealed class FixedHostLog(IReadOnlyList<HostLogEntry> entries) : IHostEventLog
{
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
    public static void CrashUntilFaulted(HostingSupervisor supervisor, RunClock clock, EventLog events, string id)
    {
        int Count(ServerEventKind k) => events.Read(id).Count(e => e.Kind == k);
        for (var crash = 1; crash <= HostingSupervisor.MaxCrashes; crash++)
        {
            supervisor.Reconcile();
            Assert.Equal(crash, Count(ServerEventKind.Started));
            RunWait.Until(() => Count(ServerEventKind.Crashed) == crash && supervisor.StatusOf(id).CrashCount == crash);
            var status = supervisor.StatusOf(id);
            if (crash == HostingSupervisor.MaxCrashes) break;
            Assert.False(status.Faulted);
            Assert.Equal(10.0 * crash, status.SecondsUntilRestart);
            supervisor.Reconcile();   // still inside the restart delay
            Assert.Equal(crash, Count(ServerEventKind.Started));
            clock.UtcNow += TimeSpan.FromSeconds(status.SecondsUntilRestart);
        }

        Assert.True(supervisor.StatusOf(id).Faulted);
        clock.UtcNow += TimeSpan.FromMinutes(1);
        supervisor.Reconcile();
        Assert.Equal(HostingSupervisor.MaxCrashes, Count(ServerEventKind.Started));
    }
}
