/*
 * Disk backing for workspace section state, shared through Instance; each write creates the parent
 * folder first and then goes through the temp-file-and-move write.
 */
namespace Fenrania.Core.Workspace;

using System.IO;
using Fenrania.Core.Storage;

public sealed class RealWorkspaceSectionFileSystem : IWorkspaceSectionFileSystem
{
    public static readonly RealWorkspaceSectionFileSystem Instance = new();

    public bool FileExists(string path) => File.Exists(path);

    public string ReadAllText(string path) => File.ReadAllText(path);

    public void WriteAllText(string path, string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AtomicFile.WriteAllText(path, contents);
    }
}
