using Fenrania.Core.App;
using Fenrania.Core.Data;
using Fenrania.Core.Json;
using Fenrania.Core.Models;

namespace Fenrania.Core.Install;

/// <summary>
/// The first-priming action: launch the server, watch its config
/// directories, and scan once the writes settle, the server crashes or the
/// time budget runs out. The process and file-watching parts come in through
/// <see cref="IPrimeLauncher"/> and <see cref="IConfigEventSource"/>, so the
/// session flow below can be driven without a real server.
/// </summary>
public sealed class PrimeCoordinator
{
    private readonly IClock _clock;

    /// <summary>Creates a coordinator that reads time through clock.</summary>
    public PrimeCoordinator(IClock clock)
    {
        _clock = clock;
    }

    /// <summary>
    /// Runs one prime session to its stop reason, then scans the install and
    /// saves the result. tick runs once per poll iteration. On a crash the
    /// dead process gets no stop command; otherwise the server is stopped.
    /// The returned profile is already in the store, tagged FromPrime
    /// (crash → Crashed).
    /// </summary>
    public InstallProfile Prime(
        ServerEntry entry,
        GameProfile? catalog,
        DataProfile curated,
        IPrimeLauncher launcher,
        IConfigEventSource events,
        InstallScanner scanner,
        InstallProfileStore store,
        TimeSpan settle,
        TimeSpan timeout,
        IReadOnlyList<string> watchDirs,
        Action tick)
    {
        // The start time is taken before launch, so the timeout budget includes watcher setup and
        // process start.
        var timer = new PrimeRunTimer(_clock.UtcNow, settle, timeout);

        // Watching starts before the launch so config writes made during startup are not missed.
        events.Start(watchDirs);
        PrimeStopReason reason;
        try
        {
            launcher.Launch(entry);

            // Each iteration reads the clock afresh; tick is the only pause, so a no-op tick
            // busy-spins.
            while ((reason = timer.Evaluate(_clock.UtcNow, events.LastEventUtc, launcher.HasExited))
                   == PrimeStopReason.Running)
            {
                tick();
            }
        }
        // A launch or tick that throws still stops the watcher and any server it started.
        catch { events.Stop(); launcher.StopServer(entry); throw; }

        // The watcher stops before the server is stopped, so shutdown writes never reach the
        // timer.
        events.Stop();
        // A Crashed reason means the process has already exited, so sending a stop command is
        // pointless.
        if (reason != PrimeStopReason.Crashed)
        {
            launcher.StopServer(entry);
        }

        var source = reason == PrimeStopReason.Crashed
            ? ProfileSource.Crashed
            : ProfileSource.FromPrime;
        // The scan runs after the stop, so whatever the server wrote while shutting down is in the
        // result.
        var profile = scanner.Scan(entry, catalog, curated, _clock) with { Source = source };
        store.Save(profile);
        return profile;
    }
}
