/*
 * Drives install, update, repair, uninstall and config editing end to end through AppController,
 * with a SteamCMD in the library that serves whatever build Rig.Publish last wrote. Each test
 * builds its own Rig and installs a game with Installed. It then changes the published build, the
 * files on disk or the config, and checks both what the controller reports and what it leaves on
 * disk. Publish has to run before any install or update, because the apps file it writes sets the
 * build and branches that get installed.
 */
using System.IO.Compression;
using Fenrania.Core.App;
using Fenrania.Core.Catalog;
using Fenrania.Core.Config;
using Fenrania.Core.Install;
using Fenrania.Core.Models;
using Xunit;

namespace Fenrania.Tests;

/// <summary>Install, update and configure servers through AppController, with the SteamCMD stand-in as the library's SteamCMD.</summary>
public class InstallTests
{
    private const int Palworld = 2394010; // a SteamCMD game whose config schema ships a default template

    /// <summary>AppController as Composition.cs joins it, with the SteamCMD stand-in in its library.</summary>
    private sealed class Rig : IDisposable
    {
        private readonly Composed _app = new(steamCmd: true);
        /// <summary>
        /// steamCmd: true puts a SteamCMD into the library. The constructor then writes server.sh
        /// under Root, the script Publish names as the source of each game's server exe.
        /// </summary>
        public Rig() => StandIns.GameServerScript(Path.Combine(Root, "server.sh"));
        public string Root => _app.Root;
        public string Library => _app.Library;
        public GameCatalog Catalog => _app.Catalog;
        public AppController Controller => _app.Controller;

        /// <summary>Makes the stand-in serve <paramref name="build"/> of a catalog game (its server exe starts the game-server stand-in).</summary>
        public GameProfile Publish(int appId, string build, string branches = "")
        {
            var p = Catalog.Find(appId)!;
            // Writes one tab-separated line: app id, install folder, build, server exe, the script
            // it comes from, and the branches text. The file is overwritten, so each call replaces
            // whatever was published before.
            File.WriteAllText(Path.Combine(Library, "steamcmd-apps.txt"),
                $"{appId}\t{p.InstallDir}\t{build}\t{p.ServerExe}\tfrom:{Path.Combine(Root, "server.sh")}\t{branches}\n");
            return p;
        }

        public ServerEntry Installed(int appId, string build)
        {
            var p = Publish(appId, build);
            // Installs under the catalog name and returns the one entry for the app. A second
            // install of the same app in one Rig would make Single throw.
            var outcome = Controller.InstallByAppId(appId, p.Name, null);
            Assert.True(outcome.Succeeded, outcome.Message);
            return Controller.ListServers().Single(s => s.AppId == appId);
        }

        public ServerEntry Get(string id) => Controller.ListServers().Single(s => s.Id == id);

        public void Dispose() => _app.Dispose();
    }

    [Fact]
    public void Installing_an_app_through_SteamCMD_registers_it_with_the_installed_build()
    {
        using var rig = new Rig();
        var e = rig.Installed(Palworld, "1001");
        Assert.Equal("1001", e.LastKnownBuildId);
        // The install path is derived as the library, then steamapps/common, then the catalog's
        // InstallDir, the folder named in the published line.
        Assert.Equal(Path.Combine(rig.Library, "steamapps", "common", rig.Catalog.Find(Palworld)!.InstallDir), e.InstallPath);
        Assert.True(File.Exists(Path.Combine(e.InstallPath, e.ServerExe)));
        Assert.True(rig.Controller.IsInstalled(e.Id));
    }

    [Fact]
    public void A_later_build_shows_as_an_update_and_updating_brings_it_while_a_cancelled_update_changes_nothing()
    {
        using var rig = new Rig();
        var e = rig.Installed(Palworld, "1001");
        rig.Publish(Palworld, "1002");
        // With 1001 installed and 1002 published, the status reports the installed build, the
        // latest build, and that an update is available.
        Assert.Equal(new VersionStatus("1001", "1002", true), rig.Controller.GetVersionStatus(e.Id));

        // An already-cancelled token makes the update fail, and the recorded build stays 1001.
        var cancelled = rig.Controller.UpdateServer(e.Id, null, new CancellationToken(true));
        Assert.False(cancelled.Succeeded);
        Assert.Equal("1001", rig.Get(e.Id).LastKnownBuildId);

        var outcome = rig.Controller.UpdateServer(e.Id, null);
        Assert.True(outcome.Succeeded, outcome.Message);
        Assert.Equal("1002", rig.Get(e.Id).LastKnownBuildId);
        // After the real update, the remote info no longer reports an update.
        Assert.False(rig.Controller.GetAllRemoteInfo().Single().Remote.Version.UpdateAvailable);

        // An instance copy, updated, keeps running from its own folder, not the original's.
        var copy = rig.Get(rig.Controller.DuplicateInstance(e.Id));
        Assert.True(rig.Controller.UpdateServer(copy.Id, null).Succeeded);
        Assert.Equal(copy.InstallPath, rig.Get(copy.Id).InstallPath);
    }

    [Fact]
    public void An_update_that_finds_its_game_files_gone_downloads_them_again()
    {
        using var rig = new Rig();
        var e = rig.Installed(Palworld, "1001");
        // SteamCMD trusts its manifest and calls this "already up to date"; the update must notice the missing folder.
        Directory.Delete(e.InstallPath, true);
        Assert.True(rig.Controller.UpdateServer(e.Id, null).Succeeded);
        // The exe reappears at the recorded path, so the update reinstalls into the same folder.
        Assert.True(File.Exists(Path.Combine(e.InstallPath, e.ServerExe)));
    }

    [Fact]
    public void A_beta_branch_is_offered_and_updating_on_it_installs_its_build()
    {
        using var rig = new Rig();
        var e = rig.Installed(Palworld, "1001");
        // The branches text is name=build. Publishing experimental=2000 beside the public 1001
        // makes the branch appear in the list after public.
        rig.Publish(Palworld, "1001", "experimental=2000");
        Assert.Equal(new[] { "public", "experimental" }, rig.Controller.AvailableBranches(e.Id));
        // SetBranch alone installs nothing; the update that follows brings in the branch's build
        // 2000.
        rig.Controller.SetBranch(e.Id, "experimental");
        Assert.True(rig.Controller.UpdateServer(e.Id, null).Succeeded);
        Assert.Equal("2000", rig.Get(e.Id).LastKnownBuildId);
    }

    [Fact]
    public void Repair_verifies_and_restores_a_damaged_server_file()
    {
        using var rig = new Rig();
        var e = rig.Installed(Palworld, "1001");
        var exe = Path.Combine(e.InstallPath, e.ServerExe);
        // The good text is kept so the test can check that repair puts back the published content
        // over the overwritten exe.
        var good = File.ReadAllText(exe);
        File.WriteAllText(exe, "damaged");
        Assert.True(rig.Controller.RepairServer(e.Id, null).Succeeded);
        Assert.Equal(good, File.ReadAllText(exe));
    }

    [Fact]
    public void A_local_zip_installs_by_the_download_path()
    {
        using var rig = new Rig();
        // Takes the first catalog game acquired by download with no ServerFile. The zip's single
        // entry sits at ServerSubdir/ServerExe, or at ServerExe alone when there is no subdir.
        var p = rig.Catalog.All.First(g => g.Acquire == "download" && g.ServerFile is null);
        var zip = Path.Combine(rig.Root, "server.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry(string.IsNullOrEmpty(p.ServerSubdir) ? p.ServerExe : p.ServerSubdir + "/" + p.ServerExe).Open()))
                w.Write("server");

        // The local zip path is handed straight to InstallByDownload.
        var outcome = rig.Controller.InstallByDownload(p, zip);
        Assert.True(outcome.Succeeded, outcome.Message);
        var e = rig.Controller.ListServers().Single();
        Assert.Equal("server", File.ReadAllText(Path.Combine(e.InstallPath, p.ServerExe)));
        Assert.False(rig.Controller.InstallByDownload(p, zip).Succeeded); // the same game is not added twice
    }

    [Fact]
    public void A_config_reads_as_a_form_saves_in_its_format_is_refused_while_running_and_restores_defaults()
    {
        using var rig = new Rig();
        var e = rig.Installed(Palworld, "1001");
        // The game ships a default settings file; the config is made from it on first read.
        File.WriteAllText(Path.Combine(e.InstallPath, "DefaultPalWorldSettings.ini"),
            "[/Script/Pal.PalGameWorldSettings]\nOptionSettings=(ServerName=\"Default Server\",ServerPlayerMaxNum=32)\n");
        // The config sits under the install folder at Pal/Saved/Config/WindowsServer. No test step
        // writes it, so the form is built from the default file.
        var config = Path.Combine(e.InstallPath, "Pal", "Saved", "Config", "WindowsServer", "PalWorldSettings.ini");

        var form = rig.Controller.GetConfig(e.Id).Form!;
        Assert.Equal(config, form.FilePath);
        Assert.Equal("Default Server", form.Fields.Single(f => f.Field.Key == "ServerName").Value);

        // Only ServerName is in the changes, so ServerPlayerMaxNum=32 from the defaults must
        // survive the save.
        rig.Controller.SaveConfig(e.Id, new ConfigSaveRequest(e.Args, new Dictionary<string, string> { ["ServerName"] = "Mine" }));
        Assert.Contains("OptionSettings=(ServerName=\"Mine\",ServerPlayerMaxNum=32", File.ReadAllText(config));

        rig.Controller.LaunchServer(e.Id);
        // While the server runs, SaveConfig throws. After the stop the file still holds Mine,
        // which shows the refused save wrote nothing.
        Assert.Throws<InvalidOperationException>(() =>
            rig.Controller.SaveConfig(e.Id, new ConfigSaveRequest(e.Args, new Dictionary<string, string> { ["ServerName"] = "Other" })));
        rig.Controller.StopServer(e.Id);
        Assert.Contains("ServerName=\"Mine\"", File.ReadAllText(config));

        // Each save keeps a backup named to the second; the next save waits until that name is free.
        RunWait.Until(() => !File.Exists(config + ".bak-" + DateTime.Now.ToString("yyyyMMdd_HHmmss")));
        // GetConfigDefaults gives the shipped default values, so saving its ServerName brings back
        // Default Server.
        var defaults = rig.Controller.GetConfigDefaults(e.Id);
        rig.Controller.SaveConfig(e.Id, new ConfigSaveRequest(e.Args, new Dictionary<string, string> { ["ServerName"] = defaults["ServerName"] }));
        Assert.Contains("ServerName=\"Default Server\"", File.ReadAllText(config));

        // A file the form can't be written into fails the save instead of dropping the edit.
        RunWait.Until(() => !File.Exists(config + ".bak-" + DateTime.Now.ToString("yyyyMMdd_HHmmss")));
        // With only the section header left there is no OptionSettings line to hold ServerName, so
        // the save has to throw.
        File.WriteAllText(config, "[/Script/Pal.PalGameWorldSettings]\n");
        Assert.Throws<InvalidOperationException>(() =>
            rig.Controller.SaveConfig(e.Id, new ConfigSaveRequest(e.Args, new Dictionary<string, string> { ["ServerName"] = "Lost" })));
    }

    [Fact]
    public void Rescan_records_the_curated_config_and_the_fingerprint_tells_what_went_missing()
    {
        using var rig = new Rig();
        var e = rig.Installed(Palworld, "1001");
        var config = Path.Combine(e.InstallPath, "Pal", "Saved", "Config", "WindowsServer", "PalWorldSettings.ini");
        // The config and the save folder are made by hand so the rescan finds a curated config
        // that has keys.
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, "[/Script/Pal.PalGameWorldSettings]\nOptionSettings=(ServerName=\"x\")\n");
        Directory.CreateDirectory(Path.Combine(e.InstallPath, "Pal", "Saved", "SaveGames")); // the curated save folder

        var profile = rig.Controller.RescanProfile(e.Id);
        // With the curated files present, the rescan records a Static profile, and the fingerprint
        // taken from it starts out Ok.
        Assert.Equal(ProfileSource.Static, profile.Source);
        Assert.Contains(profile.ConfigFiles, c => c.Curated && c.Keys.Count > 0);
        Assert.Equal(FingerprintStatus.Ok, rig.Controller.CheckFingerprint(e.Id).Status);

        File.Delete(config);
        // Removing the config gives Mismatch. Removing the server exe as well gives MissingExe, so
        // the missing exe is the reported status even when other files are also gone.
        Assert.Equal(FingerprintStatus.Mismatch, rig.Controller.CheckFingerprint(e.Id).Status);
        File.Delete(Path.Combine(e.InstallPath, e.ServerExe));
        Assert.Equal(FingerprintStatus.MissingExe, rig.Controller.CheckFingerprint(e.Id).Status);
    }

    /// <summary>Config writes as a server's first boot makes them: one at the moment watching starts.</summary>
    private sealed class FirstBootWrites : IConfigEventSource
    {
        public DateTime? LastEventUtc { get; private set; }
        /// <summary>
        /// Start stamps LastEventUtc once and nothing stamps it again, so no write follows the
        /// first one.
        /// </summary>
        public void Start(IReadOnlyList<string> watchDirs) => LastEventUtc = DateTime.UtcNow;
        public void Stop() { }
    }

    [Fact]
    public void Priming_boots_the_server_until_its_config_writes_settle_then_stops_it_and_keeps_the_profile()
    {
        using var rig = new Rig();
        var e = rig.Installed(Palworld, "1001");
        // With one write at Start and none after it, the writes settle. The profile must come back
        // marked FromPrime and be stored for the server, and the server must be stopped afterward.
        var profile = rig.Controller.PrimeInstall(e.Id, new FirstBootWrites(), TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(20),
            () => Thread.Sleep(20));
        Assert.Equal(ProfileSource.FromPrime, profile.Source);
        Assert.Equal(ProfileSource.FromPrime, rig.Controller.ProfileFor(e.Id)!.Source);
        Assert.False(rig.Controller.IsServerRunning(e.Id));
    }

    [Fact]
    public void Uninstall_removes_the_files_and_keeps_the_entry_until_it_is_removed()
    {
        using var rig = new Rig();
        var e = rig.Installed(Palworld, "1001");
        // Uninstall deletes the install folder and the app's manifest in steamapps but keeps the
        // entry, now marked not installed; RemoveServer then drops it from the list.
        rig.Controller.UninstallServer(e.Id);
        Assert.False(Directory.Exists(e.InstallPath));
        Assert.False(File.Exists(Path.Combine(rig.Library, "steamapps", $"appmanifest_{Palworld}.acf")));
        Assert.False(rig.Controller.IsInstalled(e.Id));
        rig.Controller.RemoveServer(e.Id);
        Assert.Empty(rig.Controller.ListServers());
    }
}
