/*
 * Keeps server entries and app settings as two JSON files in one data folder. Each file is written
 * to a temp file and then moved over the real one. Load, Save, Upsert and Remove share one lock.
 * Upsert and Remove call Load and Save inside it, which works because a C# lock re-enters on the
 * same thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Fenrania.Core.Json;
using Fenrania.Core.Models;

namespace Fenrania.Core.Storage
{
    public class ServerStore
    {
        private readonly string _serversPath;
        private readonly string _settingsPath;
        private readonly object _gate = new();

        /// <summary>
        /// The folder is created up front so that later temp-file writes have somewhere to go.
        /// </summary>
        public ServerStore(string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            _serversPath = Path.Combine(dataDir, "servers.json");
            _settingsPath = Path.Combine(dataDir, "settings.json");
        }

        public static string DefaultDataDir()
        {
            // A non-blank FENRANIA_DATA overrides the per-user default location.
            string? env = Environment.GetEnvironmentVariable("FENRANIA_DATA");
            if (!string.IsNullOrWhiteSpace(env)) return env;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenrania");
        }

        public StoreData Load()
        {
            lock (_gate)
            {
                // A missing file, or JSON that is literally null, gives an empty list. Settings
                // fall back to defaults the same way.
                List<ServerEntry> servers = ReadJson<List<ServerEntry>>(_serversPath) ?? new List<ServerEntry>();
                AppSettings settings = ReadJson<AppSettings>(_settingsPath) ?? new AppSettings();
                return new StoreData { Servers = servers, Settings = settings };
            }
        }

        public void Save(StoreData data)
        {
            lock (_gate)
            {
                // The two files are replaced one after another, servers first.
                WriteJsonAtomic(_serversPath, data.Servers);
                WriteJsonAtomic(_settingsPath, data.Settings);
            }
        }

        public void Upsert(ServerEntry entry)
        {
            lock (_gate)
            {
                StoreData data = Load();
                // Every entry with the same Id is dropped, so the new entry ends up once, at the
                // end of the list.
                data.Servers.RemoveAll(s => s.Id == entry.Id);
                data.Servers.Add(entry);
                Save(data);
            }
        }

        public void Remove(string id)
        {
            lock (_gate)
            {
                StoreData data = Load();
                // An unknown id still rewrites both files, unchanged.
                data.Servers.RemoveAll(s => s.Id == id);
                Save(data);
            }
        }

        private static T? ReadJson<T>(string path) where T : class
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonDefaults.Options);
        }

        private static void WriteJsonAtomic<T>(string path, T value)
        {
            // If serializing or writing the temp file throws, the move never runs and the previous
            // file stays as it was.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, JsonDefaults.Options));
            File.Move(tmp, path, overwrite: true);
        }
    }

    public static class FenraniaCacheRoot
    {
        /// <summary>
        /// This is the same folder as DefaultDataDir's fallback, but FENRANIA_DATA is ignored here.
        /// </summary>
        public static string Root() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenrania");
    }
}
