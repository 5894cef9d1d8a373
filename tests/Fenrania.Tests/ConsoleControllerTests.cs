using System.Collections.Concurrent;
using Fenrania.Core.App;
using Fenrania.Core.Catalog;
using Fenrania.Core.Console;
using Fenrania.Core.Detection;
using Fenrania.Core.Models;
using Fenrania.Core.Process;
using Fenrania.Core.Steam;
using Fenrania.Core.Storage;
using Fenrania.Core.Update;
using Fenrania.Core.Update.Bedrock;
using Xunit;

namespace Fenrania.Tests;

/// <summary>Console commands through AppController, joined as Composition.cs joins it, to the stand-in server.</summary>
public sealed class ConsoleControllerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fenrania-console-").FullName;
    private readonly GameCatalog _catalog = GameCatalog.LoadBuiltIn();
    private readonly AppController _controller;
    private readonly ServerLauncher _launcher;

    public ConsoleControllerTests()
    {
        var store = new ServerStore(Path.Combine(_dir, "data"));
        _launcher = new ServerLauncher(new ServerProcess(),
            entry => ConsoleCommands.For(entry, _catalog.Find(entry.AppId)).Stop,
            entry => _catalog.Find(entry.AppId)?.SteamLaunchAppId ?? 0);
        var steam = new SteamCmd(store.Load().Settings.LibraryRoot, new ProcessRunner(), new HttpFileDownloader());
        var updaters = new UpdaterFactory(new IServerUpdater[]
        {
            new SteamUpdater(steam), new BedrockUpdater(new MojangBedrockSource()),
        });
        _controller = new AppController(store, _catalog, new FolderDetector(_catalog), updaters, _launcher,
            Path.Combine(_dir, "data"), new SystemClock());
    }

    [Fact]
    public async Task Console_command_over_stdin_reaches_the_running_server()
    {
        var game = _catalog.All.First(g => g.ConsoleTransport == "stdin");
        var lines = Launch(Register("stdin-server", game, ""));

        var result = await _controller.SendConsoleCommandAsync("stdin-server", "players 2", "test");

        Assert.True(result.Ok, result.Error);
        Assert.True(WaitFor(lines, "players: 2/8"), string.Join("\n", lines));
    }

    [Fact]
    public async Task Enabled_rcon_carries_a_console_command_and_its_reply()
    {
        var game = _catalog.All.First(g => g.ConsoleTransport == "source-rcon" && g.RconEnableKey is not null && g.RconPasswordKey is not null);
        var entry = Register("rcon-server", game, "");
        // Ark ships no config template, so nothing is provisioned; the game writes this file on its first run.
        var ini = Path.Combine(entry.InstallPath, "ShooterGame/Saved/Config/WindowsServer/GameUserSettings.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        File.WriteAllText(ini, "[ServerSettings]\nServerPassword=\nMaxPlayers=70\n");

        var enabled = _controller.EnableRcon(entry.Id);
        var target = _controller.ConsoleTargetFor(entry.Id);
        Assert.True(enabled.Ok, enabled.Message);
        Assert.Equal(ConsoleCapabilityKind.Remote, target.Capability);
        // The stand-in takes its RCON settings on the command line from what the config now holds.
        var lines = Launch(Register(entry.Id, game, $"--rcon-port {target.Port} --rcon-password {target.Password}"));
        Assert.True(WaitFor(lines, "Server started"));
        StandIn.WaitForTcp(target.Port);

        var result = await _controller.SendConsoleCommandAsync(entry.Id, "status", "test");

        Assert.True(result.Ok, result.Error);
        Assert.Equal("ran: status", result.Text);
    }

    [Fact]
    public void A_console_token_turns_an_api_console_from_setup_to_remote()
    {
        var game = _catalog.All.First(g => g.ConsoleTransport == "http-api" && string.IsNullOrEmpty(g.RconPasswordKey));
        var entry = Register("api-server", game, "");
        var before = _controller.ConsoleTargetFor(entry.Id);

        _controller.SetConsoleToken(entry.Id, "token-from-the-game");
        var after = _controller.ConsoleTargetFor(entry.Id);

        Assert.Equal(ConsoleCapabilityKind.SetupTokenFromGame, before.Capability);
        Assert.Equal(ConsoleCapabilityKind.Remote, after.Capability);
        Assert.Equal("token-from-the-game", after.Password);
    }

    private ServerEntry Register(string id, GameProfile game, string args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "GameServer.exe" : "GameServer");
        var entry = new ServerEntry
        {
            Id = id, Name = id, AppId = game.AppId, InstallPath = Path.Combine(_dir, id), ServerExe = exe, Args = args,
        };
        Directory.CreateDirectory(entry.InstallPath);
        _controller.ConfirmAdd(entry);
        return entry;
    }

    private ConcurrentQueue<string> Launch(ServerEntry entry)
    {
        var lines = new ConcurrentQueue<string>();
        _controller.LaunchServer(entry.Id).OutputLine += lines.Enqueue;
        Assert.True(WaitFor(lines, "Server started"), string.Join("\n", lines));
        return lines;
    }

    private static bool WaitFor(ConcurrentQueue<string> lines, string text)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; Thread.Sleep(50))
            if (lines.Any(l => l.Contains(text))) return true;
        return false;
    }

    public void Dispose()
    {
        _controller.StopAllServers();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}
