namespace Fenrania.Core.Mods;

/// <summary>Where a mod installs for a given game. BepInEx games share PluginsDir+BepInExPackFullName;
/// Palworld is the UE4SS &quot;~mods&quot; pak folder; the rest default to PluginsDir+None (bare-file drop).</summary>
public static class ModTargets
{
    // Palworld's app id.
    private const int PalworldAppId = 2394010;

    /// <summary>
    /// Returns the mods folder for a game: BepInEx-installer games use BepInEx/plugins with the
    /// catalog's pack name, Palworld uses Pal/Content/Paks/~mods, and any other game falls back to
    /// a "Mods" folder.
    /// </summary>
    public static ModTarget For(int appId, string installPath)
    {
        var game = ModCatalog.For(appId);
        if (game?.Installer == ModInstallerKind.BepInEx)
            return new ModTarget(System.IO.Path.Combine(installPath, "BepInEx", "plugins"),
                ModLoaderKind.BepInEx, game.BepInExPackFullName);
        if (appId == PalworldAppId)   // UE4SS-modded Palworld loads .pak files from a ~mods folder (modern Paks path)
            return new ModTarget(System.IO.Path.Combine(installPath, "Pal", "Content", "Paks", "~mods"), ModLoaderKind.None, null);
        // This app id is matched as a raw literal and takes a lowercase "mods" folder, unlike the
        // capitalised default below.
        if (appId == 900000001)
            return new ModTarget(System.IO.Path.Combine(installPath, "mods"), ModLoaderKind.None, null);
        return new ModTarget(System.IO.Path.Combine(installPath, "Mods"), ModLoaderKind.None, null);
    }

    /// <summary>
    /// Combines the mods folder with optional sidecar folders. Palworld gets fixed binary, pak and
    /// ue4ss paths; other games get a binary folder only when a server exe path is given.
    /// </summary>
    public static ModInstallContext ResolveInstallContext(int appId, string installPath, string? serverExeRelPath)
    {
        var target = For(appId, installPath);
        string? binDir = null;
        string? paks = null;
        string? ue4ssMods = null;
        if (appId == PalworldAppId)
        {
            binDir = System.IO.Path.Combine(installPath, "Pal", "Binaries", "Win64");
            paks = System.IO.Path.Combine(installPath, "Pal", "Content", "Paks", "~mods");
            ue4ssMods = System.IO.Path.Combine(binDir, "ue4ss", "Mods");
        }
        else if (!string.IsNullOrWhiteSpace(serverExeRelPath))
        {
            try
            {
                // GetFullPath collapses ".." segments, so the clamp below compares the real
                // location. A malformed relative path throws here and leaves binDir null.
                var exe = System.IO.Path.GetFullPath(System.IO.Path.Combine(installPath, serverExeRelPath));
                var dir = System.IO.Path.GetDirectoryName(exe);
                if (!string.IsNullOrEmpty(dir))
                    binDir = dir;
            }
            catch { }
        }
        // Every sidecar target must live under the install root; anything escaping it is dropped.
        binDir = ClampToInstallRoot(installPath, binDir);
        paks = ClampToInstallRoot(installPath, paks);
        ue4ssMods = ClampToInstallRoot(installPath, ue4ssMods);
        return new ModInstallContext(target.ModsDir, binDir, paks, ue4ssMods);
    }

    /// <summary>
    /// Returns the candidate only if it is inside or equal to the install root. Null input, an
    /// outside path or a thrown check all give null.
    /// </summary>
    private static string? ClampToInstallRoot(string installPath, string? candidate)
    {
        if (candidate == null) return null;
        try { return ModPathSafety.IsPathInsideOrEqual(installPath, candidate) ? candidate : null; }
        catch { return null; }
    }
}
