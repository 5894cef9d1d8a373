/*
 * Records the time of the latest create, change or rename of a file whose extension is in
 * ConfigFileConventions.ConfigExts, anywhere under the given directories. Start creates one
 * FileSystemWatcher per usable directory. Every handler writes the current UTC ticks into one
 * shared field, and LastEventUtc reads that field. Stop disables and disposes the watchers. Only
 * the latest time is kept, not which file changed or which kind of event it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Fenrania.Core.Config;

namespace Fenrania.Core.Install;

/// <summary>
/// Config dosyalarındaki Created/Changed/Renamed olaylarını dinler.
/// </summary>
public sealed class FileSystemConfigEvents : IConfigEventSource
{
    /// <summary>
    /// Extension lookups ignore letter case, so a file ending in an upper-case extension still
    /// counts.
    /// </summary>
    private static readonly HashSet<string> Exts =
        new(ConfigFileConventions.ConfigExts, StringComparer.OrdinalIgnoreCase);

    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// UTC ticks of the latest matching event, where 0 means none yet. Watcher callbacks run on
    /// other threads, so reads and writes go through Volatile.
    /// </summary>
    private long _lastTicks;

    public DateTime? LastEventUtc
    {
        get
        {
            var ticks = Volatile.Read(ref _lastTicks);
            return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    public void Start(IReadOnlyList<string> watchDirs)
    {
        foreach (var dir in watchDirs)
        {
            // Blank or missing directories are skipped without an error, and the catch below also
            // drops any directory whose watcher fails to start.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
            try
            {
                var watcher = new FileSystemWatcher(dir)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    InternalBufferSize = 65536
                };
                FileSystemEventHandler onChange = (_, e) =>
                {
                    if (Exts.Contains(Path.GetExtension(e.FullPath)))
                        Volatile.Write(ref _lastTicks, DateTime.UtcNow.Ticks);
                };
                watcher.Created += onChange;
                watcher.Changed += onChange;
                watcher.Renamed += (_, e) =>
                {
                    // The check uses the new path, so renaming a config file to a non-config
                    // extension is not recorded.
                    if (Exts.Contains(Path.GetExtension(e.FullPath)))
                        Volatile.Write(ref _lastTicks, DateTime.UtcNow.Ticks);
                };
                // Hata (ör. buffer taşması) sonrası izlemeyi yeniden başlat.
                watcher.Error += (_, _) =>
                {
                    try { watcher.EnableRaisingEvents = false; watcher.EnableRaisingEvents = true; } catch { }
                };
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch { }
        }
    }

    public void Stop()
    {
        foreach (var watcher in _watchers)
        {
            try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { }
        }
        // Clearing the list leaves nothing for a second Stop to dispose.
        _watchers.Clear();
    }
}
