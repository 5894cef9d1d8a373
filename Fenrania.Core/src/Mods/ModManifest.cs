/*
 * Keeps one JSON manifest per server id in a mods folder under the data directory, holding the
 * installed add-ons and an optional mods directory. Mutators take the shared lock, load the whole
 * envelope through ReadEnvelope, edit it in memory and save it with Write. Reads accept either a
 * bare array of mods or the envelope object, while writes always produce the envelope.
 * CopyForNewInstance clones a manifest to another id, rebasing stored paths onto the new install
 * root.
 */
using System.Text.Json;
using Fenrania.Core.Json;

namespace Fenrania.Core.Mods;

public sealed class ModManifest
{
    private readonly string _dir;
    private readonly object _gate = new();

    public ModManifest(string dataDir) => _dir = Path.Combine(dataDir, "mods");

    /// <summary>
    /// Invalid file-name characters become underscores, so an id a/b is stored as a_b.json rather
    /// than in a subfolder.
    /// </summary>
    private string PathFor(string serverId) => Path.Combine(_dir, Sanitize(serverId) + ".json");

    private static string Sanitize(string id) =>
        new(id.Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0 ? c : '_').ToArray());

    public IReadOnlyList<InstalledMod> Read(string serverId) => ReadEnvelope(serverId).Mods;

    public string? ReadModsDir(string serverId) => ReadEnvelope(serverId).ModsDir;

    public void SetModsDir(string serverId, string? dir)
    {
        lock (_gate)
        {
            var (_, mods) = ReadEnvelope(serverId);
            Write(serverId, dir, mods);
        }
    }

    /// <summary>
    /// Matching is on FullName, exact and case-sensitive; the replacement is appended, so an
    /// updated mod moves to the end of the list.
    /// </summary>
    public void Upsert(string serverId, InstalledMod mod)
    {
        lock (_gate)
        {
            var (modsDir, mods) = ReadEnvelope(serverId);
            mods.RemoveAll(m => m.FullName == mod.FullName);
            mods.Add(mod);
            Write(serverId, modsDir, mods);
        }
    }

    /// <summary>
    /// The file is rewritten even when no entry matched.
    /// </summary>
    public void Remove(string serverId, string fullName)
    {
        lock (_gate)
        {
            var (modsDir, mods) = ReadEnvelope(serverId);
            mods.RemoveAll(m => m.FullName == fullName);
            Write(serverId, modsDir, mods);
        }
    }

    public void SetEnabled(string serverId, string fullName, bool enabled)
    {
        lock (_gate)
        {
            var (modsDir, mods) = ReadEnvelope(serverId);
            var i = mods.FindIndex(m => m.FullName == fullName);
            // An unknown name leaves the file untouched, and a matched entry keeps its position.
            if (i < 0) return;
            mods[i] = mods[i] with { Enabled = enabled };
            Write(serverId, modsDir, mods);
        }
    }

    public void CopyForNewInstance(string sourceId, string newId, string? oldInstallRoot, string? newInstallRoot)
    {
        lock (_gate)
        {
            // Nothing is written if the source has no file or holds neither mods nor a mods
            // directory, and any error is swallowed, so the caller never sees a failure here.
            try
            {
                if (!File.Exists(PathFor(sourceId))) return;
                var (srcDir, srcList) = ReadEnvelope(sourceId);
                if (srcList.Count == 0 && srcDir == null) return;
                var mods = srcList.Select(m => m with { InstallBaseDir = Rebase(m.InstallBaseDir, oldInstallRoot, newInstallRoot) }).ToList();
                Write(newId, Rebase(srcDir, oldInstallRoot, newInstallRoot), mods);
            }
            catch { }
        }
    }

    /// <summary>
    /// Moves a path from under oldRoot to the same relative place under newRoot. For example,
    /// /srv/a/plugins with roots /srv/a and /b gives /b/plugins, and /srv/a itself gives /b. Empty
    /// arguments, unresolvable paths and paths outside oldRoot come back unchanged.
    /// </summary>
    public static string? Rebase(string? path, string? oldRoot, string? newRoot)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(oldRoot) || string.IsNullOrEmpty(newRoot)) return path;
        string full, oldFull;
        try { full = Path.GetFullPath(path); oldFull = Path.GetFullPath(oldRoot); }
        catch { return path; }
        if (!full.StartsWith(oldFull, StringComparison.OrdinalIgnoreCase)) return path;
        // Rejects a match that ends mid-name: /srv/ab starts with /srv/a, but the next character
        // is not a separator.
        if (full.Length > oldFull.Length && !Path.EndsInDirectorySeparator(oldFull) &&
            full[oldFull.Length] != Path.DirectorySeparatorChar && full[oldFull.Length] != Path.AltDirectorySeparatorChar)
            return path;
        var rel = full[oldFull.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return rel.Length == 0 ? newRoot : Path.Combine(newRoot, rel);
    }

    private (string? ModsDir, List<InstalledMod> Mods) ReadEnvelope(string serverId)
    {
        // Re-entered from inside mutators on the same thread; Monitor locks are reentrant, so this
        // does not deadlock. Only a missing file is an empty manifest: a read or parse error
        // throws, so a mutator never writes an empty list over add-ons it couldn't read.
        lock (_gate)
        {
            var path = PathFor(serverId);
            if (!File.Exists(path)) return (null, new List<InstalledMod>());
            return ParseEnvelope(File.ReadAllText(path));
        }
    }

    private static (string? ModsDir, List<InstalledMod> Mods) ParseEnvelope(string json)
    {
        var trimmed = json.AsSpan().TrimStart();
        // A leading [ marks a plain list with no mods directory, and a JSON null in either shape
        // yields an empty list.
        if (trimmed.Length > 0 && trimmed[0] == '[')
        {
            var mods = JsonSerializer.Deserialize<List<InstalledMod>>(json, JsonDefaults.Options);
            return (null, mods ?? new List<InstalledMod>());
        }
        var env = JsonSerializer.Deserialize<ManifestEnvelope>(json, JsonDefaults.Options);
        return (env?.ModsDir, env?.Mods ?? new List<InstalledMod>());
    }

    private void Write(string serverId, string? modsDir, List<InstalledMod> mods)
    {
        Directory.CreateDirectory(_dir);
        var path = PathFor(serverId);
        // Writing to a .tmp file and moving it over the target means readers see either the old or
        // the new content, not a half-written file.
        var tmp = path + ".tmp";
        var env = new ManifestEnvelope(modsDir, mods);
        File.WriteAllText(tmp, JsonSerializer.Serialize(env, JsonDefaults.Options));
        File.Move(tmp, path, overwrite: true);
    }

    private record ManifestEnvelope(string? ModsDir, List<InstalledMod> Mods);
}
