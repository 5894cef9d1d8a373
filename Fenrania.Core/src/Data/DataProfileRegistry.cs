using Fenrania.Core.Models;

namespace Fenrania.Core.Data;

/// <summary>
/// Which files and folders belong to a server, for the data-and-binaries backup. The data directories are declared
/// here, per game, because they are a property of the game and cannot be detected from a static build — Valheim's
/// profile folder is in <c>LocalLow</c>, not under the launcher's directory, for example.
///
/// <para><b>If a server is not in this registry, it has no verified data directory</b>, and <see cref="For"/>
/// returns <c>null</c> rather than guessing one.</para>
/// </summary>
public class DataProfileRegistry
{
    /// <summary>
    /// Returns null for any server neither Bedrock nor listed by app id, so the backup has no data
    /// directory to guess at.
    /// </summary>
    public DataProfile? For(ServerEntry entry)
    {
        // Bedrock is matched by kind before the app id switch, so its profile wins whatever app id
        // the entry carries.
        if (entry.Kind == ServerKind.Bedrock)
        {
            // Every path here lives under the install's own directory. `server.properties` governs the world — game
            // mode, difficulty, spawn protection, the seed — so it cannot be left out and still back up a working
            // world. permissions.json/allowlist.json are account approvals.
            return new DataProfile(new[] { DataPath.Install("worlds") },
                new[] { DataPath.Install("server.properties"), DataPath.Install("permissions.json"), DataPath.Install("allowlist.json") });
        }

        // Each profile is world data first, then config; a config entry may be a single file or a
        // whole folder, such as SCUM's Config.
        return entry.AppId switch
        {
            4129620 => new DataProfile(
                new[] { DataPath.Install("R5/Saved/SaveProfiles") },
                new[] { DataPath.Install("R5/ServerDescription.json") }),
            3792580 => new DataProfile(
                new[] { DataPath.Install("SCUM/Saved/SaveFiles") },
                new[] { DataPath.Install("SCUM/Saved/Config") }),
            294420 => new DataProfile(
                new[] { DataPath.AppData("7DaysToDie/Saves") },
                new[] { DataPath.Install("serverconfig.xml") }),
            2278520 => new DataProfile(
                new[] { DataPath.Install("savegame") },
                new[] { DataPath.Install("enshrouded_server.json") }),
            2394010 => new DataProfile(
                new[] { DataPath.Install("Pal/Saved/SaveGames") },
                new[] { DataPath.Install("Pal/Saved/Config/WindowsServer/PalWorldSettings.ini") }),
            258550 => new DataProfile(
                new[] { DataPath.Install("server") },
                new[] { DataPath.Install("cfg") }),
            1829350 => new DataProfile(
                new[] { DataPath.Install("save-data") },
                new[]
                {
                    DataPath.Install("VRisingServer_Data/StreamingAssets/Settings/ServerHostSettings.json"),
                    DataPath.Install("VRisingServer_Data/StreamingAssets/Settings/ServerGameSettings.json"),
                }),
            896660 => new DataProfile(
                new[] { DataPath.LocalLow("IronGate/Valheim/worlds_local") },
                new[]
                {
                    DataPath.LocalLow("IronGate/Valheim/adminlist.txt"),
                    DataPath.LocalLow("IronGate/Valheim/bannedlist.txt"),
                    DataPath.LocalLow("IronGate/Valheim/permittedlist.txt"),
                }),
            380870 => new DataProfile(
                new[] { DataPath.User("Zomboid/Saves") },
                new[] { DataPath.User("Zomboid/Server") }),
            _ => null,
        };
    }
}
