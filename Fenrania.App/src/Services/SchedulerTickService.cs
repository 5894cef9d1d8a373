using Fenrania.Core.Scheduling;

namespace Fenrania.App.Services;

/// <summary>
/// Drives <see cref="SchedulerService"/>: built un-started by Composition, started by the window once
/// the UI is ready, stopped when it closes.
/// </summary>
public sealed class SchedulerTickService
{
    // Triggers and warnings are to the minute; a tick every 15 s lands each within that minute.
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);

    private readonly SchedulerService _service;
    private CancellationTokenSource? _cts;

    public SchedulerTickService(SchedulerService service) => _service = service;

    public void Start()
    {
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Off the UI thread: a due backup or update blocks for as long as it takes.
        _ = Task.Run(() => RunAsync(token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Interval);
        try
        {
            // Ticks run one after another: a slow task (a backup, an update) delays the next tick
            // instead of overlapping it.
            do
            {
                try { await _service.TickAsync(ct); }
                catch (Exception ex) when (ex is not OperationCanceledException) { CrashLog.Write("Scheduler tick", ex); }
            }
            while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) { }
    }
}
