using Fenrania.Core.App;
using Fenrania.Core.Catalog;
using Fenrania.Core.Console;
using Fenrania.Core.Detection;
using Fenrania.Core.Models;
using Fenrania.Core.Process;
using Fenrania.Core.Steam;
using Fenrania.Core.Storage;
using Fenrania.Core.Update;
using Fenrania.Core.Update.Bedrock;
using Xunit;

namespace Fenrania.Tests;

/// <summary>Running servers through AppController and the supervisor, joined as Composition.cs joins them.</summary>
public sealed class RunControllerTests
{
    private static (AppController Controller, ServerStore Store, HostingSupervisor Supervisor) Build(StandInInstall install, IClock clock)
    {
        var store = new ServerStore(install.DataDir);
        store.Save(new StoreData { Settings = new AppSettings { LibraryRoot = Path.Combine(install.DataDir, "Library") } });
        var catalog = GameCatalog.LoadBuiltIn();
        var launcher = new ServerLauncher(new ServerProcess(),
            entry => ConsoleCommands.For(entry, catalog.Find(entry.AppId)).Stop,
            entry => catalog.Find(entry.AppId)?.SteamLaunchAppId ?? 0);
        var steam = new SteamCmd(store.Load().Settings.LibraryRoot, new ProcessRunner(), new HttpFileDownloader());
        var updaters = new UpdaterFactory(new IServerUpdater[] { new SteamUpdater(steam), new BedrockUpdater(new MojangBedrockSource()) });
        var controller = new AppController(store, catalog, new FolderDetector(catalog), updaters, launcher, install.DataDir, clock);
        var supervisor = new HostingSupervisor(store, clock, () => true,
            () => store.Load().Servers.Count(s => controller.IsServerRunning(s.Id)),
            id => controller.EventLog.AppendHost(ServerEventKind.Error, "Free runs one server at a time — " + id + " not auto-started"));
        controller.SetHostingSupervisor(supervisor);
        supervisor.Attach(new AppLikeLauncher(controller.LaunchServer, controller.IsServerRunning, supervisor, controller.EventLog));
        return (controller, store, supervisor);
    }

    [Fact]
    public void A_server_starts_is_listed_running_with_cpu_and_memory_and_stops()
    {
        using var install = new StandInInstall();
        var (controller, store, _) = Build(install, new SystemClock());
        store.Upsert(install.Entry("s1"));

        var handle = controller.LaunchServer("s1");

        Assert.True(controller.IsServerRunning("s1"));
        Assert.Same(handle, controller.RunningHandle("s1"));
        Assert.Contains(controller.ListServers(), s => s.Id == "s1");
        Assert.True(handle.WorkingSetBytes > 0);
        Assert.InRange(handle.CpuPercent, 0, 100);
        controller.StopServer("s1");
        Assert.False(controller.IsServerRunning("s1"));
        Assert.Null(controller.RunningHandle("s1"));
    }

    [Fact]
    public void With_the_supervisor_on_a_crash_is_restarted_and_repeated_crashes_fault_the_server()
    {
        using var install = new StandInInstall("--crash-after 0.3");
        var clock = new RunClock();
        var (controller, store, supervisor) = Build(install, clock);
        store.Upsert(install.Entry("s1"));

        supervisor.SetManaged("s1", true);
        AppLikeLauncher.CrashUntilFaulted(supervisor, clock, controller.EventLog, "s1");
        Assert.False(controller.IsServerRunning("s1"));
    }
}
