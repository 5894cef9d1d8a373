using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Fenrania.Core.App;
using Fenrania.Core.Models;
using Fenrania.Core.Process;
using Fenrania.Core.Query;
using Fenrania.Core.Steam;
using Xunit;

namespace Fenrania.Tests;

/// <summary>A temp folder, deleted with what is in it.</summary>
internal sealed class TempDir(string prefix) : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory(prefix).FullName;

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); }
        catch (IOException) { }   // a process ended a moment ago may still hold a file
    }
}

/// <summary>A clock the test moves.</summary>
internal sealed class StepClock(DateTime? start = null) : IClock
{
    public DateTime UtcNow { get; set; } = start ?? new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
}

internal static class RunWait
{
    public static void Until(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time.");
            Thread.Sleep(25);
        }
    }
}

/// <summary>Web replies given by a test: each GET is recorded and answered by <c>answer</c> (null: not found), a HEAD
/// finds the URLs in <c>existing</c>; downloads and POSTs fail.</summary>
internal sealed class WebReplies(Func<string, string?> answer, params string[] existing) : IHttpGet
{
    public List<string> Requests { get; } = new();
    public Task<string?> GetAsync(string url, IReadOnlyDictionary<string, string>? auth = null, TimeSpan? timeout = null, string? bearerToken = null)
    {
        Requests.Add(url);
        return Task.FromResult(answer(url));
    }
    public Task<byte[]?> GetBytesAsync(string url, IReadOnlyDictionary<string, string>? auth = null, TimeSpan? timeout = null) => Task.FromResult<byte[]?>(null);
    public Task<bool> ExistsAsync(string url, TimeSpan? timeout = null) => Task.FromResult(existing.Contains(url));
    public Task<string?> PostAsync(string url, string json, IReadOnlyDictionary<string, string>? auth = null, TimeSpan? timeout = null) => Task.FromResult<string?>(null);
}

/// <summary>Finds and starts the stand-ins built next to the tests (stubs/GameServer, stubs/SteamCmd).</summary>
internal static class StandIns
{
    internal static readonly string Dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";

    public static string Built(string file) => System.IO.Path.Combine(AppContext.BaseDirectory, file);

    /// <summary>Puts the SteamCMD stand-in where SteamCmdPaths looks for SteamCMD, so nothing is downloaded.</summary>
    public static void PlaceSteamCmd(string library) =>
        Script(SteamCmdPaths.ExePath(library), $"cd \"$(dirname \"$0\")\" && exec \"{Dotnet}\" \"{Built("SteamCmdStub.dll")}\" \"$@\"");

    /// <summary>A script that starts the game-server stand-in, as a SteamCMD install can lay it down as a game's exe.</summary>
    public static void GameServerScript(string path) => Script(path, $"exec \"{Dotnet}\" \"{Built("GameServer.dll")}\" \"$@\"");

    private static void Script(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }

    public static int FreePort(SocketType type, ProtocolType protocol)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, protocol);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    /// <summary>Waits until the stand-in answers A2S_INFO on its query port (it opens it beside its start line).</summary>
    public static void WaitForQuery(int port) => RunWait.Until(() =>
        new UdpQuery().QueryAsync("127.0.0.1", port, A2SInfo.Request(), TimeSpan.FromMilliseconds(200)).Result is not null, seconds: 5);

    /// <summary>Waits until the stand-in's RCON port takes connections (it opens it beside its start line).</summary>
    public static void WaitForTcp(int port) => RunWait.Until(() =>
    {
        try { using var probe = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }, seconds: 5);
}

/// <summary>The game-server stand-in started on its own, ended on dispose.</summary>
internal sealed class StandIn : IDisposable
{
    private readonly Process _process;
    private StandIn(Process process) => _process = process;

    /// <summary>Starts it and waits for its start line, so its ports are being opened.</summary>
    public static StandIn Start(string args)
    {
        var psi = new ProcessStartInfo(StandIns.Dotnet, $"\"{StandIns.Built("GameServer.dll")}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        var process = Process.Start(psi)!;
        Assert.True(process.StandardOutput.ReadLineAsync().Wait(TimeSpan.FromSeconds(10)), "the stand-in did not start");
        return new StandIn(process);
    }

    public void Dispose()
    {
        try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

/// <summary>A private copy of the game-server stand-in, so no other test's process matches its path.</summary>
internal sealed class StandInInstall : IDisposable
{
    private readonly TempDir _root = new("fenrania-run-");
    private readonly string _args;

    public StandInInstall(string args = "")
    {
        _args = args;
        Directory.CreateDirectory(InstallPath);
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "GameServer*"))
            File.Copy(f, System.IO.Path.Combine(InstallPath, System.IO.Path.GetFileName(f)));
    }

    public string InstallPath => System.IO.Path.Combine(_root.Path, "server");
    private static string ExeName => OperatingSystem.IsWindows() ? "GameServer.exe" : "GameServer";
    public string Exe => System.IO.Path.Combine(InstallPath, ExeName);

    public ServerEntry Entry(string id, string? args = null) =>
        new() { Id = id, Name = "Stand-in " + id, InstallPath = InstallPath, ServerExe = ExeName, Args = args ?? _args };

    public void Dispose()
    {
        // Anything a failed test left running from this copy is ended before its folder goes.
        new ServerLauncher(new ServerProcess(), _ => null, _ => 0).KillOrphans([Entry("cleanup")]);
        RunWait.Until(() => new ServerProcess().FindRunning(Exe).Count == 0);
        _root.Dispose();
    }
}
