namespace Fenrania.Core.Scheduling;

using System.Text.Json;
using Fenrania.Core.App;
using Fenrania.Core.Json;

/// <summary>
/// Persists scheduled tasks to <c>schedules.json</c> (atomic temp + rename), serialized by a lock so the scheduler's
/// post-run bookkeeping and the UI never interleave. Stored in UTC; missed-window recovery ("run now if the machine
/// slept") lives in <see cref="ScheduleCalculator"/> and is applied by the scheduler.
/// </summary>
public sealed partial class ScheduleStore
{
    private readonly string _path;
    /// <summary>
    /// Every read-modify-write holds this lock, so concurrent updates cannot lose each other's
    /// changes.
    /// </summary>
    private readonly object _gate = new();

    public ScheduleStore(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        _path = Path.Combine(dataDir, "schedules.json");
    }

    public IReadOnlyList<ScheduledTask> All()
    {
        lock (_gate)
        {
            return Load();
        }
    }

    public IReadOnlyList<ScheduledTask> ForServer(string serverId) =>
        All().Where(t => t.ServerId == serverId).ToList();

    public ScheduledTask Add(ScheduledTask task)
    {
        Validate(task);
        // A blank id gets a new GUID with no dashes. The record is copied with "with", so the
        // caller's instance is not changed.
        var toAdd = string.IsNullOrWhiteSpace(task.Id) ? task with { Id = Guid.NewGuid().ToString("N") } : task;
        lock (_gate)
        {
            var all = Load(forWrite: true);
            all.Add(toAdd);
            Save(all);
        }
        return toAdd;
    }

    public void Update(ScheduledTask task)
    {
        Validate(task);
        lock (_gate)
        {
            var all = Load(forWrite: true);
            var i = all.FindIndex(t => t.Id == task.Id);
            // An unknown id is ignored and the file is not rewritten.
            if (i < 0)
            {
                return;
            }
            all[i] = task;
            Save(all);
        }
    }

    public void Delete(string taskId)
    {
        lock (_gate)
        {
            var all = Load(forWrite: true);
            all.RemoveAll(t => t.Id == taskId);
            Save(all);
        }
    }

    /// <summary>Records the last run outcome so missed-window detection and the UI's last-result line stay current.</summary>
    public void RecordRun(string taskId, DateTime whenUtc, string result)
    {
        lock (_gate)
        {
            var all = Load(forWrite: true);
            var i = all.FindIndex(t => t.Id == taskId);
            if (i < 0)
            {
                return;
            }
            // Replaces the record with a copy, so other fields set by the UI survive.
            all[i] = all[i] with { LastRunUtc = whenUtc, LastResult = result };
            Save(all);
        }
    }

    /// <summary>A read or parse failure gives an empty list to readers, but throws for a write
    /// (<paramref name="forWrite"/>), so the stored tasks are never saved over with nothing.</summary>
    private List<ScheduledTask> Load(bool forWrite = false)
    {
        try
        {
            if (!File.Exists(_path))
            {
                return [];
            }
            // A missing file or a JSON null gives an empty list.
            return JsonSerializer.Deserialize<List<ScheduledTask>>(File.ReadAllText(_path), JsonDefaults.Options) ?? [];
        }
        catch when (!forWrite)
        {
            return [];
        }
    }

    private void Save(List<ScheduledTask> all)
    {
        // The write goes to a sibling temp file and is then renamed over, so readers see either
        // the old file or the new one, never half of one.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all, JsonDefaults.Options));
        File.Move(tmp, _path, overwrite: true);
    }
}
