namespace Fenrania.Core.Backups;

/// <summary>A path to back up or restore: the live <paramref name="AbsolutePath"/> and its key inside a backup.</summary>
public sealed record BackupSource(string AbsolutePath, string RelKey);

/// <summary>Outcome of a create, restore or delete; a restore also names the snapshot taken before it.</summary>
public sealed record BackupResult(bool Ok, string Message, string? BackupId = null, string? PreRestoreSnapshotId = null);

/// <summary>One backup folder as listed for a server.</summary>
public sealed record BackupInfo(
    string Id,
    string Path,
    DateTime CreatedUtc,
    long TotalBytes,
    int FileCount,
    string Reason,
    bool HasManifest,
    BackupIntegrity Integrity);

/// <summary>What the last verification of a backup found; Unverified when never checked or without a manifest.</summary>
public enum BackupIntegrity
{
    Unverified,
    Good,
    Corrupt,
}

/// <summary>How many backups to keep: the last <paramref name="KeepLast"/> and those younger than <paramref name="KeepDays"/>.</summary>
public sealed record RetentionPolicy(int KeepLast, int KeepDays, bool Enabled);

/// <summary>One file of a backup as recorded in its manifest.</summary>
public sealed record BackupFileEntry(string RelativePath, long Bytes, string Sha256);
