namespace Fenrania.Core.Mods;

/// <summary>A server game that has a mod source. Community is the Thunderstore community (and the
/// store page's key); SourceRef is the game's id on mod.io or its Nexus domain.</summary>
public sealed record ModGame(int ServerAppId, string Name, ModSourceKind Source, string Community, string SourceRef = "",
    ModInstallerKind Installer = ModInstallerKind.None, string? BepInExPackFullName = null);

/// <summary>The games whose mods the store offers, keyed by dedicated-server app id.</summary>
public static class ModCatalog
{
    public static IReadOnlyList<ModGame> Games { get; } =
    [
        new(896660, "Valheim", ModSourceKind.Thunderstore, "valheim", "", ModInstallerKind.BepInEx, "denikson-BepInExPack_Valheim"),
        new(1829350, "V Rising", ModSourceKind.Thunderstore, "v-rising", "", ModInstallerKind.BepInEx, "BepInEx-BepInExPack_V_Rising"),
        new(2394010, "Palworld", ModSourceKind.Thunderstore, "palworld"),
        new(900000001, "Minecraft", ModSourceKind.Modrinth, "minecraft"),
        new(1963720, "Core Keeper", ModSourceKind.Modio, "core-keeper", "@corekeeper"),
        new(294420, "7 Days to Die", ModSourceKind.NexusMods, "7-days-to-die", "7daystodie"),
    ];

    public static ModGame? For(int appId) => Games.FirstOrDefault(g => g.ServerAppId == appId);

    public static ModGame? ByServerAppId(int appId) => For(appId);
}
