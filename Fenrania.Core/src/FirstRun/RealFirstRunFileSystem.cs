namespace Fenrania.Core.FirstRun;

/// <summary>
/// Real read-only File/Dir system for the production first-run scanner. Never writes; catches are
/// bucketed by FirstRunScanner.
/// </summary>
public sealed class RealFirstRunFileSystem : IFirstRunFileSystem
{
    /// <summary>
    /// Stateless, so one shared instance serves every scanner.
    /// </summary>
    public static readonly RealFirstRunFileSystem Instance = new();

    public bool DirectoryExists(string path) => Directory.Exists(path);
    public bool FileExists(string path) => File.Exists(path);
    public string ReadAllText(string path) => File.ReadAllText(path);
    /// <summary>
    /// Lazy enumeration; exceptions may surface while iterating, which the scanner's catch covers.
    /// </summary>
    public IEnumerable<string> EnumerateDirectories(string path) => Directory.EnumerateDirectories(path);
}
