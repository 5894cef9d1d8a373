using Fenrania.Core.Steam;

namespace Fenrania.Core.FirstRun;

/// <summary>
/// First-run install-root candidates, most-likely first: the launcher's own
/// library folder, then every game library Steam knows about, then the
/// well-known Steam paths as a floor when the registry is missing.
/// </summary>
public static class FirstRunRoots
{
    private static readonly string[] WellKnownSteamRoots =
    [
        @"C:\Program Files (x86)\Steam",
        @"C:\Program Files\Steam",
    ];

    /// <summary>
    /// fenraniaLibraryRoot/steamapps/common first, then the steamapps/common
    /// folder of every Steam library found under the registry's and the
    /// well-known Steam paths, without duplicates.
    /// </summary>
    public static IReadOnlyList<string> DefaultRoots(
        string fenraniaLibraryRoot,
        IFirstRunFileSystem fs,
        ISteamRegistry? registry = null)
    {
        // The launcher's own library always comes first and is added even if it does not exist.
        var roots = new List<string>
        {
            Path.Combine(fenraniaLibraryRoot, "steamapps", "common"),
        };

        // Duplicate Steam roots, such as the registry path matching a well-known path, are scanned
        // only once.
        var seenSteamRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Registry paths come before the well-known ones, keeping the most likely libraries first.
        foreach (var steamRoot in RegistrySteamRoots(registry).Concat(WellKnownSteamRoots))
        {
            if (seenSteamRoots.Add(steamRoot))
            {
                AddLibraryCommonRoots(steamRoot, fs, roots);
            }
        }

        return roots;
    }

    private static IEnumerable<string> RegistrySteamRoots(ISteamRegistry? registry)
    {
        if (registry is null)
        {
            yield break;
        }

        // Each read is guarded separately so a failing user-path read does not hide the machine
        // path.
        string? userPath;
        try
        {
            userPath = registry.ReadUserSteamPath();
        }
        catch
        {
            // Registry access is a discovery hint, never a first-run blocker.
            userPath = null;
        }

        if (!string.IsNullOrWhiteSpace(userPath))
        {
            yield return userPath!;
        }

        string? machinePath;
        try
        {
            machinePath = registry.ReadMachineInstallPath();
        }
        catch
        {
            // Registry access is a discovery hint, never a first-run blocker.
            machinePath = null;
        }

        if (!string.IsNullOrWhiteSpace(machinePath))
        {
            yield return machinePath!;
        }
    }

    private static void AddLibraryCommonRoots(
        string steamRoot,
        IFirstRunFileSystem fs,
        List<string> roots)
    {
        // The Steam root is itself a library, and stays in even when libraryfolders.vdf is missing
        // or unreadable.
        var libraryPaths = new List<string> { steamRoot };
        var libFile = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");

        try
        {
            if (fs.FileExists(libFile))
            {
                // A parse failure partway through adds nothing, since AddRange runs only after
                // ParsePaths returns.
                libraryPaths.AddRange(
                    SteamLibraryFoldersParser.ParsePaths(fs.ReadAllText(libFile)));
            }
        }
        catch
        {
            // Malformed or unreadable metadata is a skipped library, not a
            // first-run-blocking error.
        }

        foreach (var library in libraryPaths)
        {
            var common = Path.Combine(library, "steamapps", "common");
            // Linear scan per add is fine for a handful of libraries; it keeps first-seen order
            // while dropping case-only duplicates.
            if (!roots.Contains(common, StringComparer.OrdinalIgnoreCase))
            {
                roots.Add(common);
            }
        }
    }
}
