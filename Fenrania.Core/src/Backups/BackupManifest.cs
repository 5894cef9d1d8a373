using System.Security.Cryptography;
using System.Text.Json;
using Fenrania.Core.Json;

namespace Fenrania.Core.Backups;

/// <summary>
/// The record written into a backup folder after its files are copied: who and why, plus each file's
/// size and SHA-256, so a later verify can tell whether the copy is still intact.
/// </summary>
public sealed record BackupManifest(
    string ServerId,
    string Game,
    DateTime CreatedUtc,
    string Reason,
    long TotalBytes,
    IReadOnlyList<BackupFileEntry> Files)
{
    /// <summary>Kept at the backup's root; never listed among its own files.</summary>
    private const string FileName = "backup-manifest.json";

    /// <summary>Hashes every file now under <paramref name="dir"/> (except the manifest itself).</summary>
    public static BackupManifest Build(string serverId, string game, DateTime createdUtc, string reason, string dir)
    {
        var manifestPath = Path.Combine(dir, FileName);
        var files = new List<BackupFileEntry>();
        foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            if (file == manifestPath) continue;
            using var stream = File.OpenRead(file);
            // Forward slashes, so a manifest compares equal whichever OS wrote it.
            var rel = Path.GetRelativePath(dir, file).Replace('\\', '/');
            files.Add(new BackupFileEntry(rel, stream.Length, Convert.ToHexString(SHA256.HashData(stream))));
        }
        return new BackupManifest(serverId, game, createdUtc, reason, files.Sum(f => f.Bytes), files);
    }

    public void Write(string dir) =>
        File.WriteAllText(Path.Combine(dir, FileName), JsonSerializer.Serialize(this, JsonDefaults.Options));

    /// <summary>The manifest in <paramref name="dir"/>, or null when it is missing or unreadable (older backups have none).</summary>
    public static BackupManifest? TryRead(string dir)
    {
        try
        {
            var path = Path.Combine(dir, FileName);
            return File.Exists(path) ? JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(path), JsonDefaults.Options) : null;
        }
        catch
        {
            return null;
        }
    }
}
