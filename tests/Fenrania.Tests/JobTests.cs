using Fenrania.Core.Commands;
using Fenrania.Core.Net;
using Fenrania.Core.Storage;
using Xunit;

namespace Fenrania.Tests;

/// <summary>Runs alone: the Steam index test points FENRANIA_DATA (where the key file is read) at its own folder, and the library's instance test points HOME (the per-user save folders) at its temp folder.</summary>
[CollectionDefinition(nameof(DataDirEnvironment), DisableParallelization = true)]
public sealed class DataDirEnvironment;

/// <summary>The Add-Game Steam search, the command palette and the single-instance guard, as the app calls them.</summary>
[Collection(nameof(DataDirEnvironment))]
public sealed class JobTests
{
    [Fact]
    public async Task Steam_search_finds_seed_apps_and_a_keyed_refresh_adds_dedicated_servers_cached_for_a_day()
    {
        using var temp = new TempDir("fenrania-steam-");
        var dataDir = Path.Combine(temp.Path, "data");
        var cacheDir = Path.Combine(temp.Path, "cache");
        // The Steam Web API app list, a page per cursor asked for, only for the saved key.
        var pagesByCursor = new Dictionary<string, string>
        {
            [""] = """{"response":{"apps":[{"appid":3000001,"name":"Frostfall Dedicated Server"},{"appid":3000002,"name":"Frostfall Soundtrack"}],"have_more_results":true,"last_appid":3000002}}""",
            ["3000002"] = """{"response":{"apps":[{"appid":3000010,"name":"Frostfall Arena dedicated server"}]}}""",
        };
        var web = new WebReplies(url => url.StartsWith("https://api.steampowered.com/IStoreService/GetAppList/v1/?key=SECRET&")
            ? pagesByCursor.GetValueOrDefault(url.Contains("&last_appid=") ? url[(url.IndexOf("&last_appid=") + 12)..] : "") : null);
        var before = Environment.GetEnvironmentVariable("FENRANIA_DATA");
        Environment.SetEnvironmentVariable("FENRANIA_DATA", dataDir);
        try
        {
            // As MainViewModel.SearchSteam / RefreshSteamIndexAsync call it; the key is read from the data folder.
            var index = new SteamAppIndex(web, cacheDir);
            Assert.Equal([896660], index.Search("valheim", _ => false, 30).Select(a => a.AppId));
            await index.RefreshAsync();
            Assert.Empty(web.Requests);   // no key saved: the seed only
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(Path.Combine(dataDir, "steam-webapi.key"), "SECRET\n");

            await index.RefreshAsync();
            Assert.Equal([3000001, 3000010], index.Search("frostfall", _ => false, 30).Select(a => a.AppId));
            Assert.Equal([896660], index.Search("valheim", _ => false, 30).Select(a => a.AppId));

            // The next start searches the cached list and leaves Steam alone for 24 hours.
            var reopened = new SteamAppIndex(web, cacheDir);
            Assert.Equal([3000010], reopened.Search("frostfall arena", _ => false, 30).Select(a => a.AppId));
            await reopened.RefreshAsync();
            Assert.Equal(2, web.Requests.Count);
            File.SetLastWriteTimeUtc(Path.Combine(cacheDir, "steam_dedicated_apps.json"), DateTime.UtcNow.AddHours(-25));
            await reopened.RefreshAsync();
            Assert.Equal(4, web.Requests.Count);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FENRANIA_DATA", before);
        }
    }

    [Fact]
    public void The_palette_ranks_the_commands_it_is_given_by_fuzzy_match()
    {
        // The kind of list MainWindow.BuildPaletteCommands makes for one installed, stopped server.
        var commands = new[] { "Open Valheim", "Start Valheim", "Launch options of Valheim", "Add game", "Home", "Pulse", "Mods",
            "Downloads", "Copy public address", "Allow connections (firewall)", "Quit" }
            .Select(t => new CommandDefinition(t, t.EndsWith("Valheim") ? "Server" : "App")).ToList();

        Assert.Equal(commands, CommandPalette.Search(commands, " "));
        // Word starts and unbroken runs win, then the tighter title.
        Assert.Equal(["Add game", "Downloads", "Copy public address"], CommandPalette.Search(commands, "ad").Select(c => c.Title));
        Assert.Equal(["Downloads", "Launch options of Valheim", "Allow connections (firewall)"], CommandPalette.Search(commands, "lo").Select(c => c.Title));
        Assert.Equal(["Copy public address", "Allow connections (firewall)", "Launch options of Valheim"],
            CommandPalette.Search(commands, "co").Select(c => c.Title));
        Assert.Equal(["Allow connections (firewall)"], CommandPalette.Search(commands, "fw").Select(c => c.Title));
        Assert.Empty(CommandPalette.Search(commands, "backup"));
    }

    [Fact]
    public void A_second_instance_on_the_same_data_folder_is_refused_until_the_first_lets_go()
    {
        using var temp = new TempDir("fenrania-lock-");
        var dataDir = Path.Combine(temp.Path, "data");

        // As Composition.Build takes it. The OS lock is per open handle, so a second Acquire here contends as a
        // second app process would.
        var held = DataDirLock.Acquire(dataDir);
        var refused = Assert.Throws<DataDirInUseException>(() => DataDirLock.Acquire(dataDir));
        Assert.Equal(dataDir, refused.DataDir);

        held.Dispose();
        DataDirLock.Acquire(dataDir).Dispose();
    }
}
