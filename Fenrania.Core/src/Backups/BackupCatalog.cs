/*
 * Lists a server's backups from its folder under the root, newest first. Each backup is described
 * from its manifest when one can be read, or else from the files on disk. Verify rebuilds a
 * manifest from the folder's current files and compares paths and hashes with the stored one. It
 * caches Good, Corrupt or Unverified in a concurrent dictionary keyed by server and backup id.
 * Listing only reads that cache, so a manifested backup shows Unverified until Verify has run for
 * it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Fenrania.Core.Json;

namespace Fenrania.Core.Backups;

public sealed class BackupCatalog
{
    private readonly string _backupsRoot;
    public string BackupsRoot => _backupsRoot;

    /// <summary>
    /// Verification is too expensive to repeat on every render, so it's cached per backup and
    /// only redone explicitly via <see cref="Verify"/>.
    /// </summary>
    private readonly ConcurrentDictionary<(string ServerId, string BackupId), BackupIntegrity> _verified = new();

    public BackupCatalog(string backupsRoot)
    {
        _backupsRoot = backupsRoot;
    }

    /// <summary>
    /// Any failure while reading the server folder yields an empty list instead of an exception.
    /// Subfolders whose description fails are silently skipped.
    /// </summary>
    public IReadOnlyList<BackupInfo> ForServer(string serverId)
    {
        try
        {
            var serverRoot = Path.Combine(_backupsRoot, serverId);
            if (!Directory.Exists(serverRoot))
                return Array.Empty<BackupInfo>();

            var backups = new List<BackupInfo>();
            foreach (var dir in Directory.GetDirectories(serverRoot))
            {
                var info = Describe(serverId, dir);
                if (info is not null)
                    backups.Add(info);
            }

            return backups.OrderByDescending(b => b.CreatedUtc).ToList();
        }
        catch
        {
            return Array.Empty<BackupInfo>();
        }
    }

    private BackupInfo? Describe(string serverId, string backupDir)
    {
        try
        {
            var id = Path.GetFileName(backupDir);
            var manifest = BackupManifest.TryRead(backupDir);

            // The key uses the folder name, which is the same key Verify writes, so only an
            // earlier Verify call can give anything but Unverified.
            var integrity = _verified.TryGetValue((serverId, id), out var cached)
                ? cached
                : BackupIntegrity.Unverified;

            if (manifest is not null)
                return new BackupInfo(
                    id,
                    backupDir,
                    manifest.CreatedUtc,
                    manifest.TotalBytes,
                    manifest.Files.Count,
                    manifest.Reason,
                    HasManifest: true,
                    integrity);

            // No manifest: fall back to what's on disk and leave the reason unknown — never label
            // a pre-manifest backup as manual/auto after the fact.
            var files = Directory.GetFiles(backupDir, "*", SearchOption.AllDirectories);
            var totalBytes = files.Sum(f => new FileInfo(f).Length);

            // A folder name in the yyyy-MM-dd_HH-mm-ss form is read as UTC. Any other name falls
            // back to the directory's creation time.
            var createdUtc = ParseFolderTimestamp(id) ?? Directory.GetCreationTimeUtc(backupDir);

            return new BackupInfo(
                id,
                backupDir,
                createdUtc,
                totalBytes,
                files.Length,
                Reason: "unknown",
                HasManifest: false,
                BackupIntegrity.Unverified);
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? ParseFolderTimestamp(string id)
    {
        if (DateTime.TryParseExact(
            id, "yyyy-MM-dd_HH-mm-ss", null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
            return dt;
        return null;
    }

    /// <summary>
    /// A missing manifest leaves nothing to compare, so the result is Unverified. Any exception
    /// while reading or hashing counts as Corrupt. Every outcome is cached, replacing any earlier
    /// entry.
    /// </summary>
    public BackupIntegrity Verify(string serverId, string backupId)
    {
        BackupIntegrity result;
        try
        {
            var dir = Path.Combine(_backupsRoot, serverId, backupId);
            var manifest = BackupManifest.TryRead(dir);
            if (manifest is null)
            {
                result = BackupIntegrity.Unverified;
            }
            else
            {
                // Build is given the stored manifest's own fields plus the folder, and only its
                // Files list is compared.
                var current = BackupManifest.Build(manifest.ServerId, manifest.Game, manifest.CreatedUtc, manifest.Reason, dir);
                result = FilesMatch(manifest.Files, current.Files) ? BackupIntegrity.Good : BackupIntegrity.Corrupt;
            }
        }
        catch
        {
            result = BackupIntegrity.Corrupt;
        }

        _verified[(serverId, backupId)] = result;
        return result;
    }

    /// <summary>
    /// Counts must match first. Then each expected path must exist with an ordinal-equal hash. For
    /// example, three files with one renamed fails on the lookup. Duplicate paths in actual make
    /// ToDictionary throw, which Verify records as Corrupt.
    /// </summary>
    private static bool FilesMatch(IReadOnlyList<BackupFileEntry> expected, IReadOnlyList<BackupFileEntry> actual)
    {
        if (expected.Count != actual.Count)
            return false;

        var lookup = actual.ToDictionary(f => f.RelativePath, f => f.Sha256, StringComparer.Ordinal);
        foreach (var entry in expected)
        {
            if (!lookup.TryGetValue(entry.RelativePath, out var hash))
                return false;
            if (!string.Equals(hash, entry.Sha256, StringComparison.Ordinal))
                return false;
        }

        return true;
    }

    /// <summary>
    /// This relies only on cached integrity, so it returns null until some backup of this server
    /// has been verified as Good.
    /// </summary>
    public BackupInfo? LastGood(string serverId) =>
        ForServer(serverId)
            .Where(b => b.Integrity == BackupIntegrity.Good)
            .OrderByDescending(b => b.CreatedUtc)
            .FirstOrDefault();
}
