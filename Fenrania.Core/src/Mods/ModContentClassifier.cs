/*
 * Classifies a mod archive from its entry paths into a layout plus a SupportsVnp flag. Paths are
 * first normalised: backslashes become slashes, leading slashes are trimmed, and blank entries are
 * dropped. The checks then run in a fixed priority order (proxy DLL, then UE4SS markers, then pak
 * files), and the first layout that any entry matches wins. If nothing matches, the result is
 * Generic.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenrania.Core.Mods;

public static class ModContentClassifier
{
    /// <summary>
    /// Matched case-insensitively against the final path segment only, so "DXGI.DLL" counts.
    /// </summary>
    private static readonly HashSet<string> ProxyDllNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "d3d9.dll",
        "dinput8.dll",
        "dsound.dll",
        "dxgi.dll",
        "winmm.dll",
        "version.dll",
        "xinput1_3.dll",
        "d3d11.dll",
    };

    public static ModClassification Classify(IReadOnlyList<string> entryPaths)
    {
        if (entryPaths == null || entryPaths.Count == 0) return ModClassification.Generic;

        var entries = entryPaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Replace('\\', '/').TrimStart('/'))
            .Where(p => p.Length > 0)
            .ToList();

        // The order decides mixed archives: one holding both dxgi.dll and a .pak is classified
        // ProxyDll, not Pak.
        if (entries.Any(IsProxyDllEntry))
            return new ModClassification(ModLayout.ProxyDll, SupportsVnp: true);
        if (entries.Any(IsUe4ssMarker))
            return new ModClassification(ModLayout.UE4SS, SupportsVnp: false);
        if (entries.Any(IsPakEntry))
            return new ModClassification(ModLayout.Pak, SupportsVnp: true);

        return ModClassification.Generic;
    }

    private static bool IsProxyDllEntry(string path)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Only root-level or one-folder-deep files qualify: "dxgi.dll" and "bin/dxgi.dll" match,
        // but "a/b/dxgi.dll" does not.
        if (parts.Length is 0 or > 2) return false;
        return ProxyDllNames.Contains(parts[^1]);
    }

    private static bool IsUe4ssMarker(string path)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        // Any folder segment named ue4ss counts, but the file name itself is excluded, so a bare
        // file called "ue4ss" does not.
        if (parts.Take(parts.Length - 1).Any(s => string.Equals(s, "ue4ss", StringComparison.OrdinalIgnoreCase)))
            return true;
        // Matches the Mods/<name>/main.lua shape at any depth from three segments up.
        if (parts.Length >= 3
            && string.Equals(parts[0], "Mods", StringComparison.OrdinalIgnoreCase)
            && string.Equals(parts[^1], "main.lua", StringComparison.OrdinalIgnoreCase))
            return true;
        // A root "main.lua" or "<folder>/main.lua" is also treated as a UE4SS script mod.
        if (parts.Length <= 2 && string.Equals(parts[^1], "main.lua", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    private static bool IsPakEntry(string path)
    {
        // An extensionless path yields an empty string here, which matches none of the three
        // container extensions.
        var ext = System.IO.Path.GetExtension(path);
        return ext.Equals(".pak", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".ucas", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".utoc", StringComparison.OrdinalIgnoreCase);
    }
}
