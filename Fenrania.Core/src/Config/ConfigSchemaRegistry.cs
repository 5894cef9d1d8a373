/*
 * Maps a server entry to the curated config schema for its game and holds one static, shared
 * ConfigSchema per supported game. SchemaFor is the only lookup; it compares the entry's AppId
 * (and, for one case, its Kind) against the private constants and hands back the matching static
 * instance, so every entry of the same game gets the very same object. Each schema names a file
 * relative to a data root, a storage format, and the fields the form shows. Schemas whose file may
 * not exist yet carry either a template file name or a generator delegate that receives the
 * install folder and returns the file's full text.
 */
using Fenrania.Core.Data;

namespace Fenrania.Core.Config;

/// <summary>
/// Registry of per-game config schemas; it keeps no per-call state, since all schemas are static
/// readonly fields built once with the type.
/// </summary>
public class ConfigSchemaRegistry
{
    /// <summary>
    /// AppId values that SchemaFor compares against ServerEntry.AppId; each constant selects
    /// exactly one schema below.
    /// </summary>
    private const int WindroseAppId = 4129620;
    private const int PalworldAppId = 2394010;
    private const int EnshroudedAppId = 2278520;
    private const int VRisingAppId = 1829350;
    private const int SevenDaysToDieAppId = 294420;
    private const int ValheimAppId = 896660;
    private const int RustAppId = 258550;
    private const int ProjectZomboidAppId = 380870;
    private const int TerrariaAppId = 105600;
    private const int SpaceEngineersAppId = 298740;
    private const int EcoAppId = 739590;
    private const int MinecraftJavaAppId = 900_000_001;
    private const int TModLoaderAppId = 1281930;
    private const int VintageStoryAppId = 900_000_002;
    private const int ArkAppId = 376030;
    private const int ScumAppId = 3792580;
    private const int CoreKeeperAppId = 1963720;

    /// <summary>
    /// Returns the schema for the entry's game, or null when nothing matches. The checks run top to
    /// bottom and the first hit wins, so their order matters: Windrose is tested before the Bedrock
    /// kind check, and the Bedrock kind check comes before every other AppId. An entry of kind
    /// Bedrock therefore gets the Bedrock schema whatever its AppId, unless that AppId is the
    /// Windrose one.
    /// </summary>
    public ConfigSchema? SchemaFor(Models.ServerEntry entry)
    {
        if (entry.AppId == WindroseAppId)    return Windrose;
        if (entry.Kind == Models.ServerKind.Bedrock) return Bedrock;
        if (entry.AppId == PalworldAppId)    return Palworld;
        if (entry.AppId == EnshroudedAppId)  return Enshrouded;
        if (entry.AppId == VRisingAppId)     return VRising;
        if (entry.AppId == SevenDaysToDieAppId) return SevenDaysToDie;
        if (entry.AppId == ValheimAppId)     return Valheim;
        if (entry.AppId == RustAppId)        return Rust;
        if (entry.AppId == ProjectZomboidAppId) return ProjectZomboid;
        if (entry.AppId == TerrariaAppId)    return Terraria;
        if (entry.AppId == SpaceEngineersAppId) return SpaceEngineers;
        if (entry.AppId == EcoAppId)         return Eco;
        if (entry.AppId == MinecraftJavaAppId) return MinecraftJava;
        if (entry.AppId == TModLoaderAppId)  return TModLoader;
        if (entry.AppId == VintageStoryAppId) return VintageStory;
        if (entry.AppId == ArkAppId)         return Ark;
        if (entry.AppId == ScumAppId)        return Scum;
        if (entry.AppId == CoreKeeperAppId)  return CoreKeeper;
        return null;
    }

    /// <summary>
    /// Ignores the entry and returns null for every input.
    /// </summary>
    public string? RawConfigPathFor(Models.ServerEntry _)
    {
        return null;
    }

    /// <summary>
    /// Builds the first serverconfig.txt for a server that has none, placing its worlds in a Worlds
    /// folder under the install directory. Both the Terraria and TModLoader schemas use it as their
    /// DefaultConfigGenerator. Besides the six form keys, it also writes worldpath and autocreate,
    /// which the form does not expose.
    /// </summary>
    private static string GenerateTerrariaDefaultConfig(string installDir)
    {
        // Backslashes become forward slashes and any trailing slash is trimmed before "/Worlds" is
        // appended, so there is never a doubled separator. For example, "C:\Srv\Terraria\" gives
        // "C:/Srv/Terraria/Worlds" and "/srv/terraria/" gives "/srv/terraria/Worlds".
        string worldsDir = installDir.Replace('\\', '/').TrimEnd('/') + "/Worlds";
        var lines = new[]
        {
            "worldpath=" + worldsDir,
            "autocreate=2",
            "worldname=Fenrania World",
            "difficulty=0",
            "maxplayers=8",
            "port=7777",
            "password=",
            "motd=Welcome"
        };
        // Lines are joined with a bare "\n" and the text ends with a newline, so the last line is
        // terminated. The difficulty value "0" is one of the Difficulty field's choices, so the
        // form shows a valid pick on first load.
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// JSON schema whose keys are dotted names under ServerDescription_Persistent. The "Password
    /// protected" toggle mirrors whether the Password key holds a value rather than standing alone.
    /// The Region choice list begins with "", so an empty region is a selectable value and not a
    /// missing one.
    /// </summary>
    private static readonly ConfigSchema Windrose = new ConfigSchema(
        "R5/ServerDescription.json", ConfigFormat.Json,
        new[]
        {
            new ConfigField("Direct connection", "ServerDescription_Persistent.UseDirectConnection",  ConfigFieldType.Toggle),
            new ConfigField("Password protected", "ServerDescription_Persistent.IsPasswordProtected", ConfigFieldType.Toggle, ClearWhenValueFalse: "ServerDescription_Persistent.Password"),
            new ConfigField("Password",          "ServerDescription_Persistent.Password",             ConfigFieldType.Text),
            new ConfigField("Invite code",       "ServerDescription_Persistent.InviteCode",           ConfigFieldType.Text),
            new ConfigField("Server name",       "ServerDescription_Persistent.ServerName",           ConfigFieldType.Text),
            new ConfigField("Max players",       "ServerDescription_Persistent.MaxPlayerCount",       ConfigFieldType.Number),
            new ConfigField("Direct connection port", "ServerDescription_Persistent.DirectConnectionServerPort", ConfigFieldType.Number),
            new ConfigField("P2p bind address",  "ServerDescription_Persistent.P2pProxyAddress",      ConfigFieldType.Text),
            new ConfigField("Region",            "ServerDescription_Persistent.UserSelectedRegion",   ConfigFieldType.Choice, new[] { "", "EU", "SEA", "CIS" }),
        },
        DataRoot: DataRoot.Install);

    /// <summary>
    /// Bedrock servers reach this schema through the ServerKind check in SchemaFor, not through an
    /// AppId. It uses the same relative path as MinecraftJava but has its own field list, and it
    /// supplies no template or generator, so nothing here creates a missing file.
    /// </summary>
    private static readonly ConfigSchema Bedrock = new ConfigSchema(
        "server.properties", ConfigFormat.Properties,
        new[]
        {
            new ConfigField("Server name", "server-name", ConfigFieldType.Text),
            new ConfigField("Gamemode", "gamemode", ConfigFieldType.Choice, new[] { "survival", "creative", "adventure" }),
            new ConfigField("Difficulty", "difficulty", ConfigFieldType.Choice, new[] { "peaceful", "easy", "normal", "hard" }),
            new ConfigField("Max players", "max-players", ConfigFieldType.Number),
            new ConfigField("Server port", "server-port", ConfigFieldType.Number),
            new ConfigField("Allow cheats", "allow-cheats", ConfigFieldType.Toggle),
            new ConfigField("Level name", "level-name", ConfigFieldType.Text),
            new ConfigField("Online mode", "online-mode", ConfigFieldType.Toggle),
        },
        DataRoot: DataRoot.Install);

    /// <summary>
    /// Palworld settings live in an ini file, apart from "Public lobby". That field's key and
    /// ArgFlag are both "-publiclobby", so it is stored as a flag on the launch arguments instead
    /// of in the file. Crossplay is a MultiChoice limited to the four listed platforms. A missing
    /// file is first copied from DefaultPalWorldSettings.ini.
    /// </summary>
    private static readonly ConfigSchema Palworld = new ConfigSchema(
        "Pal/Saved/Config/WindowsServer/PalWorldSettings.ini", ConfigFormat.Ini,
        new[]
        {
            new ConfigField("Server name",   "ServerName",                    ConfigFieldType.Text),
            new ConfigField("Description",   "ServerDescription",            ConfigFieldType.Text),
            new ConfigField("Password",      "ServerPassword",               ConfigFieldType.Text),
            new ConfigField("Admin password", "AdminPassword",                ConfigFieldType.Text),
            new ConfigField("Max players",   "ServerPlayerMaxNum",            ConfigFieldType.Number),
            new ConfigField("Public port",   "PublicPort",                   ConfigFieldType.Number),
            new ConfigField("PvP",           "bIsPvP",                       ConfigFieldType.Toggle),
            new ConfigField("Crossplay",     "CrossplayPlatforms",           ConfigFieldType.MultiChoice, new[] { "Steam", "Xbox", "PS5", "Mac" }),
            new ConfigField("Public IP",     "PublicIP",                     ConfigFieldType.Text),
            new ConfigField("Public lobby",  "-publiclobby",                  ConfigFieldType.Toggle, ArgNameWhenTrue: "-publiclobby"),
            new ConfigField("REST API enabled", "RESTAPIEnabled",            ConfigFieldType.Toggle),
            new ConfigField("REST API port", "RESTAPIPort",                  ConfigFieldType.Number),
        },
        InitialDefaultFile: "DefaultPalWorldSettings.ini",
        DataRoot: DataRoot.Install);

    /// <summary>
    /// Flat JSON keys. "Game preset" is free text rather than a Choice, so the form does not limit
    /// what is entered. There is no default source for a missing file.
    /// </summary>
    private static readonly ConfigSchema Enshrouded = new ConfigSchema(
        "enshrouded_server.json", ConfigFormat.Json,
        new[]
        {
            new ConfigField("Server name",   "name",                ConfigFieldType.Text),
            new ConfigField("Query port",    "queryPort",          ConfigFieldType.Number),
            new ConfigField("Slot count",    "slotCount",          ConfigFieldType.Number),
            new ConfigField("Voice chat",    "enableVoiceChat",    ConfigFieldType.Toggle),
            new ConfigField("Text chat",     "enableTextChat",     ConfigFieldType.Toggle),
            new ConfigField("Game preset",   "gameSettingsPreset", ConfigFieldType.Text),
        },
        DataRoot: DataRoot.Install);

    /// <summary>
    /// The file sits deep under the install folder, at the path given, and no template or generator
    /// is set.
    /// </summary>
    private static readonly ConfigSchema VRising = new ConfigSchema(
        "VRisingServer_Data/StreamingAssets/Settings/ServerHostSettings.json", ConfigFormat.Json,
        new[]
        {
            new ConfigField("Name",            "Name",            ConfigFieldType.Text),
            new ConfigField("Description",     "Description",     ConfigFieldType.Text),
            new ConfigField("Port",            "Port",            ConfigFieldType.Number),
            new ConfigField("Query port",      "QueryPort",       ConfigFieldType.Number),
            new ConfigField("Max players",     "MaxConnectedUsers", ConfigFieldType.Number),
            new ConfigField("Password",        "Password",        ConfigFieldType.Text),
            new ConfigField("Save name",       "SaveName",        ConfigFieldType.Text),
            new ConfigField("List on Steam",   "ListOnSteam",     ConfigFieldType.Toggle),
        },
        DataRoot: DataRoot.Install);

    /// <summary>
    /// XML format; every field is a plain key with no argument flag or mirrored key.
    /// </summary>
    private static readonly ConfigSchema SevenDaysToDie = new ConfigSchema(
        "serverconfig.xml", ConfigFormat.Xml,
        new[]
        {
            new ConfigField("Server name",      "ServerName",        ConfigFieldType.Text),
            new ConfigField("Password",         "ServerPassword",    ConfigFieldType.Text),
            new ConfigField("Max players",      "ServerMaxPlayerCount", ConfigFieldType.Number),
            new ConfigField("Server port",      "ServerPort",        ConfigFieldType.Number),
            new ConfigField("World",            "GameWorld",         ConfigFieldType.Text),
            new ConfigField("Game name",        "GameName",          ConfigFieldType.Text),
        },
        DataRoot: DataRoot.Install);

    /// <summary>
    /// Args format with an empty relative path, so every setting is held in the launch arguments
    /// and no file is involved. Each key is the same string as its flag. "-public" is typed Number,
    /// not Toggle, so its value is kept as entered and not turned into a boolean.
    /// </summary>
    private static readonly ConfigSchema Valheim = new ConfigSchema(
        "", ConfigFormat.Args,
        new[]
        {
            new ConfigField("Server name", "-name",      ConfigFieldType.Text,   ArgNameWhenTrue: "-name"),
            new ConfigField("World",       "-world",     ConfigFieldType.Text,   ArgNameWhenTrue: "-world"),
            new ConfigField("Password",    "-password",  ConfigFieldType.Text,   ArgNameWhenTrue: "-password"),
            new ConfigField("Port",        "-port",      ConfigFieldType.Number, ArgNameWhenTrue: "-port"),
            new ConfigField("Public",      "-public",    ConfigFieldType.Number, ArgNameWhenTrue: "-public"),
        },
        DataRoot: DataRoot.Install);

    /// <summary>
    /// Also Args-only, with an empty path. Its flags start with "+" rather than "-", and each key
    /// equals its flag exactly as written.
    /// </summary>
    private static readonly ConfigSchema Rust = new ConfigSchema(
        "", ConfigFormat.Args,
        new[]
        {
            new ConfigField("Server name",  "+server.hostname",  ConfigFieldType.Text,   ArgNameWhenTrue: "+server.hostname"),
            new ConfigField("Max players",  "+server.maxplayers", ConfigFieldType.Number, ArgNameWhenTrue: "+server.maxplayers"),
            new ConfigField("Server port",  "+server.port",      ConfigFieldType.Number, ArgNameWhenTrue: "+server.port"),
            new ConfigField("RCON port",    "+rcon.port",        ConfigFieldType.Number, ArgNameWhenTrue: "+rcon.port"),
            new ConfigField("RCON password", "+rcon.password",   ConfigFieldType.Text,   ArgNameWhenTrue: "+rcon.password"),
            new ConfigField("Seed",         "+server.seed",      ConfigFieldType.Number, ArgNameWhenTrue: "+server.seed"),
        },
        DataRoot: DataRoot.Install);

    /// <summary>
    /// Although the file ends in .ini, it is read as Properties. It is the only schema rooted at
    /// DataRoot.UserProfile, so the path resolves under the user profile and not under the install
    /// folder.
    /// </summary>
    private static readonly ConfigSchema ProjectZomboid = new ConfigSchema(
        @"Zomboid/Server/servertest.ini", ConfigFormat.Properties,
        new[]
        {
            new ConfigField("Server name", "PublicName",        ConfigFieldType.Text),
            new ConfigField("Description", "PublicDescription", ConfigFieldType.Text),
            new ConfigField("Password",    "Password",          ConfigFieldType.Text),
            new ConfigField("Max players", "MaxPlayers",        ConfigFieldType.Number),
            new ConfigField("Port",        "DefaultPort",       ConfigFieldType.Number),
            new ConfigField("PVP",         "PVP",               ConfigFieldType.Toggle),
            new ConfigField("Pause when empty", "PauseEmpty",     ConfigFieldType.Toggle),
        },
        DataRoot: DataRoot.UserProfile);

    /// <summary>
    /// Terraria has no template (InitialDefaultFile is null on purpose), so a missing
    /// serverconfig.txt is written by GenerateTerrariaDefaultConfig from the install folder.
    /// Difficulty choices are the strings "0" through "3", matching the number the generator
    /// writes.
    /// </summary>
    private static readonly ConfigSchema Terraria = new ConfigSchema(
        "serverconfig.txt", ConfigFormat.Properties,
        new[]
        {
            new ConfigField("World name",  "worldname",  ConfigFieldType.Text),
            new ConfigField("Difficulty",  "difficulty", ConfigFieldType.Choice, new[] { "0", "1", "2", "3" }),
            new ConfigField("Max players", "maxplayers", ConfigFieldType.Number),
            new ConfigField("Port",        "port",       ConfigFieldType.Number),
            new ConfigField("Password",    "password",   ConfigFieldType.Text),
            new ConfigField("MOTD",        "motd",       ConfigFieldType.Text),
        },
        DataRoot: DataRoot.Install,
        InitialDefaultFile: null,
        DefaultConfigFileContent: GenerateTerrariaDefaultConfig);

    /// <summary>
    /// XML format, like SevenDaysToDie; the file name ends in .cfg but is parsed as XML.
    /// </summary>
    private static readonly ConfigSchema SpaceEngineers = new ConfigSchema(
        "SpaceEngineers-Dedicated.cfg", ConfigFormat.Xml,
        new[]
        {
            new ConfigField("Server name",  "ServerName",  ConfigFieldType.Text),
            new ConfigField("World name",   "WorldName",   ConfigFieldType.Text),
            new ConfigField("Server port",  "ServerPort",  ConfigFieldType.Number),
            new ConfigField("IP",           "IP",          ConfigFieldType.Text),
            new ConfigField("Max players",  "MaxPlayers",  ConfigFieldType.Number),
            new ConfigField("Password",     "Password",    ConfigFieldType.Text),
        },
        DataRoot: DataRoot.Install);

    /// <summary>
    /// JSON stored in a .eco file. A missing Network.eco is first copied from
    /// Configs/Network.eco.template, which sits next to it. "Server name" is backed by the
    /// Description key.
    /// </summary>
    private static readonly ConfigSchema Eco = new ConfigSchema(
        "Configs/Network.eco", ConfigFormat.Json,
        new[]
        {
            new ConfigField("Server name",  "Description",    ConfigFieldType.Text),
            new ConfigField("Password",     "Password",       ConfigFieldType.Text),
            new ConfigField("Game port",    "GameServerPort", ConfigFieldType.Number),
            new ConfigField("Web server port", "WebServerPort", ConfigFieldType.Number),
            new ConfigField("Max players",  "MaxConnections", ConfigFieldType.Number),
            new ConfigField("Public server", "PublicServer",  ConfigFieldType.Toggle),
        },
        InitialDefaultFile: "Configs/Network.eco.template",
        DataRoot: DataRoot.Install);

    /// <summary>
    /// Shares the server.properties path with Bedrock but is selected only by its AppId. Its
    /// generator ignores the install folder argument, so every new file gets the same text.
    /// </summary>
    private static readonly ConfigSchema MinecraftJava = new ConfigSchema(
        "server.properties", ConfigFormat.Properties,
        new[]
        {
            new ConfigField("MOTD",           "motd",         ConfigFieldType.Text),
            new ConfigField("Gamemode",       "gamemode",     ConfigFieldType.Choice, new[] { "survival", "creative", "adventure", "spectator" }),
            new ConfigField("Difficulty",     "difficulty",   ConfigFieldType.Choice, new[] { "peaceful", "easy", "normal", "hard" }),
            new ConfigField("Max players",    "max-players",  ConfigFieldType.Number),
            new ConfigField("Server port",    "server-port",  ConfigFieldType.Number),
            new ConfigField("PvP",            "pvp",          ConfigFieldType.Toggle),
            new ConfigField("Whitelist",      "white-list",   ConfigFieldType.Toggle),
            new ConfigField("Online mode",    "online-mode",  ConfigFieldType.Toggle),
            new ConfigField("Level name",     "level-name",   ConfigFieldType.Text),
            new ConfigField("View distance",  "view-distance", ConfigFieldType.Number),
        },
        DataRoot: DataRoot.Install,
        DefaultConfigFileContent: _ =>
        {
            // The starting file sets only eight keys. White-list and view-distance are left out,
            // so those two fields read as absent until they are saved.
            var lines = new[]
            {
                "motd=A Fenrania Minecraft Server",
                "gamemode=survival",
                "difficulty=easy",
                "max-players=20",
                "server-port=25565",
                "online-mode=true",
                "level-name=world",
                "pvp=true",
            };
            // Uses the same "\n"-joined, newline-terminated layout as
            // GenerateTerrariaDefaultConfig.
            return string.Join("\n", lines) + "\n";
        });

    /// <summary>
    /// Identical to the Terraria schema: same file name, fields, choices and generator. Changing
    /// one does not change the other, so the two must be edited together if they are meant to stay
    /// the same.
    /// </summary>
    private static readonly ConfigSchema TModLoader = new ConfigSchema(
        "serverconfig.txt", ConfigFormat.Properties,
        new[]
        {
            new ConfigField("World name",  "worldname",  ConfigFieldType.Text),
            new ConfigField("Difficulty",  "difficulty", ConfigFieldType.Choice, new[] { "0", "1", "2", "3" }),
            new ConfigField("Max players", "maxplayers", ConfigFieldType.Number),
            new ConfigField("Port",        "port",       ConfigFieldType.Number),
            new ConfigField("Password",    "password",   ConfigFieldType.Text),
            new ConfigField("MOTD",        "motd",       ConfigFieldType.Text),
        },
        DataRoot: DataRoot.Install,
        InitialDefaultFile: null,
        DefaultConfigFileContent: GenerateTerrariaDefaultConfig);

    /// <summary>
    /// Rooted at DataRoot.AppData, so the VintagestoryData path resolves under that root and not
    /// under the install folder.
    /// </summary>
    private static readonly ConfigSchema VintageStory = new ConfigSchema(
        "VintagestoryData/serverconfig.json", ConfigFormat.Json,
        new[]
        {
            new ConfigField("Server name",     "ServerName",     ConfigFieldType.Text),
            new ConfigField("Password",        "Password",       ConfigFieldType.Text),
            new ConfigField("Port",            "Port",           ConfigFieldType.Number),
            new ConfigField("Max players",     "MaxClients",     ConfigFieldType.Number),
            new ConfigField("Welcome message", "WelcomeMessage", ConfigFieldType.Text),
            new ConfigField("World name",      "WorldName",      ConfigFieldType.Text),
            new ConfigField("PvP",             "AllowPvP",       ConfigFieldType.Toggle),
        },
        DataRoot: DataRoot.AppData);

    /// <summary>
    /// KeyValueIni file for most fields. "Server name" is keyed "?SessionName" with the same
    /// ArgFlag, so it lives on the command line under that flag and is not stored in the ini.
    /// </summary>
    private static readonly ConfigSchema Ark = new ConfigSchema(
        "ShooterGame/Saved/Config/WindowsServer/GameUserSettings.ini", ConfigFormat.KeyValueIni,
        new[]
        {
            new ConfigField("Server name", "?SessionName",       ConfigFieldType.Text,   ArgNameWhenTrue: "?SessionName"),
            new ConfigField("Password",    "ServerPassword",     ConfigFieldType.Text),
            new ConfigField("Admin password", "ServerAdminPassword", ConfigFieldType.Text),
            new ConfigField("Max players", "MaxPlayers",         ConfigFieldType.Number),
            new ConfigField("RCON enabled", "RCONEnabled",       ConfigFieldType.Toggle),
            new ConfigField("RCON port",   "RCONPort",           ConfigFieldType.Number),
        },
        DataRoot: DataRoot.Install);

    /// <summary>
    /// KeyValueIni with keys that carry a "scum." prefix; the keys are stored exactly as written
    /// here.
    /// </summary>
    private static readonly ConfigSchema Scum = new ConfigSchema(
        @"SCUM/Saved/Config/WindowsServer/ServerSettings.ini", ConfigFormat.KeyValueIni,
        new[]
        {
            new ConfigField("Server name",  "scum.ServerName",        ConfigFieldType.Text),
            new ConfigField("Description",  "scum.ServerDescription", ConfigFieldType.Text),
            new ConfigField("Password",     "scum.ServerPassword",    ConfigFieldType.Text),
            new ConfigField("Max players",  "scum.MaxPlayers",        ConfigFieldType.Number),
        },
        DataRoot: DataRoot.Install);

    /// <summary>
    /// Mixed sources: the first three keys are read from the JSON file, while port, password and
    /// bind IP are kept on the launch arguments under the flag named by each field's ArgFlag.
    /// </summary>
    private static readonly ConfigSchema CoreKeeper = new ConfigSchema(
        @"ServerData/ServerConfig.json", ConfigFormat.Json,
        new[]
        {
            new ConfigField("World name",    "worldName",       ConfigFieldType.Text),
            new ConfigField("Max players",   "maxNumberPlayers", ConfigFieldType.Number),
            new ConfigField("World seed",    "worldSeed",       ConfigFieldType.Number),
            new ConfigField("Port",          "-port",           ConfigFieldType.Number, ArgNameWhenTrue: "-port"),
            new ConfigField("Password",      "-password",       ConfigFieldType.Text,   ArgNameWhenTrue: "-password"),
            new ConfigField("Bind IP",       "-ip",             ConfigFieldType.Text,   ArgNameWhenTrue: "-ip"),
        },
        DataRoot: DataRoot.Install);
}
