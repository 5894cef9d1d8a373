using Fenrania.Core.Install;
using Fenrania.Core.Models;

namespace Fenrania.Core.Data;

/// <summary>The folder a <see cref="DataPath"/> is relative to.</summary>
public enum DataRoot
{
    Install,
    UserProfile,
    AppData,
    LocalAppData,
    LocalLow,
    Documents,
}

/// <summary>A server's file or folder, stored as a root plus a forward-slash relative path so it stays valid when the user folder or install moves.</summary>
public record DataPath(DataRoot Root, string Rel)
{
    public static DataPath Install(string rel) => new(DataRoot.Install, rel);
    public static DataPath AppData(string rel) => new(DataRoot.AppData, rel);
    public static DataPath LocalLow(string rel) => new(DataRoot.LocalLow, rel);
    public static DataPath User(string rel) => new(DataRoot.UserProfile, rel);

    /// <summary>The key this path is kept under inside a backup; the root is part of it so same-named paths under two roots stay apart.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string BackupRel => Path.Combine(Root.ToString(), Rel);

    /// <summary>The absolute path on this machine for <paramref name="entry"/>.</summary>
    public string Resolve(ServerEntry entry) => Path.Combine(BaseDir(entry), Rel);

    // The per-user roots are the ones the install scan walks, so a path resolves where the scan found it.
    private string BaseDir(ServerEntry entry) =>
        Root == DataRoot.Install ? entry.InstallPath : InstallScanner.DefaultUserRoots().First(r => r.Root == Root).Base;
}

/// <summary>A game's world data and config locations, for backup, wipe and install introspection.</summary>
public record DataProfile(IReadOnlyList<DataPath> SavePaths, IReadOnlyList<DataPath> ConfigPaths);

/// <summary>What kind of non-config data file a scan found.</summary>
public enum DataAssetKind
{
    Save,
    Database,
}

/// <summary>A save or database location found for a server.</summary>
public record DataAsset(DataPath Location, DataAssetKind Kind);
