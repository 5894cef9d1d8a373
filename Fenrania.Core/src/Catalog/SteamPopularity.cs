namespace Fenrania.Core.Catalog;

/// <summary>
/// Steam's global "top sellers" popularity, used as the tie-break when more games are installed than
/// there are server templates (see <see cref="GameCatalog"/>):
/// the most globally popular games get the limited real templates; the rest become
/// install-and-play presets. Not curated per game — a static snapshot of the global rank.
/// Position in <see cref="Ranked"/> IS the rank (0 = most popular).
/// </summary>
public static class SteamPopularity
{
    /// <summary>
    /// Most-popular-first.
    /// </summary>
    private static readonly int[] Ranked =
    [
        730,        // Counter-Strike 2
        252490,     // Rust
        1623730,    // Palworld
        900000003,
        900000001,
        2399830,    // ARK: Survival Ascended
        440,        // Team Fortress 2
        4000,       // Garry's Mod
        892970,     // Valheim
        108600,     // Project Zomboid
        251570,     // 7 Days to Die
        221100,     // DayZ
        526870,     // Satisfactory
        440900,     // Conan Exiles
        1604030,    // V Rising
        1203620,    // Enshrouded
        1326470,    // Sons Of The Forest
        242760,     // The Forest
        105600,     // Terraria
        346110,     // ARK: Survival Evolved
        244850,     // Space Engineers
        393380,     // Squad
        581320,
        304930,     // Unturned
        107410,     // Arma 3
        513710,
        1621690,
        1149460,
        739590,
        1281930,
        1874880,
        3041230,
        900000002,
        900000004
    ];

    /// <summary>
    /// Static initialisers run in textual order, so Ranked must stay declared above this field.
    /// </summary>
    private static readonly Dictionary<int, int> IndexByAppId = BuildIndex();

    private static Dictionary<int, int> BuildIndex()
    {
        var index = new Dictionary<int, int>(Ranked.Length);
        // A duplicated AppId would take its later index, ranking it lower than its first position
        // suggests.
        for (var i = 0; i < Ranked.Length; i++)
            index[Ranked[i]] = i;
        return index;
    }

    /// <summary>
    /// 0 = most popular. Games this list doesn't know sort after every game it does.
    /// </summary>
    public static int RankOf(int appId) =>
        IndexByAppId.TryGetValue(appId, out var rank) ? rank : int.MaxValue;
}
