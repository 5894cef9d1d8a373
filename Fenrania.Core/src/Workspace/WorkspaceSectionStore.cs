/*
 * Remembers, per server id, which workspace sections are expanded. A JSON map of server id to
 * section names is loaded once at construction, and the whole file is rewritten on every change.
 * Servers with no saved entry fall back to the defaults, and read or write errors are swallowed.
 */
namespace Fenrania.Core.Workspace;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

public sealed class WorkspaceSectionStore
{
    private static readonly WorkspaceSection[] DefaultExpanded = { WorkspaceSection.Live, WorkspaceSection.Console };

    private readonly string _path;
    private readonly IWorkspaceSectionFileSystem _fs;
    /// <summary>
    /// Server ids are matched case-insensitively, on load as well as on lookup.
    /// </summary>
    private readonly Dictionary<string, HashSet<WorkspaceSection>> _state =
        new(StringComparer.OrdinalIgnoreCase);

    public WorkspaceSectionStore(string dataDir, IWorkspaceSectionFileSystem? fileSystem = null)
    {
        _fs = fileSystem ?? RealWorkspaceSectionFileSystem.Instance;
        _path = Path.Combine(dataDir, "workspace-sections.json");
        Load();
    }

    public bool IsExpanded(string serverId, WorkspaceSection section)
    {
        if (_state.TryGetValue(serverId, out var set))
            return set.Contains(section);
        return DefaultExpanded.Contains(section);
    }

    public void SetExpanded(string serverId, WorkspaceSection section, bool expanded)
    {
        if (!_state.TryGetValue(serverId, out var set))
        {
            // Seeding from the defaults keeps the other sections as the user last saw them; for
            // example, collapsing Console on a new server leaves the set holding only Live.
            set = new(DefaultExpanded);
            _state[serverId] = set;
        }

        if (expanded) set.Add(section);
        else set.Remove(section);

        Save();
    }

    private void Load()
    {
        try
        {
            if (!_fs.FileExists(_path)) return;
            var raw = _fs.ReadAllText(_path);
            var parsed = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(raw);
            if (parsed is null) return;
            foreach (var (serverId, names) in parsed)
            {
                var set = new HashSet<WorkspaceSection>();
                // Unknown names are skipped, so a server whose names all fail to parse gets an
                // empty set and shows every section collapsed instead of the defaults.
                foreach (var name in names)
                    if (Enum.TryParse<WorkspaceSection>(name, out var s))
                        set.Add(s);
                _state[serverId] = set;
            }
        }
        catch
        {
            // Corrupt file — treat as no persisted state, rather than crash the app on launch.
            _state.Clear();
        }
    }

    private void Save()
    {
        try
        {
            var serializable = _state.ToDictionary(kv => kv.Key, kv => kv.Value.Select(s => s.ToString()).ToList());
            // Sections are written by enum name, which is the form Load parses back.
            _fs.WriteAllText(_path, JsonSerializer.Serialize(serializable));
        }
        catch
        {
            // UI state, not critical — never let a write error bubble up into UX.
        }
    }
}
