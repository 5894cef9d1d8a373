// Stand-in for SteamCMD (the real one can't be had here). Placed as <library>/steamcmd.sh (a wrapper script that cds
// to its own folder and runs this program), it answers the commands Fenrania sends:
//   +force_install_dir D  +login anonymous  +app_update N [-beta B] [validate]  +app_info_update 1  +app_info_print N
//   +workshop_download_item APPID ITEMID  +quit
// Its apps come from steamcmd-apps.txt beside it, one per line, tab-separated: appid, installdir, buildid, exe, then
// optional branch=buildid and from:FILE; rewrite the file to publish a later build. An install writes the exe (a copy
// of FILE, e.g. a script starting the game-server stand-in, else a small script naming the build) and
// steamapps/appmanifest_N.acf, printing SteamCMD-style progress and Success/Error lines.
// Its Workshop items come from steamcmd-workshop.txt beside it, tab-separated: appid, item id, folder; a download copies
// the folder's files to steamapps/workshop/content/APPID/ITEMID, as SteamCMD does.
using System.Security.Cryptography;
using System.Text;

var root = Environment.CurrentDirectory;
var apps = LoadApps(Path.Combine(root, "steamcmd-apps.txt"));
var items = LoadItems(Path.Combine(root, "steamcmd-workshop.txt"));
string? forceDir = null;
int exit = 0;
Console.WriteLine("Redirecting stderr to 'logs/stderr.txt'");
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "+force_install_dir": forceDir = Path.GetFullPath(args[++i], root); break;
        case "+login":
            i++;
            Console.WriteLine("Connecting anonymously to Steam Public...OK");
            Console.WriteLine("Waiting for user info...OK");
            break;
        case "+app_info_update": i++; break;
        case "+app_info_print": PrintInfo(int.Parse(args[++i])); break;
        case "+app_update":
            int appId = int.Parse(args[++i]);
            string branch = "public";
            bool validate = false;
            for (; i + 1 < args.Length && !args[i + 1].StartsWith('+'); i++)
            {
                if (args[i + 1] == "-beta") branch = args[(++i) + 1];
                else if (args[i + 1] == "validate") validate = true;
            }
            exit = Install(appId, branch, validate) ? exit : 8;
            break;
        case "+workshop_download_item":
            exit = DownloadItem(args[++i], args[++i]) ? exit : 10;
            break;
        case "+quit": return exit;
    }
}
return exit;

bool Install(int appId, string branch, bool validate)
{
    if (!apps.TryGetValue(appId, out var app))
    {
        Console.WriteLine($"ERROR! Failed to install app '{appId}' (No subscription)");
        return false;
    }
    if (!app.Builds.TryGetValue(branch, out var build))
    {
        Console.WriteLine($"Error! App '{appId}' state is 0x202 after update job.");
        return false;
    }
    var baseDir = forceDir ?? root;
    var dir = forceDir ?? Path.Combine(root, "steamapps", "common", app.InstallDir);
    var manifest = Path.Combine(baseDir, "steamapps", $"appmanifest_{appId}.acf");
    // Like SteamCMD, a plain update trusts the manifest: the same build is "up to date" even if files are gone.
    if (!validate && File.Exists(manifest) && File.ReadAllText(manifest) is var acf
        && acf.Contains($"\"buildid\"\t\t\"{build}\"") && acf.Contains($"\"BetaKey\"\t\t\"{branch}\""))
    {
        Console.WriteLine($"Success! App '{appId}' already up to date.");
        return true;
    }
    if (validate) Progress("0x5", "verifying install");
    Progress("0x61", "downloading");
    var exe = Path.Combine(dir, app.Exe);
    Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
    if (app.From is not null) File.Copy(app.From, exe, overwrite: true);
    else File.WriteAllText(exe, $"#!/bin/sh\necho build {build}\n");
    if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, (UnixFileMode)0b111_101_101);
    Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
    File.WriteAllText(manifest,
        $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"name\"\t\t\"{app.InstallDir}\"\n\t\"StateFlags\"\t\t\"4\"\n" +
        $"\t\"installdir\"\t\t\"{app.InstallDir}\"\n\t\"buildid\"\t\t\"{build}\"\n" +
        $"\t\"UserConfig\"\n\t{{\n\t\t\"BetaKey\"\t\t\"{branch}\"\n\t}}\n}}\n");
    Console.WriteLine($"Success! App '{appId}' fully installed.");
    return true;
}

bool DownloadItem(string appId, string itemId)
{
    Console.WriteLine($"Downloading item {itemId} ...");
    if (!items.TryGetValue((appId, itemId), out var from) || !Directory.Exists(from))
    {
        Console.WriteLine($"ERROR! Download item {itemId} failed (File Not Found).");
        return false;
    }
    var dir = Path.Combine(forceDir ?? root, "steamapps", "workshop", "content", appId, itemId);
    long bytes = 0;
    foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
    {
        var dest = Path.Combine(dir, Path.GetRelativePath(from, file));
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        File.Copy(file, dest, overwrite: true);
        bytes += new FileInfo(file).Length;
    }
    Console.WriteLine($"Success. Downloaded item {itemId} to \"{dir}\" ({bytes} bytes) ");
    return true;
}

void Progress(string state, string phase)
{
    foreach (var pct in new[] { 0, 50, 100 })
        Console.WriteLine($" Update state ({state}) {phase}, progress: {pct}.00 ({pct} / 100)");
}

void PrintInfo(int appId)
{
    if (!apps.TryGetValue(appId, out var app)) { Console.WriteLine($"No app info for AppID {appId} found"); return; }
    var icon = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(app.InstallDir)));
    var sb = new StringBuilder($"AppID : {appId}, change number : 1\n\"{appId}\"\n{{\n\t\"common\"\n\t{{\n");
    sb.Append($"\t\t\"name\"\t\t\"{app.InstallDir}\"\n\t\t\"icon\"\t\t\"{icon}\"\n\t}}\n\t\"depots\"\n\t{{\n\t\t\"branches\"\n\t\t{{\n");
    foreach (var (name, build) in app.Builds)
        sb.Append($"\t\t\t\"{name}\"\n\t\t\t{{\n\t\t\t\t\"buildid\"\t\t\"{build}\"\n\t\t\t}}\n");
    sb.Append("\t\t}\n\t}\n}\n");
    Console.Write(sb.ToString());
}

static Dictionary<int, App> LoadApps(string path)
{
    var result = new Dictionary<int, App>();
    if (!File.Exists(path)) return result;
    foreach (var line in File.ReadAllLines(path))
    {
        var f = line.Split('\t', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length < 4 || f[0].StartsWith('#')) continue;
        // "public" comes first so it is the first branch listed, as in SteamCMD's output.
        var builds = new Dictionary<string, string> { ["public"] = f[2] };
        foreach (var b in f.Skip(4).Select(x => x.Split('=', 2)).Where(x => x.Length == 2)) builds[b[0]] = b[1];
        var from = f.Skip(4).FirstOrDefault(x => x.StartsWith("from:"))?[5..];
        result[int.Parse(f[0])] = new App(f[1], f[3], builds, from);
    }
    return result;
}

static Dictionary<(string, string), string> LoadItems(string path) =>
    !File.Exists(path) ? new() : File.ReadAllLines(path).Select(l => l.Split('\t'))
        .Where(f => f.Length >= 3 && !f[0].StartsWith('#')).ToDictionary(f => (f[0], f[1]), f => f[2]);

record App(string InstallDir, string Exe, Dictionary<string, string> Builds, string? From);
