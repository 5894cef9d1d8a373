/*
 * Lazily streams server installs found one level below each root: roots are taken in the given
 * order, their subdirectories are sorted case-insensitively, and each one goes to the folder
 * detector. Listing and detection failures become an empty list or a skipped directory, so one bad
 * folder never ends the scan. Cancellation is checked outside those catches, so it still throws.
 */
using Fenrania.Core.Detection;
using Fenrania.Core.Models;

namespace Fenrania.Core.FirstRun;

/// <summary>
/// Read-only scan for server installs under the given roots. Bounded fan-out (roots x subdirectories,
/// 1 level), each finding flagged through <paramref name="isRegistered"/>, IAsyncEnumerable with a
/// yield-back after every finding. Never writes/mutates.
/// </summary>
public sealed class FirstRunScanner
{
    private readonly FolderDetector _detector;
    private readonly Func<int, bool> _isRegistered;
    private readonly IFirstRunFileSystem _fs;

    public FirstRunScanner(FolderDetector detector, Func<int, bool>? isRegistered = null, IFirstRunFileSystem? fileSystem = null)
    {
        _detector = detector;
        // Without a callback, every finding reports as not registered.
        _isRegistered = isRegistered ?? (_ => false);
        _fs = fileSystem ?? RealFirstRunFileSystem.Instance;
    }

    public async IAsyncEnumerable<FirstRunFinding> ScanAsync(IEnumerable<string> roots, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var dir in SafeListSubdirectories(root))
            {
                ct.ThrowIfCancellationRequested();
                var finding = SafeDetect(dir, seen);
                if (finding is null)
                    continue;
                yield return finding;
                // Task.Yield makes the rest of the scan continue asynchronously after each finding
                // is handed back.
                await Task.Yield();
            }
        }
    }

    private List<string> SafeListSubdirectories(string root)
    {
        try
        {
            if (!_fs.DirectoryExists(root))
                return new List<string>();
            // Sorting fixes the order whatever the file system returns; for example, "b" and "A"
            // come out as "A", then "b".
            return _fs.EnumerateDirectories(root)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>detect one root-child; dedupe (defensive) + flag whether already registered (Draft.AppId used directly, no re-derive).</summary>
    private FirstRunFinding? SafeDetect(string dir, HashSet<string> seen)
    {
        try
        {
            // Add returns false for a path already seen in this scan, so that path is skipped
            // before detection runs.
            if (!seen.Add(dir))
                return null;
            var detection = _detector.Detect(dir);
            var entry = detection.Draft;
            // A draft with no server executable is not treated as an install.
            if (string.IsNullOrEmpty(entry.ServerExe))
                return null;
            return new FirstRunFinding(entry.Name, entry.AppId, dir, _isRegistered(entry.AppId));
        }
        catch
        {
            return null;
        }
    }
}
