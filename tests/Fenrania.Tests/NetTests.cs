using System.Net;
using System.Net.Sockets;
using Fenrania.Core.Art;
using Fenrania.Core.Models;
using Fenrania.Core.Net;
using Fenrania.Core.News;
using Fenrania.Core.Players;
using Fenrania.Stubs.UpnpRouter;
using Xunit;

namespace Fenrania.Tests;

/// <summary>Router port forwarding against the loopback UPnP stand-in; news, player tracking and artwork against
/// web replies given by the test.</summary>
public class NetTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(3);

    [Fact]
    public async Task Opening_ports_maps_them_to_this_pc_and_verifies_them()
    {
        using var router = new UpnpRouterStandIn("203.0.113.7");
        // PortOffset 3 shifts the game's block of three UDP ports up by 3, so the label reads
        // 2459-2461.
        var valheim = new ServerEntry { Id = "v2", AppId = 896660, PortOffset = 3 };
        var ports = PortForwarding.PortsFor(valheim, null);
        Assert.Equal("2459-2461 UDP", PortForwarding.Label(ports));

        var (status, ip) = await PortForwarding.OpenAsync(ports, "Fenrania Valheim", Wait, router.SsdpEndPoint);

        Assert.Equal((PortForwardStatus.Open, "203.0.113.7"), (status, ip));
        Assert.Equal(new[] { 2459, 2460, 2461 }, router.Mappings.Keys.Select(k => k.Port).Order());
        Assert.All(router.Mappings.Values, client => Assert.Equal("127.0.0.1", client));
        Assert.Equal(PortForwardStatus.Open, await PortForwarding.VerifyAsync(ports, Wait, router.SsdpEndPoint));
    }

    [Fact]
    public async Task Port_forwarding_reports_a_taken_port_an_unmapped_port_and_a_missing_router()
    {
        using var router = new UpnpRouterStandIn("203.0.113.7");
        var minecraft = PortForwarding.PortsFor(new ServerEntry { AppId = 900000001 }, null);
        Assert.Equal("25565 TCP/UDP", PortForwarding.Label(minecraft));
        // Before any mapping exists, verification reports Closed.
        Assert.Equal(PortForwardStatus.Closed, await PortForwarding.VerifyAsync(minecraft, Wait, router.SsdpEndPoint));

        // Mappings are keyed by port and protocol. When another LAN address holds one of the two
        // entries, the whole open reports Closed with no external address.
        router.Mappings[(25565, "UDP")] = "192.168.1.50";   // another machine on the LAN holds it
        Assert.Equal((PortForwardStatus.Closed, (string?)null), await PortForwarding.OpenAsync(minecraft, "Fenrania Minecraft", Wait, router.SsdpEndPoint));

        // A bound socket that never replies stands in for a network with no router, and after 300
        // ms the open returns NoRouter.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));   // nothing answers the search here
        var (status, _) = await PortForwarding.OpenAsync(minecraft, "x", TimeSpan.FromMilliseconds(300), (IPEndPoint)silent.Client.LocalEndPoint!);
        Assert.Equal(PortForwardStatus.NoRouter, status);
    }

    [Fact]
    public void A_port_already_bound_blocks_the_start_and_unknown_ports_are_skipped()
    {
        // Among 0, 27015 and 27016, port 0 is in the skipped set and 27016 in the bound set, so
        // 27016 is the first conflict. With nothing bound, the result is null.
        Assert.Equal(27016, PortAvailability.FirstConflict([0, 27015, 27016], new HashSet<int> { 0 }, new HashSet<int> { 27016 }));
        Assert.Null(PortAvailability.FirstConflict([0, 27015], new HashSet<int> { 0 }, new HashSet<int>()));
    }

    [Fact]
    public async Task Home_page_news_comes_newest_first_from_each_game_and_the_gaming_feed()
    {
        static string Steam(int appId) => $"https://api.steampowered.com/ISteamNews/GetNewsForApp/v2/?appid={appId}&count=3&maxlength=300&format=json";
        // Keys are exact request URLs and GetValueOrDefault returns null for any other URL, so app
        // 1 gets no reply and adds no items.
        var web = new WebReplies(new Dictionary<string, string>
        {
            [Steam(892970)] = """{"appnews":{"appid":892970,"newsitems":[{"title":"Patch 0.219","url":"https://s/1","feedlabel":"Community Announcements","date":1700000000}]}}""",
            [Steam(252490)] = """{"appnews":{"appid":252490,"newsitems":[{"title":"Devblog","url":"https://s/2","feedlabel":"Community Announcements","date":1700050000},{"title":"Press","url":"https://s/3","feedlabel":"PC Gamer","date":1690000000}]}}""",
            ["https://www.pcgamer.com/rss/"] = """
                <rss version="2.0"><channel><title>PC Gamer</title>
                <item><title>Older</title><link>https://g/1</link><pubDate>Mon, 13 Nov 2023 10:00:00 +0000</pubDate></item>
                <item><title>Newer</title><link>https://g/2</link><pubDate>Tue, 14 Nov 2023 10:00:00 GMT</pubDate></item>
                <item><title>Newest</title><link>https://g/3</link><pubDate>Wed, 15 Nov 2023 10:00:00 +0100</pubDate></item>
                </channel></rss>
                """,
        }.GetValueOrDefault);

        // Items from all apps are merged newest first: 1700050000, then 1700000000, then
        // 1690000000. The first item, at Unix time 1700050000, is 12:06:40 UTC on 15 Nov 2023, and
        // its Source comes from the name passed with its app id.
        var news = await new SteamNews(web).GetForAppsAsync([(892970, "Valheim"), (252490, "Rust"), (1, "Gone")], 3, Wait);
        Assert.Equal(["Devblog", "Patch 0.219", "Press"], news.Select(n => n.Title));
        Assert.Equal(("Rust", "Community Announcements", new DateTime(2023, 11, 15, 12, 6, 40, DateTimeKind.Utc)),
            (news[0].Source, news[0].FeedLabel, news[0].PublishedUtc));

        // The +0100 item is 09:00 UTC on the 15th, still the latest, so with a limit of 2 it comes
        // before the item from the 14th.
        var headlines = await new GamingRss(web).GetAsync(2, Wait);
        Assert.Equal(["Newest", "Newer"], headlines.Select(n => n.Title));
        Assert.Equal(("https://g/3", "PC Gamer"), (headlines[0].Url, headlines[0].FeedLabel));
    }

    [Fact]
    public void Players_joining_and_leaving_are_logged_once_from_console_and_queries()
    {
        var tracker = new PlayerTracker();
        // A startup line names no player, so it yields no event and no names are seen yet.
        Assert.Empty(tracker.OnConsoleLine("mc", "[12:00:01] [Server thread/INFO]: Done (3.2s)! For help, type \"help\""));
        Assert.False(tracker.HasSeenNames("mc"));

        Assert.Equal(["Steve joined"], tracker.OnConsoleLine("mc", "[12:00:05] [Server thread/INFO]: Steve joined the game").Select(e => e.Format()));
        Assert.True(tracker.HasSeenNames("mc"));
        // The query that follows lists Steve too: no second join; Alex is new.
        Assert.Equal(["Alex joined"], tracker.Sync("mc", ["Steve", "Alex"]).Select(e => e.Format()));
        Assert.Equal(["Steve left"], tracker.OnConsoleLine("mc", "[12:09:00] [Server thread/INFO]: Steve left the game").Select(e => e.Format()));
        // A query listing only a newcomer reports that join, plus the departure of the player who
        // was present only through the previous query.
        Assert.Equal(["Bob joined", "Alex left"], tracker.Sync("mc", ["Bob"]).Select(e => e.Format()));
        // In this second log format, the join and the leave both produce events. Skip(1) drops the
        // join so that only the leave is compared.
        Assert.Equal(["Kai left"], new[] { "Player connected: Kai, xuid: 2535", "Player disconnected: Kai, xuid: 2535" }
            .SelectMany(l => tracker.OnConsoleLine("bedrock", l)).Skip(1).Select(e => e.Format()));

        // A restart starts over; players already on at the first query are its baseline, not joins.
        tracker.Clear("mc");
        Assert.False(tracker.HasSeenNames("mc"));
        Assert.Empty(tracker.Sync("mc", ["Bob", "Eve"]));
        // Only a name added after the baseline query counts as a join.
        Assert.Equal(["Ann joined"], tracker.Sync("mc", ["Bob", "Eve", "Ann"]).Select(e => e.Format()));
    }

    [Fact]
    public async Task Artwork_is_found_by_name_on_steamgriddb_and_steam_and_as_steam_banners()
    {
        var web = new WebReplies(new Dictionary<string, string>
        {
            [SteamGridDb.SearchUrl("Vintage Story")] = """{"success":true,"data":[{"id":5248,"name":"Vintage Story"},{"id":9,"name":"Vintage Story Mods"}]}""",
            [SteamGridDb.HeroesUrl(5248)] = """{"success":true,"data":[{"id":1,"score":2,"url":"https://grid/h1.png"},{"id":2,"score":7,"url":"https://grid/h2.png"}]}""",
        }.GetValueOrDefault, "https://cdn.cloudflare.steamstatic.com/steam/apps/440/header.jpg", "https://cdn.cloudflare.steamstatic.com/steam/apps/440/logo.png");

        // As the app's resolver chains them: search with the key, then the found game's assets.
        var id = SteamGridDb.ParseFirstGameId((await web.GetAsync(SteamGridDb.SearchUrl("Vintage Story"), null, Wait, "key"))!);
        // The search reply lists the exact-name game first, and its id 5248 feeds the heroes
        // request. There the hero with score 7 is picked over the one listed first with score 2,
        // and an unsuccessful search reply parses to null.
        Assert.Equal("https://grid/h2.png", SteamGridDb.ParseFirstHeroUrl((await web.GetAsync(SteamGridDb.HeroesUrl(id!.Value), null, Wait, "key"))!));
        Assert.Null(SteamGridDb.ParseFirstGameId("""{"success":false,"errors":["Unauthorized"]}"""));

        const string hits = """[{"appid":"1127400","name":"Mindustry","icon":"https://cdn/m.jpg"},{"appid":"2","name":"Mindustry Soundtrack","icon":"https://cdn/s.jpg"}]""";
        // The exact-name hit wins regardless of case, and a name sharing only a prefix gives null.
        // For a short query, a hit whose name starts with the query as a whole word is expected
        // over one where the query only starts a longer word.
        Assert.Equal("https://cdn/m.jpg", SteamAppSearch.BestIconUrl(hits, "mindustry"));
        Assert.Null(SteamAppSearch.BestIconUrl("""[{"appid":"3","name":"Mine Blocks","icon":"https://cdn/x.jpg"}]""", "Minecraft"));
        Assert.Equal("https://cdn/c.jpg", SteamAppSearch.BestIconUrl("""[{"appid":"4","name":"Rusty Lake Hotel","icon":"https://cdn/h.jpg"},{"appid":"5","name":"Rust: Console Edition","icon":"https://cdn/c.jpg"}]""", "Rust"));

        // An app without a library hero falls back to its store header.
        Assert.Equal(("https://cdn.cloudflare.steamstatic.com/steam/apps/440/header.jpg", "https://cdn.cloudflare.steamstatic.com/steam/apps/440/logo.png"),
            await SteamHeader.BannerAsync(440, web));
        // An app id with no known art, paired with ServerKind.Steam, yields a pair of nulls.
        Assert.Equal((null, null), NonSteamArt.For(900000002, ServerKind.Steam));
    }
}
