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

namespace Fenrania.Tests;

/// <summary>
/// The app's services joined as Fenrania.App/src/Composition.cs joins them (store, catalog, launcher with each
/// game's stop line, SteamCMD and Bedrock updaters, AppController, HostingSupervisor), over a temp data folder whose
/// settings name a library in the same temp folder. The supervisor's account gate is open (the relay tests give the
/// agent its own) unless <c>freePlan</c> gives it Free's one-server rule, and SteamCMD is never downloaded: it is the stand-in when a test asks for it, else absent (a
/// version lookup then reports nothing).
/// </summary>
internal sealed class Composed : IDisposable
{
    private readonly TempDir _temp = new("fenrania-");
    private readonly IClock _clock;
    private readonly bool _freePlan;

    public Composed(IClock? clock = null, bool steamCmd = false, bool freePlan = false)
    {
        _clock = clock ?? new SystemClock();
        _freePlan = freePlan;
        Directory.CreateDirectory(Library);
        new ServerStore(DataDir).Save(new StoreData { Settings = new AppSettings { LibraryRoot = Library } });
        if (steamCmd) StandIns.PlaceSteamCmd(Library);
        (Store, Catalog, Steam, Controller, Supervisor) = Build();
    }

    public string Root => _temp.Path;
    public string DataDir => Path.Combine(Root, "data");
    public string Library => Path.Combine(Root, "Library");
    public ServerStore Store { get; }
    public GameCatalog Catalog { get; }
    public SteamCmd Steam { get; }
    public AppController Controller { get; }
    public HostingSupervisor Supervisor { get; }

    /// <summary>The app started again over the same data folder.</summary>
    public AppController Reopened() => Build().Controller;

    private (ServerStore Store, GameCatalog, SteamCmd, AppController Controller, HostingSupervisor) Build()
    {
        var store = new ServerStore(DataDir);
        var settings = store.Load().Settings;
        var catalog = GameCatalog.LoadBuiltIn();
        var launcher = new ServerLauncher(new ServerProcess(),
            entry => ConsoleCommands.For(entry, catalog.Find(entry.AppId)).Stop,
            entry => catalog.Find(entry.AppId)?.SteamLaunchAppId ?? 0);
        var steam = new SteamCmd(settings.LibraryRoot, new ProcessRunner());
        var updaters = new UpdaterFactory(new IServerUpdater[]
        {
            new SteamUpdater(steam),
            new BedrockUpdater(new MojangBedrockSource()),
        });
        var controller = new AppController(store, catalog, new FolderDetector(catalog), updaters, launcher, DataDir, _clock);
        var supervisor = new HostingSupervisor(store, _clock, () => !_freePlan,
            () => store.Load().Servers.Count(s => controller.IsServerRunning(s.Id)),
            id => controller.EventLog.AppendHost(ServerEventKind.Error, "Free runs one server at a time — " + id + " not auto-started"));
        controller.SetHostingSupervisor(supervisor);
        return (store, catalog, steam, controller, supervisor);
    }

    public void Dispose()
    {
        // Expected stops: no crash line is written into the event log while its folder goes.
        foreach (var s in Store.Load().Servers) Supervisor.NotifyExpectedStop(s.Id);
        Controller.StopAllServers();
        _temp.Dispose();
    }
}
