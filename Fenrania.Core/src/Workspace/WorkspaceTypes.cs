namespace Fenrania.Core.Workspace;

/// <summary>The collapsible sections of a server's workspace page.</summary>
public enum WorkspaceSection
{
    Live,
    Console,
    Settings,
    Mods,
    Backups,
    Schedules,
}

/// <summary>The file access <see cref="WorkspaceSectionStore"/> needs, so its state can be tested without disk.</summary>
public interface IWorkspaceSectionFileSystem
{
    bool FileExists(string path);
    string ReadAllText(string path);
    void WriteAllText(string path, string contents);
}
