/*
 * Stores one JSON file per server id in a profiles folder. Save writes to a uniquely named temp
 * file and then moves it over the target, so the target is replaced in one step rather than
 * written in place. Only the write and move run under the lock. Load and Delete swallow errors.
 */
using System.Text.Json;
using System.Linq;
using Fenrania.Core.Json;

namespace Fenrania.Core.Install;

/// <summary>Persists <see cref="InstallProfile"/>s at <c>&lt;dataDir&gt;/profiles/&lt;serverId&gt;.json</c> with atomic writes.</summary>
public class InstallProfileStore
{
    private readonly string _dir;
    /// <summary>
    /// Serializes Save calls on this instance. Load and Delete do not take it.
    /// </summary>
    private readonly object _gate = new();

    public InstallProfileStore(string dataDir)
    {
        _dir = Path.Combine(dataDir, "profiles");
        Directory.CreateDirectory(_dir);
    }

    /// <summary>
    /// Ids that differ only in replaced characters share a file. For example, "a.b" and "a_b" both
    /// map to a_b.json.
    /// </summary>
    private string PathFor(string id) => Path.Combine(_dir, Sanitize(id) + ".json");

    public void Save(InstallProfile profile)
    {
        var path = PathFor(profile.ServerId);
        var json = JsonSerializer.Serialize(profile, JsonDefaults.Options);

        lock (_gate)
        {
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, json);
            try
            {
                // A move that fails with IOException is retried five times, 15 ms apart. A sixth
                // failure propagates.
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        File.Move(tmp, path, overwrite: true);
                        return;
                    }
                    catch (IOException) when (attempt < 5)
                    {
                        Thread.Sleep(15);
                    }
                }
            }
            catch
            {
                // Removes the temp file before rethrowing, so failed saves leave no .tmp behind.
                try { File.Delete(tmp); } catch { /* best effort */ }
                throw;
            }
        }
    }

    public InstallProfile? Load(string id)
    {
        var path = PathFor(id);
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<InstallProfile>(File.ReadAllText(path), JsonDefaults.Options);
        }
        catch
        {
            // A corrupt or unreadable file is treated the same as a missing one.
            return null;
        }
    }

    public void Delete(string id)
    {
        try
        {
            var path = PathFor(id);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* ignore */ }
    }

    private static string Sanitize(string id) => new(id.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());
}
