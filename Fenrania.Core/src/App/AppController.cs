namespace Fenrania.Core.App;

using Fenrania.Core.Models;
using Fenrania.Core.Storage;
using Fenrania.Core.Catalog;
using Fenrania.Core.Detection;
using Fenrania.Core.Update;
using Fenrania.Core.Process;
using Fenrania.Core.Config;
using Fenrania.Core.Backups;
using Fenrania.Core.Install;
using Fenrania.Core.Data;
using Fenrania.Core.Console;
using Fenrania.Core.Query;
using Fenrania.Core.Scheduling;
using Fenrania.Core.Mods;
using Fenrania.Core.Steam;


public partial class AppController
{
    public EventLog EventLog => _eventLog;

    private readonly ConfigSchemaRegistry _configSchemas = new();
    private readonly DataProfileRegistry _dataProfiles = new();
    private readonly InstallScanner _scanner = new();

    private readonly ServerStore _store;
    private readonly GameCatalog _catalog;
    private readonly FolderDetector _detector;
    private readonly UpdaterFactory _updaters;
    private readonly ServerLauncher _launcher;
    private readonly InstallProfileStore _profiles;
    private readonly ModManifest _mods;
    private readonly IClock _clock;
    private readonly EventLog _eventLog;
    private readonly ConsoleTokenStore _consoleTokens;
    private readonly IHttpGet _http;
    private readonly ScheduleStore _schedules;

    private BackupCatalog? _backupCatalog;
    private BackupService? _backupService;
    private string? _resolvedBackupRoot;

    public AppController(ServerStore store, GameCatalog catalog, FolderDetector detector,
            UpdaterFactory updaters, ServerLauncher launcher, string dataDir, IClock clock, IHttpGet? http = null)
    {
        _store = store;
        _catalog = catalog;
        _detector = detector;
        _updaters = updaters;
        _launcher = launcher;
        _profiles = new InstallProfileStore(dataDir);
        _mods = new ModManifest(dataDir);
        _clock = clock;
        _eventLog = new EventLog(dataDir);
        _consoleTokens = new ConsoleTokenStore(dataDir);
        _http = http ?? new HttpGet();
        _schedules = new ScheduleStore(dataDir);

        MigrateLegacyBackupRoot();
        EnsureBackupInfra();
    }

    /// <summary>Rename the legacy backup folder beside the library to the current name, once. Best effort.</summary>
    private void MigrateLegacyBackupRoot()
    {
        try
        {
            // Migration happens once: only when the legacy folder exists and the new one does not.
            // Any failure is ignored.
            var parent = System.IO.Directory.GetParent(_store.Load().Settings.LibraryRoot)?.FullName;
            if (parent is null) return;
            var legacy  = System.IO.Path.Combine(parent, "GameServerBackups");
            var current = System.IO.Path.Combine(parent, "FenraniaBackups");
            if (System.IO.Directory.Exists(legacy) && !System.IO.Directory.Exists(current))
                System.IO.Directory.Move(legacy, current);
        }
        catch { }
    }

    private string BackupRoot
    {
        get
        {
            var parent = System.IO.Directory.GetParent(_store.Load().Settings.LibraryRoot)!.FullName;
            return System.IO.Path.Combine(parent, "FenraniaBackups");
        }
    }

    private void EnsureBackupInfra()
    {
        var root = BackupRoot;
        // The backup catalog and service are rebuilt only when the backup root changes, for
        // example after the library root moves. Every backup call re-checks this first.
        if (_resolvedBackupRoot == root) return;
        _resolvedBackupRoot = root;
        _backupCatalog = new BackupCatalog(root);
        _backupService = new BackupService(_backupCatalog, _clock, _launcher.OperationLock);
    }

    private string GameNameFor(ServerEntry entry)
        => _catalog.Find(entry.AppId)?.Name ?? entry.Name;

    private static IReadOnlyList<BackupSource> DataPathsFor(ServerEntry entry, DataProfile profile)
        => profile.SavePaths.Concat(profile.ConfigPaths)
                  .Select(dp => new BackupSource(dp.Resolve(entry), dp.BackupRel)).ToList();

    private ServerEntry? TryGet(string id) =>
        _store.Load().Servers.FirstOrDefault(s => s.Id == id);

    // ── Backup & restore ──────────────────────────────────────────

    public void Backup(string id)
    {
        EnsureBackupInfra();
        var entry   = Get(id);
        var profile = _dataProfiles.For(entry)
                      ?? throw new InvalidOperationException($"No backup profile for {entry.Name}.");

        // Held through stop and backup, so no other operation on this server interleaves.
        using var _ = _launcher.OperationLock.Acquire(id);
        _launcher.Stop(id);

        var result = _backupService!.Create(id, GameNameFor(entry), DataPathsFor(entry, profile), "manual");
        _eventLog.Append(id, ServerEventKind.Backup, result.Message);
    }

    public IReadOnlyList<Fenrania.Core.Backups.BackupInfo> Backups(string id)
    {
        EnsureBackupInfra();
        return _backupCatalog!.ForServer(id);
    }

    public BackupIntegrity VerifyBackup(string id, string backupId)
    {
        EnsureBackupInfra();
        var result = _backupService!.Verify(id, backupId);
        _eventLog.Append(id, ServerEventKind.Backup, $"Verified backup {backupId}: {result}.");
        return result;
    }

    public BackupResult RestoreBackup(string id, string backupId)
    {
        EnsureBackupInfra();
        var entry   = TryGet(id);
        if (entry is null) return new BackupResult(false, $"No server with id '{id}'.", null);
        var profile = _dataProfiles.For(entry);
        if (profile is null) return new BackupResult(false, $"No backup profile for {entry.Name}.", null);

        // Restore receives a live running check rather than a snapshot value, so it can re-check
        // whether the server is running at the moment it needs to.
        var result = _backupService!.Restore(id, backupId, DataPathsFor(entry, profile), () => _launcher.IsRunning(id));
        if (result.PreRestoreSnapshotId is not null)
            _eventLog.Append(id, ServerEventKind.Backup, $"Automatic pre-restore snapshot created: {result.PreRestoreSnapshotId}.");
        _eventLog.Append(id, ServerEventKind.Backup, result.Message);
        return result;
    }

    public BackupResult DeleteBackup(string id, string backupId)
    {
        EnsureBackupInfra();
        var result = _backupService!.Delete(id, backupId);
        _eventLog.Append(id, ServerEventKind.Backup, result.Message);
        return result;
    }

    public int PruneBackups(string id, RetentionPolicy? policy = null)
    {
        EnsureBackupInfra();
        var effective = policy ?? RetentionFor(id);
        var removed = _backupService!.Prune(id, effective);
        _eventLog.Append(id, ServerEventKind.Backup, $"Pruned {removed} backup(s).");
        return removed;
    }

    public RetentionPolicy RetentionFor(string id)
    {
        var entry = TryGet(id);
        // An unknown server gets keep-last 10, keep-days 30, enabled.
        return entry is null ? new RetentionPolicy(10, 30, true)
            : new RetentionPolicy(entry.RetentionKeepLast, entry.RetentionKeepDays, entry.RetentionEnabled);
    }

    public void SetRetention(string id, RetentionPolicy policy)
    {
        var entry = TryGet(id);
        // An unknown id is ignored silently.
        if (entry is null) return;
        _store.Upsert(entry with
        {
            RetentionKeepLast = policy.KeepLast,
            RetentionKeepDays = policy.KeepDays,
            RetentionEnabled = policy.Enabled,
        });
    }

    // ── Local backup list / restore / wipe ───────────────────────
    public IReadOnlyList<BackupInfo> ListBackups(string id)
    {
        var dir = System.IO.Path.Combine(BackupRoot, id);
        if (!System.IO.Directory.Exists(dir)) return new List<BackupInfo>();
        return System.IO.Directory.GetDirectories(dir)
            .Select(d => new BackupInfo(System.IO.Path.GetFileName(d), d))
            .OrderByDescending(b => b.Label).ToList();
    }

    public void WipeServer(string id, bool eraseConfig, bool copiedOnly = false)
    {
        var entry   = Get(id);
        var profile = _dataProfiles.For(entry)
                      ?? throw new InvalidOperationException($"No backup profile for {entry.Name}.");
        _launcher.Stop(id);
        // "new character" wipes saves only (keeps tuned config); "clean reset" wipes config too.
        var targets = eraseConfig ? profile.SavePaths.Concat(profile.ConfigPaths) : profile.SavePaths;
        foreach (var p in targets)
        {
            // An entry with a blank relative path would resolve to the base folder itself, so it
            // is skipped.
            if (string.IsNullOrWhiteSpace(p.Rel)) continue; // never an empty-rel (root) path
            // A new instance drops only what was copied into its install; per-user saves belong to the server it was cloned from.
            if (copiedOnly && p.Root != DataRoot.Install) continue;
            var full = p.Resolve(entry);
            if (System.IO.File.Exists(full)) System.IO.File.Delete(full);
            else if (System.IO.Directory.Exists(full)) System.IO.Directory.Delete(full, true);
        }
    }

    private static void CopyPath(string src, string dst)
    {
        if (System.IO.File.Exists(src))
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dst)!);
            // Files are copied over existing targets. Nothing at the destination is deleted first.
            System.IO.File.Copy(src, dst, overwrite: true);
        }
        else if (System.IO.Directory.Exists(src))
        {
            System.IO.Directory.CreateDirectory(dst);
            foreach (var file in System.IO.Directory.GetFiles(src, "*", System.IO.SearchOption.AllDirectories))
            {
                // Directory structure is rebuilt relative to the source root, so nested files land
                // in matching subfolders.
                var target = System.IO.Path.Combine(dst, System.IO.Path.GetRelativePath(src, file));
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
                System.IO.File.Copy(file, target, overwrite: true);
            }
        }
    }

    // ── Config editing ────────────────────────────────────────────

    public ConfigView GetConfig(string id)
    {
        var entry = Get(id);
        var running = _launcher.IsRunning(id);
        var schema  = _configSchemas.SchemaFor(entry);
        // Arg-based schemas read every field from the stored launch args. There is no file, so the
        // form's path is "".
        if (schema is not null && schema.Format == ConfigFormat.Args)
        {
            var fieldValues = schema.Fields.Select(f =>
                new ConfigFieldValue(f, LaunchArgs.Get(entry.Args, f.ArgFlag!) ?? "")).ToList();
            return new ConfigView(running, entry.Args,
                new ConfigForm("", fieldValues), null,
                BuildAllSettingsForm(id, schema.Fields.Select(f => f.Key)));
        }
        if (schema is not null)
        {
            // The file is provisioned before reading, so a schema-backed game shows values even
            // before its first run.
            EnsureProvisioned(entry, schema);
            var path = ResolveConfigPath(entry, schema);
            if (File.Exists(path))
                return new ConfigView(running, entry.Args, new ConfigForm(path, ReadFields(path, schema, entry.Args)), null,
                    BuildAllSettingsForm(id, schema.Fields.Select(f => f.Key)));
        }
        // Auto-discovery runs only when there is no schema, or the schema's file is still absent
        // after provisioning.
        var discovered = ConfigAutoDiscovery.Discover(entry.InstallPath);
        if (discovered is not null)
        {
            var (relPath, fmt) = discovered.Value;
            var fullPath = System.IO.Path.Combine(entry.InstallPath, relPath);
            var values = ReadAllFields(fullPath, fmt);
            return new ConfigView(running, entry.Args, new ConfigForm(fullPath, values), null,
                BuildAllSettingsForm(id, values.Select(fv => fv.Field.Key)));
        }
        var rawPath = _configSchemas.RawConfigPathFor(entry);
        if (rawPath is not null)
        {
            var fullRaw = System.IO.Path.Combine(entry.InstallPath, rawPath);
            if (File.Exists(fullRaw))
                return new ConfigView(running, entry.Args, null, new ConfigRaw(fullRaw, File.ReadAllText(fullRaw)),
                    BuildAllSettingsForm(id, Array.Empty<string>()));
        }
        return new ConfigView(running, entry.Args, null, null,
            BuildAllSettingsForm(id, Array.Empty<string>()));
    }

    public void SaveConfig(string id, ConfigSaveRequest req)
    {
        var entry = Get(id);
        // Refuse while running, because the server can rewrite its config on shutdown and drop
        // these edits.
        if (_launcher.IsRunning(id))
            throw new InvalidOperationException("Stop the server before editing its config.");
        // Each file is backed up at most once per save, even when several steps write it. A second
        // .bak within the same second would otherwise clash on its timestamped name.
        var backedUp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Action<string> backupOnce = path =>
        {
            if (backedUp.Add(path)) BackupConfigFile(path);
        };
        var newArgs = req.LaunchArgs;
        var schema = _configSchemas.SchemaFor(entry);
        // Arg-based games keep all fields on the command line. The new args are built from the
        // request's args, not the stored ones, and stored directly.
        if (schema is not null && schema.Format == ConfigFormat.Args && req.FieldValues is not null)
        {
            var updated = req.LaunchArgs;
            foreach (var f in schema.Fields)
            {
                if (!TrySaveFieldValue(f, req.FieldValues, out var newVal)) continue;
                updated = LaunchArgs.Set(updated, f.ArgFlag!, newVal);
            }
            SaveAllSettings(entry, req.FieldValues,
                schema.Fields.Select(f => f.Key).ToList(), backupOnce);
            _store.Upsert(entry with { Args = updated });
            return;
        }
        if (schema is not null && req.FieldValues is not null)
        {
            EnsureProvisioned(entry, schema);
            var path = ResolveConfigPath(entry, schema);
            // Fields with an ArgFlag live on the command line, not in the file. They are split out
            // so the file write never touches them.
            var dataFields = schema.Fields.Where(f => f.ArgFlag is null).ToList();
            var argFields = schema.Fields.Where(f => f.ArgFlag is not null).ToList();
            if (File.Exists(path))
            {
                backupOnce(path);
                WriteFields(path, schema.Format, dataFields, req.FieldValues);
            }
            foreach (var f in argFields)
            {
                if (!TrySaveFieldValue(f, req.FieldValues, out var val)) continue;
                // Boolean arg fields are toggled as bare flags. Any other type is written as flag
                // plus value. Only the exact value "true" turns a flag on.
                newArgs = f.Type == ConfigFieldType.Toggle
                    ? LaunchArgs.SetFlag(newArgs, f.ArgFlag!, val == "true")
                    : LaunchArgs.Set(newArgs, f.ArgFlag!, val);
            }
            SaveAllSettings(entry, req.FieldValues,
                schema.Fields.Select(f => f.Key).ToList(), backupOnce);
        }
        else if (schema is null && req.FieldValues is not null)
        {
            var discovered = ConfigAutoDiscovery.Discover(entry.InstallPath);
            var handled = new List<string>();
            if (discovered is not null)
            {
                var (relPath, fmt) = discovered.Value;
                var fullPath = System.IO.Path.Combine(entry.InstallPath, relPath);
                if (File.Exists(fullPath))
                {
                    var keysOnDisk = ConfigKeyReader.ReadAll(fullPath, fmt);
                    // Keys found in the discovered file count as handled, so SaveAllSettings does
                    // not write them a second time into another file.
                    handled = keysOnDisk.Select(k => k.Key).ToList();
                    backupOnce(fullPath);
                    var fields = keysOnDisk.Select(k => new ConfigField(k.Key, k.Key, k.InferredType)).ToList();
                    WriteFields(fullPath, fmt, fields, req.FieldValues);
                }
            }
            SaveAllSettings(entry, req.FieldValues, handled, backupOnce);
        }
        else if (req.RawText is not null)
        {
            var rawPath = _configSchemas.RawConfigPathFor(entry);
            if (rawPath is not null)
            {
                var fullRaw = System.IO.Path.Combine(entry.InstallPath, rawPath);
                if (File.Exists(fullRaw))
                {
                    // A .json raw edit is parsed before anything is written. Text that fails to
                    // parse throws here, leaving the file and its backup untouched.
                    if (fullRaw.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                        JsonConfigFile.Parse(req.RawText);
                    backupOnce(fullRaw);
                    AtomicFile.WriteAllText(fullRaw, req.RawText);
                }
            }
            if (req.FieldValues is not null)
                SaveAllSettings(entry, req.FieldValues, Array.Empty<string>(), backupOnce);
        }
        // Args are stored only when they changed. Every non-Args branch above still persists arg
        // edits here.
        if (entry.Args != newArgs)
            _store.Upsert(entry with { Args = newArgs });
    }

    public IReadOnlyDictionary<string, string> GetConfigDefaults(string id)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var entry  = Get(id);
        var schema = _configSchemas.SchemaFor(entry);
        // Defaults come only from a schema's template file. Arg-based games and schemas without a
        // template return an empty map.
        if (schema is null || schema.Format == ConfigFormat.Args || schema.DefaultTemplate is null)
            return result;
        var templatePath = System.IO.Path.Combine(entry.InstallPath, schema.DefaultTemplate);
        if (!File.Exists(templatePath)) return result;
        try
        {
            var getter = ConfigGetterFor(schema.Format, templatePath);
            foreach (var f in schema.Fields)
            {
                // Arg fields have no value in the template, so they get no default.
                if (f.ArgFlag is not null) continue;
                result[f.Key] = ReadFieldValue(f, getter);
            }
        }
        catch { }
        return result;
    }

    private ConfigForm? BuildAllSettingsForm(string id, IEnumerable<string> excludeKeys)
    {
        var profile = ProfileOrRescan(id);
        if (profile is null) return null;
        var entry = Get(id);
        var exclude = new HashSet<string>(excludeKeys, StringComparer.OrdinalIgnoreCase);
        var seen    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result  = new List<ConfigFieldValue>();
        // Curated config files come first. When two files share a key, the curated value wins and
        // later duplicates are skipped.
        foreach (var cf in profile.ConfigFiles.OrderByDescending(c => c.Curated))
        {
            var fullPath = cf.Location.Resolve(entry);
            Dictionary<string, string>? diskValues = null;
            if (File.Exists(fullPath))
            {
                diskValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var dk in ConfigKeyReader.ReadAll(fullPath, cf.Format))
                    diskValues[dk.Key] = dk.Value;
            }
            foreach (var k in cf.Keys)
            {
                if (exclude.Contains(k.Key) || !seen.Add(k.Key)) continue;
                // A value on disk wins over the value the profile recorded at scan time. A key
                // missing from disk shows the scanned value.
                var val = diskValues is not null && diskValues.TryGetValue(k.Key, out var dv)
                    ? dv : k.Value;
                result.Add(new ConfigFieldValue(
                    new ConfigField(k.Key, k.Key, k.InferredType), val));
            }
        }
        // Null rather than an empty form, so callers can tell there are no extra settings.
        return result.Count > 0 ? new ConfigForm("", result) : null;
    }

    private void SaveAllSettings(ServerEntry entry, IReadOnlyDictionary<string, string> fieldValues,
        IReadOnlyCollection<string> alreadyHandledKeys, Action<string> backupOnce)
    {
        var profile = ProfileOrRescan(entry.Id);
        if (profile is null) return;
        var handled = new HashSet<string>(alreadyHandledKeys, StringComparer.OrdinalIgnoreCase);
        // Same curated-first order as BuildAllSettingsForm, so a key is written to the file whose
        // value the form showed.
        foreach (var cf in profile.ConfigFiles.OrderByDescending(c => c.Curated))
        {
            var keysToSave = cf.Keys.Where(k => !handled.Contains(k.Key) && fieldValues.ContainsKey(k.Key)).ToList();
            if (keysToSave.Count == 0) continue;
            var fullPath = cf.Location.Resolve(entry);
            if (!File.Exists(fullPath)) continue;
            backupOnce(fullPath);
            var fields = keysToSave.Select(k => new ConfigField(k.Key, k.Key, k.InferredType)).ToList();
            WriteFields(fullPath, cf.Format, fields, fieldValues);
            // Once written, a key is marked handled, so a later file with the same key is left
            // alone.
            foreach (var k in keysToSave) handled.Add(k.Key);
        }
    }

    private InstallProfile? ProfileOrRescan(string id)
    {
        var cached = ProfileFor(id);
        if (cached is not null) return cached;
        // Any scan failure is swallowed, and callers treat null as having no profile.
        try { return RescanProfile(id); } catch { return null; }
    }

    private static IReadOnlyList<ConfigFieldValue> ReadFields(string path, ConfigSchema schema, string args)
    {
        var get = ConfigGetterFor(schema.Format, path);
        return schema.Fields.Select(f => new ConfigFieldValue(f, ReadFieldOrArgValue(f, get, args))).ToList();
    }

    private static Func<string, string?> ConfigGetterFor(ConfigFormat format, string path)
    {
        try
        {
            return format switch
            {
                ConfigFormat.Json           => JsonConfigFile.Load(path).Get,
                ConfigFormat.Properties     => PropertiesConfigFile.Load(path).Get,
                ConfigFormat.Ini            => PalworldIniFile.Load(path).Get,
                ConfigFormat.KeyValueIni    => IniConfigFile.Load(path).Get,
                _                           => XmlPropertyConfigFile.Load(path).Get,
            };
        }
        catch { return _ => null; }
    }

    private static string ReadFieldOrArgValue(ConfigField f, Func<string, string?> get, string args)
    {
        if (f.ArgFlag is not null)
        {
            if (f.Type == ConfigFieldType.Toggle)
                return LaunchArgs.HasFlag(args, f.ArgFlag) ? "true" : "false";
            return LaunchArgs.Get(args, f.ArgFlag) ?? "";
        }
        return ReadFieldValue(f, get);
    }

    private static IReadOnlyList<ConfigFieldValue> ReadAllFields(string path, ConfigFormat format)
    {
        try
        {
            IEnumerable<(string Key, string Value)> items = format switch
            {
                ConfigFormat.Json        => JsonConfigFile.Load(path).All(),
                ConfigFormat.Properties  => PropertiesConfigFile.Load(path).All(),
                ConfigFormat.Ini         => PalworldIniFile.Load(path).All(),
                ConfigFormat.KeyValueIni => IniConfigFile.Load(path).All(),
                _                        => XmlPropertyConfigFile.Load(path).All(),
            };
            return items.Select(kv => new ConfigFieldValue(
                new ConfigField(kv.Key, kv.Key, ConfigAutoDiscovery.InferType(kv.Value)),
                kv.Value)).ToList();
        }
        catch { return new List<ConfigFieldValue>(); }
    }

    private static void WriteFields(string path, ConfigFormat format,
        IReadOnlyList<ConfigField> fields, IReadOnlyDictionary<string, string> fieldValues)
    {
        try
        {
            if (format == ConfigFormat.Json)
            {
                var file = JsonConfigFile.Load(path);
                foreach (var f in fields)
                    if (TrySaveFieldValue(f, fieldValues, out var v))
                        file.Set(f.Key, v, f.Type);
                file.Save(path);
            }
            else if (format == ConfigFormat.Properties)
            {
                var file = PropertiesConfigFile.Load(path);
                foreach (var f in fields)
                    if (TrySaveFieldValue(f, fieldValues, out var v))
                        file.Set(f.Key, v);
                file.Save(path);
            }
            else if (format == ConfigFormat.Ini)
            {
                var file = PalworldIniFile.Load(path);
                foreach (var f in fields)
                    if (TrySaveFieldValue(f, fieldValues, out var v))
                        file.Set(f.Key, v, f.Type);
                file.Save(path);
            }
            else if (format == ConfigFormat.KeyValueIni)
            {
                var file = IniConfigFile.Load(path);
                foreach (var f in fields)
                    if (TrySaveFieldValue(f, fieldValues, out var v))
                        file.Set(f.Key, v, f.Type);
                file.Save(path);
            }
            else
            {
                var file = XmlPropertyConfigFile.Load(path);
                foreach (var f in fields)
                    if (TrySaveFieldValue(f, fieldValues, out var v))
                        file.Set(f.Key, v);
                file.Save(path);
            }
        }
        // A file that can't be read, parsed or written fails the save, so the caller can tell the
        // user the edits were not kept.
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Couldn't save {System.IO.Path.GetFileName(path)}: {ex.Message}", ex);
        }
    }

    private static void EnsureProvisioned(ServerEntry entry, ConfigSchema schema)
    {
        var configPath = ResolveConfigPath(entry, schema);
        // An existing config is never overwritten. Provisioning fills in only a missing file.
        if (File.Exists(configPath)) return;
        // A shipped template is preferred. The generator is used only when there is no template or
        // its file is missing.
        if (schema.DefaultTemplate is not null)
        {
            var template = System.IO.Path.Combine(entry.InstallPath, schema.DefaultTemplate);
            if (File.Exists(template))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(configPath)!);
                // This copy runs without overwrite, so a file that appears between the check and
                // the copy makes it throw instead of being replaced.
                System.IO.File.Copy(template, configPath);
                return;
            }
        }
        if (schema.DefaultConfigGenerator is not null)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(configPath)!);
            AtomicFile.WriteAllText(configPath, schema.DefaultConfigGenerator(entry.InstallPath));
        }
    }

    public void EnsureConfigProvisioned(string id)
    {
        var entry  = Get(id);
        var schema = _configSchemas.SchemaFor(entry);
        if (schema is null || schema.Format == ConfigFormat.Args) return;
        EnsureProvisioned(entry, schema);
    }

    private static string ResolveConfigPath(ServerEntry entry, ConfigSchema schema)
        => new DataPath(schema.ConfigRoot, schema.RelativePath).Resolve(entry);

    private static string ReadFieldValue(ConfigField f, Func<string, string?> get)
    {
        // A mirror field has no key of its own. It reads "true" when its target key holds a
        // non-empty value.
        if (f.MirrorsPresenceOf is not null)
            return string.IsNullOrEmpty(get(f.MirrorsPresenceOf)) ? "false" : "true";
        return get(f.Key) ?? "";
    }

    private static bool TrySaveFieldValue(
        ConfigField f, IReadOnlyDictionary<string, string> vals, out string value)
    {
        if (f.MirrorsPresenceOf is not null)
        {
            // A mirror field is always saved, derived from its target's submitted value. A missing
            // or empty target gives "false".
            value = vals.TryGetValue(f.MirrorsPresenceOf, out var m) && !string.IsNullOrEmpty(m) ? "true" : "false";
            return true;
        }
        // A key absent from the request returns false, so that field is left as it is on disk.
        return vals.TryGetValue(f.Key, out value!);
    }

    private static void BackupConfigFile(string path)
    {
        // Local time to the second. A second backup of the same file in the same second throws,
        // because overwrite is off.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        File.Copy(path, path + ".bak-" + stamp, overwrite: false);
    }


    /// <summary>The config fields backing a server's public IP/port, when its schema declares them.</summary>
    public (string? IpKey, string? PortKey) PublicAddressConfigKeys(string id)
    {
        var schema = _configSchemas.SchemaFor(Get(id));
        if (schema is null) return (null, null);
        string? FieldKey(string name) => schema.Fields.FirstOrDefault(f =>
            string.Equals(f.Key, name, StringComparison.OrdinalIgnoreCase))?.Key;
        return (FieldKey("PublicIP"), FieldKey("PublicPort"));
    }

    /// <summary>Normalise blank to null. A blank override must delete the saved value, not keep it.</summary>
    internal static string? Norm(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    public string? GetConfiguredPublicAddress(string id)
    {
        var (ip, port) = GetConfiguredPublicAddressParts(id);
        if (ip is null) return null;
        return port is not null ? ip + ":" + port : ip;
    }

    /// <summary>
    /// Parse the server's configured public IP + port from its schema, reading the config file for file-based games and the stored args for arg-based ones
    /// </summary>
    public (string? Ip, string? Port) GetConfiguredPublicAddressParts(string id)
    {
        var entry = _store.Load().Servers.FirstOrDefault(s => s.Id == id);
        if (entry is null) return (null, null);

        var (ipKey, portKey) = PublicAddressConfigKeys(id);
        if (ipKey is null) return (null, null);

        try
        {
            var schema  = _configSchemas.SchemaFor(entry)!;
            var ipField = schema.Fields.First(f => f.Key == ipKey);
            var pField  = portKey is null ? null : schema.Fields.First(f => f.Key == portKey);

            string? ipV, portV;
            if (schema.Format == ConfigFormat.Args)
            {
                // Arg-based games read from the stored args. The getter is never consulted, so it
                // returns null.
                ipV   = ReadFieldOrArgValue(ipField, _ => null, entry.Args);
                portV = pField is null ? null : ReadFieldOrArgValue(pField, _ => null, entry.Args);
            }
            else
            {
                var path = ResolveConfigPath(entry, schema);
                if (!File.Exists(path)) return (null, null);
                var get = ConfigGetterFor(schema.Format, path);
                ipV   = ReadFieldOrArgValue(ipField, get, entry.Args);
                portV = pField is null ? null : ReadFieldOrArgValue(pField, get, entry.Args);
            }

            // Blank values become null after trimming, so "" never counts as a configured address.
            return (string.IsNullOrWhiteSpace(ipV) ? null : ipV!.Trim(),
                    string.IsNullOrWhiteSpace(portV) ? null : portV!.Trim());
        }
        catch { return (null, null); }
    }

    /// <summary>Write a server's public IP and/or port back to its own game config.</summary>
    public void SetPublicAddressConfig(string id, string? ip, string? port)
    {
        var entry = Get(id);
        if (_launcher.IsRunning(id))
            throw new InvalidOperationException("Stop the server before changing its public IP/port.");
        var schema = _configSchemas.SchemaFor(entry);
        if (schema is null) return;

        var (ipKey, portKey) = PublicAddressConfigKeys(id);
        var fieldsToWrite = new List<ConfigField>();
        var filledValues  = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var ipField = ipKey is null ? null : schema.Fields.First(f => f.Key == ipKey);
        var pField  = portKey is null ? null : schema.Fields.First(f => f.Key == portKey);
        // A blank ip or port is skipped, not cleared. Passing blank leaves the existing value in
        // the file.
        if (ipField is not null && !string.IsNullOrWhiteSpace(ip)) { fieldsToWrite.Add(ipField);   filledValues[ipField.Key] = ip.Trim(); }
        if (pField  is not null && !string.IsNullOrWhiteSpace(port)) { fieldsToWrite.Add(pField);  filledValues[pField.Key]  = port.Trim(); }
        // Nothing is written, and no backup is made, when neither value applies.
        if (fieldsToWrite.Count == 0) return;
        var path = ResolveConfigPath(entry, schema);
        if (!File.Exists(path)) return;
        BackupConfigFile(path);
        WriteFields(path, schema.Format, fieldsToWrite, filledValues);
    }

    public ConsoleTarget ConsoleTargetFor(string id)
    {
        var entry = _store.Load().Servers.FirstOrDefault(s => s.Id == id);
        if (entry is null) return ConsoleTarget.None;
        var profile      = _catalog.Find(entry.AppId);
        var configValues = MergedConfigValues(id);
        var handle       = _launcher.Get(id);
        // With no live handle the server is assumed to accept stdin. Only a running handle can
        // report otherwise.
        var hasStdin     = handle is null || handle.HasStdin;
        var hasToken     = _consoleTokens.Has(id);
        var target       = ConsoleEndpoint.Resolve(profile, configValues, entry.InstallPath, hasStdin, hasToken);
        // Only this transport takes the stored token as its password. Other targets keep the
        // password resolved from config.
        if (target.Capability == ConsoleCapabilityKind.Remote
            && target.Transport == ConsoleTransportKind.SatisfactoryApi)
            target = target with { Password = _consoleTokens.Read(id) ?? "" };
        return target;
    }

    public async Task<ConsoleResult> SendConsoleCommandAsync(
        string id, string command, string source, CancellationToken ct = default)
    {
        var target   = ConsoleTargetFor(id);
        var console  = new ServerConsole(t => BuildTransport(id, t));
        var result   = await console.SendAsync(target, command, ct);
        var prefix   = source + ": " + command;
        // A failure is logged together with its error text. The result is returned to the caller
        // either way.
        var text     = result.Ok ? prefix : $"{source}: {command} (failed: {result.Error})";
        _eventLog.Append(id, ServerEventKind.ConsoleCommand, text);
        return result;
    }

    public RconProvisionResult EnableRcon(string id)
    {
        var entry = _store.Load().Servers.FirstOrDefault(s => s.Id == id);
        if (entry is null) return new RconProvisionResult(false, "No such server.", 0);
        var profile = _catalog.Find(entry.AppId);
        if (profile is null) return new RconProvisionResult(false, "This game doesn't support RCON.", 0);
        var values      = MergedConfigValues(id);
        var running     = _launcher.IsRunning(id);
        var (edits, outcome) = RconProvisioner.Plan(profile, values, running, IsPortFree);
        // Edits are saved only when the plan succeeded and produced some. SaveConfig still throws
        // if the server is running.
        if (outcome.Ok && edits.Count > 0)
            SaveConfig(id, new ConfigSaveRequest(entry.Args, edits, null));
        _eventLog.Append(id, ServerEventKind.Note,
            outcome.Ok ? $"RCON enabled on port {outcome.Port}." : "RCON enable failed: " + outcome.Message);
        return outcome;
    }

    public void SetConsoleToken(string id, string token)
    {
        _consoleTokens.Set(id, token);
        _eventLog.Append(id, ServerEventKind.Note, "Console API token set.");
    }

    private IConsoleTransport? BuildTransport(string id, ConsoleTarget target) => target.Transport switch
    {
        ConsoleTransportKind.Stdin =>
            _launcher.Get(id) is { } h ? new StdinConsoleTransport(h.SendLine) : null,
        ConsoleTransportKind.SourceRcon =>
            new SourceRconClient(new TcpConduit(), target.Host, target.Port, target.Password),
        ConsoleTransportKind.BattlEye =>
            new BattlEyeRconClient(new UdpConduit(), target.Host, target.Port, target.Password, _clock),
        ConsoleTransportKind.SatisfactoryApi =>
            new SatisfactoryApiClient(_http, target.Host, target.Port, target.Password),
        ConsoleTransportKind.PalworldApi =>
            new PalworldApiClient(_http, target.Host, target.Port, target.Password),
        _ => null,
    };

    private IReadOnlyDictionary<string, string> MergedConfigValues(string id)
    {
        var view = GetConfig(id);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (view.AllSettings is not null)
            foreach (var fv in view.AllSettings.Fields) values[fv.Field.Key] = fv.Value;
        // Form values are applied after AllSettings, so a schema or discovered value wins over a
        // profile-scanned value for the same key.
        if (view.Form is not null)
            foreach (var fv in view.Form.Fields) values[fv.Field.Key] = fv.Value;
        return values;
    }

    private static bool IsPortFree(int port)
    {
        try
        {
            // Free means it binds on loopback right now. The listener is released before
            // returning, so the port can be taken before the caller uses it.
            using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
            listener.Start();
            return true;
        }
        catch { return false; }
    }

    // ── Detect / add ──────────────────────────────────────────────
    public System.Collections.Generic.IReadOnlyList<Fenrania.Core.Models.ServerEntry> ListServers()
        => _store.Load().Servers;

    public DetectionResult PreviewAdd(string installPath) => _detector.Detect(installPath);

    public void ConfirmAdd(ServerEntry entry) => _store.Upsert(entry);

    // ── First-run discovery ───────────────────────────────────────
    public Fenrania.Core.FirstRun.FirstRunScanner CreateFirstRunScanner()
        => new(_detector, IsRegistered);

    /// <summary>The roots <see cref="Fenrania.Core.FirstRun.FirstRunScanner"/> should search: the user's current Steam server library plus whichever Steam libraries match the platform's standard Steam install location.</summary>
    public System.Collections.Generic.IReadOnlyList<string> FirstRunRootsToScan()
        => Fenrania.Core.FirstRun.FirstRunRoots.DefaultRoots(
            _store.Load().Settings.LibraryRoot,
            Fenrania.Core.FirstRun.RealFirstRunFileSystem.Instance,
            Fenrania.Core.FirstRun.RealSteamRegistry.Instance);

    // ── Lifecycle ─────────────────────────────────────────────────
    public void RemoveServer(string id) { _store.Remove(id); _profiles.Delete(id); }

    /// <summary>Uninstall a server's game files. The entry stays registered, so it can be installed again.</summary>
    public void UninstallServer(string id) => WipeInstall(Get(id));

    /// <summary>True when a server's game files are actually in place: its install dir exists and, for paths where we can verify (SteamCMD entries with a Steam-managed <c>appmanifest</c>, or non-SteamCMD entries with a recorded <see cref="ServerEntry.ServerExe"/>), that the server executable/manifest is really there.</summary>
    public bool IsInstalled(string id)
    {
        var entry = _store.Load().Servers.FirstOrDefault(s => s.Id == id);
        if (entry is null || string.IsNullOrWhiteSpace(entry.InstallPath) || !System.IO.Directory.Exists(entry.InstallPath)) return false;
        // SteamCMD entries are checked against the Steam manifest. No manifest counts as
        // installed, given that the folder exists.
        if (entry.Kind == ServerKind.Steam && !IsNonSteamcmdAcquire(entry))
        {
            var manifest = AppManifestParser.TryReadFromLibrary(_store.Load().Settings.LibraryRoot, entry.AppId);
            return manifest is null || manifest.IsFullyInstalled;
        }
        // Other entries with no recorded executable count as installed once their folder exists.
        return string.IsNullOrWhiteSpace(entry.ServerExe) || System.IO.File.Exists(System.IO.Path.Combine(entry.InstallPath, entry.ServerExe));
    }

    public int NewsAppIdFor(string id)
    {
        var entry = _store.Load().Servers.FirstOrDefault(s => s.Id == id);
        if (entry is null) return 0;
        // The catalog's icon appid is used when positive, otherwise the entry's own AppId.
        var declared = _catalog.Find(entry.AppId)?.IconAppId ?? 0;
        return declared > 0 ? declared : entry.AppId;
    }

    // ── Install profile: introspect / prime ───────────────────────
    public InstallProfile RescanProfile(string id)
    {
        var entry = Get(id);
        var profile = _scanner.Scan(entry, _catalog.Find(entry.AppId), _dataProfiles.For(entry), _clock);
        _profiles.Save(profile);
        return profile;
    }

    public InstallProfile? ProfileFor(string id) => _profiles.Load(id);

    /// <summary>Introspect-prime an imported install: boot/initialise then close once, cross-referencing to find save/config locations.</summary>
    public InstallProfile PrimeInstall(string id, IConfigEventSource events,
        TimeSpan settle, TimeSpan timeout, System.Action? tick)
    {
        var entry = Get(id);
        var adapter = new PrimeLauncherAdapter(_launcher, id);
        var coordinator = new PrimeCoordinator(_clock);
        return coordinator.Prime(entry, _catalog.Find(entry.AppId), _dataProfiles.For(entry),
                                 adapter, events, _scanner, _profiles, settle, timeout, PrimeWatchDirs(entry), tick);
    }

    /// <summary>Where a priming run looks for config/save files: the game's own install dir first, then the per-user save roots (Roaming, Local, LocalLow, Documents).</summary>
    private static IReadOnlyList<string> PrimeWatchDirs(ServerEntry entry) => [
        entry.InstallPath,
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow"),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
    ];

    // ── Fingerprint / repair ──────────────────────────────────────
    public FingerprintResult CheckFingerprint(string id)
    {
        var entry = Get(id);
        // A missing recorded executable is reported before any profile check.
        if (!string.IsNullOrWhiteSpace(entry.ServerExe) && !File.Exists(Path.Combine(entry.InstallPath, entry.ServerExe)))
            return new FingerprintResult(FingerprintStatus.MissingExe);

        var profile = ProfileFor(id);
        if (profile is null)
        {
            // A failed rescan is treated as no profile, which reports Ok.
            try { profile = RescanProfile(id); }
            catch { }
        }
        return profile is not null
            ? FingerprintChecker.Check(profile, entry)
            : new FingerprintResult(FingerprintStatus.Ok);
    }

    private void TryRescan(string id) { try { RescanProfile(id); } catch { /* introspection is best effort */ } }

    // ── Reinstall: wipe + fresh acquisition ────────────────────────

    /// <summary>Safely remove an entry's install folder and its Steam manifest.</summary>
    private void WipeInstall(ServerEntry entry)
    {
        var libraryRoot = _store.Load().Settings.LibraryRoot;
        if (string.IsNullOrWhiteSpace(entry.InstallPath))
            throw new InvalidOperationException($"Refusing to wipe '{entry.Name}': empty install path.");
        // Both paths are made absolute and stripped of a trailing separator before comparing.
        // Without this, "D:\Lib\" and "D:\Lib" would compare unequal and slip past the guard.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(entry.InstallPath));
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(libraryRoot));
        // Refuse to delete a drive root or the library root itself. Either would take every other
        // server's files with it. The comparison is case-insensitive.
        if (string.Equals(full, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase)
            || string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Refusing to wipe '{entry.Name}': unsafe install path '{entry.InstallPath}'.");
        // The server must be stopped before its folder is deleted. Files held open by a running
        // process would make the recursive delete fail partway.
        _launcher.Stop(entry.Id);
        if (Directory.Exists(entry.InstallPath)) Directory.Delete(entry.InstallPath, true);
        // Only Steam entries with a positive AppId have a manifest to drop. Dropping it makes
        // SteamCMD treat the app as not installed next time, so it is dropped only when it describes
        // this install — an instance elsewhere would otherwise take the original's manifest with it.
        if (entry.Kind == ServerKind.Steam && entry.AppId > 0)
        {
            var manifest = Path.Combine(libraryRoot, "steamapps", $"appmanifest_{entry.AppId}.acf");
            var owner = AppManifestParser.TryReadFromLibrary(libraryRoot, entry.AppId);
            if (owner is not null && string.Equals(full, Path.TrimEndingDirectorySeparator(Path.GetFullPath(
                    Path.Combine(libraryRoot, "steamapps", "common", owner.InstallDir))), StringComparison.OrdinalIgnoreCase))
                File.Delete(manifest);
        }
    }

    public UpdateOutcome ReinstallServer(string id, Action<string>? onOutputLine,
        System.Threading.CancellationToken ct = default)
    {
        var entry = Get(id);
        // Backup failure does not abort the reinstall. It is only reported through the output
        // callback, and the wipe still goes ahead.
        if (HasDataProfile(id))
        {
            onOutputLine?.Invoke("Backing up saves and config first…");
            try { Backup(id); onOutputLine?.Invoke("Backup complete (restore later via More → Restore)."); }
            catch (Exception ex) { onOutputLine?.Invoke($"(backup skipped: {ex.Message})"); }
        }
        onOutputLine?.Invoke("Deleting all game files and manifest…");
        WipeInstall(entry);
        // A complete wipe should also clear any stale SteamCMD staging state — a leftover in-progress
        // download marker would make the next download resume-and-fail — and repair shared redists.
        if (entry.Kind == ServerKind.Steam)
        {
            var libraryRoot = _store.Load().Settings.LibraryRoot;
            ClearSteamStaging(libraryRoot, entry.AppId, onOutputLine);
            RepairSharedRedistIfBroken(libraryRoot, onOutputLine);
        }
        onOutputLine?.Invoke("Starting clean install…");
        var outcome = _updaters.For(entry).Update(entry, verify: false, onOutputLine, ct);
        // The build id is recorded only when the updater reports one. Get(id) re-reads the entry
        // because Backup and the wipe ran in between.
        if (outcome.Succeeded && outcome.NewVersion is not null)
        {
            _store.Upsert(Get(id) with { LastKnownBuildId = outcome.NewVersion });
            TryRescan(id);
        }
        return outcome;
    }

    /// <summary>
    /// Remove any stale SteamCMD in-progress/staging state for an app: its <c>steamapps/downloading/&lt;id&gt;</c> folder, its <c>steamapps/temp/&lt;id&gt;</c> folder, and any leftover <c>state_&lt;id&gt;_*.patch</c> markers in the downloading directory. Without this, a wipe or a re-download can inherit the markers of an interrupted run, and the next SteamCMD run treats the install as partially done. Must run while the server is stopped. Best effort.
    /// </summary>
    public static void ClearSteamStaging(string libraryRoot, int appId, Action<string>? log)
    {
        // An AppId of zero or less has no Steam staging, so there is nothing to clear.
        if (appId <= 0) return;
        try
        {
            var steamapps  = Path.Combine(libraryRoot, "steamapps");
            var downloads  = Path.Combine(steamapps, "downloading");
            var staging    = Path.Combine(downloads, appId.ToString());
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            var temp = Path.Combine(steamapps, "temp", appId.ToString());
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            // Patch markers sit flat in the downloading folder, named state_<appid>_*.patch. The
            // pattern matches only this app's markers, not those of other apps.
            if (Directory.Exists(downloads))
                foreach (var patch in Directory.GetFiles(downloads, $"state_{appId}_*.patch"))
                    File.Delete(patch);
        }
        catch (Exception ex) { log?.Invoke($"(couldn't fully clear staging for {appId}: {ex.Message})"); }
    }

    /// <summary>
    /// The Steamworks redistributable is shared by many dedicated servers. Its manifest can stay present while its files are gone, so SteamCMD treats it as done. If its folder is missing or empty, drop the manifest and staging so the next run re-downloads it. Must run with the server stopped. Best-effort.
    /// </summary>
    private void RepairSharedRedistIfBroken(string libraryRoot, Action<string>? log)
    {
        try
        {
            var steamapps   = System.IO.Path.Combine(libraryRoot, "steamapps");
            var manifest    = System.IO.Path.Combine(steamapps, $"appmanifest_{SteamworksRedistAppId}.acf");
            var commonDir = System.IO.Path.Combine(steamapps, "common", SteamworksRedistDir);
            // The redist counts as missing when its common folder is absent or holds no entries at
            // all. An existing folder with any entry counts as present.
            var missing = !System.IO.Directory.Exists(commonDir) || !System.IO.Directory.EnumerateFileSystemEntries(commonDir).Any();
            // Act only when the manifest still claims the redist is installed. With no manifest,
            // SteamCMD will fetch the redist anyway.
            if (System.IO.File.Exists(manifest) && missing)
            {
                log?.Invoke("Shared redistributables are missing — forcing a clean re-download of them…");
                System.IO.File.Delete(manifest);
                ClearSteamStaging(libraryRoot, SteamworksRedistAppId, log);
            }
        }
        catch (Exception ex) { log?.Invoke("(redist repair skipped: " + ex.Message + ")"); }
    }

    /// <summary>
    /// Move an existing server folder into the library and register it when the move produced a folder.
    /// </summary>
    public ImportResult Consolidate(string gameFolder)
    {
        var report = new Fenrania.Core.Migration.LibraryConsolidator(_store.Load().Settings.LibraryRoot).ImportFromDefaultLayout(gameFolder);

        Fenrania.Core.Models.ServerEntry? draft = null;
        if (!string.IsNullOrEmpty(report.MovedTo) && System.IO.Directory.Exists(report.MovedTo))
        {
            draft = _detector.Detect(report.MovedTo).Draft;
            _store.Upsert(draft);
            TryRescan(draft.Id);
        }

        return new ImportResult(report, draft);
    }

    // ── Install (acquire) from the built-in catalog ───────────────

    /// <summary>
    /// Install or update a Steam game by AppId, then auto-register it in the library with detection already applied. Both happen behind the one call, so no second user-driven 'Add server' step is required on the happy path. Detection is best-effort — on failure the registered entry carries empty detection fields and the user fills them in manually via Edit.
    /// </summary>
    public UpdateOutcome InstallByAppId(int appId, string name, Action<string>? onOutputLine)
    {
        var library = _store.Load().Settings.LibraryRoot;
        // Install dir: prefer the catalog's known installdir; else the appmanifest written by the
        // install exposes the canonical installdir name.
        var knownProfile = _catalog.Find(appId);
        // With no catalog profile the bootstrap entry has an empty install path. The real path is
        // worked out after the install, from the manifest.
        var expectedDir  = knownProfile is not null ? Path.Combine(library, "steamapps", "common", knownProfile.InstallDir) : "";
        // The bootstrap entry is only a vehicle for the updater and is never stored. Its
        // "install-<appid>" id is replaced by the slug of the name below.
        var bootstrap    = new Fenrania.Core.Models.ServerEntry
        {
            Id = "install-" + appId, Name = name, Kind = Fenrania.Core.Models.ServerKind.Steam, AppId = appId,
            InstallPath = expectedDir, ServerExe = "",
        };
        var outcome = _updaters.For(bootstrap).Update(bootstrap, verify: false, onOutputLine);
        if (!outcome.Succeeded) return outcome;

        var manifest = Fenrania.Core.Detection.AppManifestParser.TryReadFromLibrary(library, appId);
        // The manifest written by the install wins over the catalog's installdir. With neither,
        // the install stands but nothing is registered.
        var installDir = manifest?.InstallDir ?? knownProfile?.InstallDir;
        if (string.IsNullOrEmpty(installDir))
            return outcome with { Message = "Install succeeded but auto-register failed: could not determine install directory." };
        var realPath = Path.Combine(library, "steamapps", "common", installDir);
        var detected = _detector.Detect(realPath).Draft;
        // When detection finds no executable, a filesystem scan takes over. It may still leave
        // ServerExe empty.
        if (string.IsNullOrEmpty(detected.ServerExe)) detected = BestEffortEntry(realPath, appId);
        // Identity fields always come from this call, so the placeholder id and name from
        // detection or BestEffortEntry never reach the store.
        var registered = detected with
        {
            Id = Slugify(name), Name = name, AppId = appId, Kind = Fenrania.Core.Models.ServerKind.Steam,
            InstallPath = realPath, LastKnownBuildId = manifest?.BuildId ?? "",
        };
        _store.Upsert(registered);
        TryRescan(registered.Id);
        return outcome;
    }

    public bool IsRegistered(int appId) => _store.Load().Servers.Any(s => s.AppId == appId);

    /// <summary>The acquire mode ("steamcmd" / "download" / "manual") for a registered server, so the GUI can route update/verify/maintain and hide the buttons that don't apply. Defaults to steamcmd.</summary>
    public string AcquireModeFor(string id)
    {
        var entry = _store.Load().Servers.FirstOrDefault(s => s.Id == id);
        return entry is null ? "steamcmd" : AcquireModeForEntry(entry);
    }

    private string AcquireModeForEntry(ServerEntry entry) => _catalog.Find(entry.AppId)?.Acquire ?? "steamcmd";

    /// <summary>True for servers acquired by vendor download or managed by hand, rather than through SteamCMD.</summary>
    private bool IsNonSteamcmdAcquire(ServerEntry entry)
    {
        var mode = AcquireModeForEntry(entry);
        return string.Equals(mode, "download", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mode, "manual", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Shared <c>common/</c> redistributable some games validate as part of their build.</summary>
    private const int SteamworksRedistAppId = 228980;
    private const string SteamworksRedistDir = "Steamworks Shared";

    /// <summary>
    /// Complete a non-steamcmd install from an already-downloaded archive: extract its server files into the library under where the server will live, and register it.
    /// </summary>
    public Fenrania.Core.Update.UpdateOutcome InstallByDownload(Fenrania.Core.Models.GameProfile profile, string zipPath, string? reinstallId = null)
    {
        var id = Slugify(profile.Name);
        var servers = _store.Load().Servers;
        Fenrania.Core.Models.ServerEntry? existing = null;
        if (reinstallId is not null)
        {
            existing = servers.FirstOrDefault(s => string.Equals(s.Id, reinstallId, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
                return new Fenrania.Core.Update.UpdateOutcome(false, $"Cannot reinstall {profile.Name}: it is no longer in your library.", null);
        }
        else if ((servers.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))
                 ?? (profile.AppId > 0 ? servers.FirstOrDefault(s => s.AppId == profile.AppId) : null)) is not null)
        {
            return new Fenrania.Core.Update.UpdateOutcome(false, $"A server for {profile.Name} is already added.", null);
        }

        var isReinstall = existing is not null;
        var library = _store.Load().Settings.LibraryRoot;
        // On reinstall, the existing install path is reused so the server keeps its location. A
        // blank stored path falls back to the catalog's installdir under the library.
        var serverDir = isReinstall && !string.IsNullOrWhiteSpace(existing!.InstallPath)
            ? existing.InstallPath
            : Path.Combine(library, "steamapps", "common", profile.InstallDir);
        // Stop before overwriting the files of an existing install. A fresh install has nothing
        // running to stop.
        if (isReinstall) _launcher.Stop(existing!.Id);
        try
        {
            if (profile.ServerFile is not null)
            {
                // A single file: place it at the server root rather than unpacking it.
                if (!File.Exists(zipPath) || new FileInfo(zipPath).Length == 0)
                    throw new FileNotFoundException("Downloaded file is missing or empty.", zipPath);
                Directory.CreateDirectory(serverDir);
                File.Copy(zipPath, Path.Combine(serverDir, profile.ServerFile), overwrite: true);
            }
            else
            {
                ServerArchiveExtractor.ExtractServerArchive(zipPath, serverDir, profile.ServerSubdir);
            }
        }
        catch (Exception ex)
        {
            // A fresh install that fails partway may have left a partial folder behind — don't leak one into the library.
            if (!isReinstall) { try { if (Directory.Exists(serverDir)) Directory.Delete(serverDir, true); } catch { /* best-effort */ } }
            return new Fenrania.Core.Update.UpdateOutcome(false, $"Could not install {profile.Name}: {ex.Message}", null);
        }
        // For a single-file profile, the check looks for the copied file. Otherwise it looks for
        // the server executable that the archive should contain.
        var serverFile = profile.ServerFile ?? profile.ServerExe;
        if (!File.Exists(Path.Combine(serverDir, serverFile)))
        {
            if (!isReinstall) { try { if (Directory.Exists(serverDir)) Directory.Delete(serverDir, true); } catch { /* best-effort */ } }
            return new Fenrania.Core.Update.UpdateOutcome(false, $"Could not install {profile.Name}: server files not found in the download.", null);
        }
        // A reinstall keeps the entry's id, args and other settings and refreshes only the
        // catalog-derived fields. A new entry starts from the profile's default args, or "" when
        // there are none.
        var newEntry = isReinstall
            ? existing! with { Name = profile.Name, Kind = MapKind(profile.Kind), AppId = profile.AppId, InstallPath = serverDir, ServerExe = profile.ServerExe, ProcessName = profile.ProcessName }
            : new Fenrania.Core.Models.ServerEntry { Id = id, Name = profile.Name, Kind = MapKind(profile.Kind), AppId = profile.AppId, InstallPath = serverDir, ServerExe = profile.ServerExe, ProcessName = profile.ProcessName, Args = profile.DefaultArgs ?? "" };
        _store.Upsert(newEntry);
        TryRescan(newEntry.Id);
        return new Fenrania.Core.Update.UpdateOutcome(true, $"Installed {profile.Name}.", null);
    }

    private static Fenrania.Core.Models.ServerKind MapKind(string? kind) => kind?.ToLowerInvariant() == "bedrock" ? Fenrania.Core.Models.ServerKind.Bedrock : Fenrania.Core.Models.ServerKind.Steam;

    /// <summary>The built-in catalog games that don't install via SteamCMD — the ones fetched from their vendor or managed by hand.</summary>
    public System.Collections.Generic.IReadOnlyList<Fenrania.Core.Models.GameProfile> NonSteamcmdCatalog()
        => _catalog.All.Where(p => !string.Equals(p.Acquire, "steamcmd", StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Every game in the catalog, SteamCMD or otherwise.</summary>
    public System.Collections.Generic.IReadOnlyList<Fenrania.Core.Models.GameProfile> AllCatalogGames() => _catalog.All;

    /// <summary>Detect the install under our own library root by scanning for the UE Shipping executable or, for non-UE games, by falling back to the top-level .exe whose name contains "server" (else the first .exe). Leaves the executable empty if neither finds anything — the entry stays editable via the normal Edit flow.</summary>
    private static Fenrania.Core.Models.ServerEntry BestEffortEntry(string installPath, int appId)
    {
        var serverExe = FindUeShippingExeRelative(installPath)
                      ?? FindTopLevelServerExe(installPath) ?? "";
        // The placeholder id and name are replaced by the caller. The process name is the
        // executable's name without its extension, or "" when none was found.
        return new Fenrania.Core.Models.ServerEntry { Id = "temp", Name = "temp", Kind = ServerKind.Steam, AppId = appId, InstallPath = installPath, ServerExe = serverExe, ProcessName = Path.GetFileNameWithoutExtension(serverExe) };
    }

    private static string? FindUeShippingExeRelative(string installPath)
    {
        if (!Directory.Exists(installPath)) return null;
        try
        {
            foreach (var sub in Directory.EnumerateDirectories(installPath))
            {
                var binDir = Path.Combine(sub, "Binaries", "Win64");
                if (!Directory.Exists(binDir)) continue;
                // Takes the first Shipping executable under any top-level subfolder's
                // Binaries\Win64.
                var exe = Directory.EnumerateFiles(binDir, "*-Win64-Shipping.exe").FirstOrDefault();
                if (exe is not null) return Path.GetRelativePath(installPath, exe);
            }
        }
        catch { /* best-effort */ }
        return null;
    }

    private static string? FindTopLevelServerExe(string installPath)
    {
        if (!Directory.Exists(installPath)) return null;
        var exeNames = Directory.EnumerateFiles(installPath, "*.exe", SearchOption.TopDirectoryOnly)
                                .Select(Path.GetFileName).Where(f => f is not null).Select(f => f!).ToList();
        // An executable whose name contains "server" is preferred. Otherwise the first one listed
        // is used, in whatever order the filesystem returns.
        return exeNames.FirstOrDefault(f => f.Contains("server", StringComparison.OrdinalIgnoreCase))
               ?? exeNames.FirstOrDefault();
    }

    public static string Slugify(string name)
    {
        // Every character outside a-z and 0-9 becomes '-'. Runs of dashes are then collapsed and
        // trimmed from the ends. Example: "ARK: Survival" becomes "ark-survival".
        var slug = new string(name.ToLowerInvariant()
            .Select(c => c is >= 'a' and <= 'z' || c is >= '0' and <= '9' ? c : '-')
            .ToArray());
        while (slug.Contains("--")) slug = slug.Replace("--", "-");
        var trimmed = slug.Trim('-');
        // A name with no ASCII letters or digits would slug to empty. It gets "server-" plus 8 hex
        // characters of a fresh GUID instead, so two such calls give different ids.
        return string.IsNullOrEmpty(trimmed) ? ("server-" + Guid.NewGuid().ToString("N")[..8]) : trimmed;
    }

    // ── Lifecycle ──────────────────────────────────────────────────
    public UpdateOutcome UpdateServer(string id) => UpdateServer(id, null);

    /// <summary>SteamCMD <c>validate</c> the server's files (steamcmd-acquired only). Slow and silent — run async with a wait UI. Stops the server first.</summary>
    public UpdateOutcome RepairServer(string id, Action<string>? onOutputLine, System.Threading.CancellationToken ct = default)
    {
        var entry = Get(id);
        // Non-SteamCMD games report success without doing anything, because there is no validate
        // for them.
        if (IsNonSteamcmdAcquire(entry))
            return new UpdateOutcome(true, $"{entry.Name} verifies by re-downloading it from Add-a-Game.", null);
        using var _ = _launcher.OperationLock.Acquire(id);
        _launcher.Stop(id);
        onOutputLine?.Invoke("Verifying game files (this can take a while and shows no percent)...");
        return _updaters.For(entry).Update(entry, verify: true, onOutputLine, ct);
    }

    public UpdateOutcome UpdateServer(string id, Action<string>? onOutputLine, System.Threading.CancellationToken ct = default)
    {
        var entry = Get(id);
        if (IsNonSteamcmdAcquire(entry))
            return new UpdateOutcome(true, $"{entry.Name} updates by re-downloading it from Add-a-Game — nothing to update here.", null);
        // The operation lock is held for the whole update, including any recovery and reinstall
        // below. The server is stopped inside the lock, so nothing can relaunch it while steamcmd
        // writes files.
        using var _ = _launcher.OperationLock.Acquire(id);
        _launcher.Stop(id);
        var libraryRoot = _store.Load().Settings.LibraryRoot;
        // The install dir from the Steam manifest wins over the catalog's installdir. When neither
        // gives one, the entry's stored InstallPath is used unchanged.
        var resolvedDir = Fenrania.Core.Detection.AppManifestParser.TryReadFromLibrary(libraryRoot, entry.AppId)?.InstallDir
                          ?? _catalog.Find(entry.AppId)?.InstallDir;
        var resolvedInstallPath = string.IsNullOrEmpty(resolvedDir) ? entry.InstallPath : Path.Combine(libraryRoot, "steamapps", "common", resolvedDir);
        // Before steamcmd: make sure the shared Steamworks redist is intact, or every server sharing it fails at launch.
        if (entry.Kind == ServerKind.Steam)
            RepairSharedRedistIfBroken(libraryRoot, onOutputLine);
        var outcome = _updaters.For(entry).Update(entry, verify: false, onOutputLine, ct);
        // steamcmd can report success without writing the game files. Detect the missing install folder even when
        // steamcmd said success and recover by dropping the manifest and staging state, then validating.
        if (!ct.IsCancellationRequested && outcome.Succeeded && entry.Kind == ServerKind.Steam && !string.IsNullOrWhiteSpace(resolvedInstallPath) && !Directory.Exists(resolvedInstallPath))
        {
            onOutputLine?.Invoke("steamcmd reported up-to-date but the game files are missing — re-acquiring and re-downloading…");
            // The manifest and the staging state must both go before the verify pass. If either is
            // left, steamcmd resumes from the stale state instead of downloading again.
            DeleteAppManifest(libraryRoot, entry.AppId);
            ClearSteamStaging(libraryRoot, entry.AppId, onOutputLine);
            outcome = _updaters.For(entry).Update(entry, verify: true, onOutputLine, ct);
        }
        // steamcmd stuck in a failure state: re-acquire and validate, then fall back to a clean reinstall.
        if (!ct.IsCancellationRequested && !outcome.Succeeded && entry.Kind == ServerKind.Steam && IsStuckUpdateState(outcome.Message))
        {
            onOutputLine?.Invoke("Update stuck (steamcmd left it at 0x6) — re-acquiring the manifest and validating…");
            onOutputLine?.Invoke("(this verifies all installed files first — for a large game it can sit a few minutes with no visible movement while it preallocates/verifies; it IS working)");
            DeleteAppManifest(libraryRoot, entry.AppId);
            ClearSteamStaging(libraryRoot, entry.AppId, onOutputLine);
            RepairSharedRedistIfBroken(libraryRoot, onOutputLine);
            outcome = _updaters.For(entry).Update(entry, verify: true, onOutputLine, ct);
            // Fall back to a full reinstall only after one validate attempt has also ended stuck.
            // ReinstallServer backs up saves first, when a data profile exists, and then wipes the
            // install folder.
            if (!ct.IsCancellationRequested && !outcome.Succeeded && IsStuckUpdateState(outcome.Message))
            {
                onOutputLine?.Invoke("Still stuck — falling back to a clean reinstall (saves backed up, full re-download)…");
                // The operation lock taken at the top of UpdateServer is still held here.
                // ReinstallServer reaches Backup, which acquires the same lock for the same id
                // again.
                outcome = ReinstallServer(id, onOutputLine, ct);
            }
        }
        if (outcome.Succeeded)
        {
            var current = Get(id);
            // Repoint the entry only when the resolved folder differs from the stored one and
            // exists on disk. Comparison is case-insensitive, so a path that differs only in case
            // is not rewritten. A folder another server runs from is never taken over: an instance
            // copy keeps its own folder instead of moving onto the original's.
            if (!string.IsNullOrEmpty(resolvedInstallPath) &&
                !string.Equals(current.InstallPath, resolvedInstallPath, StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(resolvedInstallPath) &&
                !ListServers().Any(s => s.Id != id && string.Equals(s.InstallPath, resolvedInstallPath, StringComparison.OrdinalIgnoreCase)))
                current = current with { InstallPath = resolvedInstallPath };
            // Record the installed build so the update indicator can clear.
            if (outcome.NewVersion is not null)
                current = current with { LastKnownBuildId = outcome.NewVersion };
            _store.Upsert(current);
            TryRescan(id);
        }
        return outcome;
    }

    public IServerHandle LaunchServer(string id) => _launcher.Launch(Get(id));

    public void StopServer(string id) => _launcher.Stop(id);

    /// <summary>Stop every running server with a bounded escalation (see <see cref="ServerLauncher.StopAll"/>).</summary>
    public void StopAllServers() => _launcher.StopAll();

    // ── Liveness: reconcile with actual process state ──────────────

    /// <summary>
    /// Kill game servers left running by a previous GUI session — e.g. when the GUI is closed with servers still up, so their in-memory handles (and stop buttons) are lost (see <see cref="ServerLauncher.KillOrphans"/>). Idempotent — a no-op with nothing registered.
    /// </summary>
    public void CleanupOrphans() => _launcher.KillOrphans(_store.Load().Servers);

    /// <summary>
    /// Re-attach control to registered servers that are already running but weren't launched by this process — e.g. the GUI restarted while a server kept running.
    /// </summary>
    public IReadOnlyList<string> AdoptRunningServers()
        => _launcher.AdoptRunning(_store.Load().Servers);

    /// <summary>The live control handle for a running server, or <c>null</c> if it isn't running.</summary>
    public IServerHandle? RunningHandle(string id) => _launcher.Get(id);

    public IReadOnlyList<string> AvailableBranches(string id)
    {
        // Any failure, including an unknown id, yields no branches.
        try { var entry = Get(id); return _updaters.For(entry).AvailableBranches(entry); }
        catch { return Array.Empty<string>(); }
    }

    public void SetBranch(string id, string branch) => _store.Upsert(Get(id) with { Branch = branch ?? "" });

    public string BranchFor(string id) => Get(id).Branch;

    public bool IsServerRunning(string id) => _launcher.IsRunning(id);

    /// <summary>
    /// Installed vs latest available version. SteamCMD-acquired games consult the updater; others have no lookup, so their latest version is unknown. Network lookups throw on failure — the caller treats that as unknown.
    /// </summary>
    public VersionStatus GetVersionStatus(string id)
    {
        var entry = Get(id);
        var installed = entry.LastKnownBuildId ?? "";
        if (IsNonSteamcmdAcquire(entry))
            return new VersionStatus(installed, null, false); // no version lookup for these
        var latest = _updaters.For(entry).LatestVersion(entry);
        // An update is flagged only when a latest id is known and differs as a string from the
        // installed one.
        var hasUpdate = !string.IsNullOrEmpty(latest) && latest != installed;
        return new VersionStatus(installed, latest, hasUpdate);
    }

    /// <summary>Build id + icon hash from one remote lookup. Same network cost as <see cref="GetVersionStatus"/>.</summary>
    public RemoteInfo GetRemoteInfo(string id)
    {
        var entry = Get(id);
        var installed = entry.LastKnownBuildId ?? "";
        if (IsNonSteamcmdAcquire(entry))
            return new RemoteInfo(new VersionStatus(installed, null, false), null);
        var remote = _updaters.For(entry).FetchRemote(entry);
        var hasUpdate = !string.IsNullOrEmpty(remote.LatestBuildId) && remote.LatestBuildId != installed;
        return new RemoteInfo(new VersionStatus(installed, remote.LatestBuildId, hasUpdate), remote.IconHash);
    }

    /// <summary>Remote info for every registered server. SteamCMD entries share one batched lookup per updater (via <see cref="IServerUpdater.FetchRemoteBatch"/>); download/manual entries get no latest version. Best-effort.</summary>
    public IReadOnlyList<(string Id, RemoteInfo Remote)> GetAllRemoteInfo()
    {
        var results = new List<(string Id, RemoteInfo Remote)>();
        var servers = _store.Load().Servers;
        // Non-SteamCMD entries get no latest version. A group whose batch lookup fails gets nulls
        // instead of throwing.
        foreach (var e in servers.Where(IsNonSteamcmdAcquire))
            results.Add((e.Id, new RemoteInfo(new VersionStatus(e.LastKnownBuildId ?? "", null, false), null)));
        foreach (var group in servers.Where(e => !IsNonSteamcmdAcquire(e))
                                     .GroupBy(e => _updaters.For(e)))
        {
            IReadOnlyDictionary<string, RemoteAppInfo> byId;
            // A failed batch leaves every entry in the group with no remote info, not an error.
            try { byId = group.Key.FetchRemoteBatch(group.ToList()); }
            catch { byId = new Dictionary<string, RemoteAppInfo>(); }
            foreach (var e in group)
            {
                // An entry missing from the batch result gets null build and icon values.
                var remote = byId.TryGetValue(e.Id, out var r) ? r : new RemoteAppInfo(null, null);
                var installed = e.LastKnownBuildId ?? "";
                var hasUpdate = !string.IsNullOrEmpty(remote.LatestBuildId) && remote.LatestBuildId != installed;
                results.Add((e.Id, new RemoteInfo(new VersionStatus(installed, remote.LatestBuildId, hasUpdate), remote.IconHash)));
            }
        }
        return results;
    }

    /// <summary>True when an update's failure message shows steamcmd left the app without usable game files. Used to decide when the recovery fallbacks should fire.</summary>
    private static bool IsStuckUpdateState(string message) =>
        message.Contains("state is 0x", StringComparison.OrdinalIgnoreCase) || message.Contains("Missing game files", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Delete a game's <c>appmanifest_&lt;appid&gt;.acf</c> so SteamCMD re-bootstraps it on the next install instead of "validating" from the stale manifest.
    /// </summary>
    private static void DeleteAppManifest(string libraryRoot, int appId)
    {
        try
        {
            var manifest = Path.Combine(libraryRoot, "steamapps", $"appmanifest_{appId}.acf");
            if (File.Exists(manifest)) File.Delete(manifest);
        }
        catch { /* best effort; the next validate handles a stale manifest */ }
    }

    // ── Icon ──────────────────────────────────────────────────────

    public bool HasDataProfile(string id) => _dataProfiles.For(Get(id)) is not null;

    /// <summary>
    /// The Steam AppId to pull this server's icon from — its catalog icon appid when known else its own, except for the synthetic non-Steam appids (≥900000000) which aren't real Steam apps.
    /// </summary>
    public int IconAppIdFor(string id)
    {
        var entry = _store.Load().Servers.FirstOrDefault(s => s.Id == id);
        if (entry is null) return 0;
        var profile = _catalog.Find(entry.AppId);
        // A positive catalog icon appid wins. Otherwise sentinel appids give 0, meaning no Steam
        // icon.
        if (profile?.IconAppId is int iconAppId && iconAppId > 0) return iconAppId;
        return IsNonSteamSentinelAppId(entry.AppId) ? 0 : entry.AppId;
    }

    /// <summary>The real Steam appid to pull an entry's art from, as resolved by the catalog.</summary>
    public int ArtAppIdFor(int appId) => _catalog.ArtAppIdFor(appId);

    /// <summary>
    /// Appids at or above 900000000 are synthetic non-Steam ids, never queried against Steam.
    /// </summary>
    private static bool IsNonSteamSentinelAppId(int appId) => appId >= 900000000;

    /// <summary>The client icon hash for an icon appid, or null when it can't be read.</summary>
    public string? ClientIconHashFor(int iconAppId)
    {
        if (iconAppId <= 0) return null;
        // A throwaway entry, used only to reach an updater for this appid. It is never stored.
        var bootstrap = new Fenrania.Core.Models.ServerEntry { Id = "_icon", Name = "_icon", Kind = ServerKind.Steam, AppId = iconAppId, InstallPath = "", ServerExe = "" };
        try { return _updaters.For(bootstrap).ClientIconHash(bootstrap); }
        catch { return null; } // offline / steamcmd missing: caller falls back to the header logo
    }

    // ── Version name ────────────────────────────────────────────

    /// <summary>
    /// Read a human-readable version name: Bedrock's recorded build, a deployment id from a game's server description file, or the text after the last ": " on the first line of a root <c>VERSION</c> file (at most 60 characters). Returns <c>""</c> when a game has no readable version identity.
    /// </summary>
    public string VersionNameFor(string id)
    {
        var entry = Get(id);
        if (entry.Kind == Fenrania.Core.Models.ServerKind.Bedrock) return entry.LastKnownBuildId ?? "";
        // This one appid reads its version from a deployment id in its server description file
        // first. The VERSION file is the fallback when that file is missing or unreadable.
        if (entry.AppId == 4129620)
        {
            var descPath = Path.Combine(entry.InstallPath, "R5", "ServerDescription.json");
            if (File.Exists(descPath))
            {
                try
                {
                    return Fenrania.Core.Config.JsonConfigFile.Load(descPath).Get("DeploymentId") ?? "";
                }
                catch { /* unreadable — fall through to the VERSION file */ }
            }
        }
        try
        {
            var versionFile = Path.Combine(entry.InstallPath, "VERSION");
            if (File.Exists(versionFile))
            {
                var first = File.ReadLines(versionFile).FirstOrDefault() ?? "";
                // The last ": " on the first line splits the text. Example: "Build: 1.2: rc3"
                // gives "rc3". A line with no ": " is used whole.
                var colon = first.LastIndexOf(": ", StringComparison.Ordinal);
                var val = (colon >= 0 ? first[(colon + 2)..] : first).Trim();
                // Capped at 60 characters.
                return val.Length <= 60 ? val : val[..60];
            }
        }
        catch { /* unreadable file → no name */ }
        return "";
    }

    private ServerEntry Get(string id) =>
        _store.Load().Servers.FirstOrDefault(s => s.Id == id)
        ?? throw new InvalidOperationException($"No server with id '{id}'.");

    // ── Console commands ──────────────────────────────────────────

    /// <summary>Console command vocabulary for a registered server, resolved from its catalog profile.</summary>
    public ConsoleProfile ConsoleCommandsFor(string id)
    {
        var entry = Get(id);
        var profile = _catalog.Find(entry.AppId);
        return ConsoleCommands.For(entry, profile);
    }

    // ── Declared ports ────────────────────────────────────────────

    /// <summary>The catalog profile for a registered server, or null.</summary>
    public GameProfile? CatalogProfileFor(string id)
    {
        var entry = _store.Load().Servers.FirstOrDefault(s => s.Id == id);
        return entry is null ? null : _catalog.Find(entry.AppId);
    }

    /// <summary>The catalog profile for an <b>appid</b>, or null — for flows that resolve by appid before the entry exists.</summary>
    public GameProfile? CatalogProfile(int appId) => _catalog.Find(appId);

    /// <summary>
    /// Box + hero art URLs for this entry as resolved for non-Steam art, or <c>(null, null)</c> when the server isn't registered.
    /// </summary>
    public (string? BoxUrl, string? HeroUrl) RemoteArtFor(string id)
    {
        var entry = _store.Load().Servers.FirstOrDefault(s => s.Id == id);
        return entry is null ? (null, null) : Fenrania.Core.Art.NonSteamArt.For(entry.AppId, entry.Kind);
    }

    public string PublicHostname => _store.Load().Settings.PublicHostname;

    /// <summary>The library folder all registered servers live under.</summary>
    public string LibraryRoot => _store.Load().Settings.LibraryRoot;

    public bool UseRedesignedWindow => _store.Load().Settings.UseRedesignedWindow;

    public void SetUseRedesignedWindow(bool value)
    {
        var data = _store.Load();
        _store.Save(data with { Settings = data.Settings with { UseRedesignedWindow = value } });
    }

    public void SetPublicHostname(string host)
    {
        var data = _store.Load();
        _store.Save(data with { Settings = data.Settings with { PublicHostname = host.Trim() } });
    }

    /// <summary>Rename a registered server's display name (trimmed; ignores blank).</summary>
    public void RenameServer(string id, string name)
    {
        // A blank name is ignored, so the display name never becomes empty.
        if (string.IsNullOrWhiteSpace(name)) return;
        _store.Upsert(Get(id) with { Name = name.Trim() });
    }

    /// <summary>Record that this server's first START succeeded. Returns true if this call was the one that flipped it; false if it was already confirmed or the server is unknown.</summary>
    public bool MarkBootConfirmed(string id)
    {
        var entry = _store.Load().Servers.FirstOrDefault(s => s.Id == id);
        if (entry is null || entry.BootConfirmed) return false;
        _store.Upsert(entry with { BootConfirmed = true });
        return true;
    }

    // ── Per-server address overrides ──────────────────────────────

    /// <summary>Set (or clear, via null/blank) a server's address overrides — the LAN IP, a hand-entered public IP, the real public port, and the DNS hostname.</summary>
    public void SetAddressOverrides(string id, string? lan, string? publicIp, string? publicPort, string? dns)
    {
        var entry = Get(id);
        _store.Upsert(entry with
        {
            LanOverride        = Norm(lan),
            PublicIpOverride   = Norm(publicIp),
            PublicPortOverride = Norm(publicPort),
            DnsOverride        = Norm(dns),
        });
    }

    // ── Co-host instances ─────────────────────────────────────────

    /// <summary>Add another instance of the same game; returns its new id.</summary>
    public string AddInstance(string gameId, string? label = null) => CreateInstance(gameId, label, wipeSaves: true);

    /// <summary>Clone an instance — same game files and saves, fresh ports — as a sibling with the same GroupId. Returns its new id.</summary>
    public string DuplicateInstance(string sourceId, string? label = null)
        => CreateInstance(sourceId, label ?? Get(sourceId).DisplayName + " copy", wipeSaves: false);

    private string CreateInstance(string sourceId, string? label, bool wipeSaves)
    {
        var source   = Get(sourceId);
        var profile  = CatalogProfile(source.AppId);
        var portProf = Fenrania.Core.Instances.PortProfileRegistry.For(source.AppId, profile?.GamePort);
        var siblings = ListServers().Where(s => s.AppId == source.AppId).ToList();

        // Each sibling's ports are its profile defaults shifted by its PortOffset. Every port any
        // sibling uses goes into the consumed set, so the new instance never collides with them.
        var consumed = new HashSet<int>();
        foreach (var sib in siblings)
        {
            var ports = portProf.Ports.ToDictionary(p => p.Name, p => p.Default + sib.PortOffset);
            var sibAssign = new Fenrania.Core.Instances.PortAssignment(sib.PortOffset, ports);
            foreach (var p in Fenrania.Core.Instances.PortAllocator.Consumed(portProf, sibAssign)) consumed.Add(p);
        }
        // Ports the OS already reports as in use, for TCP or UDP, are rejected too. This is a
        // one-time snapshot, so a port taken after it is not seen here.
        var active = ActiveOsPorts();
        var assign = Fenrania.Core.Instances.PortAllocator.Allocate(portProf, consumed,
            port => !active.Contains(port));

        var number = NextInstanceNumber(source, siblings);
        var name   = label ?? $"{source.Name} {number}";
        var plan   = Fenrania.Core.Instances.InstancePlanner.Plan(portProf, assign, source.Args, name);

        // The copy goes to a fresh "<folder> (N)" sibling directory with N starting at 2. Example:
        // "...\Valheim" becomes "...\Valheim (2)" when that name is free.
        var newInstallDir = NextSiblingInstallDir(source.InstallPath);
        Fenrania.Core.Storage.DirectoryCopy.MergeInto(source.InstallPath, newInstallDir);
        // Port edits are written into the copied config, never the source's. The source instance
        // keeps its own ports.
        Fenrania.Core.Instances.ConfigPortWriter.Apply(newInstallDir, plan.ConfigEdits);

        // Group id is taken from the source or derived as "g<appid>". Every instance cloned from
        // the same ungrouped source joins one group.
        var groupId = source.GroupId ?? ("g" + source.AppId);
        var newId   = UniqueId(Fenrania.Core.Instances.InstancePlanner.Slug(name));
        // The new row goes last in the grid: one past the highest SortOrder, or 1 when the library
        // is empty.
        var sortAppended = ListServers().Select(s => s.SortOrder).DefaultIfEmpty(0).Max() + 1;
        var newEntry = source with
        {
            Id = newId,
            InstallPath = newInstallDir,
            Args = plan.NewArgs,
            GroupId = groupId,
            InstanceLabel = name,
            SortOrder = sortAppended,
            PortOffset = assign.Offset,
            Hosting = HostingState.Red,
            BootConfirmed = false,
        };
        _store.Upsert(newEntry);

        // On the first clone the source joins the group too. It is labelled "<Name> 1" unless it
        // already has a label.
        if (source.GroupId is null)
            _store.Upsert(source with
            {
                GroupId = groupId,
                InstanceLabel = string.IsNullOrWhiteSpace(source.InstanceLabel)
                                ? source.Name + " 1" : source.InstanceLabel
            });

        // The wipe runs after the upsert, because WipeServer looks the entry up by id. It deletes
        // only save paths inside the new install, so copied config and ports stay.
        if (wipeSaves && HasDataProfile(newId))
            WipeServer(newId, eraseConfig: false, copiedOnly: true); // a fresh character — keep the tuned config, drop any copied saves

        // Mods are copied last, once both install folders exist.
        _mods.CopyForNewInstance(sourceId, newId, source.InstallPath, newInstallDir);
        return newId;
    }

    /// <summary>Delete an instance: stop, wipe its folder, remove the row, and ungroup a group that drops to one member (an automatic label on the survivor is cleared).</summary>
    public void DeleteInstance(string id)
    {
        var entry = Get(id);
        WipeInstall(entry);
        _store.Remove(id);
        if (entry.GroupId is not null)
        {
            // The group is re-read after the removal, so the deleted entry is not counted. Only a
            // group left with exactly one member is dissolved.
            var remaining = ListServers().Where(s => s.GroupId == entry.GroupId).ToList();
            if (remaining.Count == 1)
            {
                var last = remaining[0];
                _store.Upsert(last with
                {
                    GroupId = null,
                    InstanceLabel = IsAutoLabel(last) ? null : last.InstanceLabel,
                });
            }
        }
    }

    private static bool IsAutoLabel(ServerEntry e)
        => !string.IsNullOrWhiteSpace(e.InstanceLabel)
           && System.Text.RegularExpressions.Regex.IsMatch(e.InstanceLabel!, "^" + System.Text.RegularExpressions.Regex.Escape(e.Name) + "\\s+\\d+$");

    /// <summary>Persist grid order — one upsert per changed row.</summary>
    public void ApplySortOrder(IReadOnlyDictionary<string, int> changes)
    {
        foreach (var kv in changes)
        {
            var entry = ListServers().FirstOrDefault(s => s.Id == kv.Key);
            // Only rows whose order actually changed are written. Ids not in the library are
            // skipped.
            if (entry is not null && entry.SortOrder != kv.Value) _store.Upsert(entry with { SortOrder = kv.Value });
        }
    }

    private static HashSet<int> ActiveOsPorts()
    {
        var set = new HashSet<int>();
        try
        {
            var props = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            foreach (var ep in props.GetActiveTcpListeners()) set.Add(ep.Port);
            // UDP listeners count too, because game servers often bind UDP-only ports.
            foreach (var ep in props.GetActiveUdpListeners()) set.Add(ep.Port);
        }
        catch { /* best effort; uniqueness is backstopped by actual bind-clash */ }
        return set;
    }

    private static string NextSiblingInstallDir(string sourceInstall)
    {
        var parentDir = sourceInstall.TrimEnd('\\', '/');
        var parent    = Directory.GetParent(parentDir)?.FullName ?? parentDir;
        var baseName  = Path.GetFileName(parentDir);
        // The loop only ends on a free name. It probes upward from 2 and never reuses an existing
        // folder.
        for (var i = 2; ; i++)
        {
            var candidate = Path.Combine(parent, $"{baseName} ({i})");
            if (!Directory.Exists(candidate)) return candidate;
        }
    }

    private string UniqueId(string baseId)
    {
        if (string.IsNullOrWhiteSpace(baseId)) baseId = "instance";
        var taken = ListServers().Select(s => s.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(baseId)) return baseId;
        // Suffixes start at 2, giving "base", "base-2", "base-3"… Comparison ignores case,
        // matching the store's case-insensitive id checks.
        for (var i = 2; ; i++)
        {
            var candidate = baseId + "-" + i;
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    private static int NextInstanceNumber(ServerEntry source, IReadOnlyList<ServerEntry> siblings)
    {
        var numbers = siblings.Select(NumberOf).ToList();
        // An ungrouped, unnumbered source counts as instance 1, so its first clone is numbered 2
        // rather than 1.
        if (source.GroupId is null && NumberOf(source) == 0) numbers.Add(1);
        // Example: sibling labels "Game 1" and "Game 3" give 4. Gaps are never refilled.
        return numbers.DefaultIfEmpty(0).Max() + 1;
    }

    private static int NumberOf(ServerEntry e)
    {
        // Only a number at the end of the label counts, optionally followed by whitespace. "Game
        // 2b" yields 0.
        var m = System.Text.RegularExpressions.Regex.Match(e.InstanceLabel ?? "", @"(\d+)\s*$");
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : 0;
    }

    /// <summary>Give every unlabelled grouped server an explicit label by its position in its group. Returns true if any label changed.</summary>
    public bool NormalizeInstanceLabels()
    {
        var changed = false;
        foreach (var group in ListServers().Where(s => s.GroupId is not null).GroupBy(s => s.GroupId!))
        {
            // Position comes from SortOrder, ties broken by id. Labels stay stable across calls as
            // long as the order is unchanged.
            var ordered = group.OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList();
            for (var i = 0; i < ordered.Count; i++)
                if (string.IsNullOrWhiteSpace(ordered[i].InstanceLabel))
                {
                    _store.Upsert(ordered[i] with { InstanceLabel = ordered[i].Name + " " + (i + 1) });
                    changed = true;
                }
        }
        return changed;
    }

    public void RenameInstance(string id, string label)
    {
        var entry = Get(id);
        _store.Upsert(entry with { InstanceLabel = string.IsNullOrWhiteSpace(label) ? null : label.Trim() });
    }

    // ── Scheduling ───────────────────────────────────────────────

    /// <summary>The scheduled tasks for a registered server.</summary>
    public System.Collections.Generic.IReadOnlyList<Fenrania.Core.Scheduling.ScheduledTask> Schedules(string serverId)
        => _schedules.ForServer(serverId);

    /// <summary>Add a scheduled task and return it with its new <see cref="Fenrania.Core.Scheduling.ScheduledTask.Id"/>.</summary>
    public Fenrania.Core.Scheduling.ScheduledTask AddSchedule(Fenrania.Core.Scheduling.ScheduledTask task)
        => _schedules.Add(task);

    /// <summary>Replace a scheduled task in place, keyed by its <see cref="Fenrania.Core.Scheduling.ScheduledTask.Id"/>.</summary>
    public void UpdateSchedule(Fenrania.Core.Scheduling.ScheduledTask task) => _schedules.Update(task);

    /// <summary>Delete a scheduled task by its id.</summary>
    public void DeleteSchedule(string taskId) => _schedules.Delete(taskId);

    /// <summary>
    /// Run one task's pipeline now, through a lazily created <see cref="SchedulerService"/> over an <see cref="AppControllerSchedulerHost"/>.
    /// </summary>
    public System.Threading.Tasks.Task RunScheduleNowAsync(string taskId)
    {
        // Created on first use and reused after that. It takes whatever hosting supervisor is set
        // at that moment.
        if (_scheduleRunNowService is null)
        {
            _scheduleRunNowHost = new AppControllerSchedulerHost(this, _eventLog, _hostingSupervisor);
            _scheduleRunNowService = new SchedulerService(_schedules, _scheduleRunNowHost, _clock, TimeZoneInfo.Local);
        }
        return _scheduleRunNowService.RunNowAsync(taskId);
    }

    private AppControllerSchedulerHost? _scheduleRunNowHost;
    private SchedulerService? _scheduleRunNowService;

    // ── Hosting sessions ──────────────────────────────────────────

    /// <summary>Optional hosting supervisor, handed to the scheduler host that <see cref="RunScheduleNowAsync"/> creates.</summary>
    public void SetHostingSupervisor(HostingSupervisor? supervisor) => _hostingSupervisor = supervisor;

    private HostingSupervisor? _hostingSupervisor;

    private sealed class PrimeLauncherAdapter : IPrimeLauncher
    {
        private readonly ServerLauncher _launcher;
        private readonly string _id;
        public PrimeLauncherAdapter(ServerLauncher launcher, string id) { _launcher = launcher; _id = id; }
        public void Launch(ServerEntry e) => _launcher.Launch(e);
        /// <summary>
        /// Priming treats not running as exited.
        /// </summary>
        public bool HasExited => !_launcher.IsRunning(_id);
        public void StopServer(ServerEntry e) => _launcher.Stop(e.Id);
    }
}
