/*
 * Exercises the library rules directly on Core types, each test building its own inputs in a temp
 * folder that Dispose removes. MakeSteamInstall lays out a Steam library holding one game folder,
 * an empty executable and an appmanifest, and the controller-level tests reuse it. FakeRegistry
 * hands the first-run root finder a chosen user Steam path and no machine path. The other tests
 * feed fixed data to port allocation and instance planning, config writing, sidebar and shelf
 * ordering, per-server section state and installer exit codes, and compare exact results.
 */
using Fenrania.Core.Catalog;
using Fenrania.Core.Detection;
using Fenrania.Core.FirstRun;
using Fenrania.Core.Instances;
using Fenrania.Core.Models;
using Fenrania.Core.Shelf;
using Fenrania.Core.Workspace;
using Xunit;

namespace Fenrania.Tests;

/// <summary>The library rules the add, first-run and instance jobs rest on, without AppController.</summary>
public sealed class LibraryRuleTests : IDisposable
{
    /// <summary>
    /// Each test gets its own fresh directory, because xUnit creates a new class instance per test
    /// and calls Dispose after it, so no files carry over between tests.
    /// </summary>
    private readonly TempDir _temp = new("fenrania-lib-");
    private string Root => _temp.Path;

    public void Dispose() => _temp.Dispose();

    /// <summary>A Steam library under the temp root holding one app, with its manifest; returns the game folder.</summary>
    internal static string MakeSteamInstall(string library, int appId, string installDir, string exe, int stateFlags = 4)
    {
        // The game sits at library/steamapps/common/installDir, the folder the manifest's
        // installdir names, while the manifest goes one level up in steamapps as
        // appmanifest_<appId>.acf.
        var game = Path.Combine(library, "steamapps", "common", installDir);
        Directory.CreateDirectory(game);
        File.WriteAllText(Path.Combine(game, exe), "");
        // The manifest is written in Steam's nested key-value text with a fixed buildid of 1234,
        // which the controller tests read back as LastKnownBuildId and InstalledBuildId. The
        // default StateFlags of 4 is the value the first test expects to read as fully installed.
        File.WriteAllText(Path.Combine(library, "steamapps", $"appmanifest_{appId}.acf"),
            $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"StateFlags\"\t\t\"{stateFlags}\"\n" +
            $"\t\"installdir\"\t\t\"{installDir}\"\n\t\"buildid\"\t\t\"1234\"\n}}\n");
        return game;
    }

    /// <summary>
    /// Stands in for the registry lookups: the user Steam path is whatever the test passes, and the
    /// machine install path is always null.
    /// </summary>
    private sealed class FakeRegistry(string? userPath) : ISteamRegistry
    {
        public string? ReadUserSteamPath() => userPath;
        public string? ReadMachineInstallPath() => null;
    }

    [Fact]
    public void A_manifest_tells_a_finished_install_from_one_still_updating()
    {
        // Two installs share one library, so each TryReadFromLibrary call has to pick its manifest
        // by app id. The ! asserts that a manifest was found for both.
        MakeSteamInstall(Root, 896660, "Valheim dedicated server", "valheim_server.exe");
        // 1026 = update running + files locked: the install is not complete.
        MakeSteamInstall(Root, 258550, "rust_dedicated", "RustDedicated.exe", stateFlags: 1026);

        Assert.True(AppManifestParser.TryReadFromLibrary(Root, 896660)!.IsFullyInstalled);
        Assert.False(AppManifestParser.TryReadFromLibrary(Root, 258550)!.IsFullyInstalled);
    }

    [Fact]
    public async Task First_run_scan_finds_an_install_in_a_library_that_libraryfolders_vdf_names()
    {
        var steam = Path.Combine(Root, "Steam");
        var second = Path.Combine(Root, "SteamLibrary");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // The vdf names the second library by path, with backslashes doubled as the format escapes
        // them. The main Steam folder holds no game itself, so a finding can only come from
        // following this entry.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{second.Replace("\\", "\\\\")}\"\n\t}}\n}}\n");
        var game = MakeSteamInstall(second, 2394010, "PalServer", "PalServer.exe");

        // The scanner's second argument answers whether an app id is already registered. It is
        // true here only for the one app, which is why the expected finding carries
        // AlreadyRegistered: true.
        var roots = FirstRunRoots.DefaultRoots(Path.Combine(Root, "Fenrania"), RealFirstRunFileSystem.Instance, new FakeRegistry(steam));
        var scanner = new FirstRunScanner(new FolderDetector(GameCatalog.LoadBuiltIn()), appId => appId == 2394010);
        var found = new List<FirstRunFinding>();
        await foreach (var f in scanner.ScanAsync(roots)) found.Add(f);

        // Exactly one finding is expected, and it carries the catalog's display name rather than
        // the install folder's name.
        var finding = Assert.Single(found);
        Assert.Equal(new FirstRunFinding("Palworld", 2394010, game, AlreadyRegistered: true), finding);
    }

    [Fact]
    public void A_new_instance_gets_ports_clear_of_its_siblings_and_its_own_save()
    {
        // The source uses port 2456 at offset 0, and the probe refuses 2460. The expected offset 6
        // gives -port 2462 (2456 + 6). Offset 3 would take the block 2459-2461, which NetTests
        // shows for offset 3 and which holds the refused 2460.
        var profile = PortProfileRegistry.For(896660, null);
        var sourcePorts = PortAllocator.Consumed(profile, new PortAssignment(0, new Dictionary<string, int> { ["game"] = 2456 })).ToHashSet();
        // The next block up is taken on the machine, so the allocator must step past it.
        var assign = PortAllocator.Allocate(profile, sourcePorts, port => port != 2460);

        Assert.Equal(6, assign.Offset);
        // Planning rewrites the port in the argument string and replaces the world name with a
        // lower-case, hyphenated form of the label ("Valheim 2" becomes "valheim-2"). Other
        // arguments pass through unchanged, and this app id needs no config file edits.
        var plan = InstancePlanner.Plan(profile, assign, "-name \"x\" -port 2456 -world \"Dedicated\"", "Valheim 2");
        Assert.Equal("-name \"x\" -port 2462 -world \"valheim-2\"", plan.NewArgs);
        Assert.Empty(plan.ConfigEdits);
    }

    [Fact]
    public void Config_injected_ports_are_written_into_the_instance_copy()
    {
        // The file has only the server port and game name keys, so the edits for the profile's
        // other ports have nowhere to go.
        File.WriteAllText(Path.Combine(Root, "serverconfig.xml"),
            "<ServerSettings>\n  <property name=\"ServerPort\" value=\"26900\"/>\n  <property name=\"GameName\" value=\"World\"/>\n</ServerSettings>\n");
        var profile = PortProfileRegistry.For(294420, null);
        // No ports are in use and every probe succeeds, so the offset is whatever the allocator
        // picks first. The assertion adds it to the 26900 base rather than fixing a number.
        var assign = PortAllocator.Allocate(profile, new HashSet<int>(), _ => true);
        var plan = InstancePlanner.Plan(profile, assign, "", "Second World");

        // Telnet and web ports have no key in this file; they are reported, the rest is written.
        var issues = ConfigPortWriter.Apply(Root, plan.ConfigEdits);
        var xml = File.ReadAllText(Path.Combine(Root, "serverconfig.xml"));
        Assert.Contains($"name=\"ServerPort\" value=\"{26900 + assign.Offset}\"", xml);
        Assert.Contains("name=\"GameName\" value=\"second-world\"", xml);
        Assert.Equal(2, issues.Count);

        // A value is written as given, escaped for XML, never read as a substitution pattern.
        File.WriteAllText(Path.Combine(Root, "server.properties"), "password=old\n");
        // Both values contain $1 and ${0}, which a regex replacement would expand, yet the
        // expected files hold them literally. The XML value also has its quotes and ampersand
        // written as entities.
        Assert.Empty(ConfigPortWriter.Apply(Root, [new ConfigEdit("server.properties", "password", "a$1b${0}", ConfigKind.Properties),
            new ConfigEdit("serverconfig.xml", "GameName", "a$1 \"R&D\"", ConfigKind.Xml7dtd)]));
        Assert.Equal("password=a$1b${0}\n", File.ReadAllText(Path.Combine(Root, "server.properties")));
        Assert.Contains("name=\"GameName\" value=\"a$1 &quot;R&amp;D&quot;\"", File.ReadAllText(Path.Combine(Root, "serverconfig.xml")));
    }

    [Fact]
    public void Sidebar_groups_instances_under_one_header()
    {
        // A null group gives app id 1 and any group gives the shared app id, so both grouped
        // entries belong to one game.
        ServerEntry E(string id, string name, string? group, int order) =>
            new() { Id = id, Name = name, AppId = group is null ? 1 : 896660, GroupId = group, SortOrder = order };
        var entries = new[] { E("v1", "Valheim", "g896660", 0), E("v2", "Valheim", "g896660", 1), E("ark", "ARK", null, 2) };

        // The expected slots put the ungrouped server first. Then comes one header carrying the
        // group id, app id, name and a count of 2, followed by its two members in SortOrder. The
        // members are flagged true where the loose server is false.
        var slots = SidebarProjection.Project(entries, _ => true, new HashSet<string>());
        Assert.Equal(new SidebarSlot[]
        {
            new ServerSlot("ark", false),
            new HeaderSlot("g896660", 896660, "Valheim", 2, false),
            new ServerSlot("v1", true), new ServerSlot("v2", true),
        }, slots);
    }

    [Fact]
    public void Shelf_puts_running_servers_first_then_the_most_recently_played()
    {
        var day = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Expected order: the running entry first whatever its date, then entries by last-played
        // time newest first, and the entry with no time last.
        var order = ShelfOrdering.Order([
            new ShelfEntry("never", false, null), new ShelfEntry("old", false, day),
            new ShelfEntry("recent", false, day.AddDays(3)), new ShelfEntry("live", true, null)]);
        Assert.Equal(["live", "recent", "old", "never"], order);
    }

    [Fact]
    public void Workspace_sections_opened_and_closed_are_kept_for_the_next_start()
    {
        // The two writes and the read each use a separate store over the same folder, so the state
        // must be persisted under Root rather than held in one instance.
        new WorkspaceSectionStore(Root).SetExpanded("valheim", WorkspaceSection.Mods, true);
        new WorkspaceSectionStore(Root).SetExpanded("valheim", WorkspaceSection.Console, false);

        var store = new WorkspaceSectionStore(Root);
        // Mods was opened and Console closed, while Live keeps its default open state and Backups
        // its default closed one.
        Assert.Equal([true, false, true, false], new[] { WorkspaceSection.Live, WorkspaceSection.Console,
            WorkspaceSection.Mods, WorkspaceSection.Backups }.Select(s => store.IsExpanded("valheim", s)));
        // A server never toggled keeps the defaults: Live and Console open.
        Assert.True(store.IsExpanded("other", WorkspaceSection.Console));
    }

    [Fact]
    public void Prereq_installer_exit_codes_classify()
    {
        Assert.Equal([PrereqResult.Ok, PrereqResult.Cancelled, PrereqResult.NotElevated, PrereqResult.Failed],
            new[] { 0, 1223, 740, 5 }.Select(PrereqOutcome.Classify));
        // Installed with a reboot pending or started, or already there in another version.
        Assert.All(new[] { 3010, 1641, 1638 }, code => Assert.Equal(PrereqResult.Ok, PrereqOutcome.Classify(code)));
    }
}
