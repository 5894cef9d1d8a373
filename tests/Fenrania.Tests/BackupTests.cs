using Fenrania.Core.App;
using Fenrania.Core.Backups;
using Xunit;

namespace Fenrania.Tests;

/// <summary>Back up, restore, verify and prune a made-up world through <see cref="BackupService"/>.</summary>
public sealed class BackupTests : IDisposable
{
    private sealed class StepClock : IClock
    {
        public DateTime UtcNow { get; set; } = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    }

    private readonly string _root = Directory.CreateTempSubdirectory("fenrania-backups-").FullName;
    private readonly StepClock _clock = new();
    private readonly BackupService _service;
    private readonly string _world;
    private readonly BackupSource[] _sources;

    public BackupTests()
    {
        _service = new BackupService(new BackupCatalog(Path.Combine(_root, "backups")), _clock);
        _world = Path.Combine(_root, "server", "worlds");
        Directory.CreateDirectory(Path.Combine(_world, "region"));
        File.WriteAllText(Path.Combine(_world, "level.dat"), "seed=42");
        File.WriteAllText(Path.Combine(_world, "region", "r.0.0.mca"), "chunks v1");
        _sources = [new BackupSource(_world, "Install/worlds")];
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void A_backup_restores_the_world_after_it_changed_and_keeps_a_pre_restore_snapshot()
    {
        var backup = _service.Create("srv", "Game", _sources, "manual");
        Assert.True(backup.Ok, backup.Message);

        File.WriteAllText(Path.Combine(_world, "region", "r.0.0.mca"), "griefed");
        File.WriteAllText(Path.Combine(_world, "junk.txt"), "new");
        File.Delete(Path.Combine(_world, "level.dat"));
        _clock.UtcNow = _clock.UtcNow.AddMinutes(5);

        var restore = _service.Restore("srv", backup.BackupId!, _sources, serverRunning: false);

        Assert.True(restore.Ok, restore.Message);
        Assert.Equal("seed=42", File.ReadAllText(Path.Combine(_world, "level.dat")));
        Assert.Equal("chunks v1", File.ReadAllText(Path.Combine(_world, "region", "r.0.0.mca")));
        Assert.False(File.Exists(Path.Combine(_world, "junk.txt")));
        var snapshot = Path.Combine(_root, "backups", "srv", restore.PreRestoreSnapshotId!, "Install", "worlds");
        Assert.Equal("griefed", File.ReadAllText(Path.Combine(snapshot, "region", "r.0.0.mca")));
        Assert.Equal("pre-restore", BackupManifest.TryRead(Path.Combine(_root, "backups", "srv", restore.PreRestoreSnapshotId!))!.Reason);
    }

    [Fact]
    public void Verify_finds_a_corrupted_file_and_restore_then_refuses_it()
    {
        var backup = _service.Create("srv", "Game", _sources, "manual");
        Assert.Equal(BackupIntegrity.Good, _service.Verify("srv", backup.BackupId!));

        var copy = Path.Combine(_root, "backups", "srv", backup.BackupId!, "Install", "worlds", "region", "r.0.0.mca");
        File.WriteAllText(copy, "chunks v2");

        Assert.Equal(BackupIntegrity.Corrupt, _service.Verify("srv", backup.BackupId!));
        var restore = _service.Restore("srv", backup.BackupId!, _sources, serverRunning: false);
        Assert.False(restore.Ok);
        Assert.Contains("corrupt", restore.Message);
        Assert.Equal("chunks v1", File.ReadAllText(Path.Combine(_world, "region", "r.0.0.mca")));
    }

    [Fact]
    public void Restore_refuses_while_the_server_runs_and_touches_nothing()
    {
        var backup = _service.Create("srv", "Game", _sources, "manual");
        File.WriteAllText(Path.Combine(_world, "level.dat"), "changed");

        var restore = _service.Restore("srv", backup.BackupId!, _sources, serverRunning: true);

        Assert.False(restore.Ok);
        Assert.Equal("changed", File.ReadAllText(Path.Combine(_world, "level.dat")));
        Assert.Null(restore.PreRestoreSnapshotId);
        Assert.Single(new BackupCatalog(Path.Combine(_root, "backups")).ForServer("srv"));
    }

    [Fact]
    public void Prune_keeps_the_newest_by_count_and_age_and_never_the_last_good_one()
    {
        // Five daily backups; the oldest one is the only verified-good one.
        var ids = new List<string>();
        for (var day = 0; day < 5; day++)
        {
            ids.Add(_service.Create("srv", "Game", _sources, "auto").BackupId!);
            _clock.UtcNow = _clock.UtcNow.AddDays(1);
        }
        Assert.Equal(BackupIntegrity.Good, _service.Verify("srv", ids[0]));

        // Keep 2 by count; nothing is old enough to fall to the 30-day rule.
        Assert.Equal(2, _service.Prune("srv", new RetentionPolicy(KeepLast: 2, KeepDays: 30, Enabled: true)));
        Assert.Equal(new[] { ids[4], ids[3], ids[0] }, Ids());

        // A disabled policy prunes nothing; an age rule alone drops what is older than it.
        Assert.Equal(0, _service.Prune("srv", new RetentionPolicy(1, 1, Enabled: false)));
        Assert.Equal(1, _service.Prune("srv", new RetentionPolicy(KeepLast: 0, KeepDays: 1, Enabled: true)));
        Assert.Equal(new[] { ids[4], ids[0] }, Ids());

        string[] Ids() => new BackupCatalog(Path.Combine(_root, "backups")).ForServer("srv").Select(b => b.Id).ToArray();
    }
}

/// <summary>An <see cref="AppController"/> wired as Composition.cs wires it, over a temp data dir and library.</summary>
internal static class BackupsComposition
{
    public static AppController Build(string root, IClock clock)
    {
        var dataDir = Path.Combine(root, "data");
        var store = new Fenrania.Core.Storage.ServerStore(dataDir);
        var library = Path.Combine(root, "Library");
        store.Save(new Fenrania.Core.Models.StoreData { Settings = new Fenrania.Core.Models.AppSettings { LibraryRoot = library } });
        var catalog = Fenrania.Core.Catalog.GameCatalog.LoadBuiltIn();
        var launcher = new Fenrania.Core.Process.ServerLauncher(
            new Fenrania.Core.Process.ServerProcess(),
            entry => Fenrania.Core.Console.ConsoleCommands.For(entry, catalog.Find(entry.AppId)).Stop,
            entry => catalog.Find(entry.AppId)?.SteamLaunchAppId ?? 0);
        var steam = new Fenrania.Core.Steam.SteamCmd(library, new Fenrania.Core.Steam.ProcessRunner(), new Fenrania.Core.Steam.HttpFileDownloader());
        var updaters = new Fenrania.Core.Update.UpdaterFactory(new Fenrania.Core.Update.IServerUpdater[]
        {
            new Fenrania.Core.Update.SteamUpdater(steam),
            new Fenrania.Core.Update.Bedrock.BedrockUpdater(new Fenrania.Core.Update.Bedrock.MojangBedrockSource()),
        });
        return new AppController(store, catalog, new Fenrania.Core.Detection.FolderDetector(catalog), updaters, launcher, dataDir, clock);
    }
}

/// <summary>The backup job as the app runs it: AppController picks the world by the game's data profile.</summary>
public sealed class BackupJobTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("fenrania-backupjob-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void A_wiped_world_comes_back_from_its_backup_and_the_config_survives_the_wipe()
    {
        var install = Path.Combine(_root, "bedrock");
        var world = Path.Combine(install, "worlds", "Bedrock level");
        Directory.CreateDirectory(world);
        File.WriteAllText(Path.Combine(world, "level.dat"), "seed=7");
        File.WriteAllText(Path.Combine(install, "server.properties"), "gamemode=survival");
        var controller = BackupsComposition.Build(_root, new SystemClock());
        controller.ConfirmAdd(new Fenrania.Core.Models.ServerEntry
        {
            Id = "bed", Name = "Bedrock", Kind = Fenrania.Core.Models.ServerKind.Bedrock, InstallPath = install,
        });

        controller.Backup("bed");
        var backup = Assert.Single(controller.Backups("bed"));
        Assert.Equal(BackupIntegrity.Good, controller.VerifyBackup("bed", backup.Id));
        controller.WipeServer("bed", eraseConfig: false);
        Assert.False(Directory.Exists(Path.Combine(install, "worlds")));
        Assert.True(File.Exists(Path.Combine(install, "server.properties")));

        var result = controller.RestoreBackup("bed", backup.Id);

        Assert.True(result.Ok, result.Message);
        Assert.Equal("seed=7", File.ReadAllText(Path.Combine(world, "level.dat")));
        Assert.NotNull(result.PreRestoreSnapshotId);
        Assert.Contains(controller.ListBackups("bed"), b => b.Label == result.PreRestoreSnapshotId);
    }
}
