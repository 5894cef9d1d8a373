/*
 * Drives the library jobs end to end through the composed AppController, over a temp data folder
 * and Steam library that Composed holds. Each test acts on _app.Controller, then checks the
 * outcome through _app.Reopened(), so what counts is what the controller stored, not only what it
 * returned. Tests cover adding by folder, renaming, persisted settings, moving an install into the
 * library, the first-run scan, instance add, duplicate and delete, and reordering inside a group.
 * Tests in the DataDirEnvironment collection run one at a time, since xUnit runs a collection's
 * tests serially.
 */
using Fenrania.Core.App;
using Fenrania.Core.Instances;
using Fenrania.Core.Models;
using Xunit;

namespace Fenrania.Tests;

/// <summary>The library jobs through AppController as Composition.cs joins it, over a temp data folder and library.</summary>
[Collection(nameof(DataDirEnvironment))]
public sealed class LibraryTests : IDisposable
{
    /// <summary>
    /// A fresh Composed is built for each test and disposed with the class instance.
    /// </summary>
    private readonly Composed _app = new();
    private string Root => _app.Root;
    private string Library => _app.Library;

    public void Dispose() => _app.Dispose();

    [Fact]
    public void Adding_by_folder_stores_the_detected_server_and_it_survives_a_reload()
    {
        // The install lies outside Library, and the stored InstallPath is expected to be that
        // original path, so adding by folder leaves the folder where it is.
        var game = LibraryRuleTests.MakeSteamInstall(Path.Combine(Root, "Elsewhere"), 896660, "Valheim dedicated server", "valheim_server.exe");
        var ac = _app.Controller;

        // The draft from PreviewAdd carries the id that the stored entry is expected to keep after
        // ConfirmAdd.
        var draft = ac.PreviewAdd(game).Draft;
        ac.ConfirmAdd(draft);

        var stored = Assert.Single(_app.Reopened().ListServers());
        // The name comes from the catalog, ServerExe is the file name only, and the build id 1234
        // is the one MakeSteamInstall wrote into the manifest. The default arguments include the
        // game port 2456.
        Assert.Equal((draft.Id, "Valheim", game, "valheim_server.exe", "1234"),
            (stored.Id, stored.Name, stored.InstallPath, stored.ServerExe, stored.LastKnownBuildId));
        Assert.Contains("-port 2456", stored.Args);
    }

    [Fact]
    public void Renaming_a_server_trims_the_name_and_ignores_a_blank_one()
    {
        var ac = _app.Controller;
        ac.ConfirmAdd(ac.PreviewAdd(LibraryRuleTests.MakeSteamInstall(Library, 896660, "Valheim dedicated server", "valheim_server.exe")).Draft);
        var id = ac.ListServers()[0].Id;

        // The padded name is stored trimmed. The blank rename that follows is expected to leave it
        // as it is rather than clear it.
        ac.RenameServer(id, "  Friday Night  ");
        ac.RenameServer(id, "   ");

        Assert.Equal("Friday Night", _app.Reopened().ListServers()[0].Name);
    }

    [Fact]
    public void The_public_hostname_and_the_redesigned_window_choice_survive_a_restart_beside_the_servers()
    {
        var ac = _app.Controller;
        ac.ConfirmAdd(ac.PreviewAdd(LibraryRuleTests.MakeSteamInstall(Library, 896660, "Valheim dedicated server", "valheim_server.exe")).Draft);

        // The hostname is expected back without its surrounding spaces, and the library root comes
        // back as the same Library path alongside the settings.
        ac.SetPublicHostname("  play.example.net ");
        ac.SetUseRedesignedWindow(true);

        var reopened = _app.Reopened();
        Assert.Equal(("play.example.net", true, Library), (reopened.PublicHostname, reopened.UseRedesignedWindow, reopened.LibraryRoot));
        Assert.Single(reopened.ListServers());
    }

    [Fact]
    public void Moving_a_folder_into_the_library_moves_game_and_manifest_and_registers_it()
    {
        var oldSteam = Path.Combine(Root, "OldSteam");
        LibraryRuleTests.MakeSteamInstall(oldSteam, 2394010, "PalServer", "PalServer.exe");

        // Consolidate takes the old Steam folder, not the game folder, and is expected to move
        // both the game and its appmanifest into Library's steamapps.
        var result = _app.Controller.Consolidate(oldSteam);

        var moved = Path.Combine(Library, "steamapps", "common", "PalServer");
        // A successful move reports the new path and a null warning. Afterwards the source game
        // folder is gone, and the registered server points at the new location.
        Assert.Equal((moved, (string?)null), (result.Report.MovedTo, result.Report.Warning));
        Assert.True(File.Exists(Path.Combine(moved, "PalServer.exe")));
        Assert.True(File.Exists(Path.Combine(Library, "steamapps", "appmanifest_2394010.acf")));
        Assert.False(Directory.Exists(Path.Combine(oldSteam, "steamapps", "common", "PalServer")));
        Assert.Equal(moved, Assert.Single(_app.Reopened().ListServers()).InstallPath);

        // From another drive (here a separate in-memory mount, where the machine has one) the folder cannot move:
        // the report says so and it stays.
        var otherDrive = Path.Combine("/dev/shm", Path.GetFileName(Root));
        // Runs only where /dev/shm is listed as its own drive. The expected report is Success
        // false with an empty MovedTo, and the game file stays where it was. The finally removes
        // the folder even when an assertion fails, since it lies outside the temp root.
        if (DriveInfo.GetDrives().Any(d => d.Name == "/dev/shm"))
        {
            try
            {
                var game = LibraryRuleTests.MakeSteamInstall(otherDrive, 896660, "Valheim dedicated server", "valheim_server.exe");
                var failed = _app.Controller.Consolidate(otherDrive).Report;
                Assert.Equal((false, ""), (failed.Success, failed.MovedTo));
                Assert.True(File.Exists(Path.Combine(game, "valheim_server.exe")));
            }
            finally { Directory.Delete(otherDrive, true); }
        }
    }

    [Fact]
    public async Task First_run_scan_of_the_library_finds_the_install_and_knows_it_is_registered()
    {
        var game = LibraryRuleTests.MakeSteamInstall(Library, 2394010, "PalServer", "PalServer.exe");
        var ac = _app.Controller;
        ac.ConfirmAdd(ac.PreviewAdd(game).Draft);

        var found = new List<Fenrania.Core.FirstRun.FirstRunFinding>();
        // The controller's roots can include real folders on the machine. Keeping only findings
        // under Root stops installs elsewhere from changing the count.
        await foreach (var f in ac.CreateFirstRunScanner().ScanAsync(ac.FirstRunRootsToScan()))
            if (f.InstallPath.StartsWith(Root, StringComparison.Ordinal)) found.Add(f);

        Assert.Equal(new Fenrania.Core.FirstRun.FirstRunFinding("Palworld", 2394010, game, true), Assert.Single(found));
    }

    [Fact]
    public void Instances_are_added_duplicated_with_their_own_ports_and_deleted()
    {
        // A save file in the source install tells a fresh instance, which must not have it, from a
        // duplicate, which must.
        var game = LibraryRuleTests.MakeSteamInstall(Library, 2394010, "PalServer", "PalServer.exe");
        var saves = Path.Combine(game, "Pal", "Saved", "SaveGames");
        Directory.CreateDirectory(saves);
        File.WriteAllText(Path.Combine(saves, "world.sav"), "w");
        var ac = _app.Controller;
        ac.ConfirmAdd(ac.PreviewAdd(game).Draft);
        var source = ac.ListServers()[0];

        var addedId = ac.AddInstance(source.Id);
        var dupId = ac.DuplicateInstance(source.Id);

        ServerEntry Row(string id) => ac.ListServers().Single(s => s.Id == id);
        // Ports are read from -port= arguments, and empty matches are dropped before counting.
        // Three distinct values mean each of the three rows got its own port.
        string Port(ServerEntry e) => System.Text.RegularExpressions.Regex.Match(e.Args, @"-port=(\d+)").Groups[1].Value;
        var (src, added, dup) = (Row(source.Id), Row(addedId), Row(dupId));
        Assert.Equal(3, new[] { Port(src), Port(added), Port(dup) }.Where(p => p != "").Distinct().Count());
        // Once a second instance exists, all three rows share the group id built from the app id,
        // and the original gets the label numbered 1.
        Assert.All(new[] { src, added, dup }, e => Assert.Equal("g2394010", e.GroupId));
        Assert.Equal("Palworld 1", src.InstanceLabel);
        // A new instance starts with no world; a duplicate carries the source's.
        Assert.False(File.Exists(Path.Combine(added.InstallPath, "Pal", "Saved", "SaveGames", "world.sav")));
        Assert.True(File.Exists(Path.Combine(dup.InstallPath, "Pal", "Saved", "SaveGames", "world.sav")));

        // Deleting both copies removes the duplicate's folder. With one server left, its group id
        // and instance label are cleared, and the source's save stays.
        ac.DeleteInstance(dupId);
        ac.DeleteInstance(addedId);

        Assert.False(Directory.Exists(dup.InstallPath));
        var last = Assert.Single(_app.Reopened().ListServers());
        Assert.Equal((source.Id, (string?)null, (string?)null), (last.Id, last.GroupId, last.InstanceLabel));
        Assert.True(File.Exists(Path.Combine(saves, "world.sav")));
    }

    [Fact]
    public void A_new_instance_keeps_the_originals_per_user_world_and_deleting_it_keeps_the_originals_manifest()
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        // HOME is process-wide, so it is restored in finally. The world file is built under the
        // per-user folder that resolves beneath Root while HOME points there.
        Environment.SetEnvironmentVariable("HOME", Root); // Valheim's worlds are per-user (LocalLow), here under the temp folder
        try
        {
            var world = Path.Combine(Root, "AppData", "LocalLow", "IronGate", "Valheim", "worlds_local", "Dedicated.db");
            Directory.CreateDirectory(Path.GetDirectoryName(world)!);
            File.WriteAllText(world, "w");
            var ac = _app.Controller;
            ac.ConfirmAdd(ac.PreviewAdd(LibraryRuleTests.MakeSteamInstall(Library, 896660, "Valheim dedicated server", "valheim_server.exe")).Draft);

            // Adding an instance and deleting it at once must leave the original's world file in
            // place and the manifest's build id still at 1234.
            ac.DeleteInstance(ac.AddInstance(ac.ListServers()[0].Id));

            Assert.True(File.Exists(world));
            Assert.Equal("1234", _app.Steam.InstalledBuildId(896660));
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
    }

    [Fact]
    public void Reordering_a_group_child_is_stored_and_shown_in_the_new_order()
    {
        var ac = _app.Controller;
        ac.ConfirmAdd(ac.PreviewAdd(LibraryRuleTests.MakeSteamInstall(Library, 2394010, "PalServer", "PalServer.exe")).Draft);
        var first = ac.ListServers()[0].Id;
        var second = ac.AddInstance(first);

        // ReorderWithinGroup returns an ordering with the added instance moved to index 0.
        // ApplySortOrder stores it, and the reopened list reads back in that order.
        ac.ApplySortOrder(ServerGrouping.ReorderWithinGroup(ac.ListServers(), second, 0));

        Assert.Equal(new[] { second, first }, ServerGrouping.OrderedIds(_app.Reopened().ListServers()));
    }
}
