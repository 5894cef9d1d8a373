/*
 * Keeps a newest-first download ledger in <dataDir>/mods/downloads.json, stored as a JSON object
 * with an Entries array. Every read and write on one instance takes _gate, so Append's
 * read-insert-trim-write cycle is not interleaved with another call on the same object. Writes go
 * to a .tmp file that is then moved over the real file. A failed write therefore leaves the
 * previous file in place. All I/O and JSON errors are swallowed, and a missing or unparsable file
 * reads as an empty list.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Fenrania.Core.Json;

namespace Fenrania.Core.Mods;

/// <summary>Persistent, kind-agnostic ledger of downloaded mod files (mods/downloads.json). New
/// entries are prepended; the list is capped at 100 entries.</summary>
public sealed class ModDownloadHistory
{
    private const int Cap = 100;

    private readonly string _dir;
    private readonly string _path;
    private readonly object _gate = new();

    public ModDownloadHistory(string dataDir)
    {
        _dir = Path.Combine(dataDir, "mods");
        _path = Path.Combine(_dir, "downloads.json");
    }

    /// <summary>Newest first.</summary>
    public IReadOnlyList<ModDownloadHistoryEntry> Read()
    {
        lock (_gate)
            return ReadUnlocked();
    }

    private List<ModDownloadHistoryEntry> ReadUnlocked()
    {
        try
        {
            if (!File.Exists(_path)) return new List<ModDownloadHistoryEntry>();
            // A JSON null or a missing Entries property also falls back to an empty list.
            return JsonSerializer.Deserialize<Envelope>(File.ReadAllText(_path), JsonDefaults.Options)?.Entries
                   ?? new List<ModDownloadHistoryEntry>();
        }
        catch
        {
            return new List<ModDownloadHistoryEntry>();
        }
    }

    public void Append(ModDownloadHistoryEntry entry)
    {
        lock (_gate)
        {
            try
            {
                var entries = ReadUnlocked();
                entries.Insert(0, entry);
                // Trims the oldest tail: with 100 stored entries, inserting one gives 101, and
                // RemoveRange(100, 1) drops the last.
                if (entries.Count > Cap) entries.RemoveRange(Cap, entries.Count - Cap);
                Directory.CreateDirectory(_dir);
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(new Envelope(entries), JsonDefaults.Options));
                File.Move(tmp, _path, overwrite: true);
            }
            catch
            {
                // The ledger is cosmetic; losing an entry is fine.
            }
        }
    }

    /// <summary>
    /// Writes an empty Entries array rather than deleting the file, using the same tmp-then-move
    /// sequence as Append.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(new Envelope(new List<ModDownloadHistoryEntry>()), JsonDefaults.Options));
                File.Move(tmp, _path, overwrite: true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Defines the on-disk JSON shape: one object wrapping the entry list.
    /// </summary>
    private sealed record Envelope(List<ModDownloadHistoryEntry> Entries);
}
