using System.Collections.Concurrent;
using Fenrania.Core.Models;

namespace Fenrania.Core.Process;

/// <summary>
/// Starts and stops the library's game servers and holds their handles: a stop asks the server
/// to quit through its console, then ends it after <see cref="StopGrace"/>. Servers an earlier
/// session left running can be re-attached or ended.
/// </summary>
public sealed class ServerLauncher
{
    public static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan KillWait = TimeSpan.FromSeconds(5);

    private readonly ServerProcess _process;
    private readonly Func<ServerEntry, string?> _stopCommand;
    private readonly Func<ServerEntry, int> _steamLaunchAppId;
    private readonly ConcurrentDictionary<string, Held> _running = new();

    private sealed record Held(ServerEntry Entry, ServerHandle Handle);

    /// <param name="stopCommand">The console line that makes a server quit cleanly; null when it has none.</param>
    /// <param name="steamLaunchAppId">The app id to write to steam_appid.txt before launch; 0 for none.</param>
    public ServerLauncher(ServerProcess process, Func<ServerEntry, string?> stopCommand, Func<ServerEntry, int> steamLaunchAppId)
    {
        _process = process;
        _stopCommand = stopCommand;
        _steamLaunchAppId = steamLaunchAppId;
    }

    public ServerOperationLock OperationLock { get; } = new();

    /// <summary>Starts the server (under its operation lock); if it already runs, its handle is returned.</summary>
    public IServerHandle Launch(ServerEntry entry)
    {
        using var _ = OperationLock.Acquire(entry.Id);
        if (Get(entry.Id) is { } live) return live;
        var exePath = ExePath(entry);
        var dir = Path.GetDirectoryName(exePath)!;
        if (_steamLaunchAppId(entry) is var appId and > 0)
            File.WriteAllText(Path.Combine(dir, "steam_appid.txt"), appId.ToString());
        var (exe, args) = LaunchResolver.Resolve(entry.InstallPath, exePath, entry.Args);
        var handle = _process.Start(exe, args, dir);
        Track(entry, handle);
        return handle;
    }

    public IServerHandle? Get(string id) => _running.TryGetValue(id, out var held) && !held.Handle.HasExited ? held.Handle : null;

    public bool IsRunning(string id) => Get(id) is not null;

    /// <summary>Stops the server and waits for it to end; the server's stop command first, when it has one and a console.</summary>
    public void Stop(string id)
    {
        if (!_running.TryGetValue(id, out var held)) return;
        var handle = held.Handle;
        var command = handle.HasStdin ? _stopCommand(held.Entry) : null;
        var asked = false;
        if (!string.IsNullOrWhiteSpace(command))
        {
            try { handle.SendLine(command); asked = true; }
            catch (IOException) { }   // its input is already closed: it is going down anyway
        }
        if (!asked || !handle.WaitForExit(StopGrace))
        {
            handle.Kill();
            handle.WaitForExit(KillWait);
        }
        _running.TryRemove(new KeyValuePair<string, Held>(id, held));
    }

    /// <summary>Stops every running server at once; bounded by one stop grace plus the kill wait.</summary>
    public void StopAll() => Parallel.ForEach(_running.Keys.ToList(), Stop);

    /// <summary>Attaches to registered servers already running from their install (started by an earlier session); returns their ids.</summary>
    public IReadOnlyList<string> AdoptRunning(IEnumerable<ServerEntry> servers)
    {
        var adopted = new List<string>();
        foreach (var e in servers)
        {
            if (IsRunning(e.Id) || string.IsNullOrWhiteSpace(e.ServerExe)) continue;
            var handle = Untracked(e).FirstOrDefault();
            if (handle is null) continue;
            Track(e, handle);
            adopted.Add(e.Id);
        }
        return adopted;
    }

    /// <summary>Ends registered servers' processes that this launcher holds no handle for.</summary>
    public void KillOrphans(IEnumerable<ServerEntry> servers)
    {
        foreach (var e in servers)
            if (!IsRunning(e.Id) && !string.IsNullOrWhiteSpace(e.ServerExe))
                foreach (var handle in Untracked(e)) handle.Kill();
    }

    private IEnumerable<ServerHandle> Untracked(ServerEntry e) =>
        _process.FindRunning(ExePath(e)).Where(h => !h.HasExited && _running.Values.All(r => r.Handle.Pid != h.Pid));

    private void Track(ServerEntry entry, ServerHandle handle)
    {
        var held = _running[entry.Id] = new Held(entry, handle);
        handle.Exited += () => _running.TryRemove(new KeyValuePair<string, Held>(entry.Id, held));
    }

    private static string ExePath(ServerEntry e) => Path.GetFullPath(Path.Combine(e.InstallPath, e.ServerExe));
}
