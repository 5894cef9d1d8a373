namespace Fenrania.Core.Diagnostics;

/// <summary>What <see cref="WatchdogPolicy"/> tells the watchdog to do next.</summary>
public enum WatchdogAction { Wait, Restart, GiveUp, Exit }

/// <summary>The watchdog's view of the watched process at one moment.</summary>
public sealed record WatchdogInputs(
    bool ProcessAlive, int RestartsInWindow, DateTime? LastRestartUtc, DateTime NowUtc,
    DateTime WatchdogStartUtc, DateTime? LastBeatUtc, int? BeatPid, int WatchedPid);

/// <summary>Limits for <see cref="WatchdogPolicy"/>.</summary>
public sealed record WatchdogThresholds(
    int MaxRestartsInWindow, TimeSpan MinRestartInterval, TimeSpan StartupGrace, TimeSpan HungAfter);
