/*
 * These tests build a BackupService over a catalog in a temp folder, driven by a StepClock, with a
 * two-file world as its only source. They check that Verify detects a changed copy and that
 * Restore refuses a corrupt backup or a running server while leaving the world as it was. They
 * also check that Prune honours count, age and the disabled flag, yet keeps the one verified-good
 * backup. BackupJobTests runs the same jobs end to end through Composed's AppController on a
 * Bedrock layout, including the pre-restore snapshot and a wipe that keeps the config.
 */
using Fenrania.Core.App;
using Fenrania.Core.Backups;
using Fenrania.Core.Models;
using Xunit;

namespace Fenrania.Tests;

/// <summary>The rules backups rest on, through <see cref="BackupService"/> on a made-up world: a corrupt backup and
/// a running server refuse a restore; pruning keeps the newest and the last good one.</summary>
public sealed class BackupTests : IDisposable
{
    private readonly TempDir _temp = new("fenrania-backups-");
    private string Root => _temp.Path;
    private readonly StepClock _clock = new();
    private readonly BackupService _service;
    private readonly string _world;
    private readonly BackupSource[] _sources;

    public BackupTests()
    {
        // The StepClock only moves when a test sets it, which lets the prune test space backups
        // exactly one day apart.
        _service = new BackupService(new BackupCatalog(Path.Combine(Root, "backups")), _clock);
        _world = Path.Combine(Root, "server", "worlds");
        Directory.CreateDirectory(Path.Combine(_world, "region"));
        File.WriteAllText(Path.Combine(_world, "level.dat"), "seed=42");
        File.WriteAllText(Path.Combine(_world, "region", "r.0.0.mca"), "chunks v1");
        // The world is stored under Install/worlds inside each backup, which is the path the
        // corruption test edits.
        _sources = [new BackupSource(_world, "Install/worlds")];
    }

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void Verify_finds_a_corrupted_file_and_restore_then_refuses_it()
    {
        var backup = _service.Create("srv", "Game", _sources, "manual");
        Assert.Equal(BackupIntegrity.Good, _service.Verify("srv", backup.BackupId!));

        var copy = Path.Combine(Root, "backups", "srv", backup.BackupId!, "Install", "worlds", "region", "r.0.0.mca");
        // Only the stored copy is changed, so Verify's mismatch has to come from comparing the
        // copy against what was recorded when the backup was made.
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
        // A refused restore takes no pre-restore snapshot, so the catalog still holds just the one
        // backup.
        Assert.Single(new BackupCatalog(Path.Combine(Root, "backups")).ForServer("srv"));
    }

    [Fact]
    public void Prune_keeps_the_newest_by_count_and_age_and_never_the_last_good_one()
    {
        // Five daily backups; the oldest one is the only verified-good one.
        var ids = new List<string>();
        for (var day = 0; day < 5; day++)
        {
            ids.Add(_service.Create("srv", "Game", _sources, "auto").BackupId!);
            // Each backup is one day newer than the last, so ids[4] is the newest and the clock
            // ends one day after it.
            _clock.UtcNow = _clock.UtcNow.AddDays(1);
        }
        Assert.Equal(BackupIntegrity.Good, _service.Verify("srv", ids[0]));

        // Keep 2 by count; nothing is old enough to fall to the 30-day rule.
        Assert.Equal(2, _service.Prune("srv", new RetentionPolicy(KeepLast: 2, KeepDays: 30, Enabled: true)));
        // Keeping the last 2 leaves ids[4] and ids[3], and ids[0] survives as the last good one.
        // ids[1] and ids[2] go, which makes the count 2, and the list comes back newest first.
        Assert.Equal(new[] { ids[4], ids[3], ids[0] }, Ids());

        // A disabled policy prunes nothing; an age rule alone drops what is older than it.
        Assert.Equal(0, _service.Prune("srv", new RetentionPolicy(1, 1, Enabled: false)));
        // With the clock one day past ids[4], ids[3] is older than the one-day limit and is
        // dropped. ids[0] is older still but stays as the last good backup, so exactly one goes.
        Assert.Equal(1, _service.Prune("srv", new RetentionPolicy(KeepLast: 0, KeepDays: 1, Enabled: true)));
        Assert.Equal(new[] { ids[4], ids[0] }, Ids());

        string[] Ids() => new BackupCatalog(Path.Combine(Root, "backups")).ForServer("srv").Select(b => b.Id).ToArray();
    }
}

/// <summary>The backup jobs as the app runs them: AppController picks the world by the game's data profile.</summary>
public sealed class BackupJobTests
{
    [Fact]
    public void A_backup_undoes_changes_to_the_world_keeping_a_pre_restore_snapshot_and_a_wipe_keeps_the_config()
    {
        using var app = new Composed();
        var install = Path.Combine(app.Root, "bedrock");
        var world = Path.Combine(install, "worlds", "Bedrock level");
        Directory.CreateDirectory(world);
        File.WriteAllText(Path.Combine(world, "level.dat"), "seed=7");
        File.WriteAllText(Path.Combine(install, "server.properties"), "gamemode=survival");
        app.Controller.ConfirmAdd(new ServerEntry { Id = "bed", Name = "Bedrock", Kind = ServerKind.Bedrock, InstallPath = install });

        app.Controller.Backup("bed");
        var backup = Assert.Single(app.Controller.Backups("bed"));
        Assert.Equal(BackupIntegrity.Good, app.Controller.VerifyBackup("bed", backup.Id));
        File.WriteAllText(Path.Combine(world, "level.dat"), "griefed");
        File.WriteAllText(Path.Combine(world, "junk.txt"), "new");

        var result = app.Controller.RestoreBackup("bed", backup.Id);

        Assert.True(result.Ok, result.Message);
        Assert.Equal("seed=7", File.ReadAllText(Path.Combine(world, "level.dat")));
        // A file created after the backup is gone, so a restore replaces the world folder instead
        // of merging into it.
        Assert.False(File.Exists(Path.Combine(world, "junk.txt")));
        // The pre-restore snapshot is listed with its id as its label, and its files live under
        // FenraniaBackups in the app root.
        Assert.Contains(app.Controller.ListBackups("bed"), b => b.Label == result.PreRestoreSnapshotId);
        var snapshot = Path.Combine(app.Root, "FenraniaBackups", "bed", result.PreRestoreSnapshotId!);
        Assert.Equal("griefed", File.ReadAllText(Directory.GetFiles(snapshot, "level.dat", SearchOption.AllDirectories).Single()));

        app.Controller.WipeServer("bed", eraseConfig: false);
        // Wiping without erasing the config removes the worlds folder and leaves server.properties
        // in place.
        Assert.False(Directory.Exists(Path.Combine(install, "worlds")));
        Assert.True(File.Exists(Path.Combine(install, "server.properties")));
    }
}
