/*
 * Runs the mod flows against ModApiStandIn, which serves mods from zips this class writes under
 * apis/. Publish creates a version zip whose entries each hold their own name and the version.
 * DownloadAsync passes a listing through ModDownloadQueue and returns the zip the Stager recorded,
 * and Install hands that zip to ModInstaller with the shared ModManifest under data/ and server id
 * "srv". Tests cover search, download, install, disable, update check and uninstall, a loader pack
 * with a plugin, refused archive paths, a SteamCMD Workshop item, a ModioParser rating and version
 * comparison.
 */
using System.IO.Compression;
using Fenrania.Core.Mods;
using Fenrania.Core.Steam;
using Fenrania.Stubs.ModApis;
using Xunit;

namespace Fenrania.Tests;

/// <summary>The mods jobs as the app joins them: a source searches the mod-site stand-in, the download
/// queue stages the zip, ModInstaller installs it into the game's mods folder under ModManifest, and
/// ModUpdateChecker finds a newer published version.</summary>
public sealed class ModTests : IDisposable
{
    private readonly TempDir _temp = new("fenrania-mods-");
    private readonly string _root;
    private readonly ModApiStandIn _apis;
    private readonly ModManifest _manifest;
    private readonly ModInstaller _installer = new();

    public ModTests()
    {
        _root = _temp.Path;
        _apis = new ModApiStandIn(Path.Combine(_root, "apis"));
        _manifest = new ModManifest(Path.Combine(_root, "data"));
    }

    public void Dispose() => _temp.Dispose();

    /// <summary>Plays the app's main window: keeps the zip the queue staged.</summary>
    private sealed class Stager : IModStager
    {
        /// <summary>
        /// Path of the last staged zip, null until the queue calls Stage.
        /// </summary>
        public string? Zip;
        public void Stage(ModDownloadRequest request, string zipPath) => Zip = zipPath;
    }

    private string Publish(string relDir, string version, params string[] entries)
    {
        // The folder under apis/ names the source and project. Each published version adds another
        // zip beside the earlier ones, which is how later steps make a newer version appear.
        var dir = Path.Combine(_root, "apis", relDir);
        Directory.CreateDirectory(dir);
        var zip = Path.Combine(dir, version + ".zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        // Each entry's content is its own name followed by the version, so an installed file shows
        // which release it came from, as the "sodium.jar 1.0.0" check relies on.
        foreach (var e in entries)
            using (var w = new StreamWriter(archive.CreateEntry(e).Open())) w.Write(e + " " + version);
        return zip;
    }

    private async Task<string> DownloadAsync(ModGame game, ModListing listing)
    {
        var stager = new Stager();
        // Enqueue is awaited before Zip is read, and the ! expects the queue to have staged a file
        // by then.
        await new ModDownloadQueue(stager, Path.Combine(_root, "data"), _apis).Enqueue(new ModDownloadRequest("srv", "My server", game, listing));
        return stager.Zip!;
    }

    /// <summary>
    /// Installs as a store-sourced mod for server "srv", passing the listing's metadata along for
    /// the manifest entry.
    /// </summary>
    private void Install(ModInstallContext ctx, ModListing l, string zip) =>
        _installer.InstallFromZip(ctx, l.ItemId, l.Version, zip, _manifest, "srv", "store", l.Name, l.Source, l.SourceUrl,
            l.PreviewUrl, l.Summary, l.Author, l.Downloads, l.Score);

    [Fact]
    public async Task A_searched_mod_downloads_installs_disables_shows_an_update_and_uninstalls()
    {
        Publish("modrinth/sodium", "1.0.0", "sodium.jar");
        // Only the first project gets a summary containing "rendering", and the search for that
        // word is expected to return that project alone.
        File.WriteAllText(Path.Combine(_root, "apis", "modrinth", "sodium", "summary.txt"), "Faster rendering");
        Publish("modrinth/lithium", "2.0.0", "lithium.jar");
        var server = Path.Combine(_root, "server");
        var game = ModCatalog.For(900000001)!;

        var page = await new ModrinthSource(_apis).SearchAsync(game.SourceRef, new ModQuery("rendering"));
        var listing = Assert.Single(page.Items);
        Assert.Equal(("modrinth-sodium", "1.0.0"), (listing.ItemId, listing.Version));

        var zip = await DownloadAsync(game, listing);
        var ctx = ModTargets.ResolveInstallContext(game.ServerAppId, server, null);
        Install(ctx, listing, zip);
        var modsDir = ModTargets.For(game.ServerAppId, server).ModsDir;
        // The mod lands in a folder named after its item id, inside the mods folder ModTargets
        // gives for the app id and server path.
        var jar = Path.Combine(modsDir, "modrinth-sodium", "sodium.jar");
        Assert.Equal("sodium.jar 1.0.0", File.ReadAllText(jar));

        // Disabling moves the mod's folder into a sibling folder with a _disabled suffix. The
        // manifest entry is kept and marked disabled rather than dropped.
        _installer.SetEnabled(modsDir, listing.ItemId, false, _manifest, "srv");
        Assert.False(File.Exists(jar));
        Assert.True(File.Exists(Path.Combine(modsDir + "_disabled", "modrinth-sodium", "sodium.jar")));
        var installed = Assert.Single(_manifest.Read("srv"));
        Assert.False(installed.Enabled);

        var checker = new ModUpdateChecker(_apis);
        Assert.Equal("1.0.0", await checker.GetLatestVersionAsync(installed, game));
        // Publishing 1.1.0 beside 1.0.0 is enough for the same checker to report it, and IsNewer
        // then confirms an update.
        Publish("modrinth/sodium", "1.1.0", "sodium.jar");
        var latest = await checker.GetLatestVersionAsync(installed, game);
        Assert.Equal("1.1.0", latest);
        Assert.True(ModVersion.IsNewer(installed.Version, latest));

        _installer.Uninstall(modsDir, listing.ItemId, _manifest, "srv");
        Assert.Empty(_manifest.Read("srv"));
        // Uninstalling removes the manifest entry and every file the install placed, leaving no
        // files anywhere under the server folder.
        Assert.Empty(Directory.EnumerateFiles(server, "*", SearchOption.AllDirectories));

        // A manifest that can't be parsed is not taken for an empty one and written over.
        var manifestFile = Path.Combine(_root, "data", "mods", "srv.json");
        // A truncated JSON array: the install must throw a JsonException and leave the file
        // exactly as it was, instead of replacing it with a one-mod list.
        File.WriteAllText(manifestFile, "{\"mods\": [");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => Install(ctx, listing, zip));
        Assert.Equal("{\"mods\": [", File.ReadAllText(manifestFile));
    }

    [Fact]
    public async Task A_BepInEx_game_gets_its_loader_pack_and_a_Thunderstore_mod_in_its_plugins_folder()
    {
        // The pack's files sit under one top-level folder. The assertions expect its BepInEx tree
        // to appear at the server root and its README not to be copied.
        Publish("thunderstore/valheim/denikson-BepInExPack_Valheim", "5.4.2202",
            "BepInExPack_Valheim/winhttp.dll", "BepInExPack_Valheim/BepInEx/core/BepInEx.dll", "BepInExPack_Valheim/README.md");
        Publish("thunderstore/valheim/Azumatt-FastLink", "1.3.0", "FastLink.dll");
        var server = Path.Combine(_root, "valheim");
        var game = ModCatalog.For(896660)!;
        var target = ModTargets.For(game.ServerAppId, server);
        var source = new ThunderstoreModSource(_apis);

        Assert.Equal(ModLoaderKind.BepInEx, target.Loader);
        Assert.False(_installer.IsLoaderInstalled(server, target.Loader));
        // The loader pack is found in the community index by the full name the catalog gives. It
        // is then fetched directly by its download URL rather than through the queue.
        var pack = (await source.GetIndexAsync(game.Community)).Single(l => l.ItemId == game.BepInExPackFullName);
        var packZip = await source.DownloadZipAsync(pack.DownloadUrl);
        Assert.True(_installer.InstallLoaderPack(server, packZip!));
        // The downloaded pack is deleted once installed, and IsLoaderInstalled is then expected to
        // read true from the files in the server folder.
        File.Delete(packZip!);
        Assert.True(_installer.IsLoaderInstalled(server, target.Loader));
        Assert.True(File.Exists(Path.Combine(server, "BepInEx", "core", "BepInEx.dll")));
        Assert.False(File.Exists(Path.Combine(server, "README.md")));

        var listing = Assert.Single((await source.SearchAsync(game.Community, new ModQuery("fast"))).Items);
        Install(ModTargets.ResolveInstallContext(game.ServerAppId, server, null), listing, await DownloadAsync(game, listing));
        // A plugin for this loader goes under BepInEx/plugins, in a folder named by its item id.
        Assert.True(File.Exists(Path.Combine(server, "BepInEx", "plugins", "Azumatt-FastLink", "FastLink.dll")));

        Publish("thunderstore/valheim/Azumatt-FastLink", "1.4.0", "FastLink.dll");
        Assert.Equal("1.4.0", await new ModUpdateChecker(_apis).GetLatestVersionAsync(Assert.Single(_manifest.Read("srv")), game));
    }

    [Fact]
    public void An_archive_that_would_write_outside_its_folder_or_over_the_game_exe_is_refused()
    {
        var server = Path.Combine(_root, "server");
        // Mods go to server/Mods and the binaries folder is server/bin. The listing is a bare
        // zip-source mod.
        var ctx = new ModInstallContext(Path.Combine(server, "Mods"), Path.Combine(server, "bin"), null, null);
        var listing = new ModListing("evil", "evil", "", "", "", "", "", "1", 0, 0, default, false, [], [], ModSourceKind.FileZip);

        // An entry that climbs two levels up is refused with InvalidOperationException, and
        // nothing is written at the path it points to.
        Assert.Throws<InvalidOperationException>(() => Install(ctx, listing, Publish("x/slip", "1", "../../outside.txt")));
        Assert.False(File.Exists(Path.Combine(server, "outside.txt")));

        Directory.CreateDirectory(ctx.BinariesDir!);
        File.WriteAllText(Path.Combine(ctx.BinariesDir!, "Server.exe"), "game");
        // The second archive holds a file named like one already in the binaries folder. The
        // install is refused and the existing file keeps its content, and neither attempt leaves a
        // manifest entry.
        Assert.Throws<InvalidOperationException>(() => Install(ctx, listing, Publish("x/proxy", "1", "dxgi.dll", "Server.exe")));
        Assert.Equal("game", File.ReadAllText(Path.Combine(ctx.BinariesDir!, "Server.exe")));
        Assert.Empty(_manifest.Read("srv"));
        Assert.Throws<ArgumentException>(() => ModPathSafety.SafeModDir(ctx.GenericModsDir, ".."));
    }

    [Fact]
    public void A_Workshop_item_downloads_with_SteamCMD_into_the_games_mods_folder()
    {
        // The SteamCMD stand-in in the app's library publishes one item of 7 Days to Die's Workshop (app 251570).
        using var app = new Composed(steamCmd: true);
        var item = Path.Combine(_root, "item", "MyMod");
        Directory.CreateDirectory(item);
        File.WriteAllText(Path.Combine(item, "ModInfo.xml"), "<xml/>");
        File.WriteAllText(Path.Combine(app.Library, "steamcmd-workshop.txt"), $"251570\t3001\t{Path.GetDirectoryName(item)}\n");
        var server = Path.Combine(_root, "7dtd");

        // Built as the app builds it, from the SteamCmd Composition returns.
        var workshop = new WorkshopInstaller(app.Steam);
        var modsDir = ModTargets.For(294420, server).ModsDir;
        // For app 294420 the mods folder is server/Mods. The item is placed under workshop-<id>
        // and recorded with origin workshop.
        workshop.Install(251570, "3001", modsDir, _manifest, "srv");

        Assert.Equal("<xml/>", File.ReadAllText(Path.Combine(server, "Mods", "workshop-3001", "MyMod", "ModInfo.xml")));
        var mod = Assert.Single(_manifest.Read("srv"));
        Assert.Equal(("workshop-3001", "workshop"), (mod.FullName, mod.Origin));

        // A library root typed with a trailing separator finds the same download.
        var second = ModTargets.For(294420, Path.Combine(_root, "7dtd-2")).ModsDir;
        // A new SteamCmd over the library path with a trailing separator must still find the same
        // item for a second server.
        new WorkshopInstaller(new SteamCmd(app.Library + Path.DirectorySeparatorChar, new ProcessRunner())).Install(251570, "3001", second, _manifest, "srv2");
        Assert.True(File.Exists(Path.Combine(second, "workshop-3001", "MyMod", "ModInfo.xml")));
    }

    [Fact]
    public void A_modio_listing_scores_its_0_to_1_rating_on_the_0_to_100_scale()
    {
        // A weighted rating of 0.87 becomes a score of 87.
        var (items, _) = ModioParser.Parse("""
            {"data": [{"id": 7, "name": "Map pack", "modfile": {"version": "1.0", "download": {"binary_url": "https://mod.io/f/7.zip"}},
              "stats": {"ratings_weighted_aggregate": 0.87}}], "result_total": 1}
            """);
        Assert.Equal(87, Assert.Single(items).Score);
    }

    [Fact]
    public void Version_compare_is_numeric_per_segment()
    {
        // Segments compare as numbers, so 10 beats 9. In these cases a shorter version equals a
        // longer one padded with zeros: 1.0 and 1.0.0 match, while 1.0.1 is newer.
        Assert.True(ModVersion.IsNewer("1.9.0", "1.10.0"));
        Assert.True(ModVersion.IsNewer("1.0", "1.0.1"));
        // A leading v does not make a version newer, and a lower version never counts as newer. An
        // empty installed version reports no update.
        Assert.False(ModVersion.IsNewer("v1.2", "1.2"));
        Assert.False(ModVersion.IsNewer("1.0", "1.0.0"));
        Assert.False(ModVersion.IsNewer("2.0.0", "1.9.9"));
        Assert.False(ModVersion.IsNewer("", "1.0"));
    }
}
