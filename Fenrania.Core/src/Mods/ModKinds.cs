namespace Fenrania.Core.Mods;

/// <summary>How a mod listing is ordered; each source maps it to its own sort parameter.</summary>
public enum ModSortKey { Popularity, Downloads, Rating, Updated }

/// <summary>Where a mod came from; FileZip covers a zip or folder the user picked by hand.</summary>
public enum ModSourceKind { Thunderstore, Modrinth, Modio, NexusMods, FileZip }

/// <summary>Archive layout found by <see cref="ModContentClassifier"/>; it picks the target folder.</summary>
public enum ModLayout { Generic, ProxyDll, UE4SS, Pak }

/// <summary>Mod loader a game's mods need in the server folder.</summary>
public enum ModLoaderKind { None, BepInEx }

/// <summary>Which loader installer a catalog game uses.</summary>
public enum ModInstallerKind { None, BepInEx }
