using System.Text.Json;
using Fenrania.Core.Json;
using Fenrania.Core.Storage;

namespace Fenrania.Core.Account;

/// <summary>
/// Persists <see cref="OverLimitState"/> to <c>overlimit.json</c> so the over-limit
/// state survives process restarts.
/// <para>
/// A missing or corrupt file loads as <see cref="OverLimitState.Inactive"/>,
/// never as an exception. A write that fails is simply lost.
/// </para>
/// </summary>
public sealed class OverLimitStore
{
    private readonly string _dir;
    private readonly string _path;
    private readonly object _gate = new();

    public OverLimitStore(string dataDir)
    {
        _dir = dataDir;
        _path = Path.Combine(dataDir, "overlimit.json");
    }

    /// <summary>Loads persisted state; any problem returns <see cref="OverLimitState.Inactive"/>.</summary>
    public OverLimitState Load()
    {
        // Locking per instance only serialises callers sharing this object; two stores on the same
        // directory are not coordinated.
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path))
                    return OverLimitState.Inactive;
                // A JSON literal null deserialises to null, hence the fallback alongside the
                // missing-file check.
                return JsonSerializer.Deserialize<OverLimitState>(File.ReadAllText(_path), JsonDefaults.Options)
                       ?? OverLimitState.Inactive;
            }
            catch
            {
                return OverLimitState.Inactive;
            }
        }
    }

    public void Save(OverLimitState state)
    {
        lock (_gate)
        {
            try
            {
                // The data directory may not exist on first run; creating it first keeps the write
                // from failing.
                Directory.CreateDirectory(_dir);
                // AtomicFile is used so a crash mid-write leaves the previous state rather than a
                // truncated file that would load as Inactive.
                AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(state, JsonDefaults.Options));
            }
            catch
            {
                // Best effort.
            }
        }
    }
}
