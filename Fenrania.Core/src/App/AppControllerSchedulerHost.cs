using Fenrania.Core.Scheduling;

namespace Fenrania.Core.App;

/// <summary>
/// Carries out scheduled actions on the app's own servers through <see cref="AppController"/>, keeping the hosting
/// supervisor told, so a scheduled stop is not taken for a crash and a managed server is not relaunched mid-backup.
/// </summary>
public sealed class AppControllerSchedulerHost : ISchedulerHost
{
    private readonly AppController _controller;
    private readonly EventLog _log;
    private readonly HostingSupervisor? _supervisor;

    public AppControllerSchedulerHost(AppController controller, EventLog log, HostingSupervisor? supervisor)
    {
        _controller = controller;
        _log = log;
        _supervisor = supervisor;
    }

    /// <summary>Raised with the server's id after a scheduled start, stop or restart, so the window can follow the server.</summary>
    public event Action<string>? ServerActed;

    public Task RestartAsync(string serverId) => Task.Run(() =>
    {
        // A restart of a stopped server is a start, so it keeps the plan's one-server rule; a running one's doesn't add one.
        if (!_controller.IsServerRunning(serverId)) KeepPlanRule();
        // The window follows even when the launch fails, since the stop has already happened.
        try
        {
            Stop(serverId);
            _controller.LaunchServer(serverId);
            _log.Append(serverId, ServerEventKind.Started, "A scheduled task restarted the server");
        }
        finally { ServerActed?.Invoke(serverId); }
    });

    public Task StartAsync(string serverId) => Task.Run(() =>
    {
        if (_controller.IsServerRunning(serverId)) return;
        KeepPlanRule();
        _controller.LaunchServer(serverId);
        _log.Append(serverId, ServerEventKind.Started, "A scheduled task started the server");
        ServerActed?.Invoke(serverId);
    });

    public Task StopAsync(string serverId) => Task.Run(() =>
    {
        Stop(serverId);
        _log.Append(serverId, ServerEventKind.Stopped, "A scheduled task stopped the server");
        ServerActed?.Invoke(serverId);
    });

    /// <summary>A scheduled start keeps the plan's one-server-at-a-time rule, as the supervisor's starts do.</summary>
    private void KeepPlanRule()
    {
        if (_supervisor?.AllowsStart() == false)
            throw new InvalidOperationException("Your plan runs one server at a time; another server is running.");
    }

    /// <summary>Backs up, which stops the server; as the manual backup, it stays stopped.</summary>
    public Task BackupAsync(string serverId) => WhileSuspendedAsync(serverId, relaunch: false, () => _controller.Backup(serverId));

    /// <summary>Updates and brings the server back if it was up, as the app's own update does.</summary>
    public Task UpdateAsync(string serverId) => WhileSuspendedAsync(serverId, relaunch: true, () =>
    {
        var outcome = _controller.UpdateServer(serverId);
        _log.Append(serverId, ServerEventKind.Update, "Scheduled update: " + outcome.Message);
        if (!outcome.Succeeded) throw new InvalidOperationException(outcome.Message);
    });

    public async Task ConsoleAsync(string serverId, string? command)
    {
        var result = await _controller.SendConsoleCommandAsync(serverId, command ?? "", "Scheduler");
        if (!result.Ok) throw new InvalidOperationException(result.Error);
    }

    /// <summary>Sends the game's say line; a stopped server or a game without one has nobody to warn.</summary>
    public async Task AnnounceAsync(string serverId, string message)
    {
        if (!_controller.IsServerRunning(serverId)) return;
        if (_controller.ConsoleCommandsFor(serverId).Say is not { } say) return;
        await _controller.SendConsoleCommandAsync(serverId, say + message, "Scheduler");
        _log.Append(serverId, ServerEventKind.Broadcast, $"Announced to players: \"{message}\"");
    }

    /// <summary>0 for a stopped server; otherwise the live count, or null when the server can't be asked.</summary>
    public int? PlayersOnline(string serverId) =>
        Task.Run(() => _controller.PlayersOnlineAsync(serverId)).GetAwaiter().GetResult();

    public void Log(string serverId, string message) => _log.Append(serverId, ServerEventKind.Note, message);

    /// <summary>Stops the server; the launcher's stop returns once it has ended (killed after its grace).</summary>
    private void Stop(string serverId)
    {
        if (!_controller.IsServerRunning(serverId)) return;
        // Flagged first, so the exit is not logged as a crash or answered with a supervisor relaunch.
        _supervisor?.NotifyExpectedStop(serverId);
        _controller.StopServer(serverId);
    }

    /// <summary>
    /// Runs an action that stops the server with the supervisor suspended (as the manual backup and update do), then,
    /// with <paramref name="relaunch"/>, relaunches the server if it was running before.
    /// </summary>
    private Task WhileSuspendedAsync(string serverId, bool relaunch, Action action) => Task.Run(() =>
    {
        var wasRunning = _controller.IsServerRunning(serverId);
        _supervisor?.Suspend(serverId);
        if (wasRunning) _supervisor?.NotifyExpectedStop(serverId);
        try
        {
            action();
        }
        finally
        {
            // Also after a failed update: the old build is still there to run. The plan's one-server rule still holds.
            try { if (relaunch && wasRunning && !_controller.IsServerRunning(serverId) && _supervisor?.AllowsStart() != false) _controller.LaunchServer(serverId); }
            finally { _supervisor?.Resume(serverId); }
        }
    });
}
