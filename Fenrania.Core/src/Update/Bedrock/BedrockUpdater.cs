/*
 * Updates a Bedrock dedicated server in place from a release source. When the source's version
 * differs from the entry's stored version, the config files and worlds folder are copied to a new
 * temp folder, the new zip is downloaded there and extracted over the install, and the copies are
 * put back. The overload that takes a callback only wraps the plain Update with status lines.
 * Failures return an unsuccessful outcome instead of throwing.
 */
namespace Fenrania.Core.Update.Bedrock;

using System.IO;
using Fenrania.Core.Models;
using Fenrania.Core.Steam;

public class BedrockUpdater : IServerUpdater
{
    /// <summary>
    /// Only these files, if present, and the worlds folder survive an update; every other file in
    /// the install takes the release's version.
    /// </summary>
    private static readonly string[] PreservedFiles =
        { "server.properties", "permissions.json", "allowlist.json", "whitelist.json" };
    private const string WorldsDir = "worlds";

    private readonly IBedrockSource _source;

    public BedrockUpdater(IBedrockSource source) { _source = source; }

    public ServerKind Kind => ServerKind.Bedrock;

    public UpdateOutcome Update(ServerEntry entry, Action<string>? onOutputLine)
    {
        onOutputLine?.Invoke("Current version: " + (entry.LastKnownBuildId ?? "unknown"));
        onOutputLine?.Invoke("Fetching latest Bedrock release from Mojang…");
        UpdateOutcome outcome = Update(entry);
        onOutputLine?.Invoke(outcome.Message);
        return outcome;
    }

    /// <summary>
    /// Each of these three members asks the source afresh, and the comparison is plain string
    /// equality, so a null stored version always reports an update.
    /// </summary>
    public bool UpdateAvailable(ServerEntry entry) => _source.GetLatest().Version != entry.LastKnownBuildId;

    public string? LatestVersion(ServerEntry entry) => _source.GetLatest().Version;

    public RemoteAppInfo FetchRemote(ServerEntry entry) => new(_source.GetLatest().Version, null);

    public UpdateOutcome Update(ServerEntry entry)
    {
        BedrockRelease latest = _source.GetLatest();
        // An unchanged version returns success without touching disk.
        if (latest.Version == entry.LastKnownBuildId)
            return new UpdateOutcome(true, "Already up to date", latest.Version);

        string install = entry.InstallPath;
        // A new GUID-named folder per run keeps each run's backup and download apart.
        string work = Path.Combine(Path.GetTempPath(), "gsbedrock_" + Guid.NewGuid().ToString("N"));
        string backup = Path.Combine(work, "backup");
        // restored gates the cleanup in finally; backedUp tells the catch whether there is a
        // complete backup to restore from.
        bool restored = false, backedUp = false;
        try
        {
            Directory.CreateDirectory(backup);
            BackUp(install, backup);
            backedUp = true;

            string zip = Path.Combine(work, "bedrock-server.zip");
            _source.Download(latest, zip);
            // overwriteFiles replaces any existing file, including the preserved config, which is
            // why the restore step follows.
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, install, overwriteFiles: true);

            Restore(backup, install);   // put config + world back over the freshly extracted defaults
            restored = true;
            return new UpdateOutcome(true, "Updated to " + latest.Version, latest.Version);
        }
        catch (Exception ex)
        {
            string tail;
            // A backup that failed partway must not replace the live worlds: nothing has touched
            // the install yet, so the partial copy is only dropped. Restore is retried after any
            // later failure, including partial extraction; if that also fails the backup path
            // goes into the message.
            if (!backedUp) { restored = true; tail = "your existing config and world were left untouched"; }
            else try { Restore(backup, install); restored = true; tail = "your existing config and world were restored"; }
            catch (Exception restoreEx) { tail = $"could NOT auto-restore config/world; a backup is preserved at '{backup}' ({restoreEx.Message})"; }
            // The version is null on failure. When the restore also fails, restored stays false,
            // so finally leaves the temp folder, and the backup in it, on disk.
            return new UpdateOutcome(false, $"Bedrock update failed ({ex.Message}); {tail}.", null);
        }
        finally { if (restored) { try { Directory.Delete(work, recursive: true); } catch { } } }
    }

    private static void BackUp(string install, string backup)
    {
        foreach (string f in PreservedFiles)
        {
            string src = Path.Combine(install, f);
            if (File.Exists(src)) File.Copy(src, Path.Combine(backup, f), overwrite: true);
        }
        string srcWorlds = Path.Combine(install, WorldsDir);
        if (Directory.Exists(srcWorlds)) CopyDirectory(srcWorlds, Path.Combine(backup, WorldsDir));
    }

    /// <summary>
    /// Worlds are replaced as a whole: the extracted worlds folder is deleted first, so none of its
    /// files mix with the backed-up worlds.
    /// </summary>
    private static void Restore(string backup, string install)
    {
        foreach (string f in PreservedFiles)
        {
            string src = Path.Combine(backup, f);
            if (File.Exists(src)) File.Copy(src, Path.Combine(install, f), overwrite: true);
        }
        string srcWorlds = Path.Combine(backup, WorldsDir);
        if (Directory.Exists(srcWorlds))
        {
            string dst = Path.Combine(install, WorldsDir);
            if (Directory.Exists(dst)) Directory.Delete(dst, recursive: true);
            CopyDirectory(srcWorlds, dst);
        }
    }

    /// <summary>
    /// Folders are created before files so that empty subfolders survive, and each path keeps its
    /// place relative to the source root.
    /// </summary>
    private static void CopyDirectory(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (string d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(dest, Path.GetRelativePath(src, d)));
        foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(dest, Path.GetRelativePath(src, f)), overwrite: true);
    }
}
