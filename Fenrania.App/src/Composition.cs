using System;
using Fenrania.Core.App;
using Fenrania.Core.Catalog;
using Fenrania.Core.Console;
using Fenrania.Core.Detection;
using Fenrania.Core.Update;
using Fenrania.Core.Update.Bedrock;
using Fenrania.Core.Account;
using Fenrania.Core.Models;
using Fenrania.Core.Process;
using Fenrania.App.Services;
using Fenrania.Core.Query;
using Fenrania.Core.Scheduling;
using Fenrania.Core.Storage;
using Fenrania.Core.Steam;

namespace Fenrania.App;

/// <summary>
/// Manual composition root: wires the Core services into a ready <see cref="AppController"/> for the UI.
/// </summary>
public static class Composition
{
    /// <summary>
    /// Held in a static field so the lock stays alive for the whole process; releasing it would let
    /// a second instance share the data folder.
    /// </summary>
    private static DataDirLock _dataDirLock;

    /// <summary>
    /// Builds the services once, in dependency order: data lock, then store, then controller, then
    /// account, supervisor and coordinators.
    /// </summary>
    public static (AppController Controller, HostingSupervisor Supervisor, SteamCmd Steam, AccountService Account, OverLimitCoordinator OverLimit, RemoteSupervisorService RemoteSupervisor, AppUpdateService AppUpdate, (AppControllerSchedulerHost Host, SchedulerTickService Scheduler) Scheduler) Build()
    {
        // Single source of truth for the data folder — see ServerStore.DefaultDataDir.
        var appData = ServerStore.DefaultDataDir();

        // Exclusive lock on the data folder for the whole process lifetime — composition runs once.
        // A second running instance would otherwise read/write the same JSON unsynchronized.
        if (_dataDirLock == null) _dataDirLock = DataDirLock.Acquire(appData);

        // The store opens only after the lock is taken, so no second process writes the same JSON
        // at the same time.
        var store = new ServerStore(appData);
        // Settings are read once here; a library root changed later does not reach this SteamCmd
        // instance.
        var settings = store.Load().Settings;
        var catalog = GameCatalog.LoadBuiltIn();

        // Stop command per server entry; the Steam launch app id comes from the catalog (0 when unknown).
        var launcher = new ServerLauncher(
            new ServerProcess(),
            entry => ConsoleCommands.For(entry, catalog.Find(entry.AppId)).Stop,
            entry => catalog.Find(entry.AppId)?.SteamLaunchAppId ?? 0);
        var steam = new SteamCmd(settings.LibraryRoot, new ProcessRunner(), new HttpFileDownloader());
        var updaters = new UpdaterFactory(new IServerUpdater[]
        {
            new SteamUpdater(steam),
            new BedrockUpdater(new MojangBedrockSource()),
        });
        var clock = new SystemClock();
        var controller = new AppController(store, catalog,
            new FolderDetector(catalog), updaters, launcher, appData, clock);

        // Account: platform config, embedded session store and the auth/entitlement clients.
        var pc = PlatformConfig.Load(appData);
        var httpGet = new HttpGet();
        var sessionStore = new SessionStore(appData, SecretProtectorFactory.Create(appData));
        var authClient = new SupabaseAuthClient(httpGet, pc);
        var entitlementClient = new EntitlementClient(httpGet, pc);
        var account = new AccountService(pc, authClient, entitlementClient, sessionStore);
        // Sign-in still gets built without an anon key; the problem shows up as a host error in
        // the event log instead of stopping startup.
        if (!pc.HasAnonKey)
            controller.EventLog.AppendHost(ServerEventKind.Error,
                "Account sign-in not configured: no Supabase anon key (add SupabaseAnonKey to platform.json). Email/Discord/Google sign-in will fail and you won't stay signed in across restarts.");

        // Concurrency rule recomputed from the current entitlement at each spawn.
        // Free posts a message and skips the auto start.
        var supervisor = new HostingSupervisor(store, clock,
            () => account.Gate().AllowsConcurrentRun,
            () => System.Linq.Enumerable.Count(store.Load().Servers,
                s => controller.IsServerRunning(s.Id)),
            id => controller.EventLog.AppendHost(ServerEventKind.Error,
                "Free runs one server at a time — " + id + " not auto-started"));
        // The supervisor needs the controller to count running servers, and the controller needs
        // the supervisor, so it is attached after both exist.
        controller.SetHostingSupervisor(supervisor);

        // Over-limit coordination runs its callbacks on the UI dispatcher when one exists,
        // otherwise inline.
        var overLimitDispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        // The dispatcher is taken from the thread that calls Build; called off the UI thread,
        // callbacks run inline on the caller's thread.
        Action<Action> onUi = a =>
        {
            if (overLimitDispatcher is null) { a(); return; }
            // If TryEnqueue returns false, for example once the queue has shut down, the callback
            // is silently dropped.
            overLimitDispatcher.TryEnqueue(() => a());
        };
        var overLimit = new OverLimitCoordinator(account, supervisor, controller,
            new Fenrania.Core.Account.OverLimitStore(appData), pc, onUi);

        // Remote control service; the UI starts and stops it.
        var remoteSupervisor = new RemoteSupervisorService(controller, supervisor, controller.EventLog, account, pc, appData);

        // App self-update against the configured feed.
        var appUpdate = new AppUpdateService(pc.UpdateFeedUrl);

        // Schedules: construct only; the caller starts them.
        var scheduleStore = new ScheduleStore(appData);
        // The host and the scheduler are returned together so the caller can start ticking once
        // the UI is ready.
        var schedulerHost = new AppControllerSchedulerHost(controller, controller.EventLog, supervisor);
        var scheduler = new SchedulerTickService(
            new SchedulerService(scheduleStore, schedulerHost, clock, TimeZoneInfo.Local));

        return (controller, supervisor, steam, account, overLimit, remoteSupervisor, appUpdate,
            (schedulerHost, scheduler));
    }
}
