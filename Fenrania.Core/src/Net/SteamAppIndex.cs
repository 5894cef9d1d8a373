/*
 * Keeps a searchable list of Steam app ids and names for dedicated-server tools. The constructor
 * builds the list from a JSON cache file merged with a built-in seed array, and cached entries win
 * when an id appears in both. RefreshAsync later replaces that list with entries fetched page by
 * page from the Steam Web API and rewrites the cache. It does this only when an API key is
 * available and the cache file is missing or more than 24 hours old. Search filters the current
 * list by name or numeric id, skips ids the caller reports as registered, and ranks prefix matches
 * first. File and network failures inside the load, save and refresh methods are caught, so the
 * previous list stays in place.
 */
using System.Text.Json;
using Fenrania.Core.Query;
using Fenrania.Core.Storage;

namespace Fenrania.Core.Net;

/// <summary>A Steam dedicated-server tool app.</summary>
public sealed record SteamApp(int AppId, string Name);

/// <summary>
/// The Steam catalogue of dedicated-server / server-tool apps, for the add-server app picker (search
/// by name -> app id). Ships a curated seed and refreshes from the Steam Web API
/// (IStoreService/GetAppList) when a key is saved, caching to the Fenrania data directory.
/// </summary>
public class SteamAppIndex
{
    /// <summary>
    /// Limit for each page request in RefreshAsync. A request that times out leads to the same
    /// early exit as any other failed request.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Freshness window for the cache file. If the file was written less than 24 hours ago,
    /// RefreshAsync returns before it reads the key or touches the network.
    /// </summary>
    private static readonly TimeSpan MaxCacheAge = TimeSpan.FromHours(24);
    /// <summary>
    /// Page size sent as max_results. Together with MaxPages, a single refresh scans at most 10 ×
    /// 50,000 = 500,000 catalogue entries, and any further pages are ignored.
    /// </summary>
    private const int MaxResultsPerPage = 50_000;
    /// <summary>
    /// Upper bound on the paging loop, so a server that keeps reporting have_more_results cannot
    /// make the loop run forever.
    /// </summary>
    private const int MaxPages = 10;
    private readonly IHttpGet _http;
    private readonly string _cacheDir;
    private readonly string _cachePath;
    /// <summary>
    /// Called on every RefreshAsync rather than once at construction, so a key saved after this
    /// object exists is picked up by the next refresh.
    /// </summary>
    private readonly Func<string> _readApiKey;
    /// <summary>
    /// The list that Search reads. It is only ever replaced as a whole (in the constructor and in
    /// RefreshAsync), never changed in place, and is kept sorted by name by Merge.
    /// </summary>
    private List<SteamApp> _apps;

    /// <summary>
    /// Steam AppIDs whose listing is gated behind ownership, so the public store listing does not
    /// surface them.
    /// </summary>
    private static readonly HashSet<int> OwnershipGatedAppIds = new()
    {
        533830, // Starbound Dedicated Server — "Game tools for Starbound" (Chucklefish game SDK), not the standalone server app
    };

    /// <summary>
    /// True for an AppId that never appears in Steam's public store listing — see
    /// <see cref="OwnershipGatedAppIds"/>.
    /// </summary>
    public static bool RequiresOwnership(int appId) => OwnershipGatedAppIds.Contains(appId);

    /// <summary>
    /// Each optional argument falls back to a default when null. The defaults are the real HTTP
    /// client, the shared Fenrania cache root, and a reader for the stored "steam-webapi.key" file.
    /// Construction does no network I/O; it only reads the cache file.
    /// </summary>
    public SteamAppIndex(IHttpGet? http = null, string? cacheDir = null, Func<string>? apiKeyReader = null)
    {
        _http = http ?? new HttpGet();
        _cacheDir = cacheDir ?? FenraniaCacheRoot.Root();
        // The same path is used for loading, for the freshness timestamp and for saving, so all
        // three stay in step.
        _cachePath = Path.Combine(_cacheDir, "steam_dedicated_apps.json");
        _readApiKey = apiKeyReader ?? (() => ApiKeyStore.Read("steam-webapi.key"));
        // Cache entries go first, so for an id present in both the cached name replaces the seed
        // name. If the cache is missing or unreadable, LoadCache returns an empty list and the
        // seed alone becomes the catalogue.
        _apps = Merge(LoadCache(), Seed);
    }

    /// <summary>
    /// Server-name tags that <see cref="BaseGameName"/> strips from the END of a name
    /// ("Titan Quest II Dedicated" keeps its words). Longest-first order matters (e.g.
    /// "Dedicated Game Server" would otherwise match via "Dedicated Server" and leave "X Game").
    /// </summary>
    private static readonly string[] ServerNameSuffixes =
    {
        "Dedicated Game Server", "DedicatedGameServer", "Dedicated Server",
        "DedicatedServer", "Game Server", "GameServer", "Server",
    };

    /// <summary>
    /// Removes at most one server tag from the end of a name, matched case-insensitively, and then
    /// trims trailing separators. For example, "Example - Dedicated Server" ends with "Dedicated
    /// Server"; removing that leaves "Example - ", and TrimEnd turns it into "Example". If
    /// stripping would leave nothing, as with the bare name "Server", the trimmed input is returned
    /// unchanged.
    /// </summary>
    public static string BaseGameName(string? name)
    {
        // Null and whitespace-only input both become the empty string, which the next check
        // returns as is.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return "";
        }

        // The first suffix in array order that matches wins and the method returns at once.
        // Reordering the array changes the result for names that end with a longer tag.
        foreach (var suffix in ServerNameSuffixes)
        {
            if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                // The range expression drops exactly suffix.Length characters. TrimEnd then
                // removes any run of spaces, hyphens, en dashes, colons and underscores left
                // before the tag.
                var stripped = trimmed[..^suffix.Length].TrimEnd(' ', '-', '–', ':', '_');
                // Returning the trimmed original here means a non-empty input never yields an
                // empty base name.
                return stripped.Length == 0 ? trimmed : stripped;
            }
        }

        return trimmed;
    }

    /// <summary>Case-insensitive name substring (non-installed only); a numeric query also matches the id. startsWith first, then shorter names, then by name, with a 30-result cap.</summary>
    public IReadOnlyList<SteamApp> Search(string query, Func<int, bool> isRegistered, int max = 30)
    {
        // A null query is treated like an empty one, and surrounding spaces are removed before the
        // length check and the id parse.
        query = (query ?? "").Trim();
        // Blank and one-character queries return an empty list instead of matching almost the
        // whole catalogue.
        if (query.Length < 2)
        {
            return Array.Empty<SteamApp>();
        }

        // Both the query and each name are lowercased with the invariant culture, so substring
        // matching does not depend on the current culture.
        var q = query.ToLowerInvariant();
        // A query such as "730" also matches the app whose id is exactly 730, besides any names
        // containing "730". Non-numeric queries only match names.
        bool numeric = int.TryParse(query, out var qid);

        // Ids the caller reports as registered are dropped first. Names that start with the query
        // sort ahead, because true sorts before false under descending order. Shorter names come
        // next, then the default culture-sensitive name order, and the first max results are
        // returned. With query "rust", "Rust Dedicated Server" comes before a longer name that
        // only contains "rust" in the middle.
        return _apps
            .Where(a => !isRegistered(a.AppId))
            .Where(a => a.Name.ToLowerInvariant().Contains(q) || (numeric && a.AppId == qid))
            .OrderByDescending(a => a.Name.ToLowerInvariant().StartsWith(q))
            .ThenBy(a => a.Name.Length)
            .ThenBy(a => a.Name)
            .Take(max)
            .ToList();
    }

    /// <summary>
    /// Refreshes from Steam when a Steam Web API key saved (skip while the cache is still fresh);
    /// silent without one or on any failure -> keeps the cache/seed.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Every exception in the refresh is swallowed by the empty catch. A parse error, a missing
        // JSON property or an I/O error leaves _apps and the cache file as they were, and the
        // caller gets a completed task either way.
        try
        {
            // A missing cache file, or one whose timestamp cannot be read, gives null and counts
            // as stale, so a refresh is attempted.
            if (!IsCacheStale(GetCacheLastWriteUtc(), DateTime.UtcNow, MaxCacheAge))
            {
                return;
            }

            // With no stored key, or an empty one, the method ends here and nothing is requested.
            var key = _readApiKey();
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // Gathers matches across all pages. It is only used once the loop has finished without
            // an early return.
            var found = new List<SteamApp>();
            // Paging cursor. It is null for the first page, so no last_appid parameter is sent;
            // after that it holds the last id the previous page reported.
            int? lastAppId = null;
            for (int page = 0; page < MaxPages; page++)
            {
                // Asks for games and software and excludes DLC, videos and hardware. The API key
                // goes in the query string, which is why the request below passes no auth value.
                var path = "https://api.steampowered.com/IStoreService/GetAppList/v1/?key=" + key +
                    "&include_games=true&include_dlc=false&include_software=true" +
                    $"&include_videos=false&include_hardware=false&max_results={MaxResultsPerPage}" +
                    (lastAppId is { } last ? $"&last_appid={last}" : "");
                var json = await _http.GetAsync(path, auth: null, timeout: Timeout);
                // A null response ends the whole refresh, and pages already collected are
                // discarded because the merge and save below are never reached.
                if (json is null)
                {
                    return;
                }

                // Parse throws on malformed JSON, and GetProperty throws if "response" is absent.
                // Both cases end in the outer catch and keep the old data.
                using var doc = JsonDocument.Parse(json);
                var response = doc.RootElement.GetProperty("response");
                // A response without an "apps" array stops paging, but matches from earlier pages
                // are still merged and saved.
                if (!response.TryGetProperty("apps", out var apps))
                {
                    break;
                }

                foreach (var app in apps.EnumerateArray())
                {
                    // A null name becomes empty, so it fails the filter below rather than
                    // throwing.
                    var name = app.GetProperty("name").GetString() ?? "";
                    // Only names containing "dedicated server" in any case are kept. Seed entries
                    // named differently, such as those ending in just "Server" or written without
                    // a space, can only come from the seed and stay available through the merge.
                    if (name.Contains("dedicated server", StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add(new SteamApp(app.GetProperty("appid").GetInt32(), name));
                    }
                }

                // Paging continues only when have_more_results is present and true. A value that
                // is not a JSON boolean makes GetBoolean throw, which ends in the outer catch.
                if (!(response.TryGetProperty("have_more_results", out var more) && more.GetBoolean()))
                {
                    break;
                }

                // Without a cursor the next request could not move forward, so the loop stops and
                // keeps what it has.
                if (!response.TryGetProperty("last_appid", out var cursor))
                {
                    break;
                }

                // The next request passes this id as last_appid. GetInt32 throws if the value is
                // not an integer.
                lastAppId = cursor.GetInt32();
            }

            // An empty result changes nothing and does not touch the cache file. Its timestamp
            // stays old, so the next call tries again instead of waiting 24 hours.
            if (found.Count == 0)
            {
                return;
            }

            // The fetched entries take the place of the previous cache contents, not join them.
            // Fetched names win over seed names for shared ids, and seed-only ids remain.
            _apps = Merge(found, Seed);
            // Only the fetched entries are written, never the seed, so the next load still merges
            // with the current seed. The in-memory list is already updated above, so a failed
            // write does not undo it. A successful write starts a new 24-hour window.
            SaveCache(found);
        }
        catch
        {
        }
    }

    /// <summary>
    /// True when <paramref name="cacheLastWriteUtc"/> is absent or older than <paramref name="maxAge"/>.
    /// Pure (no I/O) so the gate is unit-testable without a network or filesystem mock.
    /// </summary>
    internal static bool IsCacheStale(DateTime? cacheLastWriteUtc, DateTime nowUtc, TimeSpan maxAge) =>
        cacheLastWriteUtc is null || nowUtc - cacheLastWriteUtc.Value > maxAge;

    /// <summary>
    /// Returns null both when the file does not exist and when reading its timestamp throws, so
    /// IsCacheStale treats either case as stale.
    /// </summary>
    private DateTime? GetCacheLastWriteUtc()
    {
        try
        {
            return File.Exists(_cachePath) ? File.GetLastWriteTimeUtc(_cachePath) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The first item of each app-id group wins, so callers pass the preferred source first. For
    /// example, a cached entry (730, "X") with a seed entry (730, "Y") keeps "X". The result is
    /// sorted by name with the default string comparer, which is culture-sensitive.
    /// </summary>
    private static List<SteamApp> Merge(IEnumerable<SteamApp> preferred, IEnumerable<SteamApp> fallback) =>
        preferred.Concat(fallback).GroupBy(x => x.AppId).Select(g => g.First()).OrderBy(x => x.Name).ToList();

    /// <summary>
    /// Returns an empty list when the file is missing, cannot be read, holds malformed JSON or
    /// deserializes to null. The constructor then uses only the seed. The format it reads is the
    /// one SaveCache writes with the same serializer.
    /// </summary>
    private List<SteamApp> LoadCache()
    {
        try
        {
            return File.Exists(_cachePath)
                ? (JsonSerializer.Deserialize<List<SteamApp>>(File.ReadAllText(_cachePath)) ?? new List<SteamApp>())
                : new List<SteamApp>();
        }
        catch
        {
            return new List<SteamApp>();
        }
    }

    /// <summary>
    /// Creates the cache directory first so that the first save on a new machine does not fail for
    /// lack of a folder. Any write error is ignored, and the next staleness check just sees an old
    /// file or no file.
    /// </summary>
    private void SaveCache(List<SteamApp> apps)
    {
        try
        {
            Directory.CreateDirectory(_cacheDir);
            File.WriteAllText(_cachePath, JsonSerializer.Serialize(apps));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Static seed of dedicated-server tool apps. Steam's own naming is inconsistent; the live
    /// Steam Web API refresh (RefreshAsync) covers any apps missing here. Keep sorted by name.
    /// </summary>
    private static readonly SteamApp[] Seed =
    {
        new(294420, "7 Days to Die Dedicated Server"), new(2857200, "Abiotic Factor Dedicated Server"),
        new(985050, "Action: Source Dedicated Server"), new(1769020, "Afterinfection Dedicated Server"),
        new(17515, "Age of Chivalry Dedicated Server"), new(680870, "Airmen Dedicated Server"),
        new(449740, "Alchemist's Awakening Dedicated Server"), new(635, "Alien Swarm Dedicated Server"),
        new(582400, "Alien Swarm: Reactive Drop Dedicated Server"),
        new(34120, "Aliens vs Predator Dedicated Server"), new(730810, "Allegiance Server"),
        new(13180, "America's Army 3 Dedicated Server"),
        new(203300, "America's Army: Proving Grounds Dedicated Server"),
        new(983360, "Ancestors Legacy Dedicated Server"), new(407480, "Angels Fall First Dedicated Server"),
        new(1664300, "Animalia Survival Dedicated Server"),
        new(2430930, "ARK: Survival Ascended Dedicated Server"),
        new(376030, "ARK: Survival Evolved Dedicated Server"), new(33905, "ARMA 2 Dedicated Server"),
        new(33935, "Arma 2: Operation Arrowhead - Dedicated Server"), new(233780, "Arma 3 Server"),
        new(1874900, "Arma Reforger Server"), new(1430110, "Assetto Corsa Competizione Dedicated Server"),
        new(302550, "Assetto Corsa Dedicated Server"), new(728470, "ASTRONEER Dedicated Server"),
        new(1006030, "ATLAS Dedicated Server"), new(447760, "Automobilista - Dedicated Server"),
        new(1338040, "Automobilista 2 - Dedicated Server"), new(565060, "Avorion Dedicated Server"),
        new(1757540, "Axial Drift Dedicated Server"), new(1203110, "BadLads Dedicated Server"),
        new(1899880, "BadlandsDedicatedServer"), new(416880, "Ballistic Overkill Dedicated Server"),
        new(1026340, "Barotrauma Dedicated Server"), new(817300, "Base Defense Dedicated Server"),
        new(805140, "BATTALION: Legacy Dedicated Server"), new(1362540, "Battle Cry of Freedom - Dedicated Server"),
        new(689410, "BattleBitDedicatedGameServer"), new(916110, "BattleRush 2 Dedicated Server"),
        new(739120, "BattleRush Dedicated Server"), new(882430, "Beasts of Bermuda Dedicated Server"),
        new(1750680, "Beryllium Dedicated Server"), new(1075180, "Beyond Enemy Lines 2 Dedicated Server"),
        new(1064780, "Beyond The Wire - Dedicated Server"), new(1722130, "Birthright Dedicated Server"),
        new(346680, "Black Mesa Dedicated Server"), new(1315990, "Blackstorm - Dedicated Server"),
        new(423410, "Blackwake Dedicated Server"), new(228780, "Blade Symphony Dedicated Server"),
        new(332850, "BlazeRush Dedicated Server"), new(1405890, "Blood Oath: When The Sword Rises dedicated server"),
        new(2460, "Bloody Good Time Dedicated Server"), new(338440, "BOMB Dedicated Server"),
        new(475370, "BrainBread 2 Dedicated Server"), new(72310, "Breach - Dedicated Server"),
        new(72780, "Brink Dedicated Server"), new(950080, "BULLETGROUNDS Dedicated Server"),
        new(545990, "Call of Duty: Black Ops III - Unranked Dedicated Server"),
        new(42750, "Call of Duty: Modern Warfare 3 - Dedicated Server"), new(667230, "Capsa Dedicated Server"),
        new(1541640, "Cartels Dedicated Server"), new(1171790, "Celaria Server"),
        new(273530, "Centration Dedicated Server"), new(489650, "Citadel: Forged With Fire Server"),
        new(1279430, "Civil Dedicated Server"), new(549990, "Cobalt Dedicated Server"),
        new(616940, "Cobalt WASD Dedicated Server"), new(383410, "Codename CURE Dedicated Server"),
        new(748090, "Colony Survival Dedicated Server"), new(443030, "Conan Exiles Dedicated Server"),
        new(1932270, "Condemned Dedicated Server"), new(293030, "Contagion Dedicated Server"),
        new(1963720, "Core Keeper Dedicated Server"), new(2192940, "Coronation Dedicated Server"),
        new(730, "Counter-Strike 2"), new(740, "Counter-Strike Global Offensive - Dedicated Server"),
        new(232330, "Counter-Strike: Source Dedicated Server"), new(685100, "Crafting Dead Dedicated Server"),
        new(1670340, "Craftopia Dedicated Server"), new(414570, "Crea Dedicated Server"),
        new(1098260, "Creativerse Dedicated Server"), new(1061710, "CryoFall Dedicated Server"),
        new(1603250, "Cyberless III: Online Server"), new(965690, "D.A.T.A Dedicated Server"),
        new(17535, "D.I.P.R.I.P. Dedicated Server"), new(823850, "DARCO - Reign of Elements - Dedicated Server"),
        new(2145, "Dark Messiah of Might & Magic Dedicated Server"),
        new(1290, "Darkest Hour: Europe '44-'45 Dedicated Server"),
        new(232290, "Day of Defeat: Source Dedicated Server"), new(1088320, "Day of Dragons - Dedicated Server"),
        new(462310, "Day of Infamy Dedicated Server"), new(541790, "Days of War Dedicated Server"),
        new(1042420, "DayZ Experimental Server"), new(223350, "DayZ Server"),
        new(1812770, "Dead Event Dedicated Server"), new(2208380, "DeadPoly Dedicated Server"),
        new(1275530, "DeadsideServer"), new(612940, "Decaying Substance Dedicated Server"),
        new(1277220, "Deep Space Battle Simulator Dedicated Server"), new(2069670, "defect dedicated server"),
        new(1653130, "Desperation Dedicated Server"), new(70010, "Dino D-Day - Dedicated Server"),
        new(1475910, "DIY Simulator Dedicated Server"), new(630230, "DNL Dedicated Server"),
        new(343050, "Don't Starve Together Dedicated Server"), new(1602470, "DOOMBRINGER Dedicated Server"),
        new(57910, "Duke Nukem Forever Dedicated Server"), new(17585, "Dystopia Dedicated Server"),
        new(91720, "E.Y.E - Dedicated Server"), new(739590, "Eco Server"),
        new(419790, "Eden Star Dedicated Server"), new(460040, "Empires Dedicated Server"),
        new(530870, "Empyrion - Galactic Survival Dedicated Server"),
        new(10030, "Enemy Territory: QUAKE Wars Dedicated Server"), new(2278520, "Enshrouded Dedicated Server"),
        new(1992220, "Escape from Polykov - Dedicated Server"), new(17555, "Eternal Silence Dedicated Server"),
        new(1427490, "ExoCorps Dedicated Server"), new(1380950, "Fadeout Dedicated Server"),
        new(764940, "Fear the Night Server"), new(1748680, "Fight or Flight Dedicated Server"),
        new(295230, "Fistful of Frags Dedicated Server"), new(1360240, "Fisty Cuffs Server"),
        new(574390, "Fog of War Dedicated Server"), new(453420, "Formicide Dedicated Server"),
        new(329710, "Fortress Forever Dedicated Server"), new(1035540, "Fragsurf Dedicated Server"),
        new(621240, "Galaxy in Turmoil Dedicated Server"), new(497110, "Gang Beasts Server"),
        new(4020, "Garry's Mod Dedicated Server"), new(696120, "GearStorm Dedicated Server"),
        new(1303430, "Gemini: Binary Conflict Dedicated Server"), new(2005960, "Ghosts of Tabor Dedicated Server"),
        new(1688010, "GotG Dedicated Server"), new(1075820, "Green Army Men - Dedicated Server"),
        new(1207110, "GROUND BRANCH CTE Dedicated Server"), new(476400, "GROUND BRANCH Dedicated Server"),
        new(232370, "Half-Life 2: Deathmatch Dedicated Server"),
        new(255470, "Half-Life Deathmatch: Source Dedicated Server"), new(90, "Half-Life Dedicated Server"),
        new(668390, "Hanako: Honor & Blade Dedicated Server"), new(996600, "Heat Dedicated Server"),
        new(822500, "Hell Let Loose Server"), new(1041860, "HELL'S NEW WORLD Dedicated Server"),
        new(1697660, "Hellbreath Dedicated Server"), new(598850, "Hellion Dedicated Server"),
        new(1424230, "Holdfast: Nations At War - Dedicated Server"),
        new(493970, "Homebrew Vehicle Sandbox - Dedicated Server"), new(55280, "Homefront Dedicated Server"),
        new(609870, "Hunt For Gods Dedicated Server"), new(405100, "Hurtworld Dedicated Server"),
        new(1045940, "HYPERCHARGE: Unboxed Dedicated Server"), new(2089300, "Icarus Dedicated Server"),
        new(460300, "Ice Lakes Dedicated Server"), new(1911460, "Infinite Progression Dedicated Server"),
        new(1612490, "Insane Town Dedicated Server"), new(237410, "Insurgency Dedicated Server"),
        new(17705, "Insurgency Mod Dedicated Server"), new(581330, "Insurgency: Sandstorm Dedicated Server"),
        new(673990, "IOSoccer Dedicated Server"), new(31720, "Iron Grip: Warlord Dedicated Server"),
        new(1757500, "Isles of Avalon Dedicated Server"),
        new(1827320, "Isles of Yore Dedicated Server - Windows"),
        new(869800, "Jabroni Brawl: Episode 3 - Dedicated Server"),
        new(2181210, "JBMod Dedicated Server"), new(764860, "Jetball Dedicated Server"),
        new(988950, "Journey of Life - Dedicated Server"),
        new(619960, "Just Cause 3: Multiplayer - Dedicated Server"), new(1574860, "Kaboom! Dedicated Server"),
        new(1099850, "Karl BOOM Dedicated Server"), new(232130, "Killing Floor 2 - Dedicated Server"),
        new(215350, "Killing Floor Dedicated Server - Win32"),
        new(638100, "Kreedz Climbing Dedicated Server"), new(319060, "Lambda Wars Dedicated Server"),
        new(523390, "LandTraveller - Dedicated Server"), new(920720, "Last Oasis - Dedicated Server"),
        new(2132500, "LAZ3RZ Dedicated Server"), new(222860, "Left 4 Dead 2 Dedicated Server"),
        new(222840, "Left 4 Dead Dedicated Server"), new(1900210, "LGS Dedicated Server"),
        new(320850, "Life is Feudal: Your Own Dedicated Server"),
        new(2093570, "Lightphobe Dedicated Server"), new(1252670, "Logic World Dedicated Server"),
        new(1639880, "Longvinter Dedicated Server"), new(568660, "Lost Region Dedicated Server"),
        new(25740, "Madballs In...Babo:Invasion Dedicated Server"), new(1240, "Mare Nostrum Dedicated Server"),
        new(367970, "Medieval Engineers Dedicated Server"), new(1086350, "MekaFighters Dedicated Server"),
        new(897590, "Memories of Mars - Dedicated Server"), new(460320, "MetaTron Dedicated Server"),
        new(369630, "Mirage: Arcane Warfare - Dedicated Server"),
        new(302200, "Miscreated Dedicated Server"), new(1301040, "Mod and Play Dedicated Server"),
        new(1549820, "Modiverse Linux Dedicated Server"), new(63220, "Monday Night Combat Dedicated Server"),
        new(629800, "MORDHAU Dedicated Server"), new(1863440, "Mount & Blade II: Bannerlord Dedicated Server"),
        new(689780, "Murderous Pursuits Dedicated Server"),
        new(1794810, "Myth of Empires Dedicated Server"), new(1936830, "nanos world Dedicated Server"),
        new(4940, "Natural Selection 2 Dedicated Server"),
        new(1169370, "Necesse Dedicated Server"), new(562720, "Neptune: Arena FPS Dedicated Server"),
        new(976380, "Never Split the Party Dedicated Server"), new(96810, "Nexuiz Dedicated Server"),
        new(1420710, "Night of the Dead Dedicated Server"),
        new(3796810, "Nightingale Dedicated Server"), new(317670, "No More Room in Hell Dedicated Server"),
        new(1480080, "Notruf 112 - 2 Dedicated Server"), new(1665030, "Nova-Life_GameServer"),
        new(313900, "NS2: Combat Dedicated Server"),
        new(111710, "Nuclear Dawn - Dedicated Server"), new(516860, "Of Kings And Men Dedicated Server"),
        new(1204170, "Onset Dedicated Server"), new(213040, "ORION: Prelude Dedicated Server"),
        new(762880, "Outpost Zero Dedicated Server"),
        new(1911970, "OverShoot Battle Race [ Dedicated Server ]"),
        new(230030, "Painkiller Hell & Damnation Dedicated Server"),
        new(39580, "Painkiller: Resurrection Dedicated Server"),
        new(1404690, "Paint Royale Dedicated Server"), new(2394010, "Palworld Dedicated Server"),
        new(679600, "Pantropy dedicated server"),
        new(622970, "Pavlov VR Dedicated Server"), new(1964150, "Perfect Heist 2 Dedicated Server"),
        new(693060, "Perpetuum Dedicated Server"), new(888520, "Pillage Dedicated Server"),
        new(17575, "Pirates, Vikings, and Knights II Dedicated Server"),
        new(824360, "PixARK Dedicated Server"), new(1071470, "Planetes Community Dedicated Server"),
        new(1023620, "PlayerVs Dedicated Server"), new(1292350, "pla_toon Dedicated Server"),
        new(1663160, "POW Windows Dedicated Server"), new(1339270, "POWER Dedicated Server"),
        new(1680420, "Prehistoric Marine Monsters dedicated server"),
        new(224620, "Primal Carnage Dedicated Server"),
        new(336400, "Primal Carnage: Extinction Dedicated Server"),
        new(928530, "Prime & Load: 1776 Dedicated Server"), new(332670, "Project CARS - Dedicated Server"),
        new(413770, "Project CARS 2 - Dedicated Server"), new(1978930, "Project Speed 2 Dedicated Server"),
        new(380870, "Project Zomboid Dedicated Server"), new(1652070, "QANGA Dedicated Server"),
        new(8610, "RACE 07 Dedicated Server"), new(4270, "RACE 07 Demo Dedicated Server"),
        new(4240, "Race Dedicated Server"), new(1284600, "Race Project Dedicated Server"),
        new(354060, "RaceRoom Dedicated Server"), new(1573820, "Raptor Territory Dedicated Server"),
        new(223160, "Ravaged Dedicated Server"), new(1189160, "Re.Poly Server"),
        new(212542, "Red Orchestra 2 - Dedicated Server"),
        new(223240, "Red Orchestra Windows Dedicated Server"), new(1999160, "Reign Of Dwarf Dedicated Server"),
        new(381690, "Reign Of Kings Dedicated Server"), new(1141420, "Remnants Dedicated Server"),
        new(550790, "Rend Server"), new(1003980, "Right to Rule Dedicated Server"),
        new(418480, "Rising Storm 2 - Dedicated Server"),
        new(339010, "Rising World Dedicated Server"), new(1180760, "Risk of Rain 2 Dedicated Server"),
        new(1047650, "Road to Eden - Dedicated server"),
        new(426660, "Robot Roller-Derby Disco Dodgeball Dedicated Server"),
        new(604100, "Rokh Dedicated Server"), new(258550, "Rust Dedicated Server"),
        new(1892930, "s&box server"), new(1377020, "Sanctuary Island dedicated server"),
        new(1690800, "Satisfactory Dedicated Server"),
        new(378670, "Savage Lands Dedicated Server"), new(393250, "Savage Resurrection Dedicated Server"),
        new(723520, "SCP Project Dedicated Server"), new(1534710, "SCP: Breakout Dedicated Server"),
        new(1801280, "SCP: CB Multiplayer Dedicated Server"),
        new(1433270, "SCP: Escape Together Dedicated Server"), new(884110, "SCP: Pandemic Dedicated Server"),
        new(1375660, "SCP: Recontainment Dedicated Server"),
        new(996560, "SCP: Secret Laboratory Dedicated Server"), new(3792580, "SCUM Server"),
        new(564390, "Serious Sam 2017 Dedicated Server"), new(216280, "Serious Sam 3 - Linux DedServer"),
        new(41080, "Serious Sam 3 Dedicated Server"),
        new(299310, "Serious Sam Classics: Revolution Dedicated Server"),
        new(41005, "Serious Sam HD Dedicated Server"),
        new(41015, "Serious Sam HD: The Second Encounter Dedicated Server"),
        new(18112, "Shattered Horizon Dedicated Server"), new(2192110, "Shooter Game Dedicated Server"),
        new(1717030, "Smerch Battle Arena - Dedicated Server"),
        new(1948990, "Snapshot VR Dedicated Server"), new(568880, "Sniper Elite 4 Dedicated Server"),
        new(208050, "Sniper Elite V2 Dedicated Server"), new(756760, "Sniper Elite V2 Remastered Dedicated Server"),
        new(34850, "Sniper: Ghost Warrior - Dedicated Server"), new(328950, "SNOW Dedicated Server"),
        new(1086950, "Solace Crafting Dedicated Server"), new(638500, "Soldat Dedicated Server"),
        new(2465200, "Sons Of The Forest Dedicated Server"),
        new(3017310, "Soulmask Dedicated Server For Windows"),
        new(310, "Source 2007 Dedicated Server"), new(205, "Source Dedicated Server"),
        new(244310, "Source SDK Base 2013 Dedicated Server"),
        new(298740, "Space Engineers Dedicated Server"), new(1222650, "Space Impossible Dedicated Server"),
        new(1801260, "Spawnworks Dedicated Server"),
        new(1307050, "Spoils of Plunder dedicated server"), new(881430, "Spoxel Dedicated Server"),
        new(746200, "Squad 44 Dedicated Server"),
        new(403240, "Squad Dedicated Server"), new(1223310, "SRX Dedicated Server"),
        new(533830, "Starbound Dedicated Server"), new(947870, "Starcross Arena Dedicated Server"),
        new(600760, "Stationeers Dedicated Server"), new(628300, "Stellar Overload Dedicated Server"),
        new(974130, "StickyBots DedicatedServer"), new(1247090, "Stormworks Dedicated Server"),
        new(587020, "Strike Vector EX Dedicated Server"), new(1362640, "Subsistence Dedicated Server"),
        new(559440, "Sunset Rangers Server"), new(886440, "Super Versus Server"),
        new(538480, "SURVIVAL Dedicated Server"),
        new(1502300, "Survive the Nights Dedicated Server"),
        new(1280020, "Survived - Dedicated Server"), new(276060, "Sven Co-op Dedicated Server"),
        new(2058450, "Swords 'n Magic and Stuff Dedicated Server"), new(17525, "Synergy Dedicated Server"),
        new(261020, "Takedown: Red Sabre Dedicated Server"), new(1255430, "Talvisota: Dedicated Server"),
        new(1084900, "Task Force Dedicated Server"), new(1170680, "Task Force Elite Dedicated Server"),
        new(232250, "Team Fortress 2 Dedicated Server"), new(955080, "Team Fortress 2008 - Dedicated Server"),
        new(105610, "Terraria - Dedicated Server"), new(620110, "The Archotek Project Dedicated Server"),
        new(485250, "The Black Death Dedicated Server"), new(591690, "The Dome Dedicated Servers"),
        new(556450, "The Forest Dedicated Server"), new(43210, "The Haunted: Hells Reach Dedicated Server"),
        new(412680, "The Isle Dedicated Server"), new(460670, "The Lost Island Dedicated Server"),
        new(2403, "The Ship Dedicated Server"), new(443050, "The Ship: Remasted Dedicated Server"),
        new(904710, "The Warhorn Dedicated Server"), new(1936460, "TheDark Dedicated Server"),
        new(643090, "Them's Fightin' Herds Dedicated Server"), new(2740, "ThreadSpace: Hyperbol dedicated server"),
        new(1797170, "Thunder Tier One Dedicated Server"), new(1281930, "tModLoader"),
        new(439660, "Tower Unite Dedicated Server"), new(1875500, "Treason Dedicated Server"),
        new(1413700, "TrickShot Dedicated Server"), new(844410, "Triggered: Assault Dedicated Server"),
        new(2101160, "Turbo Force Dedicated Server"),
        new(1815810, "Turbo Sliders Unlimited Dedicated Server"), new(1408910, "UGDL Dedicated Server"),
        new(450980, "Ultimate Arena FPS - Dedicated Server"), new(1460560, "Unclear Dedicated Server"),
        new(824240, "Unfortunate Spacemen Dedicated Server"), new(859010, "UniverCity Dedicated Server"),
        new(1110390, "Unturned Dedicated Server"), new(1829350, "V Rising Dedicated Server"),
        new(896660, "Valheim Dedicated Server"), new(677100, "Valnir Rok Dedicated Server"),
        new(1017070, "Vanguard: Normandy 1944 Dedicated Server"), new(2131400, "VEIN Dedicated Server"),
        new(553650, "VIAR Server"), new(944490, "Vox Machinae Dedicated Server"),
        new(526340, "Voxel Turf Dedicated Server"), new(1215190, "Warfare 1944 Dedicated Server"),
        new(1136510, "Warfork Dedicated Server"), new(429400, "Warhammer 40,000: Dark Nexus Arena Dedicated Server"),
        new(1136460, "Without A Roof (W.A.R.) Dedicated Server"), new(1951690, "Worst World Dedicated Server"),
        new(361580, "Wreckfest Dedicated Server"), new(402370, "Wurm Unlimited Dedicated Server"),
        new(710560, "Ylands Dedicated Server"), new(749070, "Ymir dedicated server"),
        new(490500, "Zero G Arena dedicated server"), new(2070070, "Zero World Dedicated Server"),
        new(1479670, "Zero-based World Dedicated Server"), new(17505, "Zombie Panic! Source Dedicated Server"),
    };
}
