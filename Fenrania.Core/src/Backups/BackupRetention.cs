using Fenrania.Core.App;

namespace Fenrania.Core.Backups;

/// <summary>
/// Pure pruning policy: given a server's backups (newest first) and a policy, decide which to
/// prune. Never prunes the most recent backup, and never prunes the last Good one.
/// </summary>
public static class BackupRetention
{
    public static IReadOnlyList<BackupInfo> ToPrune(IReadOnlyList<BackupInfo> backups, RetentionPolicy policy, DateTime nowUtc)
    {
        if (!policy.Enabled || backups.Count == 0) return Array.Empty<BackupInfo>();

        // The input is sorted again here, so the caller's order does not decide which backup
        // counts as newest.
        var newest = backups.OrderByDescending(b => b.CreatedUtc).First(); // never pruned
        var lastGood = backups.Where(b => b.Integrity == BackupIntegrity.Good)
                              .OrderByDescending(b => b.CreatedUtc).FirstOrDefault(); // never pruned

        var ordered = backups.OrderByDescending(b => b.CreatedUtc).ToList();
        var prune = new List<BackupInfo>();

        for (int i = 0; i < ordered.Count; i++)
        {
            var backup = ordered[i];
            // Matching on Id as well as reference protects the newest even if it appears as a
            // separate instance with the same Id.
            if (ReferenceEquals(backup, newest) || backup.Id == newest.Id) continue;
            if (lastGood != null && backup.Id == lastGood.Id) continue;

            // The index counts the newest and last-Good entries too, so they use up KeepLast
            // slots. With KeepLast = 3 and five backups, indices 3 and 4 are over count unless one
            // of them is the last Good one.
            bool overCount = policy.KeepLast > 0 && i >= policy.KeepLast;
            // The age check is strict. With KeepDays = 7, a backup exactly 7.0 days old is kept
            // and one 7.5 days old is pruned. A zero or negative KeepLast or KeepDays turns that
            // rule off, so if both are off nothing is pruned.
            bool overAge = policy.KeepDays > 0 && (nowUtc - backup.CreatedUtc).TotalDays > policy.KeepDays;
            // Either rule alone is enough to prune.
            if (overCount || overAge) prune.Add(backup);
        }
        return prune;
    }
}

/// <summary>Creates, restores and prunes backups. Operates through <see cref="BackupCatalog"/>.</summary>
public sealed class BackupService
{
    private readonly BackupCatalog _catalog;
    private readonly IClock _clock;
    private readonly string _backupsRoot;
    private readonly Process.ServerOperationLock _operationLock;

    public BackupService(BackupCatalog catalog, IClock clock, Process.ServerOperationLock? operationLock = null)
    {
        _catalog = catalog;
        _clock = clock;
        _backupsRoot = catalog.BackupsRoot;
        _operationLock = operationLock ?? new Process.ServerOperationLock();
    }

    /// <summary>The per-server lock every potentially-conflicting operation serializes through.</summary>
    public Process.ServerOperationLock OperationLock => _operationLock;

    public BackupResult Create(string serverId, string game, IReadOnlyList<BackupSource> sources, string reason)
    {
        using var _ = _operationLock.Acquire(serverId);
        return CreateCore(serverId, game, sources, reason);
    }

    private BackupResult CreateCore(string serverId, string game, IReadOnlyList<BackupSource> sources, string reason)
    {
        try
        {
            var now = _clock.UtcNow;
                string baseId = now.ToString("yyyy-MM-dd_HH-mm-ss");
            var (id, dir) = UniqueBackupDir(serverId, baseId);
            Directory.CreateDirectory(dir);

            var missingPaths = new List<string>();
            foreach (var source in sources)
            {
                var dest = Path.Combine(dir, source.RelKey);
                if (File.Exists(source.AbsolutePath)) { CopyFile(source.AbsolutePath, dest); continue; }
                if (Directory.Exists(source.AbsolutePath))
                {
                    CopyDirectory(source.AbsolutePath, dest);
                    continue;
                }
                // Missing path — skip rather than fail the whole backup.
                missingPaths.Add(source.AbsolutePath);
            }

            // The manifest is written last, after every source has been copied into the directory.
            BackupManifest.Build(serverId, game, now, reason, dir).Write(dir);
            var note = missingPaths.Count == 0 ? "Backup created."
                     : $"Backup created ({missingPaths.Count} source path(s) not found and were skipped).";
            return new BackupResult(true, note, id);
        }
        catch (Exception ex)
        {
            return new BackupResult(false, "Backup failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Restores a backup over the given targets (absolute paths). Snapshots the current state
    /// first, and refuses if the server is running or the backup is corrupt.
    /// </summary>
    public BackupResult Restore(string serverId, string backupId, IReadOnlyList<BackupSource> targets, bool serverRunning)
        => Restore(serverId, backupId, targets, () => serverRunning);

    /// <summary>
    /// Restores a backup, under the server's operation lock, re-checked against the <b>live</b>
    /// process state — <paramref name="serverRunning"/> reads it on demand, for the whole
    /// destructive operation, so an instance that starts after this check can't have its files
    /// overwritten out from under it.
    /// </summary>
    public BackupResult Restore(string serverId, string backupId, IReadOnlyList<BackupSource> targets, Func<bool> serverRunning)
    {
        using var _ = _operationLock.Acquire(serverId);
        return RestoreCore(serverId, backupId, targets, serverRunning);
    }

    private BackupResult RestoreCore(string serverId, string backupId, IReadOnlyList<BackupSource> targets, Func<bool> serverRunning)
    {
        // This is read once, after the lock is acquired, so a start that is serialized through the
        // same lock cannot slip in between.
        if (serverRunning()) return new BackupResult(false, "Stop the server before restoring.");

        string backupDir = Path.Combine(_backupsRoot, serverId, backupId);
        if (!Directory.Exists(backupDir)) return new BackupResult(false, "Backup not found.");

        // The catalog is called directly because Verify would try to take the lock already held
        // here.
        var integrity = _catalog.Verify(serverId, backupId);
        if (integrity == BackupIntegrity.Corrupt) return new BackupResult(false, "This backup is corrupt and cannot be restored.");

        // Resolve every target against the backup *before* any destructive work begins:
        // FindInBackup can legitimately refuse an ambiguous match, and that refusal must leave
        // the server's files untouched (no snapshot, nothing deleted).
        List<(BackupSource Target, string? Source)> resolved;
        try
        {
            resolved = targets.Select(t => (t, FindInBackup(backupDir, t))).ToList();
        }
        catch (InvalidOperationException ex)
        {
            return new BackupResult(false, "Restore failed: " + ex.Message);
        }

        // Snapshot current state first.
        BackupResult snapshot;
        try
        {
            // CreateCore is called directly because the lock for this server is already held here.
            // The snapshot copies exactly the paths that are about to be overwritten.
            snapshot = CreateCore(serverId, GameFor(serverId), targets, "pre-restore");
        }
        catch (Exception ex)
        {
            // Anything that fails here aborts before anything destructive — the server's files
            // are still exactly as they were.
            return new BackupResult(false, "Could not snapshot the current state — restore aborted. " + ex.Message);
        }
        // CreateCore turns its own exceptions into Ok = false, so a failed snapshot usually
        // arrives through this check rather than the catch above.
        if (!snapshot.Ok)
            return new BackupResult(false, "Could not snapshot the current state — restore aborted. " + snapshot.Message);

        // BackupId is set whenever Ok is true, which was just checked.
        string snapshotDir = Path.Combine(_backupsRoot, serverId, snapshot.BackupId!);

        // Every source is already resolved, so an ambiguous backup layout aborts here, before
        // anything on the server disk is deleted — not part-way through the loop.
        // Each entry is tracked the moment its deletion has happened (not after the subsequent
        // copy), along with exactly what to paste back from the pre-restore snapshot — so
        // rollback never needs to guess what "the current live state" of a target is.
        var restored = new List<BackupSource>();
        try
        {
            foreach (var (target, source) in resolved)
            {
                // A target the backup does not contain is never deleted or added to the rollback
                // list, so a rollback never touches it.
                if (source is null) continue; // not in this backup — leave as is

                if (File.Exists(target.AbsolutePath)) File.Delete(target.AbsolutePath);
                else if (Directory.Exists(target.AbsolutePath)) Directory.Delete(target.AbsolutePath, true);
                // The target is recorded as soon as it is deleted, before the copy. A copy that
                // fails part-way still gets rolled back, instead of leaving the target missing.
                restored.Add(target);

                CopyPath(source, target.AbsolutePath);
            }

            // A backup with Unverified integrity (no manifest) is still restored, but the message
            // tells the user it was never verified.
            string note = integrity == BackupIntegrity.Unverified
                ? "Restored — this backup predates integrity checks and could not be verified."
                : "Restored successfully.";
            return new BackupResult(true, note, backupId, snapshot.BackupId);
        }
        catch (Exception ex)
        {
            // Each restored target's live state is whatever was copied from the backup — known
            // by construction — so rollback converges on a single snapshot (the pre-restore
            // backup) instead of trying to reconstruct "what the files were a moment ago".
            var rollbackFailures = TryRollback(snapshotDir, restored);
            string rollbackNote = rollbackFailures.Count == 0
                ? " All changes were rolled back to the pre-restore state."
                : " ROLLBACK FAILED for: " + string.Join(", ", rollbackFailures.Select(t => t.RelKey)) +
                  " — live files may be in a mixed state; the pre-restore snapshot is still available for manual recovery.";
            // The snapshot id is returned on failure too, so the caller can recover manually.
            return new BackupResult(false, "Restore failed: " + ex.Message + "." + rollbackNote, PreRestoreSnapshotId: snapshot.BackupId);
        }
    }

    /// <summary>
    /// Puts every already-restored target back to the state captured in the pre-restore
    /// snapshot — a single, coherent point in time, because each restored target's live state
    /// is already known to be whatever that snapshot holds. Best-effort over the set: never
    /// another backup, never a guess at "the previous files" — that concept isn't coherent
    /// across independently-backed-up targets.
    /// </summary>
    private static IReadOnlyList<BackupSource> TryRollback(string snapshotDir, IReadOnlyList<BackupSource> targets)
    {
        var failures = new List<BackupSource>();
        foreach (var target in targets)
        {
            try
            {
                string source = Path.Combine(snapshotDir, target.RelKey);
                // This is checked before anything is deleted. If the snapshot has no entry, the
                // target was missing when the snapshot was taken (CreateCore skips missing paths),
                // so rollback leaves it absent.
                bool hadSource = File.Exists(source) || Directory.Exists(source);

                // Clear whatever is there now (the just-restored content), regardless of type.
                if (File.Exists(target.AbsolutePath)) File.Delete(target.AbsolutePath);
                else if (Directory.Exists(target.AbsolutePath)) Directory.Delete(target.AbsolutePath, true);

                if (hadSource) CopyPath(source, target.AbsolutePath);
            }
            catch
            {
                // One failed target does not stop the others from being rolled back. Every failure
                // is reported.
                failures.Add(target);
            }
        }
        return failures;
    }

    /// <summary>
    /// Verifies a backup's integrity from its manifest, under the server's operation lock — the
    /// check being time-of-check, it must exclude a concurrent restore/delete of the very same
    /// backup id (which could otherwise make file hashing throw mid-verify).
    /// </summary>
    public BackupIntegrity Verify(string serverId, string backupId)
    {
        using var _ = _operationLock.Acquire(serverId);
        return _catalog.Verify(serverId, backupId);
    }

    public BackupResult Delete(string serverId, string backupId)
    {
        using var _ = _operationLock.Acquire(serverId);
        return DeleteCore(serverId, backupId);
    }

    private BackupResult DeleteCore(string serverId, string backupId)
    {
        try
        {
            var all = _catalog.ForServer(serverId);
            if (all.Count == 0) return new BackupResult(false, "No backups exist for this server.");
            // This counts every backup of the server, whichever id was asked for. Deleting is
            // refused while only one exists, even before the id is checked.
            if (all.Count == 1) return new BackupResult(false, "Cannot delete the last remaining backup for this server.");
            string dir = Path.Combine(_backupsRoot, serverId, backupId);
            if (!Directory.Exists(dir)) return new BackupResult(false, "Backup not found.");
            Directory.Delete(dir, recursive: true);
            return new BackupResult(true, "Backup deleted.", backupId);
        }
        catch (Exception ex)
        {
            return new BackupResult(false, "Delete failed: " + ex.Message);
        }
    }

    public int Prune(string serverId, RetentionPolicy policy)
    {
        using var _ = _operationLock.Acquire(serverId);
        return PruneCore(serverId, policy);
    }

    private int PruneCore(string serverId, RetentionPolicy policy)
    {
        var backups = _catalog.ForServer(serverId);
        var toPrune = BackupRetention.ToPrune(backups, policy, _clock.UtcNow);
        int removed = 0;
        foreach (var b in toPrune)
        {
            // A backup that cannot be deleted stays in place. The return value counts only the
            // directories actually removed.
            try { Directory.Delete(b.Path, recursive: true); removed++; } catch { /* skip locked entries */ }
        }
        return removed;
    }

    /// <summary>
    /// The game a server's backups were taken for — read from whichever one still has a
    /// readable manifest. Falls back to "" if none are readable.
    /// </summary>
    private string GameFor(string serverId)
    {
        foreach (var b in _catalog.ForServer(serverId))
        {
            var manifest = BackupManifest.TryRead(b.Path);
            if (manifest is not null) return manifest.Game;
        }
        return "";
    }

    /// <summary>
    /// Two backups created in the same wall-clock second would otherwise compute the same
    /// timestamped Id and collide; suffix -1, -2, … until the directory name is free.
    /// </summary>
    private (string Id, string Dir) UniqueBackupDir(string serverId, string baseId)
    {
        string id = baseId;
        string dir = Path.Combine(_backupsRoot, serverId, id);
        int n = 1;
        // If the timestamp id is taken, this tries base-1, then base-2, and so on until a name is
        // free.
        while (Directory.Exists(dir))
        {
            id = $"{baseId}-{n}";
            dir = Path.Combine(_backupsRoot, serverId, id);
            n++;
        }
        return (id, dir);
    }

    /// <summary>
    /// Trailing separators are trimmed so that a directory path ending in a slash still gives its
    /// last segment instead of an empty name.
    /// </summary>
    private static string LeafName(string path) => Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

    /// <summary>
    /// Locates a restore target inside a backup. The exact recorded <c>RelKey</c> is always
    /// preferred. Failing that, falls back to the leaf entry name, searching the backup
    /// recursively. Throws rather than guessing if the leaf name matches more than one entry,
    /// so the wrong file or folder is never silently restored.
    /// </summary>
    private static string? FindInBackup(string backupDir, BackupSource target)
    {
        // The recorded RelKey wins outright. The leaf-name search below runs only when that exact
        // path is absent.
        var exact = Path.Combine(backupDir, target.RelKey);
        if (File.Exists(exact) || Directory.Exists(exact)) return exact;

        string leaf = LeafName(target.AbsolutePath);
        var matches = new List<string>();
        foreach (var file in Directory.EnumerateFiles(backupDir, "*", SearchOption.AllDirectories))
            if (string.Equals(Path.GetFileName(file), leaf, StringComparison.OrdinalIgnoreCase))
                matches.Add(file);
        foreach (var dir in Directory.EnumerateDirectories(backupDir, "*", SearchOption.AllDirectories))
            if (string.Equals(Path.GetFileName(dir), leaf, StringComparison.OrdinalIgnoreCase))
                matches.Add(dir);

        // This exception is caught in RestoreCore as InvalidOperationException, before any
        // snapshot or delete has happened.
        if (matches.Count > 1)
            throw new InvalidOperationException(
                $"Backup layout is ambiguous for '{leaf}' ({matches.Count} matching entries found) — " +
                $"refusing to guess which one is '{target.AbsolutePath}'.");
        // Having no match is not an error. The target is then left as it is.
        if (matches.Count == 0) return null;
        return matches[0];
    }

    private static void CopyPath(string src, string dst)
    {
        if (File.Exists(src)) { CopyFile(src, dst); return; }
        if (Directory.Exists(src)) CopyDirectory(src, dst);
    }

    private static void CopyFile(string src, string dst)
    {
        // Missing parent folders are created, so a file can be placed at any depth.
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        File.Copy(src, dst, overwrite: true);
    }

    private static void CopyDirectory(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        // Only files are copied, so empty subdirectories in the source are not recreated. Existing
        // files at the destination are overwritten and other files there are left alone.
        foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(src, file);
            var target = Path.Combine(dst, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }
}
