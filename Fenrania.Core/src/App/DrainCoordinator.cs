using Fenrania.Core.Console;

namespace Fenrania.Core.App;

/// <summary>
/// Drains players before an automatic update: warns them over the server's console at 15, 10, 5
/// and 1 minute(s) left (whichever fall inside the drain), then has the world saved and hands over
/// to the update. Driven by the app's timer through <see cref="Tick"/>.
/// </summary>
public sealed class DrainCoordinator(IClock clock)
{
    private static readonly int[] WarnAtMinutes = [1, 5, 10, 15];

    private sealed class Drain(ConsoleProfile console, DateTime deadlineUtc)
    {
        public ConsoleProfile Console { get; } = console;
        public DateTime DeadlineUtc { get; } = deadlineUtc;
        public int LastWarnedAt { get; set; } = int.MaxValue;
    }

    private readonly Dictionary<string, Drain> _drains = new();
    private readonly object _gate = new();

    public bool IsDraining(string id) { lock (_gate) return _drains.ContainsKey(id); }

    /// <summary>Starts draining a server whose console can speak to players (<see cref="ConsoleProfile.HasConsole"/>).</summary>
    public void Begin(string id, ConsoleProfile console, TimeSpan duration)
    {
        lock (_gate) _drains[id] = new Drain(console, clock.UtcNow + duration);
    }

    /// <param name="announce">(server id, message, console line) for each warning.</param>
    /// <param name="save">Asked to save the world when the time is up.</param>
    /// <param name="done">Told to start the update, after <paramref name="save"/>.</param>
    public void Tick(Action<string, string, string> announce, Action<string> save, Action<string> done)
    {
        var now = clock.UtcNow;
        var warnings = new List<(string Id, string Message, string Line)>();
        var finished = new List<string>();
        lock (_gate)
        {
            foreach (var (id, drain) in _drains)
            {
                var left = drain.DeadlineUtc - now;
                if (left <= TimeSpan.Zero) { finished.Add(id); continue; }
                // Only the nearest mark is said, so a late tick does not send a burst of old warnings.
                var mark = WarnAtMinutes.FirstOrDefault(m => left.TotalMinutes <= m, int.MaxValue);
                if (mark >= drain.LastWarnedAt) continue;
                drain.LastWarnedAt = mark;
                var minutes = (int)Math.Ceiling(left.TotalMinutes);
                var message = $"Server restarting for an update in {minutes} minute{(minutes == 1 ? "" : "s")}";
                warnings.Add((id, message, drain.Console.Say + message));
            }
            foreach (var id in finished) _drains.Remove(id);
        }
        foreach (var warning in warnings) announce(warning.Id, warning.Message, warning.Line);
        foreach (var id in finished) { save(id); done(id); }
    }
}
